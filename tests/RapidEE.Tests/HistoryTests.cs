/*
 * Exercises VariableTreeViewModel edits through the Trees fixture, whose history coordinator
 * snapshots both trees. The tests cover loading and sorting, undo and redo with the selection
 * restored, and inline creation merging with its first edit into one step. They also cover
 * splitting, rename checks, deletion and cleanup, add-or-replace rules, modified flags per tree
 * against the saved point, and leaving read-only variables out of a save. The fixture resets
 * history after loading, so the first undoable step is always the test's own edit.
 */
using RapidEE.Helpers;
using RapidEE.Models;
using RapidEE.Services;

namespace RapidEE.Tests;

public class HistoryTests
{
    private const VariableType Str = VariableType.String;
    private const VariableType Exp = VariableType.ExpandString;

    /// <summary>
    /// Path is REG_EXPAND_SZ with two values; alpha and Zeta are single-valued REG_SZ; TEMP is the
    /// only user variable.
    /// </summary>
    private static Trees Create(ExclusionService? exclusions = null) => new(
        [("Path", @"C:\a;C:\b", Exp), ("alpha", "one", Str), ("Zeta", "z", Str)],
        [("TEMP", @"C:\temp", Str)],
        exclusions);

    [Fact]
    public void LoadSortsIgnoringCaseAndAppendsReadOnlyVariablesWhereTheRegistryHasNone()
    {
        var environment = new Dictionary<string, string>
        {
            ["SystemRoot"] = @"C:\Windows",
            ["ProgramData"] = @"C:\ProgramData",
        };
        // The registry spells PROGRAMDATA in upper case; the environment lookup knows SystemRoot
        // and ProgramData.
        var trees = new Trees(
            [("Path", "p", Str), ("alpha", "a", Str), ("PROGRAMDATA", @"D:\Data", Str)],
            [],
            environment: name => environment.GetValueOrDefault(name));

        // The list is sorted ignoring case, so alpha comes before Path. SystemRoot has no registry
        // value, so it is added read-only from the environment. ProgramData matches PROGRAMDATA
        // ignoring case, so the registry entry stays writable with its own value.
        Assert.Equal(["alpha", "Path", "PROGRAMDATA", "SystemRoot"], trees.Sys.Variables.Select(v => v.Name));
        var systemRoot = trees.SysVar("SystemRoot");
        Assert.True(systemRoot.IsReadOnly);
        Assert.Equal(@"C:\Windows", systemRoot.GetCombinedValue());
        var programData = trees.SysVar("PROGRAMDATA");
        Assert.False(programData.IsReadOnly);
        Assert.Equal(@"D:\Data", programData.GetCombinedValue());
    }

    [Fact]
    public void UndoRestoresContentAndSelectionAndRedoBringsTheEditBack()
    {
        var trees = Create();
        var alpha = trees.SysVar("alpha");
        trees.Sys.SelectedVariable = alpha;

        // A new variable starts with one empty value and becomes the selection, so AddValue
        // appends to it, giving an empty value and second.
        var beta = trees.Sys.AddVariable("beta", Str);
        trees.Sys.AddValue("second");
        Assert.Equal(["", "second"], Trees.Texts(beta));

        // Each edit is one step. The first undo removes only second and selects beta with its
        // first value. The second undo removes beta and returns the selection to alpha with no
        // value.
        trees.History.Undo();
        Assert.Equal([""], Trees.Texts(trees.SysVar("beta")));
        Assert.Equal("beta", trees.Sys.SelectedVariable!.Name);
        Assert.Same(trees.Sys.SelectedVariable.Values[0], trees.Sys.SelectedValue);

        trees.History.Undo();
        Assert.DoesNotContain(trees.Sys.Variables, v => v.Name == "beta");
        Assert.Same(alpha, trees.Sys.SelectedVariable);
        Assert.Null(trees.Sys.SelectedValue);
        // The fixture reset the history, so nothing is left to undo.
        Assert.False(trees.UndoRedo.CanUndo);

        // Redo reapplies both steps and restores the selection recorded after the second one.
        trees.History.Redo();
        trees.History.Redo();
        Assert.Equal(["", "second"], Trees.Texts(trees.SysVar("beta")));
        Assert.Equal("second", trees.Sys.SelectedValue!.Text);
        Assert.False(trees.UndoRedo.CanRedo);
    }

