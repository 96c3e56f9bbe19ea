using System.Windows.Controls;

namespace RapidEE.Views.Controls;

/// <summary>
/// Adds completion to the inline value editor while it is open.
/// </summary>
public interface IInlineCompletionService
{
    void Attach(TextBox textBox, bool isExpandable);

    void Detach(TextBox textBox);
}
