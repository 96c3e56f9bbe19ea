/*
 * Turns batches of state changes into undo checkpoints. Begin snapshots the state on the outermost
 * entry. When that scope ends, the live state is either rolled back or compared with the snapshot
 * and committed. A depth counter lets scopes nest, so only the outermost Begin and End touch
 * history. A target recorded after creating an item lets the next matching inline edit replace the
 * creation checkpoint, so creation and first edit undo together.
 */
namespace RapidEE.Services;

/// <summary>
/// Groups mutations into undoable history checkpoints and coalesces consecutive inline edits
/// of the same target into one checkpoint.
/// </summary>
public sealed class HistoryTransactionCoordinator : IHistoryTransactions
{
    private readonly UndoRedoService _history;
    private readonly Func<UndoSnapshot> _capture;
    private readonly Action<UndoSnapshot> _restore;
    private readonly Func<IDisposable>? _selectionGate;
    private int _depth;
    private bool _completed;
    private bool _coalesce;
    private UndoSnapshot? _before;
    private InlineTarget? _pending;

    public event EventHandler? HistoryChanged;

    public HistoryTransactionCoordinator(
        UndoRedoService history,
        Func<UndoSnapshot> capture,
        Action<UndoSnapshot> restore,
        Func<IDisposable>? selectionGate = null)
    {
        _history = history;
        _capture = capture;
        _restore = restore;
        _selectionGate = selectionGate;
    }

    public IHistoryTransaction Begin(string name)
    {
        if (_depth++ == 0)
        {
            _before = _capture();
            _completed = false;
            _coalesce = false;
            // If the live state no longer equals the current checkpoint, history is reset to the
            // live state, unsaved, so the new checkpoint builds on what is actually shown.
            if (_history.Current is null || !CheckpointComparer.Equals(_history.Current, _before))
            {
                _history.Reset(_before, false);
            }
        }

        return new Scope(this);
    }

    /// <summary>
    /// The selection gate is taken before the transaction and released after it, so End's capture,
    /// restore and commit all run inside the gate.
    /// </summary>
    public void Mutate(string name, Action mutation)
    {
        using (_selectionGate?.Invoke())
        using (IHistoryTransaction transaction = Begin(name))
        {
            mutation();
            transaction.Complete();
        }
    }

    public T Mutate<T>(string name, Func<T> mutation)
    {
        using (_selectionGate?.Invoke())
        using (IHistoryTransaction transaction = Begin(name))
        {
            T result = mutation();
            transaction.Complete();
            return result;
        }
    }

    /// <summary>
    /// The target is recorded after the commit, so the next matching inline edit merges into this
    /// creation checkpoint.
    /// </summary>
    public void MutateCreated(string name, Action mutation, Func<InlineTarget> target)
    {
        Mutate(name, mutation);
        _pending = target();
    }

    public void MutateInline(string name, InlineTarget target, Action mutation)
    {
        using (_selectionGate?.Invoke())
        using (IHistoryTransaction transaction = Begin(name))
        {
            // This is set after Begin because the outermost Begin clears it. Dropping the pending
            // target afterwards ends the merge chain.
            _coalesce = _pending?.Matches(target) ?? false;
            mutation();
            transaction.Complete();
            _pending = null;
        }
    }

    public void MutateInlineCreated(string name, InlineTarget target, InlineTarget nextPending, Action mutation)
    {
        using (_selectionGate?.Invoke())
        {
            // Runs before Begin so that a matching creation checkpoint already equals the live
            // state and Begin does not reset history.
            SynchronizePendingCheckpoint(target);
            using IHistoryTransaction transaction = Begin(name);
            _coalesce = _pending?.Matches(target) ?? false;
            mutation();
            transaction.Complete();
            _pending = _coalesce ? nextPending : null;
        }
    }

