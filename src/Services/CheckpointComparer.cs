namespace RapidEE.Services;

/// <summary>
/// Tells whether two snapshots hold the same content in both trees. Selections and verification
/// flags are left out; otherwise every selection move or verification pass would look like an edit.
/// </summary>
internal static class CheckpointComparer
{
    public static bool Equals(UndoSnapshot? x, UndoSnapshot? y)
    {
        if (x is null || y is null)
        {
            return x is null && y is null;
        }
        return x.SystemCheckpoint.HasSameContent(y.SystemCheckpoint) &&
               x.UserCheckpoint.HasSameContent(y.UserCheckpoint);
    }
}
