/*
 * Plain data holder for an account: name, domain, SID text, profile folder and SID type. FullName
 * joins the domain and the name with a backslash.
 */
using Microsoft.Win32;

namespace RapidEE.Models;

public class UserInfo
{
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Sid { get; set; } = string.Empty;
    public string ProfileFolder { get; set; } = string.Empty;
    public uint SidType { get; set; }

    public string FullName => $"{Domain}\\{Name}";
    public string DisplayName { get; set; } = string.Empty;
}
