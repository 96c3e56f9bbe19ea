namespace RapidEE.Services.Verification;

/// <summary>
/// The file-system checks behind path verification.
/// </summary>
internal interface IPathVerificationProbe
{
    bool DirectoryExists(string path);

    bool FileExists(string path);

    bool WildcardFileExists(string path);
}