    [Fact]
    public void AVariableBroughtBackByUndoIsNotSharedWithTheHistory()
    {
        var trees = Create();
        trees.Sys.SelectedVariable = trees.SysVar("alpha");
        // Undo restores alpha from a history checkpoint. Editing the restored object and undoing
        // again still yields one, so the restored variable is separate from what the history
        // keeps.
        trees.Sys.DeleteSelected();
        trees.History.Undo();

        var alpha = trees.SysVar("alpha");
        trees.Sys.CommitInlineValueEdit(alpha, alpha.Values[0], "changed");
        trees.History.Undo();

        Assert.Equal(["one"], Trees.Texts(trees.SysVar("alpha")));
    }

    [Fact]
    public void InlineEditSplitsOnlySplitVariables()
    {
        var exclusions = new ExclusionService();
        exclusions.SetBehavior("alpha", isSplit: false, isCheck: true);
        var trees = Create(exclusions);

        var path = trees.SysVar("Path");
        // Path splits on semicolons: the edited second value becomes two values, and the last
        // value created is returned.
        var last = trees.Sys.CommitInlineValueEdit(path, path.Values[1], @"C:\x;C:\y");
        Assert.Equal([@"C:\a", @"C:\x", @"C:\y"], Trees.Texts(path));
        Assert.Same(path.Values[2], last);

        var alpha = trees.SysVar("alpha");
        // alpha is marked not split, so its text is kept whole.
        trees.Sys.CommitInlineValueEdit(alpha, alpha.Values[0], "x;y");
        Assert.Equal(["x;y"], Trees.Texts(alpha));
    }

    [Fact]
    public void InlineEditsOfANewVariableOrValueCoalesceWithItsCreation()
    {
        var trees = Create();
        var before = trees.Sys.Variables.Select(v => v.Name).ToList();

        // The window's Add Variable: an unnamed variable, then its name and first value inline.
        var created = trees.Sys.AddVariable(string.Empty, Str);
        // Naming succeeds. Creation, naming and the first value form a single undo step: one undo
        // removes the variable and leaves nothing more to undo.
        Assert.True(trees.Sys.CommitCreatedVariableName(created, "NEWVAR").Success);
        trees.Sys.CommitInlineValueEdit(created, created.Values[0], "value");
        Assert.Equal(["value"], Trees.Texts(trees.SysVar("NEWVAR")));

        trees.History.Undo();
        Assert.Equal(before, trees.Sys.Variables.Select(v => v.Name));
        Assert.False(trees.UndoRedo.CanUndo);

        // The window's Add Value: an empty row, then its text inline.
        var path = trees.SysVar("Path");
        trees.Sys.SelectedVariable = path;
        // Adding an empty row and then typing its text also collapse into one step.
        trees.Sys.AddEmptyValue();
        trees.Sys.CommitInlineValueEdit(path, trees.Sys.SelectedValue!, @"C:\c");
        Assert.Equal([@"C:\a", @"C:\b", @"C:\c"], Trees.Texts(path));

        trees.History.Undo();
        Assert.Equal([@"C:\a", @"C:\b"], Trees.Texts(path));
        Assert.False(trees.UndoRedo.CanUndo);
    }

    [Fact]
    public void CancellingANewValueLeavesNoUndoStep()
    {
        var trees = Create();
        var path = trees.SysVar("Path");
        trees.Sys.SelectedVariable = path;
        trees.Sys.AddEmptyValue();

        // Cancelling removes the empty row and reports true. Because the creation never became a
        // step, CanUndo stays false.
        Assert.True(trees.Sys.CancelInlineCreatedValue(path, trees.Sys.SelectedValue!));
        Assert.Equal([@"C:\a", @"C:\b"], Trees.Texts(path));
        Assert.False(trees.UndoRedo.CanUndo);
    }

