/*
 * Runs the main window of an environment-variable editor. It builds two VariableTreeViewModel
 * instances over registry services, one for the machine-wide environment key and one for the
 * per-user key, and sends menu commands to whichever tree is active. It keeps command
 * availability, status flags and the inspector in step with selection and history. Edits go
 * through HistoryTransactionCoordinator, which takes and restores whole-tree snapshots through
 * CaptureSnapshot and RestoreSnapshot; its HistoryChanged event triggers re-verification and a
 * status refresh. A counted suppression scope merges bursts of selection changes, such as a
 * snapshot restore, into one deferred refresh. Initialize must run after construction before the
 * trees hold registry data, and Dispose unhooks events and releases both registry services.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Application = System.Windows.Application;
using RapidEE.Services;
using RapidEE.Helpers;
using RapidEE.Models;
using RapidEE.ViewModels.Verification;
using RapidEE.Services.Verification;

namespace RapidEE.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly SettingsService _settings;
    private readonly UndoRedoService _undoRedo;
    /// <summary>
    /// Tree edits and undo/redo go through this coordinator, while modified flags and MarkAsSaved
    /// are read from and applied to _undoRedo directly.
    /// </summary>
    private readonly HistoryTransactionCoordinator _history;
    private readonly ExclusionService _exclusions;
    private readonly IClipboardService _clipboard;
    private readonly IDialogService _dialog;
    private readonly RegistryService _sysRegistry;
    private readonly RegistryService _userRegistry;
    private readonly TreeVerificationAdapter _verificationAdapter;
    private readonly VerificationCoordinator _verificationCoordinator;
    /// <summary>
    /// The tree whose PropertyChanged is currently hooked. It is kept apart from ActiveTree so the
    /// previous tree can still be unhooked when ActiveTree changes.
    /// </summary>
    private VariableTreeViewModel? _observedTree;
    /// <summary>
    /// These two observers watch the selected variable and value of the active tree. Any property
    /// change on either re-evaluates every command's CanExecute.
    /// </summary>
    private readonly SelectionObserver<EnvironmentVariable> _observedVariable;
    private readonly SelectionObserver<VariableValue> _observedValue;
    private bool _disposed;

    /// <summary>
    /// Assigning the generated SysTree or UserTree property runs the On…Changed hook, which
    /// attaches the history coordinator. The main constructor writes the backing fields directly
    /// and passes _history to the tree constructors instead.
    /// </summary>
    [ObservableProperty] private VariableTreeViewModel _sysTree = null!;
    [ObservableProperty] private VariableTreeViewModel _userTree = null!;
    [ObservableProperty] private VariableTreeViewModel _activeTree = null!;
    [ObservableProperty] private InspectorViewModel _inspector = new();
    [ObservableProperty] private bool _isAdmin;
    /// <summary>
    /// Mirrors _undoRedo.IsModified and is refreshed only by UpdateStatus. Save and user switching
    /// rely on it after a save attempt.
    /// </summary>
    [ObservableProperty] private bool _isModified;
    [ObservableProperty] private bool _showInformation = true;
    [ObservableProperty] private bool _showReadOnlyVars = true;
    [ObservableProperty] private bool _horizontalMainMenu;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _windowTitle = LocalizationHelper.GetString("InvariantAppTitle");
    [ObservableProperty] private ObservableCollection<UserInfo> _users = new();
    [ObservableProperty] private UserInfo? _selectedUser;
    [ObservableProperty] private string _selectedLanguage = "English";
    [ObservableProperty] private string _selectedTheme = "Light";
    /// <summary>
    /// DoFind sets this and DoFindNext and DoFindPrevious reuse it. While it is empty, every search
    /// returns false.
    /// </summary>
    private string _searchString = string.Empty;

    // Callbacks for view-coupled side effects (UI elements, theme, system services).
    public Func<string, bool>? ConfirmOverwrite { get; set; }
    /// <summary>
    /// Tri-state answer read by OnSelectedUserChanged: true saves first, and false or null behave
    /// as that handler describes.
    /// </summary>
    public Func<bool?>? ConfirmUserSwitch { get; set; }
    /// <summary>
    /// Defaults to the native broadcast that Save calls after writing the registry. It is settable
    /// so a caller can substitute its own action.
    /// </summary>
    public Action BroadcastEnvironmentChange { get; set; } = NativeMethods.BroadcastEnvironmentChange;

    /// <summary>
    /// The Request* commands raise this instead of acting, so the handler can confirm or collect
    /// input first. Public methods such as DoAddVariable and DeleteSelectedConfirmed can then
    /// complete the action.
    /// </summary>
    public event EventHandler<MainViewAction>? ViewActionRequested;
    /// <summary>
    /// Depth of nested SuppressSelectionNotifications scopes. While it is above zero, the selection
    /// and history handlers only set the two flags below, and the outermost scope's Dispose
    /// performs a single refresh.
    /// </summary>
    private int _selectionSuppressCount;
    private bool _selectionChangedWhileSuppressed;
    private bool _historyChangedWhileSelectionSuppressed;
    /// <summary>
    /// Set while SelectedUser is being put back to its old value, so that the assignment
    /// re-entering OnSelectedUserChanged returns at once.
    /// </summary>
    private bool _revertingUserSelection;

    public MainViewModel(
        IClipboardService? clipboard = null,
        IDialogService? dialog = null,
        ExclusionService? exclusions = null,
        SettingsService? settings = null)
    {
        // Settings load before _exclusions is chosen because the default exclusions come from the
        // loaded settings. A load error is shown, and construction continues with whatever the
        // service holds.
        _settings = settings ?? new SettingsService();
        _dialog = dialog ?? new WpfDialogService();
        _settings.Load();
        if (_settings.LastLoadError is { } loadError)
            _dialog.ShowError(loadError.Message, LocalizationHelper.GetString("TitleError"));
        _exclusions = exclusions ?? _settings.Exclusions;
        _undoRedo = new UndoRedoService();
        // Snapshot capture and restore are handed over as callbacks; they read SysTree and
        // UserTree only when history is used, after both trees exist. The suppression factory lets
        // the coordinator group selection changes.
        _history = new HistoryTransactionCoordinator(
            _undoRedo,
            CaptureSnapshot,
            RestoreSnapshot,
            SuppressSelectionNotifications);
        _clipboard = clipboard ?? new WpfClipboardService();
        // CanPaste, CanAddValue and similar checks depend on exclusions and clipboard contents, so
        // changes to either re-evaluate the commands.
        _exclusions.Changed += OnCommandContextChanged;
        _clipboard.Changed += OnCommandContextChanged;
        _observedVariable = new SelectionObserver<EnvironmentVariable>(OnObservedSelectionPropertyChanged);
        _observedValue = new SelectionObserver<VariableValue>(OnObservedSelectionPropertyChanged);

        // Decides below whether the system tree can be edited.
        IsAdmin = AdminHelper.IsAdmin();

        // Create registry services
        _sysRegistry = new RegistryService(
            RegistryHive.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
        _userRegistry = new RegistryService(
            RegistryHive.CurrentUser,
            @"Environment");

        // Create trees
        _sysTree = new VariableTreeViewModel(_sysRegistry, _exclusions, _history)
        {
            Title = LocalizationHelper.GetString("SystemVariables"),
            IsReadOnly = !IsAdmin
        };
        // The user tree is writable without admin rights, and IsUserTree marks it as the per-user
        // side.
        _userTree = new VariableTreeViewModel(_userRegistry, _exclusions, _history)
        {
            Title = LocalizationHelper.GetString("UserVariables"),
            IsUserTree = true
        };
        // Links the user tree to the system tree; the other constructor repeats this link for its
        // replacement user tree.
        UserTree.ResolvingTree = SysTree;

        // The trees are passed as getters rather than instances, so the adapter always sees the
        // current SysTree and UserTree even after UserTree is replaced.
        _verificationAdapter = new TreeVerificationAdapter(
            () => SysTree,
            () => UserTree,
            _exclusions,
            UpdateInspector);
        // Dispatcher.CurrentDispatcher belongs to the constructing thread, so verification results
        // are marshalled back to that thread.
        _verificationCoordinator = new VerificationCoordinator(
            Dispatcher.CurrentDispatcher,
            new PathVerificationService(),
            _verificationAdapter.CreateJob);

        // Verification is requested on every history change. The status and inspector refresh is
        // postponed while selection is suppressed and done once when the outermost scope ends.
        _history.HistoryChanged += (_, _) =>
        {
            _verificationCoordinator.RequestContentVerification();
            if (_selectionSuppressCount > 0)
            {
                _historyChangedWhileSelectionSuppressed = true;
                return;
            }
            UpdateStatus();
            UpdateInspector();
        };

        // Set active tree
        ActiveTree = UserTree;

        // Initialize from settings
        SelectedLanguage = _settings.Language;
        // Each assignment runs its On…Changed hook: the theme is applied now, ShowReadOnlyVars
        // pushes visibility to both trees, and each value is written back unchanged to settings.
        SelectedTheme = _settings.Skin;
        ShowInformation = _settings.ShowInformation;
        ShowReadOnlyVars = _settings.ShowReadonly;
        HorizontalMainMenu = _settings.HorizontalMainMenu;
    }

    // Testing constructor that allows injecting a registry service
    internal MainViewModel(
        RegistryService userRegistry,
        IClipboardService? clipboard = null,
        IDialogService? dialog = null,
        SettingsService? settings = null) : this(clipboard, dialog, null, settings)
    {
        // Runs after the main constructor and replaces its registry service and user tree. Setting
        // UserTree through the property attaches history, and setting ActiveTree again moves the
        // PropertyChanged subscription to the new tree.
        _userRegistry = userRegistry;
        UserTree = new VariableTreeViewModel(_userRegistry, _exclusions, _history)
        {
            Title = LocalizationHelper.GetString("UserVariables"),
            IsUserTree = true
        };
        UserTree.ResolvingTree = SysTree;
        ActiveTree = UserTree;
    }

    /// <summary>
    /// The read-only visibility filter is pushed to both trees before they load. Setting
    /// SelectedUser inside InitUsers runs OnSelectedUserChanged, which reloads both trees for the
    /// chosen user. The final Reset then makes the loaded state a saved baseline, so IsModified
    /// starts false.
    /// </summary>
    public void Initialize()
    {
        // Propagate all loaded settings to both trees
        ApplyToBothTrees(tree => tree.ShowReadOnlyVars = ShowReadOnlyVars);

        // Load registry data
        ApplyToBothTrees(tree => tree.LoadFromRegistry());

        // Initialize users
        InitUsers();

        _history.Reset(markSaved: true);
    }

    /// <summary>
    /// Returns with Users empty and no selection when no logged-in user is found. Admins get every
    /// account, with the logged-in one relabelled; others get only themselves. Matching is by name
    /// and domain, ignoring case.
    /// </summary>
    private void InitUsers()
    {
        var loggedUser = UserService.GetLoggedUser();
        if (loggedUser == null) return;

        if (IsAdmin)
        {
            var users = UserService.GetUsers();
            foreach (var user in users)
            {
                user.DisplayName = user.FullName;
                if (IsSameUser(user, loggedUser))
                {
                    user.DisplayName = LocalizationHelper.GetString("UserLoggedIn", user.DisplayName);
                }
            }
            Users = new ObservableCollection<UserInfo>(users);
            SelectedUser = Users.FirstOrDefault(u => IsSameUser(u, loggedUser));
        }
        else
        {
            loggedUser.DisplayName = LocalizationHelper.GetString("UserLoggedIn", loggedUser.FullName);
            Users = new ObservableCollection<UserInfo> { loggedUser };
            SelectedUser = loggedUser;
        }
    }

    /// <summary>
    /// The system tree is written only when it is not read-only. Any exception skips the broadcast
    /// and MarkAsSaved, so IsModified stays true; OnSelectedUserChanged uses that to detect a
    /// failed save.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    public void Save()
    {
        try
        {
            if (!SysTree.IsReadOnly)
                SysTree.SaveToRegistry();
            UserTree.SaveToRegistry();

            BroadcastEnvironmentChange();
            _undoRedo.MarkAsSaved(HistoryScope.Both);
            UpdateStatus();
        }
        catch (Exception e)
        {
            _dialog.ShowError(
                LocalizationHelper.GetString("ErrorSaving", e.Message),
                LocalizationHelper.GetString("TitleError"));
        }
    }

    /// <summary>
    /// Goes through the coordinator so the snapshot restore runs under selection suppression.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() => _history.Undo();

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() => _history.Redo();

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void RequestSave() => RequestViewAction(MainViewAction.Save);

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void RequestUndo() => RequestViewAction(MainViewAction.Undo);

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void RequestRedo() => RequestViewAction(MainViewAction.Redo);

    [RelayCommand(CanExecute = nameof(CanAddVariable))]
    private void RequestAddVariable() => RequestViewAction(MainViewAction.AddVariable);

    /// <summary>
    /// Repeats the CanExecute check because this public method can be called outside the command.
    /// </summary>
    public void DoAddVariable(string name, VariableType type)
    {
        if (!CanAddVariable) return;

        ActiveTree.AddVariable(name, type);
    }

    [RelayCommand(CanExecute = nameof(CanEditAsText))]
    private void RequestEditAsText() => RequestViewAction(MainViewAction.EditAsText);

    /// <summary>
    /// The empty value is added first; the view is then asked to start editing it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddValue))]
    private void AddValue()
    {
        if (!HasActiveEditableNode) return;
        ActiveTree.AddEmptyValue();
        RequestViewAction(MainViewAction.BeginAddValueEdit);
    }

    /// <summary>
    /// ApplySpecialHandling takes "disable" flags, so passing the current IsSplit flips splitting
    /// and passing !IsCheck keeps checking. Example: split=true, check=true gives SetBehavior(name,
    /// false, true).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleSpecialHandling))]
    private void ToggleValueSplitting()
    {
        if (!CanToggleSpecialHandling) return;
        var variable = ActiveTree.SelectedVariable!;
        ApplySpecialHandling(variable.Name, _exclusions.IsSplit(variable.Name), !_exclusions.IsCheck(variable.Name));
    }

    /// <summary>
    /// Mirror of ToggleValueSplitting: !IsSplit keeps splitting and IsCheck flips checking.
    /// Example: split=true, check=true gives SetBehavior(name, true, false).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleSpecialHandling))]
    private void TogglePathChecking()
    {
        if (!CanToggleSpecialHandling) return;
        var variable = ActiveTree.SelectedVariable!;
        ApplySpecialHandling(variable.Name, !_exclusions.IsSplit(variable.Name), _exclusions.IsCheck(variable.Name));
    }

    /// <summary>
    /// The variable may exist in both trees, so both re-apply handling before re-verification and a
    /// UI refresh. The settings are then saved; a save error is shown, but the in-memory change
    /// stays in effect.
    /// </summary>
    private void ApplySpecialHandling(string name, bool disableSplitting, bool disablePathChecking)
    {
        _exclusions.SetBehavior(name, !disableSplitting, !disablePathChecking);
        ApplyToBothTrees(tree => tree.ApplySpecialHandling(name));
        _verificationCoordinator.RequestContentVerification();
        UpdateInspector();
        NotifyCommandCanExecuteChanged();
        try { _settings.Save(); }
        catch (Exception e) { _dialog.ShowError(LocalizationHelper.GetString("ErrorSaving", e.Message), LocalizationHelper.GetString("TitleError")); }
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void RequestDeleteSelected() => RequestViewAction(MainViewAction.DeleteSelected);

    public void DeleteSelectedConfirmed()
    {
        if (!HasActiveEditableNode) return;
        ActiveTree.DeleteSelected();
    }

    [RelayCommand(CanExecute = nameof(CanMoveUp))]
    private void MoveUp()
    {
        if (!HasActiveEditableNode) return;
        ActiveTree.MoveValueUp();
    }

    [RelayCommand(CanExecute = nameof(CanMoveDown))]
    private void MoveDown()
    {
        if (!HasActiveEditableNode) return;
        ActiveTree.MoveValueDown();
    }

    [RelayCommand(CanExecute = nameof(CanChangeType))]
    private void ChangeType()
    {
        if (!HasActiveEditableNode) return;
        ActiveTree.ChangeType();
    }

    /// <summary>
    /// A variable with no value selected is copied as structured data holding every value and the
    /// type. Otherwise the text from CopyVariableAsText goes to the clipboard only when a value is
    /// selected.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopy))]
    private void Copy()
    {
        if (ActiveTree == null) return;

        if (ActiveTree.SelectedVariable is not null && ActiveTree.SelectedValue is null)
        {
            // Structured copy: selected variable but no specific value
            _clipboard.SetVariable(ActiveTree.SelectedVariable.Name,
                ActiveTree.SelectedVariable.Values.Select(v => v.Text).ToList(),
                ActiveTree.SelectedVariable.VariableType);
            return;
        }

        var text = ActiveTree.CopyVariableAsText();
        if (ActiveTree.SelectedValue is not null)
            _clipboard.SetText(text);
    }

    /// <summary>
    /// Order of preference: structured variable data, then NAME=value text, then plain text as
    /// values of the selected variable. An existing variable is overwritten only after
    /// ConfirmOverwriteVariable agrees.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPaste))]
    private void Paste()
    {
        if (ActiveTree == null || ActiveTree.IsReadOnly) return;
        if (ActiveTree.SelectedVariable?.IsReadOnly == true) return;

        // Try structured clipboard first
        if (_clipboard.GetVariable() is { } varData)
        {
            bool replace = ActiveTree.IsVariableExist(varData.Name);
            if (replace && !ConfirmOverwriteVariable(varData.Name)) return;
            ActiveTree.AddOrReplaceVariable(varData.Name, varData.Values.ToList(), varData.Type, replace);
            return;
        }

        // Fall back to text clipboard
        if (!_clipboard.ContainsText) return;

        var text = _clipboard.GetText();
        if (text is null) return;

        // Check if text contains VAR=value format
        int eqIdx = text.IndexOf('=');
        if (eqIdx > 0)
        {
            string parsedName = text[..eqIdx];
            string value = text[(eqIdx + 1)..];

            // Same variable + single value = append value
            if (ActiveTree.SelectedVariable is not null &&
                ActiveTree.SelectedVariable.Name.Equals(parsedName, StringComparison.OrdinalIgnoreCase))
            {
                // If value contains ';' and variable is splittable, use paste logic
                if (PasteSplitValues(parsedName, value) is { } splitValues)
                {
                    ActiveTree.PasteValues(splitValues);
                    return;
                }
                ActiveTree.AddValue(value);
                return;
            }

            // Different variable (or no selection): add or replace
            var existing = ActiveTree.Variables.FirstOrDefault(v =>
                v.Name.Equals(parsedName, StringComparison.OrdinalIgnoreCase));
            if (existing is not null && !ConfirmOverwriteVariable(parsedName))
                return;

            // Example: "C:\a;C:\b" on a splittable variable becomes two values; on a
            // non-splittable one it stays a single value.
            var values = PasteSplitValues(parsedName, value) ?? [value];
            ActiveTree.AddOrReplaceVariable(parsedName, values,
                existing?.VariableType ?? VariableType.String, replaceIfExists: existing is not null);
            return;
        }

        // No '=' in text — use paste logic
        if (ActiveTree.SelectedVariable is not null && PasteSplitValues(
            ActiveTree.SelectedVariable.Name, text) is { } textValues)
        {
            ActiveTree.PasteValues(textValues);
            return;
        }

        ActiveTree.AddValue(text);
    }

    [RelayCommand(CanExecute = nameof(CanCleanup))]
    private void Cleanup()
    {
        if (!HasActiveEditableNode) return;
        ActiveTree.Cleanup();
    }

    [RelayCommand(CanExecute = nameof(CanLongShortInline))]
    private void Long2Short() => ExecuteTreeAction(tree => tree.ConvertLong2Short());

    [RelayCommand(CanExecute = nameof(CanLongShortInline))]
    private void Short2Long() => ExecuteTreeAction(tree => tree.ConvertShort2Long());

    [RelayCommand(CanExecute = nameof(CanInlineExpand))]
    private void InlineExpand() => ExecuteTreeAction(tree => tree.InlineExpandVariables());

    /// <summary>
    /// A directory is opened in Explorer, and a file is shown selected in its folder. A path that
    /// is neither does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenFolder))]
    private void OpenFolder()
    {
        var rawPath = GetSelectedPath();
        if (rawPath is null) return;

        if (Directory.Exists(rawPath))
            Process.Start("explorer.exe", rawPath);
        else if (File.Exists(rawPath))
            Process.Start("explorer.exe", $"/select,\"{rawPath}\"");
    }

    /// <summary>
    /// Returns null when no value is selected, and the raw text when no variable is. Otherwise the
    /// value is resolved through the tree, so CanOpenFolder and OpenFolder see the same path.
    /// </summary>
    private string? GetSelectedPath()
    {
        if (ActiveTree is not { SelectedValue: { } value } tree)
            return null;
        if (tree.SelectedVariable is not { } variable)
            return value.Text;
        return tree.ResolveValue(variable, value.Text);
    }

    /// <summary>
    /// Discards unsaved edits in both trees and starts a fresh saved history baseline.
    /// </summary>
    [RelayCommand]
    private void Reload() => ReloadTrees();

    [RelayCommand]
    private void RequestReload() => RequestViewAction(MainViewAction.Reload);

    [RelayCommand]
    private void ToggleShowInformation() => ShowInformation = !ShowInformation;

    [RelayCommand]
    private void ToggleShowReadOnly() => ShowReadOnlyVars = !ShowReadOnlyVars;

    /// <summary>
    /// The application shuts down only when the elevated launch reports success; a null ProcessPath
    /// is passed as an empty string.
    /// </summary>
    [RelayCommand]
    private static void RestartAsAdmin()
    {
        if (AdminHelper.RunAsAdmin(Environment.ProcessPath ?? "", 0))
            Application.Current.Shutdown();
    }

    /// <summary>
    /// Stores the text for later Next and Previous calls and searches from the start of the active
    /// tree.
    /// </summary>
    public bool DoFind(string searchText)
    {
        _searchString = searchText;
        return Search(true);
    }

    [RelayCommand]
    private void FindNext() => DoFindNext();

    public bool DoFindNext() => Search(false);

    public bool DoFindPrevious() => Search(false, reverse: true);

    /// <summary>
    /// Three passes: the active tree from its current position, then the other tree from its start
    /// (making it active on a hit), then the active tree from its start to wrap around. Example: no
    /// match left below the cursor in the user tree but one in the system tree, so the system tree
    /// becomes active.
    /// </summary>
    private bool Search(bool fromStart, bool reverse = false)
    {
        if (string.IsNullOrEmpty(_searchString)) return false;

        if (ActiveTree?.FindText(_searchString, fromStart, reverse) == true)
            return true;

        // Try other tree
        var other = ActiveTree == SysTree ? UserTree : SysTree;
        if (other.FindText(_searchString, true, reverse))
        {
            SetActiveTree(other);
            return true;
        }

        // Try active tree from start
        if (ActiveTree?.FindText(_searchString, true, reverse) == true)
            return true;

        return false;
    }

    /// <summary>
    /// When the check fails, the theme is silently not applied; OnSelectedThemeChanged still stores
    /// the choice in settings.
    /// </summary>
    private static void ApplyThemeIfSafe(ApplicationTheme theme)
    {
        if (!CanApplyThemeSafely()) return;
        ApplicationThemeManager.Apply(theme, WindowBackdropType.Mica, true);
    }

    private static void ApplySystemThemeIfSafe()
    {
        if (!CanApplyThemeSafely()) return;
        ApplicationThemeManager.ApplySystemTheme();
    }

    /// <summary>
    /// True only when an application exists and both its dispatcher and every open window's
    /// dispatcher belong to the calling thread.
    /// </summary>
    private static bool CanApplyThemeSafely()
    {
        var app = Application.Current;
        if (app is null || !app.Dispatcher.CheckAccess()) return false;

        foreach (System.Windows.Window window in app.Windows)
        {
            if (!window.Dispatcher.CheckAccess())
                return false;
        }

        return true;
    }

    public void UpdateInspector() => Inspector.Update(ActiveTree);

    /// <summary>
    /// OnActiveTreeChanged already refreshes the inspector when the tree differs; this call also
    /// covers setting the same tree, which raises no change.
    /// </summary>
    public void SetActiveTree(VariableTreeViewModel tree)
    {
        ActiveTree = tree;
        UpdateInspector();
    }

    /// <summary>
    /// Compares by reference, so two values with equal text are told apart. Null means either
    /// argument is null or the value is not in the list; CanMoveUp and CanMoveDown then compare
    /// false.
    /// </summary>
    static int? IndexOfRef(EnvironmentVariable? v, VariableValue? val)
    {
        if (v is null || val is null) return null;
        for (int i = 0; i < v.Values.Count; i++)
            if (ReferenceEquals(v.Values[i], val)) return i;
        return null;
    }

    private static bool IsSameUser(UserInfo a, UserInfo b)
        => string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
           && string.Equals(a.Domain, b.Domain, StringComparison.OrdinalIgnoreCase);

    // For undo/redo: capture current state
    public UndoSnapshot CaptureSnapshot()
    {
        // Selection is stored as a variable name and index rather than object references, so
        // RestoreFrom can find it again by name and position.
        var sysLoc  = new TreeSelection(
            SysTree.SelectedVariable?.Name,
            IndexOfRef(SysTree.SelectedVariable, SysTree.SelectedValue));
        var userLoc = new TreeSelection(
            UserTree.SelectedVariable?.Name,
            IndexOfRef(UserTree.SelectedVariable, UserTree.SelectedValue));
        return new UndoSnapshot(
            TreeCheckpoint.From(SysTree.Variables),
            TreeCheckpoint.From(UserTree.Variables),
            sysLoc, userLoc, sysLoc, userLoc);
    }

    // For undo/redo: restore state
    private void RestoreSnapshot(UndoSnapshot snapshot)
    {
        // RestoreFrom changes selection in both trees; the scope merges those changes into one
        // refresh when it ends.
        using (SuppressSelectionNotifications())
        {
            SysTree.RestoreFrom(snapshot.SystemVariables, snapshot.FocusedSysVariable, snapshot.FocusedSysValueIndex);
            UserTree.RestoreFrom(snapshot.UserVariables, snapshot.FocusedUserVariable, snapshot.FocusedUserValueIndex);
        }
    }

    // Property change handlers
    partial void OnSysTreeChanged(VariableTreeViewModel value) => value.AttachHistory(_history);
    /// <summary>
    /// Attaching history on every assignment keeps a replaced tree linked to the shared
    /// coordinator.
    /// </summary>
    partial void OnUserTreeChanged(VariableTreeViewModel value) => value.AttachHistory(_history);

    private void SubscribeTree(VariableTreeViewModel tree)
        => tree.PropertyChanged += OnTreePropertyChanged;
    private void UnsubscribeTree(VariableTreeViewModel tree)
        => tree.PropertyChanged -= OnTreePropertyChanged;

    /// <summary>
    /// Only selection changes matter here. While suppressed they just set a flag for the scope to
    /// act on later.
    /// </summary>
    private void OnTreePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(VariableTreeViewModel.SelectedVariable)
            or nameof(VariableTreeViewModel.SelectedValue))) return;

        if (_selectionSuppressCount > 0) { _selectionChangedWhileSuppressed = true; return; }
        ObserveActiveSelection();
        UpdateInspector();
        NotifyCommandCanExecuteChanged();
    }

    /// <summary>
    /// Scopes may nest. Each returned scope must be disposed exactly once to bring the count back
    /// down.
    /// </summary>
    private IDisposable SuppressSelectionNotifications()
    {
        _selectionSuppressCount++;
        return new SelectionNotificationScope(this);
    }

    /// <summary>
    /// Clears history without marking it saved; ReloadTrees marks it saved right after.
    /// </summary>
    public void ResetUndoBaseline() => _history.Reset(markSaved: false);

    /// <summary>
    /// Both trees are reloaded before the baseline is reset, so undo cannot step back into the
    /// state from before the reload.
    /// </summary>
    private void ReloadTrees()
    {
        SysTree.LoadFromRegistry();
        UserTree.LoadFromRegistry();
        ResetUndoBaseline();
        _undoRedo.MarkAsSaved(HistoryScope.Both);
        UpdateStatus();
    }

    /// <summary>
    /// Moves the PropertyChanged hook from the old tree to the new one, then re-points the
    /// selection observers and refreshes.
    /// </summary>
    partial void OnActiveTreeChanged(VariableTreeViewModel value)
    {
        if (_observedTree is not null) UnsubscribeTree(_observedTree);
        _observedTree = value;
        if (_observedTree is not null) SubscribeTree(_observedTree);
        ObserveActiveSelection();
        UpdateInspector();
        NotifyCommandCanExecuteChanged();
    }

    partial void OnShowInformationChanged(bool value)
    {
        _settings.ShowInformation = value;
    }

    /// <summary>
    /// Besides storing the choice, tells each tree to show or hide read-only variables at once.
    /// </summary>
    partial void OnShowReadOnlyVarsChanged(bool value)
    {
        _settings.ShowReadonly = value;
        ApplyToBothTrees(tree => tree.ShowReadOnly(value));
    }

    partial void OnHorizontalMainMenuChanged(bool value)
    {
        _settings.HorizontalMainMenu = value;
    }

    /// <summary>
    /// A null new value is ignored, and the first selection (null old value) never prompts.
    /// </summary>
    partial void OnSelectedUserChanged(UserInfo? oldValue, UserInfo? newValue)
    {
        if (newValue is null || _revertingUserSelection) return;

        if (oldValue is not null && IsModified)
        {
            // Without a callback the answer is false: switch without saving. Null cancels and
            // restores the previous user, and so does a failed save, which leaves IsModified set.
            var answer = ConfirmUserSwitch is { } confirm ? confirm() : false;
            if (answer == true) Save();
            if (answer == null || (answer == true && IsModified))
            {
                _revertingUserSelection = true;
                try { SelectedUser = oldValue; }
                finally { _revertingUserSelection = false; }
                return;
            }
        }

        // The logged-in user is rebound to the current-user key; another user's hive is loaded by
        // SID and profile folder, and a failure reverts the selection.
        var current = UserService.GetLoggedUser();
        var isLoggedUser = current is not null && IsSameUser(newValue, current);
        if (isLoggedUser) _userRegistry.Rebind(RegistryHive.CurrentUser, "Environment");
        else if (!_userRegistry.LoadUserHive(newValue.Sid, newValue.ProfileFolder))
        {
            _dialog.ShowError(
                LocalizationHelper.GetString("ErrorCannotLoadProfile", newValue.FullName),
                LocalizationHelper.GetString("TitleError"));
            _revertingUserSelection = true;
            try { SelectedUser = oldValue; }
            finally { _revertingUserSelection = false; }
            return;
        }

        // Reloading discards edits in both trees, which is why unsaved changes are confirmed
        // above.
        UserTree.SetUserEnvironment(newValue, isLoggedUser);
        ReloadTrees();
    }

    /// <summary>
    /// "System" follows the OS theme, "Dark" is dark, and any other value is light.
    /// </summary>
    partial void OnSelectedThemeChanged(string value)
    {
        if (value == "System") ApplySystemThemeIfSafe();
        else ApplyThemeIfSafe(value == "Dark" ? ApplicationTheme.Dark : ApplicationTheme.Light);
        _settings.Skin = value;
    }

    // Helper methods
    private void ApplyToBothTrees(Action<VariableTreeViewModel> action)
    {
        // The system tree is always handled before the user tree.
        action(SysTree);
        action(UserTree);
    }

    private void ExecuteTreeAction(Action<VariableTreeViewModel> action)
    {
        if (!HasActiveEditableNode) return;
        action(ActiveTree);
    }

    /// <summary>
    /// Both the tree and the selected variable must be writable; a read-only tree or no selection
    /// gives false.
    /// </summary>
    private bool HasActiveEditableNode
        => ActiveTree is { IsReadOnly: false }
           && ActiveTree.SelectedVariable is { IsReadOnly: false };

    private bool CanAddVariable
        => ActiveTree is { IsReadOnly: false };

    private bool CanSave => IsModified;

    /// <summary>
    /// Only a splittable variable, or one with no values yet, accepts a new value.
    /// </summary>
    public bool CanAddValue =>
        HasActiveEditableNode &&
        (_exclusions.IsSplit(ActiveTree.SelectedVariable!.Name) ||
         ActiveTree.SelectedVariable.Values.Count == 0);

    /// <summary>
    /// Applies to a whole variable, so selecting a single value disables the toggles.
    /// </summary>
    public bool CanToggleSpecialHandling =>
        ActiveTree?.SelectedVariable is not null
        && ActiveTree.SelectedValue is null;

    /// <summary>
    /// Computed from exclusions, so NotifyCommandCanExecuteChanged raises its change notice by
    /// hand.
    /// </summary>
    public bool IsValueSplittingDisabled =>
        ActiveTree?.SelectedVariable is { } v && !_exclusions.IsSplit(v.Name);

    public bool IsPathCheckingDisabled =>
        ActiveTree?.SelectedVariable is { } v && !_exclusions.IsCheck(v.Name);

    public bool CanEditAsText => HasActiveEditableNode;

    public bool CanChangeType => HasActiveEditableNode;

    /// <summary>
    /// HasDeleteEffect lets the tree reject deletions that would change nothing.
    /// </summary>
    public bool CanDelete => HasActiveEditableNode && ActiveTree.HasDeleteEffect();

    /// <summary>
    /// Example: with values [a, b, c] and b selected, the index is 1 and it can move up; with a
    /// selected, the index is 0 and it cannot.
    /// </summary>
    public bool CanMoveUp
    {
        get
        {
            if (!HasActiveEditableNode || ActiveTree.SelectedValue is null) return false;
            var idx = IndexOfRef(ActiveTree.SelectedVariable, ActiveTree.SelectedValue);
            return idx > 0;
        }
    }

    /// <summary>
    /// Example: with three values, the index must be below 2, so the last value cannot move down.
    /// </summary>
    public bool CanMoveDown
    {
        get
        {
            if (!HasActiveEditableNode || ActiveTree.SelectedValue is null) return false;
            var idx = IndexOfRef(ActiveTree.SelectedVariable, ActiveTree.SelectedValue);
            return idx < ActiveTree.SelectedVariable!.Values.Count - 1;
        }
    }

    /// <summary>
    /// Only a whole splittable variable, with no single value selected, can be cleaned up.
    /// </summary>
    public bool CanCleanup =>
        HasActiveEditableNode &&
        ActiveTree.SelectedValue is null &&
        _exclusions.IsSplit(ActiveTree.SelectedVariable!.Name);

    public bool CanLongShortInline => HasActiveEditableNode;

    public bool CanInlineExpand =>
        HasActiveEditableNode &&
        ActiveTree.SelectedVariable?.VariableType == VariableType.ExpandString;

    /// <summary>
    /// Checks only that the resolved text looks like a path; OpenFolder then tests whether it
    /// exists.
    /// </summary>
    public bool CanOpenFolder
    {
        get
        {
            var path = GetSelectedPath();
            return path is not null && PathUtils.IsLikePath(path);
        }
    }

    public bool CanCopy => ActiveTree?.SelectedVariable is not null;

    /// <summary>
    /// &amp;&amp; binds tighter than ||: structured clipboard data can be pasted into any writable
    /// tree even without a selection. Text needs a writable selected variable that is splittable or
    /// can take a single text.
    /// </summary>
    public bool CanPaste =>
        ActiveTree is { IsReadOnly: false } &&
        (_clipboard.ContainsVariable ||
         ActiveTree.SelectedVariable is { IsReadOnly: false } &&
         _clipboard.ContainsText &&
         (_exclusions.IsSplit(ActiveTree.SelectedVariable.Name) ||
          ActiveTree.SelectedVariableCanAcceptSingleText()));

    /// <summary>
    /// Raises CanExecuteChanged for every command declared with CanExecute; a new command with
    /// CanExecute needs a line here too.
    /// </summary>
    private void NotifyCommandCanExecuteChanged()
    {
        OnPropertyChanged(nameof(IsValueSplittingDisabled));
        OnPropertyChanged(nameof(IsPathCheckingDisabled));
        SaveCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        RequestSaveCommand.NotifyCanExecuteChanged();
        RequestUndoCommand.NotifyCanExecuteChanged();
        RequestRedoCommand.NotifyCanExecuteChanged();
        RequestAddVariableCommand.NotifyCanExecuteChanged();
        AddValueCommand.NotifyCanExecuteChanged();
        RequestEditAsTextCommand.NotifyCanExecuteChanged();
        ToggleValueSplittingCommand.NotifyCanExecuteChanged();
        TogglePathCheckingCommand.NotifyCanExecuteChanged();
        RequestDeleteSelectedCommand.NotifyCanExecuteChanged();
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
        ChangeTypeCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
        PasteCommand.NotifyCanExecuteChanged();
        CleanupCommand.NotifyCanExecuteChanged();
        Long2ShortCommand.NotifyCanExecuteChanged();
        Short2LongCommand.NotifyCanExecuteChanged();
        InlineExpandCommand.NotifyCanExecuteChanged();
        OpenFolderCommand.NotifyCanExecuteChanged();
    }

    public void VerifyAll() => _verificationCoordinator.RequestPeriodicVerification();

    /// <summary>
    /// Copies the overall and per-tree modified flags from _undoRedo and re-evaluates commands,
    /// since Save, Undo and Redo depend on them.
    /// </summary>
    private void UpdateStatus()
    {
        IsModified = _undoRedo.IsModified;
        SysTree.IsModified = _undoRedo.IsSysModified;
        UserTree.IsModified = _undoRedo.IsUserModified;
        NotifyCommandCanExecuteChanged();
        WindowTitle = LocalizationHelper.GetString("InvariantAppTitle");
    }

    private void OnCommandContextChanged(object? sender, EventArgs e) => NotifyCommandCanExecuteChanged();

    /// <summary>
    /// Points the observers at the current selection, or at nothing when there is no active tree or
    /// selection.
    /// </summary>
    private void ObserveActiveSelection()
    {
        _observedVariable.SwitchTo(ActiveTree?.SelectedVariable);
        _observedValue.SwitchTo(ActiveTree?.SelectedValue);
    }

    private void OnObservedSelectionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => NotifyCommandCanExecuteChanged();

    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    private void RequestViewAction(MainViewAction action) => ViewActionRequested?.Invoke(this, action);

    /// <summary>
    /// With no callback attached, overwriting is allowed.
    /// </summary>
    private bool ConfirmOverwriteVariable(string name)
        => ConfirmOverwrite?.Invoke(LocalizationHelper.GetString("ConfirmOverwriteVariable", name)) ?? true;

    public void SaveSettings()
    {
        _settings.Save();
    }

    public bool CanUndo => _undoRedo.CanUndo;
    public bool CanRedo => _undoRedo.CanRedo;
    /// <summary>
    /// Asks only when the setting is enabled and there are unsaved edits.
    /// </summary>
    public bool ShouldAskExitConfirmation => _settings.OnExitConfirmation && IsModified;
    public bool ShouldConfirmDelete => _settings.OnDeleteConfirmation;
    public SettingsService Settings => _settings;

    /// <summary>
    /// A second call returns at once. Event handlers and selection observers are removed before the
    /// registry services are disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _verificationCoordinator.Dispose();
        _exclusions.Changed -= OnCommandContextChanged;
        _clipboard.Changed -= OnCommandContextChanged;
        ObserveNoSelection();
        _sysRegistry.Dispose();
        _userRegistry.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Also unhooks the active tree, so no further selection events reach this instance.
    /// </summary>
    private void ObserveNoSelection()
    {
        _observedVariable.Clear();
        _observedValue.Clear();
        if (_observedTree is not null) UnsubscribeTree(_observedTree);
        _observedTree = null;
    }

    // Splits pasted text into values when it holds ';' and the variable is splittable
    private List<string>? PasteSplitValues(string name, string value)
    {
        // Null means "do not split", and callers then treat the text as one value. Example:
        // "C:\a;C:\b" on a splittable name gives the list from SplitStrings; without ';' the
        // result is null.
        if (!value.Contains(';') || !_exclusions.IsSplit(name)) return null;
        return PathUtils.SplitStrings(value);
    }

    /// <summary>
    /// Interlocked.Exchange clears the owner on the first Dispose, so a repeated Dispose cannot
    /// decrement the count twice. Only the scope that brings the count to zero clears both flags
    /// and, if either was set, performs one combined refresh.
    /// </summary>
    private sealed class SelectionNotificationScope : IDisposable
    {
        private MainViewModel? _owner;
        public SelectionNotificationScope(MainViewModel owner) { _owner = owner; }
        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null || --owner._selectionSuppressCount != 0) return;
            bool notify = owner._selectionChangedWhileSuppressed || owner._historyChangedWhileSelectionSuppressed;
            owner._selectionChangedWhileSuppressed = false;
            owner._historyChangedWhileSelectionSuppressed = false;
            if (!notify) return;
            owner.ObserveActiveSelection(); owner.UpdateStatus(); owner.UpdateInspector();
        }
    }
}
