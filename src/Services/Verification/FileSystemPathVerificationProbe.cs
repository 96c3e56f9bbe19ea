/*
 * Checks paths against the real file system, suppressing critical-error dialogs for the calling
 * thread during directory and file checks.
 */
namespace RapidEE.Services.Verification;

internal sealed class FileSystemPathVerificationProbe : IPathVerificationProbe
{
    public bool DirectoryExists(string path)
    {
        using ThreadErrorModeScope errorMode = new();
        return Directory.Exists(path);
    }

    public bool FileExists(string path)
    {
        using ThreadErrorModeScope errorMode = new();
        return File.Exists(path);
    }

    public bool WildcardFileExists(string path)
    {
        return PathUtils.WildcardFileExists(path);
    }
}
