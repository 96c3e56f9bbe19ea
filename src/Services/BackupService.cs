using System.Text;
using RapidEE.Models;

namespace RapidEE.Services;

/// <summary>
/// Writes environment variables as a .reg file that regedit imports.
/// </summary>
public static class BackupService
{
    private const string SystemKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    private const string UserKey = @"HKEY_CURRENT_USER\Environment";

    /// <summary>
    /// A null list leaves its key out of the file. Read-only variables come from the process
    /// environment, not the registry, so they are not written. The file is UTF-16 LE with a BOM,
    /// as regedit writes it.
    /// </summary>
    public static void ExportToReg(string fileName, List<EnvironmentVariable>? systemVariables, List<EnvironmentVariable>? userVariables)
    {
        var text = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
        AppendKey(text, SystemKey, systemVariables);
        AppendKey(text, UserKey, userVariables);
        File.WriteAllText(fileName, text.ToString(), new UnicodeEncoding(bigEndian: false, byteOrderMark: true));
    }

    private static void AppendKey(StringBuilder text, string key, List<EnvironmentVariable>? variables)
    {
        if (variables is null)
        {
            return;
        }

        text.Append("\r\n[").Append(key).Append("]\r\n");
        foreach (var variable in variables.Where(variable => !variable.IsReadOnly))
        {
            text.Append('"').Append(Escape(variable.Name)).Append("\"=");
            var value = variable.GetCombinedValue();
            if (variable.VariableType == VariableType.ExpandString)
            {
                // REG_EXPAND_SZ has no quoted form in .reg files: it is written as the UTF-16 LE
                // bytes of the value and its terminating null.
                var bytes = Encoding.Unicode.GetBytes(value + '\0');
                text.Append("hex(2):").Append(string.Join(",", bytes.Select(b => b.ToString("x2"))));
            }
            else
            {
                text.Append('"').Append(Escape(value)).Append('"');
            }
            text.Append("\r\n");
        }
    }

    private static string Escape(string text) => PathUtils.DoubleBackSlash(text).Replace("\"", "\\\"");
}
