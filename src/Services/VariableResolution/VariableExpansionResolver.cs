/*
 * Expands %NAME% references in expandable variable values against one lookup table per tree. The
 * constructor builds the system table from system String values, then system ExpandString values
 * in input order, each expanded against what came before. The user table starts as a copy of the
 * system table and is layered over it the same way, so user names override system ones. Resolve
 * then expands a single value in one pass against the finished table, hiding Expand variables of
 * the same tree that do not come before the variable being resolved.
 */
using RapidEE.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RapidEE.Services.VariableResolution;

internal sealed class VariableExpansionResolver
{
    /// <summary>
    /// Case-insensitive name-to-value tables; Expand entries already hold expanded text, so Resolve
    /// never needs more than one pass.
    /// </summary>
    private readonly Dictionary<string, string> _systemVisible;
    private readonly Dictionary<string, string> _userVisible;
    /// <summary>
    /// Index of each ExpandString variable among its tree's Expand variables in input order; names
    /// absent here are always visible to IsVisible.
    /// </summary>
    private readonly Dictionary<string, int> _systemExpandOrder;
    private readonly Dictionary<string, int> _userExpandOrder;

    public VariableExpansionResolver(
        IEnumerable<VariableExpansionEntry> systemVariables,
        IEnumerable<VariableExpansionEntry> userVariables)
    {
        var systemList = AsList(systemVariables);
        var userList = AsList(userVariables);

        _systemVisible = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in systemList)
        {
            if (variable.VariableType == VariableType.String)
                _systemVisible[variable.Name] = variable.CombinedValue;
        }

        _systemExpandOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in systemList)
        {
            if (variable.VariableType != VariableType.ExpandString) continue;
            // Registry order, never UI sort order, decides which variable shadows which.
            _systemExpandOrder[variable.Name] = _systemExpandOrder.Count;
            // Only String values and earlier Expand values are in the table yet, so a reference to
            // a later Expand variable stays literal unless a String variable of that name exists.
            _systemVisible[variable.Name] = Expand(variable.CombinedValue, _systemVisible, AlwaysVisible);
        }

        // A copy, so user entries shadow system ones without altering the system table.
        _userVisible = new Dictionary<string, string>(_systemVisible, StringComparer.OrdinalIgnoreCase);
        foreach (var variable in userList)
        {
            if (variable.VariableType == VariableType.String)
                _userVisible[variable.Name] = variable.CombinedValue;
        }

        _userExpandOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in userList)
        {
            if (variable.VariableType != VariableType.ExpandString) continue;
            _userExpandOrder[variable.Name] = _userExpandOrder.Count;
            _userVisible[variable.Name] = Expand(variable.CombinedValue, _userVisible, AlwaysVisible);
        }
    }

    /// <summary>
    /// Only ExpandString values containing a percent sign are scanned; Resolve returns all other
    /// values unchanged, including null or empty ones.
    /// </summary>
    internal static bool NeedsExpansion(string? value, VariableType variableType)
        => variableType == VariableType.ExpandString &&
           !string.IsNullOrEmpty(value) &&
           value.Contains('%');

    public string Resolve(string variableName, string value, VariableType variableType, VariableTreeKind sourceTreeKind)
    {
        if (!NeedsExpansion(value, variableType))
            return value;

        return sourceTreeKind == VariableTreeKind.User
            ? Expand(value, _userVisible, name => IsVisible(name, _userExpandOrder, variableName))
            : Expand(value, _systemVisible, name => IsVisible(name, _systemExpandOrder, variableName));
    }

    /// <summary>
    /// Materialized once because the constructor enumerates each list twice.
    /// </summary>
    private static IReadOnlyList<VariableExpansionEntry> AsList(IEnumerable<VariableExpansionEntry> entries)
        => entries as IReadOnlyList<VariableExpansionEntry> ?? [.. entries];

    // A named Expand variable expands only if it precedes this one.
    private static bool IsVisible(string name, Dictionary<string, int> expandOrder, string self)
        => !expandOrder.TryGetValue(name, out var visibleFrom) ||
           (!expandOrder.TryGetValue(self, out var order) || visibleFrom < order);

    private static readonly Func<string, bool> AlwaysVisible = _ => true;

    /// <summary>
    /// Unclosed, empty, hidden or unknown tokens stay literal. For "50%%PATH%", it appends "50",
    /// finds an empty name, emits one "%" and restarts at the second percent, then replaces PATH,
    /// giving "50%" plus PATH's value. For "a%b", it gives "a%b".
    /// </summary>
    private static string Expand(
        string value,
        IReadOnlyDictionary<string, string> variables,
        Func<string, bool> isVisible)
    {
        var result = new StringBuilder(value.Length);
        var remainder = value.AsSpan();
        while (remainder.IndexOf('%') is var start and >= 0)
        {
            result.Append(remainder[..start]);
            remainder = remainder[(start + 1)..];

            var length = remainder.IndexOf('%');
            var name = length < 0 ? string.Empty : remainder[..length].ToString();
            if (length < 0 || name.Length == 0 || !isVisible(name) ||
                !variables.TryGetValue(name, out var replacement))
            {
                // The next token may start at this percent.
                result.Append('%');
                continue;
            }
            result.Append(replacement);
            // Skips the name and its closing percent.
            remainder = remainder[(length + 1)..];
        }
        return result.Append(remainder).ToString();
    }
}
