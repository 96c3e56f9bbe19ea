namespace RapidEE.Models;

/// <summary>
/// Which tree a variable comes from; user variables resolve on top of the system ones.
/// </summary>
public enum VariableTreeKind
{
    System,
    User
}
