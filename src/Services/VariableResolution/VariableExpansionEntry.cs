using System;
using System.Collections.Generic;
using System.Linq;
using RapidEE.Models;

namespace RapidEE.Services.VariableResolution;

/// <summary>
/// One variable's contribution to %VAR% expansion, with its value already combined.
/// </summary>
internal sealed record VariableExpansionEntry(string Name, string CombinedValue, VariableType VariableType)
{
    /// <summary>
    /// A null sequence gives an empty result, and the projection runs lazily.
    /// </summary>
    public static IEnumerable<VariableExpansionEntry> Project<TSource>(
        IEnumerable<TSource>? variables,
        Func<TSource, VariableExpansionEntry> toEntry)
        => variables is null ? [] : variables.Select(toEntry);
}
