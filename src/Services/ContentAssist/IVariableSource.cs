namespace RapidEE.Services.ContentAssist;

/// <summary>
/// Variable names and values offered to completion.
/// </summary>
public interface IVariableSource
{
    IReadOnlyList<string> GetVariableNamesStartingWith(string prefix);

    string? ResolveVariable(string name);
}
