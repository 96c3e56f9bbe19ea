/*
 * Creates the resource manager for the embedded string table on first access and reuses it
 * afterwards.
 */
using System.Resources;

namespace RapidEE.Resources;

internal static class Strings
{
    private static ResourceManager? _resourceManager;

    public static ResourceManager ResourceManager =>
        _resourceManager ??= new ResourceManager("RapidEE.Resources.Strings", typeof(Strings).Assembly);
}
