namespace RapidEE.Models;

/// <summary>
/// The registry kind of a variable: REG_SZ or REG_EXPAND_SZ.
/// </summary>
public enum VariableType
{
    String,
    ExpandString
}
