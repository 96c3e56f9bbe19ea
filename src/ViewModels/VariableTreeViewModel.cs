/*
 * Keeps one tree of environment variables, user or system, as an observable list sorted by name
 * for the UI, loads it from and saves it to the registry service, and sends each edit through the
 * history transactions object. A load adds read-only variables taken from the process environment
 * or from a foreign user's profile. It then either fills the list in one step or diffs it against
 * the current contents, so existing row objects and the selection survive. Editing commands act on
 * SelectedVariable and SelectedValue and update them, locating values by reference rather than by
 * text. Expansion of references builds a resolver from this tree and, for a user tree, also from
 * ResolvingTree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RapidEE.Helpers;
using RapidEE.Models;
using RapidEE.Services;
using RapidEE.Services.ContentAssist;
using RapidEE.Services.VariableResolution;
using System.Windows.Data;

namespace RapidEE.ViewModels;

public partial class VariableTreeViewModel : ObservableObject, IVariableSource
{
    /// <summary>
    /// Orders the tree's variables by LoadOrder and maps each one to an entry with its name,
    /// combined value and type. A null tree passes null on to VariableExpansionEntry.Project.
    /// </summary>
    internal static IEnumerable<VariableExpansionEntry> Project(VariableTreeViewModel? tree) =>
        VariableExpansionEntry.Project(tree?.Variables.OrderBy(static variable => variable.LoadOrder),
            static v => new VariableExpansionEntry(v.Name, v.GetCombinedValue(), v.VariableType));

    /// <summary>
    /// On a system tree load, these names are read through the environment getter and added as
    /// read-only String variables when they have a value.
    /// </summary>
    private static readonly string[] SysReadOnlyVarNames = ["ALLUSERSPROFILE", "CLIENTNAME", "CommonProgramFiles",
        "CommonProgramFiles(x86)", "COMPUTERNAME", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432",
        "SystemDrive", "SystemRoot", "PUBLIC", "ProgramData"];

    /// <summary>
    /// These names are read the same way, but only for a user tree that belongs to the current
    /// user. A foreign user's tree uses GetForeignUserReadOnlyValues instead.
    /// </summary>
    private static readonly string[] UsrReadOnlyVarNames = ["APPDATA", "HOMEDRIVE", "HOMEPATH", "LOGONSERVER",
        "LOCALAPPDATA", "SESSIONNAME", "USERDOMAIN", "USERNAME", "USERPROFILE"];

    /// <summary>
    /// Replaces the whole contents and raises a single Reset notification instead of one event per
    /// item.
    /// </summary>
    private sealed class BulkObservableCollection<T> : ObservableCollection<T>
    {
        public void ReplaceAll(IEnumerable<T> items)
        {
            // Throws if the collection is changed from inside one of its own CollectionChanged
            // handlers, the same guard the built-in mutators use.
            CheckReentrancy();
            // Writing to the protected Items list bypasses the per-item notifications, so the
            // three events below must be raised by hand.
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }
            // Raises Count, the indexer ("Item[]") and Reset, the same set ObservableCollection
            // raises for Clear, so bound views rebuild once.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }

    private readonly ExclusionService _exclusions;
    /// <summary>
    /// When null, a load yields only the read-only variables and SaveToRegistry does nothing.
    /// </summary>
    private readonly IRegistryService? _registry;
    /// <summary>
    /// Defaults to Environment.GetEnvironmentVariable. A null result means the read-only variable
    /// is skipped.
    /// </summary>
    private readonly Func<string, string?> _environmentGetter;
    /// <summary>
    /// Backing list, changed only inside this class and exposed to callers through the read-only
    /// Variables wrapper.
    /// </summary>
    private readonly BulkObservableCollection<EnvironmentVariable> _variables = new();
    private UserInfo? _userProfile;
    /// <summary>
    /// Together with IsUserTree, this decides where read-only user values come from: the process
    /// environment when true, the stored profile and shell folders when false.
    /// </summary>
    private bool _isCurrentUser = true;
    /// <summary>
    /// Can be replaced later through AttachHistory. Every undoable edit in this class goes through
    /// it.
    /// </summary>
    private IHistoryTransactions _history;
    /// <summary>
    /// Created lazily on first read of FilteredVariables. Until then, OnShowReadOnlyVarsChanged has
    /// nothing to refresh.
    /// </summary>
    private ICollectionView? _filteredVariables;
    private VariableValue? _selectedValue;

    public ReadOnlyObservableCollection<EnvironmentVariable> Variables { get; }

    /// <summary>
    /// Read only when IsUserTree is set. Its variables become the first source given to the
    /// expansion resolver, and this tree's variables the second.
    /// </summary>
    public VariableTreeViewModel? ResolvingTree { get; set; }

    [ObservableProperty]
    private EnvironmentVariable? _selectedVariable;

    /// <summary>
    /// Written by hand so the change check uses reference equality: assigning any other row object
    /// raises PropertyChanged, even if VariableValue's own equality would call the two equal.
    /// </summary>
    public VariableValue? SelectedValue
    {
        get => _selectedValue;
        set
        {
            if (ReferenceEquals(_selectedValue, value))
            {
                return;
            }

            _selectedValue = value;
            OnPropertyChanged();
        }
    }

    [ObservableProperty]
    private bool _isReadOnly;

    [ObservableProperty]
    private bool _isUserTree;

    [ObservableProperty]
    private bool _showReadOnlyVars = true;

    [ObservableProperty]
    private bool _isModified;

    [ObservableProperty]
    private string _title = string.Empty;

    public VariableTreeViewModel(
        IRegistryService registry,
        ExclusionService exclusions,
        IHistoryTransactions? history = null,
        Func<string, string?>? environmentGetter = null)
    {
        _registry = registry;
        _exclusions = exclusions;
        _environmentGetter = environmentGetter ?? Environment.GetEnvironmentVariable;
        _history = history ?? PassthroughHistoryTransactions.Instance;
        Variables = new ReadOnlyObservableCollection<EnvironmentVariable>(_variables);
    }

    /// <summary>
    /// Mutations after this call are recorded by the new history object. Earlier ones stay with the
    /// old one.
    /// </summary>
    internal void AttachHistory(IHistoryTransactions history) => _history = history;

    /// <summary>
    /// Only stores the values. They take effect at the next LoadFromRegistry of a user tree.
    /// </summary>
    internal void SetUserEnvironment(UserInfo user, bool isCurrentUser)
    {
        _userProfile = user;
        _isCurrentUser = isCurrentUser;
    }

    public ICollectionView FilteredVariables
    {
        // The view is built on first read and reused afterwards, so the filter predicate is
        // installed only once.
        get
        {
            if (_filteredVariables == null)
            {
                _filteredVariables = CreateFilteredView();
            }
            return _filteredVariables;
        }
    }

    private ICollectionView CreateFilteredView()
    {
        // GetDefaultView returns the single default view shared by every binding to this
        // collection, so the filter below applies to all of them.
        var view = CollectionViewSource.GetDefaultView(Variables);
        view.Filter = obj =>
        {
            if (obj is not EnvironmentVariable variable)
            {
                return false;
            }

            // A read-only variable is visible only while ShowReadOnlyVars is true. Editable
            // variables are always visible.
            return ShowReadOnlyVars || !variable.IsReadOnly;
        };
        return view;
    }

    public void LoadFromRegistry()
    {
        // A missing registry gives an empty list, which still receives the read-only variables.
        var variables = _registry?.Load(_exclusions) ?? new List<EnvironmentVariable>();
        // The read-only entries are added before sorting, so they sort in among the registry
        // variables.
        AppendReadOnlyVariables(variables);
        var loaded = Sorted(variables).ToList();

        // Keep the focused variable/value across a reload.
        var (name, valueIndex) = CaptureSelection();
        // The first load fills the list in one Reset. Later loads diff the list so that existing
        // objects, and the bindings on them, are kept.
        if (_variables.Count == 0)
        {
            ReplaceVariables(loaded);
        }
        else
        {
            // syncLoadedState also copies LoadOrder and the special-handling flags from the
            // freshly loaded objects.
            ApplySnapshotDiff(loaded, syncLoadedState: true);
        }
        // The selection is restored by name and value position because the diff can swap value
        // rows for new objects.
        RestoreSelection(name, valueIndex);
    }

    /// <summary>
    /// OrderBy is stable, so names that are equal apart from case keep their input order.
    /// </summary>
    private static IEnumerable<EnvironmentVariable> Sorted(IEnumerable<EnvironmentVariable> variables) =>
        variables.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase);

    private void AppendReadOnlyVariables(List<EnvironmentVariable> variables)
    {
        // User tree of the current user: user names from the environment. User tree of another
        // user: profile-derived values. System tree: system names from the environment.
        IEnumerable<(string Name, string? Value)> readOnlyValues = IsUserTree
            ? _isCurrentUser
                ? UsrReadOnlyVarNames.Select(name => (name, _environmentGetter(name)))
                : GetForeignUserReadOnlyValues()
            : SysReadOnlyVarNames.Select(name => (name, _environmentGetter(name)));
        // A name already loaded from the registry takes precedence. For example, a stored USERNAME
        // entry suppresses the read-only copy.
        var existing = new HashSet<string>(variables.Select(variable => variable.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in readOnlyValues)
        {
            // A null value means unset or unresolvable. No row is created for it, so the variable
            // is simply absent.
            if (value == null || existing.Contains(name))
            {
                continue;
            }
            var variable = new EnvironmentVariable(name, VariableType.String, readOnly: true, new[] { value });
            variable.SetSpecialHandling(_exclusions.IsSplit(name), _exclusions.IsCheck(name));
            variables.Add(variable);
        }
    }

    private IEnumerable<(string Name, string? Value)> GetForeignUserReadOnlyValues()
    {
        // Without a profile set through SetUserEnvironment there are no foreign read-only values.
        if (_userProfile == null)
        {
            return Array.Empty<(string Name, string? Value)>();
        }

        // NonEmpty turns blank profile fields into null, which AppendReadOnlyVariables then skips.
        var values = new List<(string Name, string? Value)>
        {
            ("USERPROFILE", NonEmpty(_userProfile.ProfileFolder)),
            ("USERNAME", NonEmpty(_userProfile.Name)),
            ("USERDOMAIN", NonEmpty(_userProfile.Domain))
        };

        // Only the "AppData" and "Local AppData" shell-folder entries are used. A missing key adds
        // no entry.
        var shellFolders = _registry?.LoadUserShellFolders();
        if (shellFolders != null)
        {
            if (shellFolders.TryGetValue("AppData", out var appData))
            {
                values.Add(("APPDATA", ResolveProfileFolderPath(appData, _userProfile.ProfileFolder)));
            }
            if (shellFolders.TryGetValue("Local AppData", out var localAppData))
            {
                values.Add(("LOCALAPPDATA", ResolveProfileFolderPath(localAppData, _userProfile.ProfileFolder)));
            }
        }

        return values;
    }

    /// <summary>
    /// Replaces %USERPROFILE% case-insensitively. For example, "%USERPROFILE%\AppData\Roaming" with
    /// profile "C:\Users\a" gives "C:\Users\a\AppData\Roaming".
    /// </summary>
    private static string? ResolveProfileFolderPath(string? value, string? profileFolder)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(profileFolder))
        {
            return null;
        }

        var path = value.Replace("%USERPROFILE%", profileFolder, StringComparison.OrdinalIgnoreCase);
        // Any other remaining reference, such as "%SystemDrive%\x", or a relative result cannot be
        // resolved for another user, so null is returned.
        if (path.Contains('%') || !Path.IsPathFullyQualified(path))
        {
            return null;
        }

        return path;
    }

    private static string? NonEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    public void SaveToRegistry()
    {
        if (_registry == null)
        {
            return;
        }

        // Read-only variables are never handed to Save. Only editable variables, in list order,
        // are passed.
        var saveList = Variables.Where(v => !v.IsReadOnly).ToList();
        _registry.Save(saveList);
    }

    /// <summary>
    /// Returns Clone() results rather than the live objects, in list order. This is the form
    /// RestoreFrom accepts back.
    /// </summary>
    public List<EnvironmentVariable> GetVariablesList() => _variables.Select(v => (EnvironmentVariable)v.Clone()).ToList();

    /// <summary>
    /// Unlike a registry load, this does not sync LoadOrder or special-handling flags onto the
    /// existing variables.
    /// </summary>
    public void RestoreFrom(List<EnvironmentVariable> snapshot, string? focusedName, int? focusedValueIndex = null)
    {
        ApplySnapshotDiff(snapshot);
        RestoreSelection(focusedName, focusedValueIndex);
    }

    /// <summary>
    /// Returns the variable name and the value's position rather than object references, because
    /// the rows may be recreated before the selection is restored.
    /// </summary>
    private (string? Name, int? ValueIndex) CaptureSelection()
    {
        var variable = SelectedVariable;
        if (variable == null)
        {
            return (null, null);
        }

        int? index = null;
        var value = SelectedValue;
        if (value != null)
        {
            // A selected value that is not among the variable's rows gives a null index, so only
            // the variable is restored.
            var position = IndexOfValueByReference(variable.Values, value);
            if (position >= 0)
            {
                index = position;
            }
        }
        return (variable.Name, index);
    }

    private void RestoreSelection(string? focusedName, int? focusedValueIndex)
    {
        // A null name clears both selections.
        if (focusedName == null)
        {
            SelectedVariable = null;
            SelectedValue = null;
            return;
        }

        // The name lookup ignores case. An index that is missing or out of range leaves no value
        // selected.
        SelectedVariable = Variables.FirstOrDefault(v => string.Equals(v.Name, focusedName, StringComparison.OrdinalIgnoreCase));
        if (SelectedVariable != null && focusedValueIndex is { } valueIndex &&
            valueIndex >= 0 && valueIndex < SelectedVariable.Values.Count)
        {
            SelectedValue = SelectedVariable.Values[valueIndex];
        }
        else
        {
            SelectedValue = null;
        }
    }

    private void ApplySnapshotDiff(List<EnvironmentVariable> snapshot, bool syncLoadedState = false)
    {
        // If names collide ignoring case, the later variable wins the map slot.
        var existingByName = new Dictionary<string, EnvironmentVariable>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in _variables)
        {
            existingByName[variable.Name] = variable;
        }

        var snapshotNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var snapVar in snapshot)
        {
            snapshotNames.Add(snapVar.Name);
        }

        // Walks backwards so RemoveAt does not shift entries that have not yet been checked.
        for (var i = _variables.Count - 1; i >= 0; i--)
        {
            if (!snapshotNames.Contains(_variables[i].Name))
            {
                _variables.RemoveAt(i);
            }
        }

        // Matched variables are updated in place and keep their list positions. Unmatched snapshot
        // objects are inserted as they are, using a binary search that assumes the list is sorted.
        foreach (var snapVar in snapshot)
        {
            if (existingByName.TryGetValue(snapVar.Name, out var existing))
            {
                UpdateVariableInPlace(existing, snapVar, syncLoadedState);
            }
            else
            {
                var insertPos = BinarySearchInsertPosition(snapVar.Name);
                _variables.Insert(insertPos, snapVar);
            }
        }
    }

    private EnvironmentVariable CreateVariable(string name, VariableType type)
    {
        // The single empty value gives a new variable a row to edit. AddVariable selects that row
        // at once.
        var variable = new EnvironmentVariable(name, type);
        variable.SetSpecialHandling(_exclusions.IsSplit(name), _exclusions.IsCheck(name));
        variable.AddValue(string.Empty);
        return variable;
    }

    private static void UpdateVariableInPlace(EnvironmentVariable existing, EnvironmentVariable snapVar,
        bool syncLoadedState)
    {
        // The ordinal comparison lets a change of case alone, such as "Path" to "PATH", be
        // applied.
        if (!string.Equals(existing.Name, snapVar.Name, StringComparison.Ordinal))
        {
            existing.SetName(snapVar.Name);
        }

        // LoadOrder and special handling come only from registry reloads, not from undo snapshots.
        if (syncLoadedState)
        {
            existing.LoadOrder = snapVar.LoadOrder;
            if (existing.IsValueSplittingDisabled != snapVar.IsValueSplittingDisabled ||
                existing.IsPathCheckingDisabled != snapVar.IsPathCheckingDisabled)
            {
                // SetSpecialHandling takes "enabled" flags, so the snapshot's "disabled" flags are
                // negated.
                existing.SetSpecialHandling(!snapVar.IsValueSplittingDisabled, !snapVar.IsPathCheckingDisabled);
            }
        }
        if (existing.VariableType != snapVar.VariableType)
        {
            existing.SetVariableType(snapVar.VariableType);
        }
        if (existing.IsExcluded != snapVar.IsExcluded)
        {
            existing.SetIsExcluded(snapVar.IsExcluded);
        }
        if (existing.IsReadOnly != snapVar.IsReadOnly)
        {
            existing.SetIsReadOnly(snapVar.IsReadOnly);
        }

        // Rows are rebuilt only when the texts or their order differ, so unchanged variables keep
        // their value objects and any selection on them.
        if (!ValuesTextEqual(existing.Values, snapVar.Values))
        {
            existing.ClearValues();
            foreach (var snapValue in snapVar.Values)
            {
                existing.AddValue(snapValue.Text);
            }
        }
    }

    private static bool ValuesTextEqual(IReadOnlyList<VariableValue> current, IReadOnlyList<VariableValue> snapshot)
    {
        // Texts are compared ordinally, position by position.
        if (current.Count != snapshot.Count)
        {
            return false;
        }
        for (var i = 0; i < current.Count; i++)
        {
            if (current[i].Text != snapshot[i].Text)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Appends at the end without sorting and without a history entry.
    /// </summary>
    internal EnvironmentVariable AddLoadedVariable(EnvironmentVariable variable)
    {
        _variables.Add(variable);
        return variable;
    }

    public EnvironmentVariable AddVariable(string name, VariableType type)
    {
        EnvironmentVariable? created = null;
        // The target factory dereferences created, so it relies on the mutation action having run
        // first.
        _history.MutateCreated("Add variable", () =>
        {
            created = CreateVariable(name, type);
            InsertVariableSorted(created);
            SelectedVariable = created;
            SelectedValue = created.Values[0];
        }, () => new InlineTarget(this, created!, created!.Values[0]));
        return created!;
    }

    public void AddValue(string text)
    {
        if (SelectedVariable == null)
        {
            return;
        }
        VariableValue? created = null;
        // The variable is captured before the mutation, so the target names it even if the
        // selection moves.
        var variable = SelectedVariable;
        _history.MutateCreated("Add value", () =>
        {
            AddValueCore(text);
            created = SelectedValue;
        }, () => new InlineTarget(this, variable, created!));
    }

    /// <summary>Adds each of the given values as a row (an all-or-nothing pasted list).</summary>
    public void PasteValues(IReadOnlyList<string> values)
    {
        if (SelectedVariable == null || values.Count == 0)
        {
            return;
        }
        // A single Mutate call, so one history entry covers the whole paste. Each row lands after
        // the previous one because AddValueCore moves the selection. For example, with row 1
        // selected, pasting "a","b" puts a at 2 and b at 3.
        Mutate(() =>
        {
            foreach (var value in values)
            {
                AddValueCore(value);
            }
        });
    }

    private void AddValueCore(string text)
    {
        var value = new VariableValue(text);
        // Inserts after the selected value, or at the end when no value is selected. A selected
        // value not found in the variable gives -1 + 1 = 0, so the insert goes to the top.
        var index = SelectedValue != null
            ? IndexOfValueByReference(SelectedVariable!.Values, SelectedValue) + 1
            : SelectedVariable!.Values.Count;
        SelectedVariable.InsertValue(index, value);
        SelectedValue = value;
    }

    public void AddEmptyValue() => AddValue(string.Empty);

    public void DeleteSelected()
    {
        // With a value selected, that value is deleted. With only a variable selected, the whole
        // variable is deleted.
        if (SelectedValue != null && SelectedVariable != null)
        {
            var idx = IndexOfValueByReference(SelectedVariable.Values, SelectedValue);
            if (idx < 0)
            {
                return;
            }
            // A variable always keeps at least one row here: deleting its last value blanks the
            // text instead, and an already blank last value is left alone.
            if (SelectedVariable.Values.Count == 1)
            {
                if (SelectedValue.Text.Length == 0)
                {
                    return;
                }
                var lastValue = SelectedValue;
                Mutate(() => SetValueTextCore(lastValue, string.Empty));
            }
            else
            {
                Mutate(() =>
                {
                    SelectedVariable.RemoveValueAt(idx);
                    if (SelectedVariable.Values.Count > 0)
                    {
                        // The row now at the deleted index is selected, or the new last one. For
                        // example, deleting index 2 of 3 selects index 1.
                        SelectedValue = SelectedVariable.Values[Math.Min(idx, SelectedVariable.Values.Count - 1)];
                    }
                    else
                    {
                        SelectedValue = null;
                    }
                });
            }
        }
        else if (SelectedVariable != null)
        {
            var varIdx = _variables.IndexOf(SelectedVariable);
            if (varIdx < 0)
            {
                return;
            }
            Mutate(() =>
            {
                _variables.Remove(SelectedVariable);
                if (_variables.Count > 0)
                {
                    // The neighbour that took the removed variable's place is selected, or the new
                    // last variable.
                    SelectedVariable = _variables[Math.Min(varIdx, _variables.Count - 1)];
                }
                else
                {
                    SelectedVariable = null;
                }
            });
        }
    }

    public void MoveValueUp()
    {
        if (SelectedValue == null || SelectedVariable == null)
        {
            return;
        }
        var idx = IndexOfValueByReference(SelectedVariable.Values, SelectedValue);
        // The first row, or a row not found (-1), cannot move up.
        if (idx <= 0)
        {
            return;
        }
        Mutate(() => SelectedVariable.MoveValue(idx, idx - 1));
    }

    public void MoveValueDown()
    {
        if (SelectedValue == null || SelectedVariable == null)
        {
            return;
        }
        var idx = IndexOfValueByReference(SelectedVariable.Values, SelectedValue);
        // The last row, or a row not found, cannot move down.
        if (idx < 0 || idx >= SelectedVariable.Values.Count - 1)
        {
            return;
        }
        Mutate(() => SelectedVariable.MoveValue(idx, idx + 1));
    }

    /// <summary>Moves the dragged value to the position currently held by the target value.</summary>
    public void MoveValueTo(VariableValue value, VariableValue targetValue)
    {
        if (SelectedVariable == null || ReferenceEquals(value, targetValue))
        {
            return;
        }
        // Both indices are taken by reference before the mutation, and the dragged value stays
        // selected afterwards.
        var oldIdx = IndexOfValueByReference(SelectedVariable.Values, value);
        var newIdx = IndexOfValueByReference(SelectedVariable.Values, targetValue);
        if (oldIdx < 0 || newIdx < 0 || oldIdx == newIdx)
        {
            return;
        }
        Mutate(() =>
        {
            SelectedVariable.MoveValue(oldIdx, newIdx);
            SelectedValue = value;
        });
    }

    public void ChangeType()
    {
        if (SelectedVariable == null || SelectedVariable.IsReadOnly)
        {
            return;
        }
        // String becomes ExpandString, and any other type becomes String. Read-only variables are
        // skipped.
        Mutate(() => SelectedVariable.SetVariableType(SelectedVariable.VariableType == VariableType.String
            ? VariableType.ExpandString : VariableType.String));
    }

    public void Cleanup()
    {
        if (SelectedVariable == null)
        {
            return;
        }
        // If every value is removed as a duplicate, a single blank row is kept.
        var cleaned = PathUtils.RemoveDuplicateValues(SelectedVariable.Values.Select(v => v.Text).ToList());
        if (cleaned.Count == 0)
        {
            cleaned.Add(string.Empty);
        }
        // An unchanged result produces no history entry.
        if (SelectedVariable.Values.Select(v => v.Text).SequenceEqual(cleaned, StringComparer.Ordinal))
        {
            return;
        }
        Mutate(() =>
        {
            ReplaceValues(SelectedVariable, cleaned);
            // The old row objects are gone, so the selection falls to the lone blank row if that
            // is all that remains, and is cleared otherwise.
            SelectedValue = SelectedVariable.Values.Count == 1
                && SelectedVariable.Values[0].Text.Length == 0
                    ? SelectedVariable.Values[0] : null;
        });
    }

    /// <summary>
    /// Applies the PathUtils conversion to the selected value, or to all values if none is
    /// selected.
    /// </summary>
    public void ConvertLong2Short() => ConvertValues(PathUtils.Long2Short);

    public void ConvertShort2Long() => ConvertValues(PathUtils.Short2Long);

    public void InlineExpandVariables()
    {
        // Only ExpandString variables are expanded. A null selection also fails this check.
        if (SelectedVariable?.VariableType != VariableType.ExpandString)
        {
            return;
        }
        ConvertValues(CreateValueExpander());
    }

    private void ConvertValues(Func<string, string> convert)
    {
        if (SelectedVariable == null)
        {
            return;
        }
        // A single selected value is converted on its own; otherwise all values of the variable.
        IReadOnlyList<VariableValue> targets = SelectedValue is { } value
            ? [value] : SelectedVariable.Values;
        // All texts are converted first, outside history, so a mutation is recorded only if at
        // least one text actually changes.
        var convertedValues = new string[targets.Count];
        var changed = false;
        for (var i = 0; i < targets.Count; i++)
        {
            convertedValues[i] = convert(targets[i].Text);
            changed |= convertedValues[i] != targets[i].Text;
        }
        if (!changed)
        {
            return;
        }
        Mutate(() =>
        {
            for (var i = 0; i < targets.Count; i++)
            {
                SetValueTextCore(targets[i], convertedValues[i]);
            }
        });
    }

    public VariableValue CommitInlineValueEdit(EnvironmentVariable variable, VariableValue value, string newText)
    {
        // The returned row can differ from value when a split variable's text was broken at ';'
        // into several rows. In that case the last new row is selected.
        var result = value;
        _history.MutateInline("Inline value edit", new InlineTarget(this, variable, value),
            () => result = SetValueText(variable, value, newText));
        SelectedValue = result;
        return result;
    }

    public string? CommitInlineVariableRename(EnvironmentVariable variable, string newName)
    {
        // The error is set inside the history callback, and is null on success or when the name
        // did not change.
        string? error = null;
        _history.MutateInline("Inline variable rename", new InlineTarget(this, variable, null),
            () => error = RenameVariable(variable, newName));
        return error;
    }

    public (bool Success, string? Error) ValidateCreatedVariableName(EnvironmentVariable variable, string newName) =>
        ValidateVariableName(variable, newName);

    public (bool Success, string? Error) CommitCreatedVariableName(EnvironmentVariable variable, string newName)
    {
        // Validation runs before the history call, so an invalid name leaves no history entry.
        var validation = ValidateCreatedVariableName(variable, newName);
        if (!validation.Success)
        {
            return validation;
        }

        // The first target names only the variable. The second adds its first value, which is
        // selected after the rename.
        _history.MutateInlineCreated("Inline new variable name", new InlineTarget(this, variable, null),
            new InlineTarget(this, variable, variable.Values[0]), () =>
            {
                variable.SetName(newName);
                MoveVariableToSortedPosition(variable);
                // First throws if the variable is not in the list, so it must already have been
                // inserted, as AddVariable does.
                SelectedVariable = Variables.First(v => ReferenceEquals(v, variable));
                SelectedValue = variable.Values[0];
            });
        return (true, null);
    }

    public void ToggleCreatedVariableType()
    {
        if (SelectedVariable == null || SelectedVariable.IsReadOnly)
        {
            return;
        }
        // Same toggle as ChangeType, but applied directly rather than through the history object.
        SelectedVariable.SetVariableType(SelectedVariable.VariableType == VariableType.String
            ? VariableType.ExpandString : VariableType.String);
    }

    public bool FindText(string searchText, bool fromStart, bool reverse = false)
    {
        if (string.IsNullOrEmpty(searchText))
        {
            return false;
        }

        // The filtered view is used, so read-only variables that are hidden are not searched.
        IEnumerable<EnvironmentVariable> variableSource = FilteredVariables.Cast<EnvironmentVariable>();
        // The tree is flattened into rows: each variable as (variable, null), followed by one row
        // per value. A variable row matches on its name and a value row on its text, ignoring
        // case.
        var items = new List<(EnvironmentVariable Variable, VariableValue? Value)>();
        foreach (var variable in variableSource)
        {
            items.Add((variable, null));
            foreach (var value in variable.Values)
            {
                items.Add((variable, value));
            }
        }
        if (items.Count == 0)
        {
            return false;
        }

        var start = reverse ? items.Count - 1 : 0;
        if (!fromStart)
        {
            var current = items.FindIndex(item => ReferenceEquals(item.Variable, SelectedVariable)
                                         && ReferenceEquals(item.Value, SelectedValue));
            // The search starts one row past the current selection in the chosen direction, with
            // no wrap-around. For example, in [PATH, v0, v1, TEMP] with v1 selected, a forward
            // search starts at TEMP.
            start = current >= 0 ? current + (reverse ? -1 : 1) : start;
        }
        for (var i = start; i >= 0 && i < items.Count; i += reverse ? -1 : 1)
        {
            var (variable, value) = items[i];
            var text = value?.Text ?? variable.Name;
            if (text.Contains(searchText, StringComparison.OrdinalIgnoreCase))
            {
                SelectedVariable = variable;
                SelectedValue = value;
                return true;
            }
        }
        return false;
    }

    public void ApplySpecialHandling(string name)
    {
        // Flags are re-read from the exclusion service for every variable matching the name,
        // ignoring case.
        foreach (var variable in Variables.Where(variable => string.Equals(variable.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            var isSplit = _exclusions.IsSplit(variable.Name);
            var isCheck = _exclusions.IsCheck(variable.Name);

            // The two flags are equal exactly when the splitting setting changes. The combined
            // value is then split again under the new rule.
            if (variable.IsValueSplittingDisabled == isSplit)
            {
                var oldValue = variable.GetCombinedValue();
                variable.SetCombinedValue(oldValue, isSplit);
                if (ReferenceEquals(SelectedVariable, variable))
                {
                    // The selected value is cleared because it may no longer be one of the
                    // variable's rows.
                    SelectedValue = null;
                }
            }

            variable.SetSpecialHandling(isSplit, isCheck);
        }
    }

    public string CopyVariableAsText()
    {
        // A selected value gives its own text, a variable alone gives its combined value, and no
        // selection gives an empty string.
        if (SelectedValue != null)
        {
            return SelectedValue.Text;
        }
        if (SelectedVariable != null)
        {
            return SelectedVariable.GetCombinedValue();
        }
        return string.Empty;
    }

    public bool AddOrReplaceVariable(string name, List<string> values, VariableType type, bool replaceIfExists)
    {
        // For names that are not split, the values are joined into one row. For example, ["a","b"]
        // becomes ["a;b"].
        if (!_exclusions.IsSplit(name))
        {
            values = new List<string> { string.Join(";", values) };
        }
        values = NormalizeValueList(values);

        var existing = Variables.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            if (!replaceIfExists)
            {
                return false;
            }
            // An identical type and identical texts return false without a history entry. So does
            // an existing variable when replaceIfExists is false.
            if (existing.VariableType == type && existing.Values.Select(v => v.Text).SequenceEqual(values, StringComparer.Ordinal))
            {
                return false;
            }
            return Mutate(() =>
            {
                ReplaceValues(existing, values);
                existing.SetVariableType(type);
                return true;
            });
        }

        // A new variable is appended and the whole list is re-sorted, which raises one Reset. The
        // return value reports whether anything changed.
        return Mutate(() =>
        {
            var variable = new EnvironmentVariable(name, type);
            variable.SetSpecialHandling(_exclusions.IsSplit(name), _exclusions.IsCheck(name));
            ReplaceValues(variable, values);
            _variables.Add(variable);
            SortVariables();
            return true;
        });
    }

    private VariableTreeKind TreeKind =>
        IsUserTree ? VariableTreeKind.User : VariableTreeKind.System;

    /// <summary>
    /// The resolver is built only when NeedsExpansion reports that the value requires it. Otherwise
    /// the text is returned unchanged.
    /// </summary>
    public string ResolveValue(EnvironmentVariable variable, string value) =>
        VariableExpansionResolver.NeedsExpansion(value, variable.VariableType)
            ? CreateExpansionResolver().Resolve(variable.Name, value, variable.VariableType, TreeKind)
            : value;

    /// <summary>Cross-tree expansion source for inline expand.</summary>
    private Func<string, string> CreateValueExpander()
    {
        // The variable and tree kind are captured once, so later selection changes do not affect
        // the returned function. SelectedVariable must not be null.
        var variable = SelectedVariable!;
        var kind = TreeKind;
        var resolver = CreateExpansionResolver();
        return value => resolver.Resolve(variable.Name, value, variable.VariableType, kind);
    }

    /// <summary>
    /// User tree: ResolvingTree is the first source and this tree the second. System tree: this
    /// tree is the first source and the second is empty.
    /// </summary>
    private VariableExpansionResolver CreateExpansionResolver() => new(
        Project(IsUserTree ? ResolvingTree : this),
        IsUserTree ? Project(this) : []);

    public bool IsVariableExist(string name) => Variables.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool HasDeleteEffect()
    {
        if (SelectedVariable == null)
        {
            return false;
        }
        if (SelectedValue == null)
        {
            return true;
        }
        // Returns false only for a lone blank value, the one case where DeleteSelected changes
        // nothing.
        return SelectedVariable.Values.Count != 1 || SelectedValue.Text.Length != 0;
    }

    public bool SelectedVariableCanAcceptSingleText()
    {
        if (SelectedVariable == null)
        {
            return false;
        }
        // True when the variable has no rows or a single blank row.
        return SelectedVariable.Values.Count == 0
            || (SelectedVariable.Values.Count == 1 && SelectedVariable.Values[0].Text.Length == 0);
    }

    public bool CancelInlineCreatedVariable(EnvironmentVariable variable)
    {
        var removed = false;
        // The target uses the first value, or null if the variable has none.
        _history.CancelInlineCreation(new InlineTarget(this, variable, variable.Values.FirstOrDefault()), () =>
        {
            // The variable can already be gone.
            var index = _variables.IndexOf(variable);
            if (index < 0)
            {
                return;
            }
            _variables.RemoveAt(index);
            // The variable that took the removed one's place, or the new last variable, is
            // selected, and the value selection is cleared.
            SelectedVariable = _variables.Count > 0 ? _variables[Math.Min(index, _variables.Count - 1)] : null;
            SelectedValue = null;
            removed = true;
        });
        return removed;
    }

    public bool CancelInlineCreatedValue(EnvironmentVariable variable, VariableValue value)
    {
        var removed = false;
        _history.CancelInlineCreation(new InlineTarget(this, variable, value), () =>
        {
            // The value is found by reference. If it is already gone, removed stays false.
            var index = IndexOfValueByReference(variable.Values, value);
            if (index < 0)
            {
                return;
            }
            variable.RemoveValueAt(index);
            SelectedVariable = variable;
            SelectedValue = variable.Values.Count > 0
                ? variable.Values[Math.Min(index, variable.Values.Count - 1)] : null;
            removed = true;
        });
        return removed;
    }

    /// <summary>
    /// The prefix match ignores case, and names come back in list order.
    /// </summary>
    public IReadOnlyList<string> GetVariableNamesStartingWith(string prefix) =>
        Variables
            .Where(v => v.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(v => v.Name)
            .ToList();

    public string? ResolveVariable(string name)
    {
        // Returns the combined value of the first variable whose name matches ignoring case, or
        // null if there is none.
        foreach (var variable in Variables)
        {
            if (string.Equals(variable.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return variable.GetCombinedValue();
            }
        }
        return null;
    }

    public void ShowReadOnly(bool show)
    {
        ShowReadOnlyVars = show;
    }

    partial void OnShowReadOnlyVarsChanged(bool value)
    {
        // Swapping the filter predicate triggers a view reset that rebuilds every
        // row; Refresh() re-evaluates visibility on the existing items instead.
        _filteredVariables?.Refresh();
    }

    private void SortVariables()
    {
        // ToList materializes the sorted copy before ReplaceAll clears Items. Without it, the lazy
        // query would read a list that had just been emptied.
        _variables.ReplaceAll(Sorted(_variables).ToList());
    }

    private void InsertVariableSorted(EnvironmentVariable variable)
    {
        var insertAt = BinarySearchInsertPosition(variable.Name);
        _variables.Insert(insertAt, variable);
    }

    private void MoveVariableToSortedPosition(EnvironmentVariable variable)
    {
        // The variable is removed first, so the binary search runs over a list that is still
        // sorted without it.
        var oldIndex = _variables.IndexOf(variable);
        if (oldIndex < 0)
        {
            return;
        }
        _variables.RemoveAt(oldIndex);
        var insertPos = BinarySearchInsertPosition(variable.Name);
        _variables.Insert(insertPos, variable);
    }

    /// <summary>
    /// Returns the first index whose name is not less than the given name, ignoring case, so equal
    /// names go in before existing ones. For example, [A, C, D] with "b" gives 1.
    /// </summary>
    private int BinarySearchInsertPosition(string name)
    {
        var comparer = StringComparer.OrdinalIgnoreCase;
        int lo = 0, hi = _variables.Count;
        while (lo < hi)
        {
            // Computing the midpoint this way avoids overflow in lo + hi.
            int mid = lo + (hi - lo) / 2;
            if (comparer.Compare(_variables[mid].Name, name) < 0)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        return lo;
    }

    public string? RenameVariable(EnvironmentVariable variable, string newName)
    {
        var error = ValidateVariableName(variable, newName).Error;
        if (error != null)
        {
            return error;
        }
        // Only an exact ordinal match is a no-op. A change of case alone still renames and
        // re-sorts the variable.
        if (string.Equals(variable.Name, newName, StringComparison.Ordinal))
        {
            return null;
        }

        Mutate(() =>
        {
            variable.SetName(newName);
            MoveVariableToSortedPosition(variable);
            SelectedVariable = variable;
        });
        return null;
    }

    private (bool Success, string? Error) ValidateVariableName(EnvironmentVariable variable, string? newName)
    {
        if (string.IsNullOrWhiteSpace(newName))
        {
            return (false, LocalizationHelper.GetString("VariableNameEmpty"));
        }
        // Names containing '=' are rejected. Blank names and duplicates of another variable,
        // ignoring case, are also rejected. Messages come from LocalizationHelper.
        if (newName.Contains('='))
        {
            return (false, LocalizationHelper.GetString("VariableNameInvalid"));
        }
        if (Variables.Any(v => !ReferenceEquals(v, variable) && string.Equals(v.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            return (false, LocalizationHelper.GetString("VariableRenameAlreadyExists", newName));
        }
        return (true, null);
    }

    public VariableValue SetValueText(EnvironmentVariable variable, VariableValue value, string newText)
    {
        var index = IndexOfValueByReference(variable.Values, value);
        // For split variables, text containing ';' is broken into rows. The first part replaces
        // this row and the rest are inserted after it. For example, at index 1, "a;b;c" sets row 1
        // to a, inserts b at 2 and c at 3, and returns row 3.
        if (index >= 0 && _exclusions.IsSplit(variable.Name) && newText.Contains(';'))
        {
            var parts = PathUtils.SplitStrings(newText);
            // A single part equal to the current text is a no-op, and the same row is returned.
            if (parts.Count == 1 && value.Text == parts[0])
            {
                return value;
            }
            return Mutate(() =>
            {
                SetValueTextCore(value, parts[0]);
                for (var i = 1; i < parts.Count; i++)
                {
                    variable.InsertValue(index + i, new VariableValue(parts[i]));
                }
                return variable.Values[index + parts.Count - 1];
            });
        }
        if (value.Text == newText)
        {
            return value;
        }
        return Mutate(() =>
        {
            SetValueTextCore(value, newText);
            return value;
        });
    }

    private static bool SetValueTextCore(VariableValue value, string newText)
    {
        // Equal text skips SetText. The result tells whether a change was made.
        if (value.Text == newText)
        {
            return false;
        }
        value.SetText(newText);
        return true;
    }

    private T Mutate<T>(Func<T> mutation)
    {
        // Every undoable edit here shares this one history label.
        return _history.Mutate("Edit environment variable", mutation);
    }

    private void Mutate(Action mutation)
    {
        _history.Mutate("Edit environment variable", mutation);
    }

    /// <summary>
    /// An empty list becomes one blank row, so variables filled through these helpers never end up
    /// with zero values.
    /// </summary>
    private static List<string> NormalizeValueList(IReadOnlyList<string> values) =>
        values.Count == 0 ? new List<string> { string.Empty } : values.ToList();

    private static void ReplaceValues(EnvironmentVariable variable, IReadOnlyList<string> values)
    {
        variable.ClearValues();
        foreach (var value in NormalizeValueList(values))
        {
            variable.AddValue(value);
        }
    }

    private void ReplaceVariables(IEnumerable<EnvironmentVariable> variables)
    {
        _variables.ReplaceAll(variables);
    }

    /// <summary>
    /// Searches by reference because two rows can hold the same text. Returns -1 when the value is
    /// not found.
    /// </summary>
    private static int IndexOfValueByReference(IReadOnlyList<VariableValue> values, VariableValue value)
    {
        for (var i = 0; i < values.Count; i++)
        {
            if (ReferenceEquals(values[i], value))
            {
                return i;
            }
        }
        return -1;
    }
}
