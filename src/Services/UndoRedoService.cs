namespace RapidEE.Services;

/// <summary>
/// A linear undo history of snapshots with a current position, plus the content each tree had when
/// it was last saved. A tree counts as modified while its current content differs from that saved
/// content, so undoing back to the saved state makes it unmodified again.
/// </summary>
public sealed class UndoRedoService
{
    private readonly List<UndoSnapshot> _snapshots = [];
    private int _index = -1;
    private TreeCheckpoint? _savedSystem;
    private TreeCheckpoint? _savedUser;

    public UndoSnapshot? Current => _index >= 0 ? _snapshots[_index] : null;

    public bool CanUndo => _index > 0;

    public bool CanRedo => _index < _snapshots.Count - 1;

    public bool IsSysModified => IsModifiedFrom(_savedSystem, Current?.SystemCheckpoint);

    public bool IsUserModified => IsModifiedFrom(_savedUser, Current?.UserCheckpoint);

    public bool IsModified => IsSysModified || IsUserModified;

    /// <summary>
    /// A new step drops whatever could still be redone.
    /// </summary>
    public void Commit(UndoSnapshot snapshot)
    {
        _snapshots.RemoveRange(_index + 1, _snapshots.Count - _index - 1);
        _snapshots.Add(snapshot);
        _index++;
    }

    /// <summary>
    /// The coordinator calls this only while there is a current step.
    /// </summary>
    public void ReplaceCurrent(UndoSnapshot snapshot) => _snapshots[_index] = snapshot;

    /// <summary>
    /// Drops the current step and everything after it; the step before becomes current. The first
    /// snapshot is the baseline and is never dropped.
    /// </summary>
    public void DiscardCurrent()
    {
        if (_index <= 0)
        {
            return;
        }
        _snapshots.RemoveRange(_index, _snapshots.Count - _index);
        _index--;
    }

    public UndoSnapshot? Undo()
    {
        if (!CanUndo)
        {
            return null;
        }
        _index--;
        return Current;
    }

    public UndoSnapshot? Redo()
    {
        if (!CanRedo)
        {
            return null;
        }
        _index++;
        return Current;
    }

    /// <summary>
    /// Makes the snapshot the only step. Without any save yet, it also becomes the saved content,
    /// as the first baseline is what was loaded.
    /// </summary>
    public void Reset(UndoSnapshot snapshot, bool markSaved)
    {
        _snapshots.Clear();
        _snapshots.Add(snapshot);
        _index = 0;
        if (markSaved || _savedSystem is null || _savedUser is null)
        {
            MarkAsSaved(HistoryScope.Both);
        }
    }

    public void MarkAsSaved(HistoryScope scope)
    {
        if (Current is not { } current)
        {
            return;
        }
        if (scope is HistoryScope.System or HistoryScope.Both)
        {
            _savedSystem = current.SystemCheckpoint;
        }
        if (scope is HistoryScope.User or HistoryScope.Both)
        {
            _savedUser = current.UserCheckpoint;
        }
    }

    private static bool IsModifiedFrom(TreeCheckpoint? saved, TreeCheckpoint? current) =>
        saved is not null && current is not null && !saved.HasSameContent(current);
}
