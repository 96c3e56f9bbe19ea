/*
 * Declares how callers group tree mutations into named history steps: an explicit transaction, a
 * wrapped action or function, and variants tied to inline targets being created, edited or
 * cancelled. It also declares an event for history changes.
 */
namespace RapidEE.Services;

/// <summary>
/// Runs tree mutations as undoable history steps.
/// </summary>
public interface IHistoryTransactions
{
    event EventHandler? HistoryChanged;

    IHistoryTransaction Begin(string name);

    void Mutate(string name, Action mutation);

    T Mutate<T>(string name, Func<T> mutation);

    void MutateCreated(string name, Action mutation, Func<InlineTarget> target);

    void MutateInline(string name, InlineTarget target, Action mutation);

    void MutateInlineCreated(string name, InlineTarget target, InlineTarget nextPending, Action mutation);

    void CancelInlineCreation(InlineTarget target, Action remove);
}
