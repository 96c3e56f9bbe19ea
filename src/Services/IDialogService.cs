/*
 * Declares one operation: showing an error message with an optional title.
 */
namespace RapidEE.Services;

public interface IDialogService
{
    void ShowError(string message, string? title = null);
}
