/*
 * Runs every mutation or removal directly, with no snapshots, checkpoints or merging.
 */
namespace RapidEE.Services;

/// <summary>
/// No-op transaction runner for callers without history.
/// </summary>
internal sealed class PassthroughHistoryTransactions : IHistoryTransactions
{
    /// <summary>
    /// The empty accessors discard subscriptions, and the event is never raised.
    /// </summary>
    public event EventHandler? HistoryChanged { add { } remove { } }

    private PassthroughHistoryTransactions() { }
    /// <summary>
    /// A single shared instance; the private constructor prevents any others.
    /// </summary>
    public static readonly PassthroughHistoryTransactions Instance = new();

    /// <summary>
    /// Begin returns a shared scope whose Complete and Dispose do nothing, so leaving a scope
    /// incomplete rolls nothing back.
    /// </summary>
    public IHistoryTransaction Begin(string name) => EmptyTransaction.Instance;
    public void Mutate(string name, Action mutation) => mutation();
    public T Mutate<T>(string name, Func<T> mutation) => mutation();
    /// <summary>
    /// Target delegates and inline targets are ignored, and MutateCreated never calls target.
    /// </summary>
    public void MutateCreated(string name, Action mutation, Func<InlineTarget> target) => mutation();
    public void MutateInline(string name, InlineTarget target, Action mutation) => mutation();
    public void MutateInlineCreated(string name, InlineTarget target, InlineTarget nextPending, Action mutation) => mutation();
    public void CancelInlineCreation(InlineTarget target, Action remove) => remove();

    private sealed class EmptyTransaction : IHistoryTransaction
    {
        public static readonly EmptyTransaction Instance = new();
        public void Complete() { }
        public void Dispose() { }
    }
}
