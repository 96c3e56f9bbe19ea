using RapidEE.Models;

namespace RapidEE.Services;

/// <summary>
/// A copy of one tree's variables, taken for the undo history. Later edits of the live variables
/// cannot reach it, and every read hands out new copies, so a restored tree never shares instances
/// with the history.
/// </summary>
public sealed class TreeCheckpoint
{
    private readonly IReadOnlyList<EnvironmentVariable> _variables;

    private TreeCheckpoint(IReadOnlyList<EnvironmentVariable> variables)
    {
        _variables = variables;
    }

    public static TreeCheckpoint From(IEnumerable<EnvironmentVariable> variables) => new([.. variables.Select(Copy)]);

    public List<EnvironmentVariable> CreateVariables() => [.. _variables.Select(Copy)];

    /// <summary>
    /// Compares names, types, read-only and excluded flags and value texts in order. Verification
    /// flags change in the background and do not count.
    /// </summary>
    internal bool HasSameContent(TreeCheckpoint other)
    {
        if (_variables.Count != other._variables.Count)
        {
            return false;
        }
        for (var i = 0; i < _variables.Count; i++)
        {
            var a = _variables[i];
            var b = other._variables[i];
            if (a.Name != b.Name || a.VariableType != b.VariableType || a.IsReadOnly != b.IsReadOnly ||
                a.IsExcluded != b.IsExcluded ||
                !a.Values.Select(v => v.Text).SequenceEqual(b.Values.Select(v => v.Text), StringComparer.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Clone leaves out the special-handling flags, so they are carried over here; a variable
    /// brought back by undo then still shows them. SetSpecialHandling recomputes IsExcluded, so the
    /// copied flag is put back afterwards.
    /// </summary>
    private static EnvironmentVariable Copy(EnvironmentVariable source)
    {
        var copy = (EnvironmentVariable)source.Clone();
        copy.SetSpecialHandling(!source.IsValueSplittingDisabled, !source.IsPathCheckingDisabled);
        copy.SetIsExcluded(source.IsExcluded);
        return copy;
    }
}
