/*
 * Formats the running assembly's version as a three-part "major.minor.build" string.
 */
using System;
using System.Reflection;

namespace RapidEE.Helpers;

internal static class AppVersion
{
    public static string Current
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Build is -1 when the version has only two parts, so Max turns that into 0.
            return version == null
                ? "0.0.0"
                : FormattableString.Invariant($"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}");
        }
    }
}
