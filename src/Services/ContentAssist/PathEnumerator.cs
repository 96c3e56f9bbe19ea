/*
 * Lists directory and file names that complete the last segment of a typed path. The part before
 * the last separator is expanded through the variable resolver and must be an existing directory.
 * Entries in that directory whose names start with the rest of the text, ignoring case, are
 * collected, directories first and then files, each group sorted and all capped at MaxResults. Any
 * failure, such as an unresolvable variable or an access error, gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RapidEE.Services.ContentAssist;

public static class PathEnumerator
{
    public const int MaxResults = 50;

    public static IReadOnlyList<string> Enumerate(
        string prefix,
        Func<string, string?>? variableResolver = null)
    {
        if (string.IsNullOrEmpty(prefix))
        {
            return Array.Empty<string>();
        }

        string normalized = prefix.Replace('/', '\\');
        int slashPos = normalized.LastIndexOf('\\');
        if (slashPos < 0)
        {
            return Array.Empty<string>();
        }

        // Example: "C:\Win" splits into dir "C:" and partial "Win".
        string dir = normalized.Substring(0, slashPos);
        string partial = normalized.Substring(slashPos + 1);

        if (dir.Length == 2 && dir[1] == ':')
        {
            // "C:" means the current directory on that drive, not C:\.
            dir += "\\";
        }
        else if (dir.Length == 0)
        {
            // Text that starts with a separator, such as "\foo", gets no suggestions.
            return Array.Empty<string>();
        }

        string? resolved = ResolveVariables(dir, variableResolver);
        if (resolved == null)
        {
            return Array.Empty<string>();
        }

        if (!Directory.Exists(resolved))
        {
            return Array.Empty<string>();
        }

        List<string> dirsAll;
        List<string> filesAll;
        try
        {
            // The scan stops after 100 matches in enumeration order: directories first, with files
            // filling the rest. Sorting and the MaxResults cap come afterwards.
            dirsAll      = GetMatchingNames(Directory.EnumerateDirectories(resolved), partial, limit: 100);
            filesAll     = GetMatchingNames(Directory.EnumerateFiles(resolved), partial, limit: 100 - dirsAll.Count);
        }
        catch
        {
            // Enumeration errors, such as a directory that cannot be read, yield no suggestions
            // instead of propagating.
            return Array.Empty<string>();
        }

        dirsAll.Sort(StringComparer.OrdinalIgnoreCase);
        filesAll.Sort(StringComparer.OrdinalIgnoreCase);

        var result = new List<string>(Math.Min(MaxResults, dirsAll.Count + filesAll.Count));
        AddUntilLimit(result, dirsAll);
        AddUntilLimit(result, filesAll);
        return result;
    }

    private static void AddUntilLimit(List<string> result, IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            if (result.Count >= MaxResults)
            {
                return;
            }

            result.Add(name);
        }
    }

    private static List<string> GetMatchingNames(IEnumerable<string> entries, string partial, int limit)
    {
        if (limit <= 0)
        {
            return new List<string>();
        }

        var matches = new List<string>();
        foreach (var path in entries)
        {
            // Only the final name is compared and returned, not the full path.
            string name = Path.GetFileName(path);
            if (partial.Length > 0 && !name.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            matches.Add(name);
            if (matches.Count >= limit)
            {
                break;
            }
        }
        return matches;
    }

    /// <summary>
    /// Returns null when expansion is impossible: no resolver, an unclosed '%', an empty "%%" name,
    /// an unknown variable, or a '%' left in the result. Example: "%TEMP%\sub" with TEMP resolving
    /// to "C:\T" gives "C:\T\sub".
    /// </summary>
    private static string? ResolveVariables(string value, Func<string, string?>? variableResolver)
    {
        if (value.IndexOf('%') < 0)
        {
            return value;
        }

        if (variableResolver == null)
        {
            return null;
        }

        var result = new StringBuilder(value.Length);
        int pos = 0;
        while (pos < value.Length)
        {
            int start = value.IndexOf('%', pos);
            if (start < 0)
            {
                result.Append(value, pos, value.Length - pos);
                break;
            }

            int end = value.IndexOf('%', start + 1);
            if (end < 0)
            {
                return null;
            }

            result.Append(value, pos, start - pos);
            string name = value[(start + 1)..end];
            if (name.Length == 0)
            {
                return null;
            }

            string? replacement = variableResolver(name);
            if (replacement == null)
            {
                return null;
            }

            result.Append(replacement);
            pos = end + 1;
        }

        string resolved = result.ToString();
        // Replacements are not expanded again, so a '%' that a variable brings in makes the whole
        // result invalid.
        return resolved.Contains('%') ? null : resolved;
    }
}
