using RapidEE.Models;

namespace RapidEE.Services;

/// <summary>
/// Identifies the target of an inline edit by object identity.
/// </summary>
public sealed record InlineTarget(object Tree, EnvironmentVariable Variable, VariableValue? Value)
{
    /// <summary>
    /// Compares by reference identity, not by record value equality. A null Value on either side
    /// matches any value of the same variable in the same tree.
    /// </summary>
    public bool Matches(InlineTarget other) =>
        ReferenceEquals(Tree, other.Tree) &&
        ReferenceEquals(Variable, other.Variable) &&
        // Values match when they are the same slot or when either side has no value.
        (ReferenceEquals(Value, other.Value) || Value is null || other.Value is null);
}