    [Fact]
    public void RenameValidatesAndMovesTheVariableToItsSortedPlace()
    {
        var trees = Create();
        var zeta = trees.SysVar("Zeta");

        // A blank name, a name containing =, and a name equal to alpha ignoring case each return a
        // message and leave the name unchanged. The duplicate message quotes the spelling that was
        // asked for.
        Assert.Equal(LocalizationHelper.GetString("VariableNameEmpty"), trees.Sys.RenameVariable(zeta, " "));
        Assert.Equal(LocalizationHelper.GetString("VariableNameInvalid"), trees.Sys.RenameVariable(zeta, "A=B"));
        Assert.Equal(LocalizationHelper.GetString("VariableRenameAlreadyExists", "ALPHA"), trees.Sys.RenameVariable(zeta, "ALPHA"));
        Assert.Equal("Zeta", zeta.Name);

        // Null means success. The renamed variable moves to index 0 because Aardvark sorts before
        // alpha.
        Assert.Null(trees.Sys.CommitInlineVariableRename(zeta, "Aardvark"));
        Assert.Same(zeta, trees.Sys.Variables[0]);
        Assert.Equal("Aardvark", zeta.Name);
    }

    [Fact]
    public void DeleteMoveTypeAndCleanupEditTheSelection()
    {
        var trees = Create();
        var path = trees.SysVar("Path");
        // The edit splits into three values and keeps the empty one between the two semicolons.
        trees.Sys.CommitInlineValueEdit(path, path.Values[1], @"C:\b;c:\A\;;C:\c");
        Assert.Equal([@"C:\a", @"C:\b", @"c:\A\", "", @"C:\c"], Trees.Texts(path));

        trees.Sys.SelectedVariable = path;
        trees.Sys.SelectedValue = path.Values[1];
        // With a value selected, delete removes that value and selects the one that moves into its
        // index.
        trees.Sys.DeleteSelected();
        Assert.Equal([@"C:\a", @"c:\A\", "", @"C:\c"], Trees.Texts(path));
        Assert.Same(path.Values[1], trees.Sys.SelectedValue);

        // MoveValueUp swaps the selected value with the one above it. Two MoveValueDown calls then
        // carry it from the top to the third place.
        trees.Sys.MoveValueUp();
        Assert.Equal([@"c:\A\", @"C:\a", "", @"C:\c"], Trees.Texts(path));
        trees.Sys.MoveValueDown();
        trees.Sys.MoveValueDown();
        Assert.Equal([@"C:\a", "", @"c:\A\", @"C:\c"], Trees.Texts(path));

        trees.Sys.SelectedValue = null;
        // With no value selected, Cleanup on the selected Path drops the empty value and c:\A\,
        // which differs from C:\a only by case and a trailing backslash.
        trees.Sys.Cleanup();
        Assert.Equal([@"C:\a", @"C:\c"], Trees.Texts(path));

        // ChangeType switches the selected variable's type, here from REG_EXPAND_SZ to REG_SZ.
        trees.Sys.ChangeType();
        Assert.Equal(Str, path.VariableType);

        var alpha = trees.SysVar("alpha");
        trees.Sys.SelectedVariable = alpha;
        trees.Sys.SelectedValue = alpha.Values[0];
        // Deleting a variable's only value leaves one empty value rather than none.
        trees.Sys.DeleteSelected();
        Assert.Equal([""], Trees.Texts(alpha));

        trees.Sys.SelectedValue = null;
        // With no value selected, delete removes the variable itself and selects Path, which has
        // moved into alpha's index 0.
        trees.Sys.DeleteSelected();
        Assert.Equal(["Path", "Zeta"], trees.Sys.Variables.Select(v => v.Name));
        Assert.Equal("Path", trees.Sys.SelectedVariable!.Name);
    }

    [Fact]
    public void AddOrReplaceVariableAddsSortedReplacesOnlyWhenAllowedAndJoinsUnsplitValues()
    {
        var exclusions = new ExclusionService();
        exclusions.SetBehavior("NOSPLIT", isSplit: false, isCheck: true);
        var trees = Create(exclusions);

        // The new variable is placed in sorted order with the given type.
        Assert.True(trees.Sys.AddOrReplaceVariable("beta", ["1", "2"], Exp, replaceIfExists: false));
        Assert.Equal(["alpha", "beta", "Path", "Zeta"], trees.Sys.Variables.Select(v => v.Name));
        Assert.Equal(Exp, trees.SysVar("beta").VariableType);

        // A name that clashes ignoring case is refused without replaceIfExists. With it, the
        // values and type are replaced and the existing spelling alpha is kept.
        Assert.False(trees.Sys.AddOrReplaceVariable("ALPHA", ["new"], Str, replaceIfExists: false));
        Assert.True(trees.Sys.AddOrReplaceVariable("ALPHA", ["new"], Exp, replaceIfExists: true));
        Assert.Equal(["new"], Trees.Texts(trees.SysVar("alpha")));
        Assert.Equal(Exp, trees.SysVar("alpha").VariableType);
        // Replacing with identical values and type returns false.
        Assert.False(trees.Sys.AddOrReplaceVariable("alpha", ["new"], Exp, replaceIfExists: true));

        // For a variable that is not split, the given values are joined with a semicolon into one.
        Assert.True(trees.Sys.AddOrReplaceVariable("NOSPLIT", ["a", "b"], Str, replaceIfExists: false));
        Assert.Equal(["a;b"], Trees.Texts(trees.SysVar("NOSPLIT")));
    }

    [Fact]
    public void ModifiedFlagsFollowEachTreeAgainstItsLastSave()
    {
        var trees = Create();
        var temp = trees.UserVar("TEMP");
        // Only the user tree changed, so only the user modified flag is set.
        trees.User.CommitInlineValueEdit(temp, temp.Values[0], @"D:\temp");

        Assert.True(trees.UndoRedo.IsUserModified);
        Assert.False(trees.UndoRedo.IsSysModified);

        trees.UndoRedo.MarkAsSaved(HistoryScope.Both);
        Assert.False(trees.UndoRedo.IsModified);

        // Undoing past the saved point marks the tree modified; redoing back to it clears the
        // flag.
        trees.History.Undo();
        Assert.True(trees.UndoRedo.IsUserModified);
        trees.History.Redo();
        Assert.False(trees.UndoRedo.IsModified);
    }

    [Fact]
    public void VerificationFlagsAndSelectionMovesBetweenEditsKeepTheHistory()
    {
        var trees = Create();
        var path = trees.SysVar("Path");
        trees.Sys.SelectedVariable = path;
        trees.Sys.AddValue(@"C:\c");

        // Verification flags and a selection change between the two edits must not add or merge
        // steps. Two undos return Path to its loaded values, and IsModified is false again.
        path.SetHasErrors(true);
        path.Values[0].SetHasWrongPath(true);
        trees.Sys.SelectedVariable = trees.SysVar("alpha");
        trees.Sys.AddValue("two");

        trees.History.Undo();
        Assert.True(trees.UndoRedo.CanUndo);
        trees.History.Undo();
        Assert.Equal([@"C:\a", @"C:\b"], Trees.Texts(trees.SysVar("Path")));
        Assert.False(trees.UndoRedo.IsModified);
    }

    [Fact]
    public void SaveHandsTheRegistryEveryVariableExceptReadOnlyOnes()
    {
        var trees = new Trees(
            [("Path", "p", Str)],
            [],
            environment: name => name == "COMPUTERNAME" ? "HOST" : null);
        // COMPUTERNAME, found only in the environment, becomes a read-only system variable.
        Assert.Contains(trees.Sys.Variables, v => v.IsReadOnly);

        trees.Sys.SaveToRegistry();

        // Only the registry-backed Path reaches the saved list.
        Assert.Equal(["Path"], trees.SysRegistry.Saved!.Select(v => v.Name));
    }
}