    private void SynchronizePendingCheckpoint(InlineTarget target)
    {
        if (_pending?.Matches(target) != true || _history.Current is null)
        {
            return;
        }

        UndoSnapshot current = _history.Current;
        UndoSnapshot captured = _capture();
        if (CheckpointComparer.Equals(current, captured))
        {
            return;
        }

        // Takes the live data but keeps the checkpoint's selections.
        _history.ReplaceCurrent(captured.WithSelections(
            current.SysSelectionBefore,
            current.UserSelectionBefore,
            current.SysSelectionAfter,
            current.UserSelectionAfter));
    }

    public void CancelInlineCreation(InlineTarget target, Action remove)
    {
        using (_selectionGate?.Invoke())
        {
            // Without a matching pending creation, only the item is removed. With one, the
            // creation checkpoint is also discarded so that undo does not step back into the
            // cancelled creation.
            if (_pending?.Matches(target) != true)
            {
                remove();
                RaiseHistoryChanged();
                return;
            }

            remove();
            _history.DiscardCurrent();
            _pending = null;
            RaiseHistoryChanged();
        }
    }

    public UndoSnapshot? Undo()
    {
        // Undo and Redo both clear the pending target, so a later inline edit cannot merge into a
        // checkpoint that is no longer current.
        _pending = null;
        UndoSnapshot? current = _history.Current;
        UndoSnapshot? previous = _history.Undo();
        if (previous is null || current is null)
        {
            return null;
        }

        // The restored snapshot takes the undone checkpoint's before-selections as its
        // after-selections, so the selection returns to where it was before the undone change.
        _restore(previous.WithSelections(
            previous.SysSelectionBefore,
            previous.UserSelectionBefore,
            current.SysSelectionBefore,
            current.UserSelectionBefore));
        RaiseHistoryChanged();
        return previous;
    }

    public UndoSnapshot? Redo()
    {
        _pending = null;
        UndoSnapshot? next = _history.Redo();
        if (next is null)
        {
            return null;
        }

        _restore(next);
        RaiseHistoryChanged();
        return next;
    }

    public void Reset(bool markSaved)
    {
        _pending = null;
        _history.Reset(_capture(), markSaved);
        RaiseHistoryChanged();
    }

    private void RaiseHistoryChanged() => HistoryChanged?.Invoke(this, EventArgs.Empty);

    private void End(bool complete)
    {
        // The outermost scope ends last, so its completion decides: a completed nested scope
        // does not commit an outer transaction that failed.
        _completed = complete;
        if (--_depth != 0)
        {
            return;
        }

        UndoSnapshot before = _before!;
        // A scope disposed without Complete restores the Begin snapshot and raises no event.
        if (!_completed)
        {
            _restore(before);
            return;
        }

        // The checkpoint starts from the selection recorded at Begin and ends with the live
        // selection.
        UndoSnapshot captured = _capture();
        UndoSnapshot after = captured.WithSelections(
            before.SysSelectionAfter,
            before.UserSelectionAfter,
            captured.SysSelectionAfter,
            captured.UserSelectionAfter);
        // If the comparer finds no change since Begin, no checkpoint is added and no event is
        // raised.
        if (CheckpointComparer.Equals(before, after))
        {
            return;
        }

        // Merging keeps the existing checkpoint's before-selections, so undoing the merged edits
        // returns to the selection from before the first of them.
        if (_coalesce && _history.CanUndo)
        {
            _history.ReplaceCurrent(after.WithSelections(
                _history.Current!.SysSelectionBefore,
                _history.Current!.UserSelectionBefore,
                after.SysSelectionAfter,
                after.UserSelectionAfter));
        }
        else
        {
            _history.Commit(after);
        }

        RaiseHistoryChanged();
    }

    private sealed class Scope(HistoryTransactionCoordinator owner) : IHistoryTransaction
    {
        private HistoryTransactionCoordinator? _owner = owner;
        private bool _complete;

        public void Complete() => _complete = true;

        public void Dispose()
        {
            // Exchange makes a repeated Dispose a no-op, so the depth drops only once per scope.
            HistoryTransactionCoordinator? coordinator = Interlocked.Exchange(ref _owner, null);
            coordinator?.End(_complete);
        }
    }
}
