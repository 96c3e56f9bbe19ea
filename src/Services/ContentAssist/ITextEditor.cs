namespace RapidEE.Services.ContentAssist;

/// <summary>
/// The text box a completion writes into.
/// </summary>
public interface ITextEditor
{
    string Text { get; set; }

    int CaretIndex { get; set; }
}
