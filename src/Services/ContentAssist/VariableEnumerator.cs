/*
 * Gathers the variable names that start with a prefix from the system and user sources, merges
 * them without case-insensitive duplicates, and sorts the result ignoring case.
 */
using System;
using System.Collections.Generic;

namespace RapidEE.Services.ContentAssist;

public static class VariableEnumerator
{
    public static IReadOnlyList<string> Enumerate(
        string prefix,
        IVariableSource? sysTree,
        IVariableSource? userTree)
    {
        // An empty prefix, as right after a lone "%", returns no names.
        if (string.IsNullOrEmpty(prefix))
        {
            return Array.Empty<string>();
        }

        // If both sources hold a name that differs only in letter case, the system spelling is
        // kept because it is added first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        AddNames(sysTree, prefix, seen, result);
        AddNames(userTree, prefix, seen, result);

        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    private static void AddNames(
        IVariableSource? source,
        string prefix,
        HashSet<string> seen,
        List<string> result)
    {
        if (source == null)
        {
            return;
        }

        foreach (string name in source.GetVariableNamesStartingWith(prefix))
        {
            if (seen.Add(name))
            {
                result.Add(name);
            }
        }
    }
}
