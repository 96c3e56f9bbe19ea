using Windows.Win32;

namespace RapidEE.Services;

/// <summary>
/// Provides utility methods for working with path variables and environment variable strings.
/// </summary>
public static class PathUtils
{
    /// <summary>
    /// Size of the short-path buffer. A longer result falls back to the original path.
    /// </summary>
    private const int MaxPath = 260; // Windows MAX_PATH constant
    public const int CmdValueLengthWarningThreshold = 8191;

    /// <summary>
    /// Returns the value parts of a path variable.
    /// Quotation marks (") will be preserved as-is (protected semicolons).
    /// Note that both "C:\Windows" "D:\Windows" and "C:\Windows;D:\Windows" are splitted to
    /// {"C:\Windows", "D:\Windows"}
    /// </summary>
    public static List<string> SplitStrings(string? str)
    {
        if (string.IsNullOrEmpty(str))
        {
            // Null or empty gives one empty part, not an empty list, so joining the parts gives
            // "".
            return [string.Empty];
        }

        // Fast path: single value with no delimiters or quotes
        if (str.IndexOf(';') < 0 && str.IndexOf('"') < 0)
        {
            return [str];
        }

        List<string> parts = [];
        int it = 0;

        while (it < str.Length)
        {
            // Quotes protect semicolons only when a part begins with a quote. An unterminated
            // quote takes the rest of the string.
            if (str[it] == '"')
            {
                int start = it;
                it++;
                while (it < str.Length && str[it] != '"') { it++; }
                if (it < str.Length)
                {
                    it++;
                }

                parts.Add(str[start..it]);
            }
            else
            {
                int start = it;
                while (it < str.Length && str[it] != ';') { it++; }

                parts.Add(str[start..it]);
            }

            if (it < str.Length && str[it] == ';')
            {
                // A trailing separator adds a final empty part: "A;" gives ["A", ""]. Empty inner
                // parts come from the unquoted branch: "A;;B" gives ["A", "", "B"].
                if (it + 1 >= str.Length)
                {
                    parts.Add(string.Empty);
                }

                it++;
            }
        }

        return parts;
    }

    /// <summary>
    /// Returns whether the specified string is like a directory path.
    /// </summary>
    public static bool IsLikePath(string str)
    {
        string trimmedStr = str.Trim();

        // Unquoted drive-letter path: C:\... or C:/...
        if (trimmedStr.Length >= 3 && char.IsLetter(trimmedStr[0]) && trimmedStr[1] == ':' &&
            (trimmedStr[2] == '\\' || trimmedStr[2] == '/'))
        {
            return true;
        }

        // Rooted path without drive letter: \dir... or /dir...
        if (trimmedStr.Length >= 2 && (trimmedStr[0] == '\\' || trimmedStr[0] == '/') &&
            trimmedStr[1] != '\\' && trimmedStr[1] != '/')
        {
            return true;
        }

        // Drive-letter only (e.g. "C:")
        if (trimmedStr.Length == 2 && char.IsLetter(trimmedStr[0]) && trimmedStr[1] == ':')
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Converts the long form of the path to the short form.
    /// </summary>
    public static unsafe string Long2Short(string path)
    {
        Span<char> shortpath = stackalloc char[MaxPath];

        uint result = PInvoke.GetShortPathName(path, shortpath);
        // When the buffer is too small, the call returns the size it needs, which exceeds the
        // span. That case and failure (0) both keep the original path.
        if (result == 0 || result > shortpath.Length)
        {
            return path;
        }

        string shortPathResult = new(shortpath[..(int)result]);
        return string.IsNullOrEmpty(shortPathResult) ? path : shortPathResult;
    }

    /// <summary>
    /// Converts the short form of the path to the long form.
    /// </summary>
    public static unsafe string Short2Long(string path)
    {
        using (new RapidEE.Services.Verification.ThreadErrorModeScope())
        {
            return Short2LongCore(path);
        }
    }

    private static unsafe string Short2LongCore(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        // Paths with no root, such as relative paths, are returned unchanged.
        string root = System.IO.Path.GetPathRoot(path) ?? string.Empty;
        if (string.IsNullOrEmpty(root))
        {
            return path;
        }

        string parts = path[root.Length..];
        if (string.IsNullOrEmpty(parts))
        {
            return path;
        }

        string longPath = root;
        // Path.Combine rebuilds the separators, so doubled and trailing separators are lost. Each
        // component found on disk takes its on-disk name; a component not found is kept as
        // written.
        string[] componentParts = parts.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

        foreach (string part in componentParts)
        {
            Windows.Win32.FindCloseSafeHandle hFile = PInvoke.FindFirstFile(System.IO.Path.Combine(longPath, part), out Windows.Win32.Storage.FileSystem.WIN32_FIND_DATAW findData);
            if (!hFile.IsInvalid)
            {
                // Only the first match's name is used, and the handle is closed at once.
                hFile.Dispose();
                longPath = System.IO.Path.Combine(longPath, findData.cFileName.ToString());
            }
            else
            {
                longPath = System.IO.Path.Combine(longPath, part);
            }
        }

        return longPath;
    }

    /// <summary>
    /// Cleans up duplicated path elements.
    /// </summary>
    public static string CleanupVariable(string str)
    {
        // Empty parts are dropped, so "A;;B;" gives "A;B".
        return string.Join(";", RemoveDuplicateValues(SplitStrings(str)));
    }

    /// <summary>
    /// Removes duplicate values from a list, preserving order.
    /// Comparison is case-insensitive and trims quotation marks.
    /// </summary>
    public static List<string> RemoveDuplicateValues(IEnumerable<string> values)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<string> result = [];
        foreach (string item in values)
        {
            if (string.IsNullOrEmpty(item))
            {
                continue;
            }

            // The first occurrence wins and keeps its original spelling.
            if (seen.Add(NormalizeDedupKey(item)))
            {
                result.Add(item);
            }
        }
        return result;
    }

