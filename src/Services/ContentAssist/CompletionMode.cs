namespace RapidEE.Services.ContentAssist;

/// <summary>
/// What the text at the caret is completed as.
/// </summary>
public enum CompletionMode
{
    None,
    Path,
    Variable
}
