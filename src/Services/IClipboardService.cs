/*
 * Declares clipboard access for plain text and for a variable's name, values and type, plus a
 * change event.
 */
using RapidEE.Models;

namespace RapidEE.Services;

public interface IClipboardService
{
    event EventHandler? Changed;

    bool ContainsText { get; }

    bool ContainsVariable { get; }

    string? GetText();

    ClipboardVariableFormat.VariableData? GetVariable();

    void SetText(string text);

    void SetVariable(string name, List<string> values, VariableType type);
}