    /// <summary>
    /// Canonical form used only for dedup comparison. Quotes are trimmed, forward slashes
    /// become backslashes and trailing separators are removed; a drive root keeps its
    /// separator because trimming it would turn "C:\" into relative "C:".
    /// </summary>
    private static string NormalizeDedupKey(string value)
    {
        string v = value.Trim('"');
        // Values that do not look like paths compare as given, quotes included.
        if (!IsLikePath(v) && !v.StartsWith(@"\\", StringComparison.Ordinal))
            return value;
        string slashed = v.Replace('/', '\\');
        string trimmed = slashed.TrimEnd('\\');
        // A path made only of separators, such as "\\", becomes "\".
        if (trimmed.Length == 0)
            return @"\";
        // "C:\" and "C:/" become "C:\". A bare "C:" stays "C:", so it does not match "C:\".
        // "C:/Tools/" and "c:\tools" share one key.
        if (trimmed.Length == 2 && char.IsLetter(trimmed[0]) && trimmed[1] == ':' && trimmed != slashed)
            return trimmed + @"\";
        return trimmed;
    }

    /// <summary>
    /// Check if a path matches an existing file using wildcard pattern matching.
    /// Supports * and ? wildcards.
    /// </summary>
    public static bool WildcardFileExists(string value)
    {
        using (new RapidEE.Services.Verification.ThreadErrorModeScope())
        {
            try
            {
                // For example "C:\bin\*.exe" splits into directory "C:\bin" and pattern "*.exe". A
                // bare name or a root leaves one side empty and returns false.
                string? directory = System.IO.Path.GetDirectoryName(value);
                string pattern = System.IO.Path.GetFileName(value);

                if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(pattern))
                {
                    return false;
                }

                return System.IO.Directory.EnumerateFileSystemEntries(directory, pattern).Any();
            }
            catch (Exception exception) when (
                exception is System.IO.IOException or
                UnauthorizedAccessException or
                System.Security.SecurityException or
                ArgumentException or
                NotSupportedException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Replace single backslash with double backslash.
    /// </summary>
    public static string DoubleBackSlash(string text)
    {
        // For example C:\A becomes C:\\A.
        return text.Replace("\\", "\\\\");
    }
}
