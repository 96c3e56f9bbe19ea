/*
 * Lists local user accounts by enumerating the SID subkeys of the registry profile list, resolving
 * each SID to a name and domain, and keeping only entries whose account type is a user. Each kept
 * entry gets its SID string and its profile folder, with environment variables expanded, and the
 * list is sorted by domain and then name. Both lookup overloads end in the pointer-based one,
 * which calls LookupAccountSid twice: first to learn the buffer sizes, then to fill the buffers.
 * GetLoggedUser resolves the current process identity through the same path.
 */
using RapidEE.Models;
using System.Security.Principal;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Win32Registry = Microsoft.Win32.Registry;
using RegistryKey = Microsoft.Win32.RegistryKey;

namespace RapidEE.Services;

public static class UserService
{
    private const string PROFILE_LIST = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    public static unsafe List<UserInfo> GetUsers()
    {
        List<UserInfo> users = [];
        // A missing profile list key yields an empty list, not an exception.
        using var key = Win32Registry.LocalMachine.OpenSubKey(PROFILE_LIST);
        if (key == null)
            return users;

        foreach (string sid in key.GetSubKeyNames())
        {
            // A failure on one profile is logged and skipped, so the remaining profiles are still
            // read.
            try
            {
                UserInfo? info = LookupAccountBySid(sid);
                if (info == null || info.SidType != (uint)SID_NAME_USE.SidTypeUser)
                    continue;
                using RegistryKey? subKey = key.OpenSubKey(sid);
                if (subKey == null)
                    continue;
                // A missing or non-string ProfileImagePath leaves the profile folder empty.
                string image = subKey.GetValue("ProfileImagePath") as string ?? "";
                if (image.Contains('%'))
                    image = Environment.ExpandEnvironmentVariables(image);
                info.Sid = sid;
                info.ProfileFolder = image;
                users.Add(info);
            }
            catch (Exception ex)
            {
                AppLog.WriteException("Reading user profile failed", ex);
            }
        }
        // Ordinal, case-insensitive comparison, so domain "abc" sorts before "ABD", and names only
        // break ties within one domain.
        users.Sort((a, b) =>
        {
            int cmp = string.Compare(a.Domain, b.Domain, StringComparison.OrdinalIgnoreCase);
            return cmp != 0 ? cmp : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });
        return users;
    }

    public static unsafe UserInfo? LookupAccountBySid(string stringSid)
    {
        // ConvertStringSidToSid allocates the binary SID with LocalAlloc, so the finally block
        // must free it after the lookup has copied the strings out.
        if (!PInvoke.ConvertStringSidToSid(stringSid, out PSID sid))
            return null;
        try
        {
            return LookupAccountBySid((nint)sid.Value);
        }
        finally
        {
            PInvoke.LocalFree((HLOCAL)sid.Value);
        }
    }

    public static unsafe UserInfo? LookupAccountBySid(nint sidPtr)
    {
        PSID sid = new((void*)sidPtr);
        uint nameSize = 0;
        uint domainSize = 0;
        // With empty buffers this call fails, but it sets both sizes to the required lengths,
        // including the terminating null; its return value is deliberately ignored.
        PInvoke.LookupAccountSid(lpSystemName: null!, sid, Span<char>.Empty, ref nameSize, Span<char>.Empty,
            ref domainSize, out _);
        if (nameSize == 0)
            return null;
        char[] name = new char[nameSize];
        char[] domain = new char[domainSize];
        if (!PInvoke.LookupAccountSid(lpSystemName: null!, sid, name, ref nameSize, domain, ref domainSize,
                out SID_NAME_USE sidUse))
            return null;
        // After a successful call the size variables hold the characters written, excluding the
        // terminator, so the strings are cut before the trailing null.
        return new UserInfo
        {
            Name = new string(name, 0, (int)nameSize),
            Domain = new string(domain, 0, (int)domainSize),
            SidType = (uint)sidUse
        };
    }

    public static UserInfo? GetLoggedUser()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // A null User yields null rather than an exception; any thrown exception is logged and
            // also yields null.
            return identity.User == null ? null : LookupAccountBySid(identity.User.Value);
        }
        catch (Exception ex)
        {
            AppLog.WriteException("Resolving current user failed", ex);
            return null;
        }
    }
}
