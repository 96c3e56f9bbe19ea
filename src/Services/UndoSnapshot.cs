using RapidEE.Models;

namespace RapidEE.Services;

/// <summary>
/// One history step: both trees' content plus the selections before and after the change. The
/// After selections are the ones shown once the snapshot is restored.
/// </summary>
public sealed record UndoSnapshot(
    TreeCheckpoint SystemCheckpoint,
    TreeCheckpoint UserCheckpoint,
    TreeSelection SysSelectionBefore,
    TreeSelection UserSelectionBefore,
    TreeSelection SysSelectionAfter,
    TreeSelection UserSelectionAfter)
{
    public UndoSnapshot WithSelections(
        TreeSelection sysBefore,
        TreeSelection userBefore,
        TreeSelection sysAfter,
        TreeSelection userAfter) =>
        this with
        {
            SysSelectionBefore = sysBefore,
            UserSelectionBefore = userBefore,
            SysSelectionAfter = sysAfter,
            UserSelectionAfter = userAfter
        };

    /// <summary>
    /// Fresh copies on every read: RestoreFrom inserts the instances it gets into the live list.
    /// </summary>
    public List<EnvironmentVariable> SystemVariables => SystemCheckpoint.CreateVariables();

    public List<EnvironmentVariable> UserVariables => UserCheckpoint.CreateVariables();

    public string? FocusedSysVariable => SysSelectionAfter.VariableName;

    public int? FocusedSysValueIndex => SysSelectionAfter.ValueIndex;

    public string? FocusedUserVariable => UserSelectionAfter.VariableName;

    public int? FocusedUserValueIndex => UserSelectionAfter.ValueIndex;
}
