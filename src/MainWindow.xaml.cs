/*
 * Hosts the main editor window: it connects a view model to two variable tree controls, menus, a
 * find panel and a centred title bar, and carries out the UI side of the view model's requests.
 * Requests arrive through ViewActionRequested. The window runs the UI-only steps first, such as
 * committing or abandoning inline edits and asking for confirmation, and then calls the view
 * model. Changes that rebuild the trees go through ExecuteProgrammaticTreeMutation, which closes a
 * selection-sync gate, syncs both tree selections back from the view model over up to three
 * dispatcher passes, and then refreshes the inspector once. The window's state includes that gate,
 * the find panel's closing flag and the last background update result. The constructor must set
 * DataContext and the language before InitializeComponent, OnLoaded starts the view model, theme
 * and timer, and OnClosing stops the timer, confirms, saves settings and disposes the view model.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using RapidEE.Helpers;
using RapidEE.Models;
using RapidEE.Services;
using RapidEE.ViewModels;
using RapidEE.Views.Controls;
using RapidEE.Views.Dialogs;

namespace RapidEE;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Shared with the view model and attached to this window only after the view model has been
    /// built around it.
    /// </summary>
    private readonly WpfClipboardService _clipboard;
    /// <summary>
    /// DataContext and the source of every command and setting used here; it is disposed at the end
    /// of OnClosing.
    /// </summary>
    private readonly MainViewModel _vm;

    /// <summary>
    /// Calls _vm.VerifyAll on every tick once OnLoaded starts it. OnClosing stops it and restarts
    /// it if the close is cancelled.
    /// </summary>
    private readonly DispatcherTimer _verifyTimer = new() { Interval = VerifyInterval };
    private static readonly TimeSpan VerifyInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Gate for OnTreeSelectionChanged: while it is true, tree selection events do not refresh the
    /// inspector. CompleteTreeSelectionSync clears it, as does the failure path of
    /// ExecuteProgrammaticTreeMutation.
    /// </summary>
    private bool _suppressTreeSelectionSync;

    /// <summary>
    /// Holds the startup check result only when it reports a newer version, and is otherwise null.
    /// It is reused only when the title bar update button opens the dialog.
    /// </summary>
    private UpdateService.UpdateInfo? _backgroundUpdateInfo;
    /// <summary>
    /// Last visible height of the information row, so hiding and showing the panel keeps its size;
    /// it starts at 208.
    /// </summary>
    private GridLength _infoPanelRowHeight = new(208);
    /// <summary>
    /// True only while the find panel's close animation runs. ShowFindPanel clears it so that the
    /// animation's completion handler does nothing.
    /// </summary>
    private bool _isFindPanelClosing;

    /// <summary>
    /// The designer or XAML path gets no injected settings, so null is passed on to the internal
    /// constructor.
    /// </summary>
    public MainWindow() : this(null) { }

    /// <summary>
    /// The order matters: the view model needs the clipboard service, the clipboard is attached
    /// once the view model exists, and DataContext and language are set before InitializeComponent
    /// so the XAML loads against them.
    /// </summary>
    internal MainWindow(SettingsService? settings)
    {
        _clipboard = new WpfClipboardService();
        _vm = new MainViewModel(_clipboard, settings: settings);
        _clipboard.Attach(this);
        _vm.ViewActionRequested += OnViewActionRequested;

        // Wire UI-specific confirmation dialogs into the VM's delegate slots.
        _vm.ConfirmOverwrite = q => ShowConfirmationDialog(q, LocalizationHelper.GetString("TitleConfirm"), MessageBoxButton.YesNo, ConfirmationDialogKind.Destructive) == MessageBoxResult.Yes;
        // Tri-state answer: Yes gives true, No gives false, and Cancel or any other dialog result
        // gives null.
        _vm.ConfirmUserSwitch = () => ShowConfirmationDialog(LocalizationHelper.GetString("ConfirmUserSwitchMessage"), LocalizationHelper.GetString("TitleConfirm"), MessageBoxButton.YesNoCancel, ConfirmationDialogKind.Warning) switch
        {
            MessageBoxResult.Yes => true,
            MessageBoxResult.No => false,
            _ => null,
        };

        DataContext = _vm;
        LocalizationHelper.SetLanguage(_vm.SelectedLanguage);

        InitializeComponent();
        ConfigureTreeControls();

        Loaded += OnLoaded;
        SourceInitialized += OnSourceInitialized;
        Closing += OnClosing;
        ContentRendered += OnContentRendered;
        // Keeps rootGrid exactly as tall as the window and recentres the title bar content after
        // every resize.
        SizeChanged += (_, e) =>
        {
            if (rootGrid != null) rootGrid.Height = e.NewSize.Height;
            ScheduleTitleBarUserControlsCentering();
        };
        // Changes to the content's width or to its two optional buttons move its centre, so each
        // of them schedules a recentring.
        titleBarUserControls.SizeChanged += (_, _) => ScheduleTitleBarUserControlsCentering();
        btnRestartAsAdmin.IsVisibleChanged += (_, _) => ScheduleTitleBarUserControlsCentering();
        btnTitleBarUpdate.IsVisibleChanged += (_, _) => ScheduleTitleBarUserControlsCentering();
    }

    /// <summary>
    /// Runs each requested action on the UI side. Adding a value and starting an inline name edit
    /// are deferred to a later dispatcher pass, while EditAsText edits an item that already exists
    /// and starts at once.
    /// </summary>
    private void OnViewActionRequested(object? sender, MainViewAction action)
    {
        switch (action)
        {
            case MainViewAction.Save:
                ExecuteSave();
                break;
            case MainViewAction.Undo:
                ExecuteUndo();
                break;
            case MainViewAction.Redo:
                ExecuteRedo();
                break;
            case MainViewAction.Reload:
                ConfirmAndReload();
                break;
            case MainViewAction.AddVariable:
                AddVariableInline();
                break;
            case MainViewAction.BeginAddValueEdit:
                // Queued at Normal priority instead of running inline, so the edit starts after
                // the current request has finished.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                    GetActiveTreeControl()?.BeginInlineEdit(InlineEditOrigin.NewValue));
                break;
            case MainViewAction.EditAsText:
                GetActiveTreeControl()?.BeginInlineEdit(InlineEditOrigin.ExistingItem);
                break;
            case MainViewAction.DeleteSelected:
                ConfirmAndDeleteSelected();
                break;
        }
    }

    /// <summary>
    /// Hooked at SourceInitialized because the window handle first exists at that point.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // A second instance posts WM_RAPIDEE_SHOWME to every top-level window before it exits, so
        // this window listens for it once it has a handle.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(ShowMeHook);
    }

    /// <summary>
    /// Returns 0 for every message, but marks only WM_SHOWME as handled, so all other messages
    /// continue to normal processing.
    /// </summary>
    private nint ShowMeHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if ((uint)msg != SingleInstanceService.WM_SHOWME) return 0;
        // SC_RESTORE brings a minimized window back to its previous state, maximized included.
        if (WindowState == WindowState.Minimized)
            SystemCommands.RestoreWindow(this);
        // Runs after any restore, so the window is both visible and foreground when the message is
        // handled.
        Activate();
        handled = true;
        return 0;
    }

    private void OnContentRendered(object? sender, EventArgs e)
    {
        // Skipped when the template part is not built yet or the window has no height yet. The
        // SizeChanged handler covers later sizes.
        if (rootGrid == null || ActualHeight <= 0) return;
        rootGrid.Height = ActualHeight;
        ScheduleTitleBarUserControlsCentering();
    }

    /// <summary>
    /// Returns how far to shift content so its centre matches the window's centre. Example: window
    /// width 1000, content at left 300 with width 200 gives a centre of 400 and an offset of 500 -
    /// 400 = 100, so the content moves right by 100.
    /// </summary>
    internal static double CalculateTitleBarCenterOffset(
        double windowWidth,
        double contentLeft,
        double contentWidth)
    {
        return windowWidth / 2 - (contentLeft + contentWidth / 2);
    }

    private void ScheduleTitleBarUserControlsCentering()
    {
        // Before Loaded there is nothing to measure. OnLoaded schedules the first centring itself.
        if (!IsLoaded) return;

        // Loaded priority runs after pending layout, so ActualWidth and positions are current when
        // centring runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, CenterTitleBarUserControls);
    }

    private void CenterTitleBarUserControls()
    {
        // A zero width means the window or content has not been laid out yet or is collapsed, so
        // the previous offset is kept.
        if (ActualWidth <= 0 || titleBarUserControls.ActualWidth <= 0) return;

        var contentTransform = titleBarUserControls.TransformToAncestor(this);
        var contentLayoutPosition = contentTransform.Transform(new Point(0, 0));
        // The measured position already includes the current translation. Subtracting its X
        // recovers the layout position; otherwise each pass would stack the new offset on the old
        // one.
        var contentLeft = contentLayoutPosition.X - titleBarUserControlsTransform.X;

        titleBarUserControlsTransform.X = CalculateTitleBarCenterOffset(
            ActualWidth,
            contentLeft,
            titleBarUserControls.ActualWidth);
    }

    /// <summary>
    /// Initialises the view model first, because every later step reads its settings, trees, users
    /// or admin state.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _vm.Initialize();

        // Apply saved theme.
        UpdateSystemThemeWatcher();
        // "System" follows the OS theme. Otherwise "Dark" selects dark, and any other value falls
        // back to light with the Mica backdrop.
        if (_vm.SelectedTheme == "System")
            ApplicationThemeManager.ApplySystemTheme();
        else
            ApplicationThemeManager.Apply(
                _vm.SelectedTheme == "Dark" ? ApplicationTheme.Dark : ApplicationTheme.Light,
                WindowBackdropType.Mica,
                true);

        // Restore window position
        RestoreWindowPosition();

        // Wire keyboard shortcuts
        SetupKeyBindings();

        // React to informational panel visibility changes
        _vm.PropertyChanged += (_, args) =>
        {
            // Only ShowInformation changes touch the layout; other property changes are ignored
            // here.
            if (args.PropertyName == nameof(MainViewModel.ShowInformation))
                UpdateInformationPanelLayout();
        };
        // Applied once now, because the handler above only sees later changes.
        UpdateInformationPanelLayout();

        // Toggle restart button visibility
        if (!_vm.IsAdmin)
            btnRestartAsAdmin.Visibility = Visibility.Visible;

        ScheduleTitleBarUserControlsCentering();

        // Populate user dropdown
        if (_vm.Users.Count > 0)
        {
            // The user picker is filled only when the view model lists at least one user;
            // otherwise it stays empty.
            comboUsers.ItemsSource = _vm.Users;
            comboUsers.DisplayMemberPath = "DisplayName";
            comboUsers.SelectedItem = _vm.SelectedUser;
            comboUsers.SelectionChanged += (_, _) =>
            {
                if (comboUsers.SelectedItem is UserInfo user)
                {
                    // The user switch runs as a programmatic mutation, so selection events raised
                    // while the trees change are gated and both selections are synced afterwards.
                    ExecuteProgrammaticTreeMutation(
                        () => _vm.SelectedUser = user,
                        quiet: true);
                }
            };
        }

        // Start change monitoring timer
        _verifyTimer.Tick += (_, _) => _vm.VerifyAll();
        // Started only after loading, so no verification runs before Initialize.
        _verifyTimer.Start();

        // Pre-initialize ContextMenu so its visual tree is built before the user
        // ever clicks open it.
        PreInitializeContextMenu();

        // Select first item in system tree
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => sysTreeControl.SelectFirstItem());

        // Check for updates in the background if enabled
        if (_vm.Settings.CheckForUpdates)
            _ = CheckForUpdatesOnStartupAsync();
    }

    /// <summary>
    /// Opening the menu early builds its visual tree ahead of the user's first click.
    /// </summary>
    private void PreInitializeContextMenu()
    {
        // No HamburgerMenu present — nothing to pre-initialize.
        if (_vm.HorizontalMainMenu) return;

        // Nothing to do when the button has no context menu attached.
        if (btnHamburger.ContextMenu is not { } menu) return;
        // Open and immediately close the menu so its visual tree and style
        // templates are materialised before the first real click.
        menu.PlacementTarget = btnHamburger;
        menu.Placement = PlacementMode.Bottom;
        // Opening and closing in the same call builds the menu's content without showing it to the
        // user.
        menu.IsOpen = true;
        menu.IsOpen = false;
    }

    /// <summary>
    /// Binds the window's shortcuts, mostly to view model commands.
    /// </summary>
    private void SetupKeyBindings()
    {
        InputBindings.Add(new KeyBinding(_vm.RequestSaveCommand, Key.S, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(_vm.RequestUndoCommand, Key.Z, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(_vm.RequestRedoCommand, Key.Y, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(_vm.RequestAddVariableCommand, Key.N, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(_vm.AddValueCommand, Key.Insert, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(_vm.CopyCommand, Key.C, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(_vm.PasteCommand, Key.V, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(_vm.RequestDeleteSelectedCommand, Key.Delete, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(_vm.RequestReloadCommand, Key.R, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(_vm.ChangeTypeCommand, Key.F6, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(_vm.MoveUpCommand, Key.Up, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(_vm.MoveDownCommand, Key.Down, ModifierKeys.Control));
        // Find, About and Settings are window-only actions, so each is wrapped in a RelayCommand;
        // the click handlers get null arguments, which they do not read.
        InputBindings.Add(new KeyBinding(new CommunityToolkit.Mvvm.Input.RelayCommand(ShowFindPanel), Key.F, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new CommunityToolkit.Mvvm.Input.RelayCommand(() => MenuAbout_Click(null, null)), Key.F1, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(new CommunityToolkit.Mvvm.Input.RelayCommand(() => MenuSettings_Click(null, null)), Key.OemComma, ModifierKeys.Control));
    }

    /// <summary>
    /// Called after InitializeComponent, once both tree controls exist. Both controls share one
    /// completion service built over both trees and report to the same handlers.
    /// </summary>
    private void ConfigureTreeControls()
    {
        var completionService = new InlineCompletionService(_vm.SysTree, _vm.UserTree);
        foreach (var control in new[] { sysTreeControl, userTreeControl })
        {
            control.InlineCompletionService = completionService;
            control.TreeActivated += OnTreeActivated;
            control.TreeSelectionChanged += OnTreeSelectionChanged;
            control.InlineEditCommitted += OnInlineEditCommitted;
            control.InlineEditCancelled += OnInlineEditCancelled;
            control.ValueMoveRequested += OnValueMoveRequested;
        }

        // Tab in either tree moves focus to the other one, so Tab cycles between the two.
        sysTreeControl.TabNavigationRequested += (_, _) => userTreeControl.FocusTree();
        userTreeControl.TabNavigationRequested += (_, _) => sysTreeControl.FocusTree();
    }

    private void OnTreeActivated(object? sender, TreeActivatedEventArgs e)
    {
        // The activated tree becomes the view model's active tree, which GetActiveTreeControl maps
        // back to a control.
        _vm.SetActiveTree(e.TreeViewModel);
    }

    private void OnTreeSelectionChanged(object? sender, TreeSelectionChangedEventArgs e)
    {
        // While a programmatic sync is running, the refresh is skipped; CompleteTreeSelectionSync
        // refreshes once at the end instead.
        if (_suppressTreeSelectionSync)
            return;

        _vm.UpdateInspector();
    }

    /// <summary>
    /// Routes a committed edit by origin: a new variable name, then a value, otherwise a rename. An
    /// existing item whose text did not change returns before any commit.
    /// </summary>
    private void OnInlineEditCommitted(object? sender, InlineEditEventArgs e)
    {
        if (e.Origin == InlineEditOrigin.ExistingItem && e.NewText == e.OriginalText)
            return;

        var treeViewModel = e.TreeViewModel;
        var sourceControl = sender as VariableTreeControl;
        var handled = false;
        if (e.Origin == InlineEditOrigin.NewVariableName)
        {
            // A rejected name returns at once: no inspector refresh, no refocus and no first-value
            // edit.
            var (success, _) = treeViewModel.CommitCreatedVariableName(e.Variable!, e.NewText);
            if (!success)
                return;

            handled = true;
            // After a name is accepted, the edit of the new variable's first value starts on a
            // later dispatcher pass, continuing inline creation.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                GetActiveTreeControl()?.BeginInlineEdit(InlineEditOrigin.NewVariableFirstValue));
        }
        else if (e.IsValue)
        {
            treeViewModel.CommitInlineValueEdit(e.Variable!, e.Value!, e.NewText);
            // After the first value of a new variable, the value selection is cleared so the
            // variable itself ends up selected.
            if (e.Origin == InlineEditOrigin.NewVariableFirstValue)
                treeViewModel.SelectedValue = null;
            handled = true;
        }
        else
        {
            var error = treeViewModel.CommitInlineVariableRename(e.Variable!, e.NewText);
            if (error != null)
            {
                // A rename error is shown as a warning and returns before the tree is refocused.
                System.Windows.MessageBox.Show(error, LocalizationHelper.GetString("TitleError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            handled = true;
        }

        if (handled)
            _vm.UpdateInspector();

        if (e.Origin == InlineEditOrigin.NewVariableFirstValue && e.Variable != null
                                                               && sourceControl != null)
        {
            // Selects the new variable in the source tree as the active tree, not quietly, and
            // brings it into view.
            sourceControl.SyncSelectionFromViewModel(true, false, true);
        }
        else
        {
            sourceControl?.FocusTree();
        }
    }

    private void OnInlineEditCancelled(object? sender, InlineEditEventArgs e)
    {
        // Only items made by inline creation are removed on cancel. Cancelling an edit of an
        // existing item removes nothing, and the inspector refreshes only when something was
        // removed.
        var cancelled = e.Origin switch
        {
            InlineEditOrigin.NewVariableName or InlineEditOrigin.NewVariableFirstValue
                when e.Variable != null => e.TreeViewModel.CancelInlineCreatedVariable(e.Variable),
            InlineEditOrigin.NewValue when e.Variable != null && e.Value != null
                => e.TreeViewModel.CancelInlineCreatedValue(e.Variable, e.Value),
            _ => false
        };

        if (cancelled)
            _vm.UpdateInspector();
    }

    private void OnValueMoveRequested(object? sender, ValueMoveEventArgs e)
    {
        // Drag reordering is done by the tree view model, then the inspector is refreshed for the
        // new order.
        e.TreeViewModel.MoveValueTo(e.DraggedValue, e.TargetValue);
        _vm.UpdateInspector();
    }

    /// <summary>
    /// Closes the gate and tries to sync both trees now. If either tree is not ready, it retries at
    /// Loaded priority and then once more. The third attempt completes whatever its result, so the
    /// completed callback runs exactly once in every path.
    /// </summary>
    private void SyncTreeSelectionsFromVm(bool quiet = false, bool bringIntoView = false, Action? completed = null)
    {
        _suppressTreeSelectionSync = true;
        if (TrySyncTreeSelectionsFromVm(quiet, bringIntoView))
        {
            CompleteTreeSelectionSync(completed);
            return;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (TrySyncTreeSelectionsFromVm(quiet, bringIntoView))
            {
                CompleteTreeSelectionSync(completed);
                return;
            }

            // Some loaded/focus updates arrive after the initial dispatcher slot. Keep the
            // selection-sync gate closed until TreeView realizes the delayed container.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                TrySyncTreeSelectionsFromVm(quiet, bringIntoView);
                CompleteTreeSelectionSync(completed);
            });
        });
    }

    private bool TrySyncTreeSelectionsFromVm(bool quiet, bool bringIntoView)
    {
        var sysSynced = sysTreeControl.SyncSelectionFromViewModel(
            ReferenceEquals(_vm.ActiveTree, _vm.SysTree),
            quiet,
            bringIntoView);
        var userSynced = userTreeControl.SyncSelectionFromViewModel(
            ReferenceEquals(_vm.ActiveTree, _vm.UserTree),
            quiet,
            bringIntoView);
        // Both trees must succeed. Each tree is told whether it is the active one.
        return sysSynced && userSynced;
    }

    private void CompleteTreeSelectionSync(Action? completed)
    {
        // The callback runs before the gate opens, so scopes held by
        // ExecuteProgrammaticTreeMutation are released before the single inspector refresh.
        completed?.Invoke();
        _suppressTreeSelectionSync = false;
        _vm.UpdateInspector();
    }

    /// <summary>
    /// Suppresses selection sync in both controls and closes the gate while the action runs. The
    /// scopes are disposed only when the possibly deferred sync finishes. If the action or the
    /// first sync attempt throws, they are disposed at once, the gate reopens and the exception is
    /// rethrown.
    /// </summary>
    private void ExecuteProgrammaticTreeMutation(Action action, bool quiet)
    {
        _suppressTreeSelectionSync = true;
        var sysSelectionScope = sysTreeControl.SuppressSelectionSynchronization();
        var userSelectionScope = userTreeControl.SuppressSelectionSynchronization();

        try
        {
            action();
            SyncTreeSelectionsFromVm(quiet, completed: () =>
            {
                sysSelectionScope.Dispose();
                userSelectionScope.Dispose();
            });
        }
        catch
        {
            sysSelectionScope.Dispose();
            userSelectionScope.Dispose();
            _suppressTreeSelectionSync = false;
            throw;
        }
    }

    /// <summary>
    /// Returns null when the active tree is neither tree, for example when no tree is active;
    /// callers then skip the step.
    /// </summary>
    private VariableTreeControl? GetActiveTreeControl()
    {
        if (ReferenceEquals(_vm.ActiveTree, _vm.SysTree)) return sysTreeControl;
        if (ReferenceEquals(_vm.ActiveTree, _vm.UserTree)) return userTreeControl;
        return null;
    }

    private void ExecuteSave()
    {
        try
        {
            // An inline edit that is still open is committed first, so its text is part of the
            // save. An exception from either step is reported as a save error.
            GetActiveTreeControl()?.CommitInlineEditIfActive();
            _vm.SaveCommand.Execute(null);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(LocalizationHelper.GetString("ErrorSaving", ex.Message), LocalizationHelper.GetString("TitleError"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExecuteUndo()
    {
        // An open inline edit is abandoned, not committed, before history moves, and the selection
        // is synced quietly afterwards.
        GetActiveTreeControl()?.AbortInlineEditForHistoryNavigation();
        ExecuteProgrammaticTreeMutation(() => _vm.UndoCommand.Execute(null), quiet: true);
    }

    private void ExecuteRedo()
    {
        GetActiveTreeControl()?.AbortInlineEditForHistoryNavigation();
        ExecuteProgrammaticTreeMutation(() => _vm.RedoCommand.Execute(null), quiet: true);
    }

    private void ExecuteDeleteSelected()
    {
        // Unlike undo, redo and reload, a delete syncs selection with quiet set to false.
        ExecuteProgrammaticTreeMutation(_vm.DeleteSelectedConfirmed, quiet: false);
    }

    // ── Context Menu ──

    private void TreeContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The menu's DataContext is set to the view model each time it opens, so its command
        // bindings resolve against it.
        if (sender is ContextMenu menu)
        {
            // Set DataContext so commands are available
            menu.DataContext = _vm;
        }
    }

    private void HideInformationPanel_Click(object sender, RoutedEventArgs e)
    {
        _vm.ShowInformation = false;
    }

    private void ShowInformationPanel_Click(object sender, RoutedEventArgs e)
    {
        _vm.ShowInformation = true;
    }

    // ── Menu Events ──

    private void MenuBackup_Click(object s, RoutedEventArgs e)
    {
        // The default name is a timestamp made of a two-digit year, month, day, an underscore,
        // then 24-hour hours, minutes and seconds, formatted with the invariant culture.
        var dialog = new SaveFileDialog
        {
            Filter = LocalizationHelper.GetString("BackupDialogFilter"),
            FileName = $"backup_{DateTime.Now.ToString("yyMMdd_HHmmss", CultureInfo.InvariantCulture)}.reg",
            Title = LocalizationHelper.GetString("BackupDialogTitle")
        };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                // Exports the variables of both trees into the one chosen file; a failure is shown
                // as a save error.
                BackupService.ExportToReg(dialog.FileName, _vm.SysTree.GetVariablesList(), _vm.UserTree.GetVariablesList());
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(LocalizationHelper.GetString("ErrorSaving", ex.Message), LocalizationHelper.GetString("TitleError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void MenuSettings_Click(object s, RoutedEventArgs e) => OpenSettingsDialog();

    private void OpenSettingsDialog()
    {
        // The language is captured before the dialog. A change triggers a full reload through the
        // mutation path, so tree selections are resynced. SetTheme is passed so the dialog can
        // switch themes.
        var previousLanguage = _vm.Settings.Language;
        var dlg = new SettingsDialog(_vm.Settings, SetTheme) { Owner = this };
        dlg.ShowDialog();
        if (previousLanguage != _vm.Settings.Language)
            ExecuteProgrammaticTreeMutation(() => _vm.ReloadCommand.Execute(null), quiet: true);
    }

    private void MenuRestartAsAdmin_Click(object s, RoutedEventArgs e)
    {
        // The restart runs only when ConfirmAndSaveIfModified allows it to continue.
        if (!ConfirmAndSaveIfModified(LocalizationHelper.GetString("ConfirmRestartAsAdminMessage"))) return;
        _vm.RestartAsAdminCommand.Execute(null);
    }

    /// <summary>
    /// Returns true when the caller may continue: always when nothing is modified, on No, and on
    /// Yes only if the save cleared IsModified.
    /// </summary>
    private bool ConfirmAndSaveIfModified(string message)
    {
        if (!_vm.IsModified) return true;
        var result = ShowConfirmationDialog(
            message,
            LocalizationHelper.GetString("InvariantAppTitle"),
            MessageBoxButton.YesNoCancel,
            ConfirmationDialogKind.Warning);
        // Cancel aborts, and so does a failed save, which leaves IsModified set. No continues
        // without saving.
        if (result == MessageBoxResult.Cancel) return false;
        if (result == MessageBoxResult.Yes)
            _vm.Save();
        // After Yes, a successful save leaves IsModified false, so true is returned; a failed save
        // returns false.
        return result == MessageBoxResult.No || !_vm.IsModified;
    }

    /// <summary>
    /// Modal and owned by this window. Result is read after ShowDialog returns.
    /// </summary>
    private MessageBoxResult ShowConfirmationDialog(
        string message,
        string title,
        MessageBoxButton buttons,
        ConfirmationDialogKind kind = ConfirmationDialogKind.Question)
    {
        var dialog = new ConfirmationDialog(message, title, buttons, kind)
        {
            Owner = this
        };
        dialog.ShowDialog();
        return dialog.Result;
    }

    private void MenuExit_Click(object s, RoutedEventArgs e) => Close();

    /// <summary>
    /// Adds a variable with an empty name and String type, clears the value selection, then starts
    /// the inline name edit on a later pass. OnInlineEditCommitted or OnInlineEditCancelled carries
    /// the creation on from there.
    /// </summary>
    private void AddVariableInline()
    {
        var tree = _vm.ActiveTree;
        if (tree == null || tree.IsReadOnly) return;

        _vm.DoAddVariable(string.Empty, VariableType.String);
        tree.SelectedValue = null;
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            GetActiveTreeControl()?.BeginInlineEdit(InlineEditOrigin.NewVariableName));
    }

    /// <summary>
    /// Returns silently when there is no tree, the tree or variable is read-only, or deleting would
    /// have no effect. The prompt names the selected value and its variable, or just the variable,
    /// and only Yes deletes.
    /// </summary>
    private void ConfirmAndDeleteSelected()
    {
        var tree = _vm.ActiveTree;
        if (tree == null || tree.IsReadOnly) return;
        if (tree.SelectedVariable?.IsReadOnly == true) return;
        if (!tree.HasDeleteEffect()) return;

        if (_vm.ShouldConfirmDelete)
        {
            var msg = tree.SelectedValue != null
                ? LocalizationHelper.GetString("ConfirmDeleteValue", tree.SelectedValue.Text, tree.SelectedVariable?.Name ?? string.Empty)
                : LocalizationHelper.GetString("ConfirmDeleteVariable", tree.SelectedVariable?.Name ?? string.Empty);
            if (ShowConfirmationDialog(
                    msg,
                    LocalizationHelper.GetString("TitleConfirm"),
                    MessageBoxButton.YesNo,
                    ConfirmationDialogKind.Destructive) != MessageBoxResult.Yes) return;
        }
        ExecuteDeleteSelected();
    }

    private void ConfirmAndReload()
    {
        // Asks only when there are unsaved changes; any answer other than Yes keeps them and skips
        // the reload.
        if (_vm.IsModified && ShowConfirmationDialog(
                LocalizationHelper.GetString("ConfirmReloadMessage"),
                LocalizationHelper.GetString("TitleConfirm"),
                MessageBoxButton.YesNo,
                ConfirmationDialogKind.Warning) != MessageBoxResult.Yes) return;
        GetActiveTreeControl()?.AbortInlineEditForHistoryNavigation();
        ExecuteProgrammaticTreeMutation(() => _vm.ReloadCommand.Execute(null), quiet: true);
    }

    private void MenuFind_Click(object s, RoutedEventArgs e) => ShowFindPanel();

    /// <summary>
    /// Measures the panel's natural height by clearing any animation and local height, laying it
    /// out while Hidden, and reading DesiredSize. It then animates from 0 to that height. Hidden
    /// still takes part in layout, which Collapsed would not.
    /// </summary>
    private void ShowFindPanel()
    {
        // Clearing the flag makes the completion handler of a close animation that is still
        // running do nothing, so a panel that is still closing is opened again below.
        var reopening = _isFindPanelClosing;
        _isFindPanelClosing = false;

        // A panel that is already open and not closing skips the animation and only gets focus and
        // a fresh search.
        if (reopening || findPanel.Visibility != Visibility.Visible)
        {
            // Measure target height from DesiredSize so we know where to animate to.
            findPanel.BeginAnimation(HeightProperty, null); // clear any in-flight animation
            findPanel.Height = double.NaN; // and any local value
            findPanel.Visibility = Visibility.Hidden;
            findPanel.UpdateLayout();
            var targetHeight = findPanel.DesiredSize.Height;
            findPanel.Height = 0;
            findPanel.Visibility = Visibility.Visible;

            AnimateFindPanelHeight(targetHeight, new QuadraticEase { EasingMode = EasingMode.EaseOut }, () =>
            {
                // On completion, the final height is set locally and the animation is removed, so
                // later layout uses the local value.
                findPanel.Height = targetHeight;
                findPanel.BeginAnimation(HeightProperty, null);
            });
        }
        // Select-all means typing replaces the previous query; the search reruns on the current
        // text.
        findPanelTextBox.Focus();
        findPanelTextBox.SelectAll();
        UpdateFindPanelSearch();
    }

    private void FindPanelTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateFindPanelSearch();
    }

    /// <summary>
    /// An empty query resets the text colour and skips searching. Otherwise the result of DoFind
    /// colours the text, and a match also syncs the tree selection.
    /// </summary>
    private void UpdateFindPanelSearch()
    {
        var query = findPanelTextBox.Text;
        if (string.IsNullOrEmpty(query))
        {
            SetFindPanelNotFound(false);
            return;
        }

        var found = _vm.DoFind(query);
        SetFindPanelNotFound(!found);
        if (found)
            SyncFindPanelSelection();
    }

    private void FindPanelPrevious_Click(object sender, RoutedEventArgs e)
    {
        MoveFindPanelSelection(reverse: true);
    }

    private void FindPanelNext_Click(object sender, RoutedEventArgs e)
    {
        MoveFindPanelSelection(reverse: false);
    }

    /// <summary>
    /// The empty-text rule matches UpdateFindPanelSearch; otherwise it steps to the next or
    /// previous match.
    /// </summary>
    private void MoveFindPanelSelection(bool reverse)
    {
        if (string.IsNullOrEmpty(findPanelTextBox.Text))
        {
            SetFindPanelNotFound(false);
            return;
        }

        var found = reverse ? _vm.DoFindPrevious() : _vm.DoFindNext();
        SetFindPanelNotFound(!found);
        if (found)
            SyncFindPanelSelection();
    }

    private void SyncFindPanelSelection()
    {
        // Once the selection has synced, focus returns to the find box if the panel is still open,
        // so typing continues there.
        SyncTreeSelectionsFromVm(quiet: true, bringIntoView: true, () =>
        {
            if (findPanel.Visibility == Visibility.Visible)
                findPanelTextBox.Focus();
        });
    }

    private void FindPanelTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter steps forward; Shift+Enter steps back.
            MoveFindPanelSelection(reverse: Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            e.Handled = true;
        }
    }

    /// <summary>
    /// The tunnelling preview event reaches the panel before the focused child, so Escape closes
    /// the panel from any of its controls.
    /// </summary>
    private void FindPanel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        CloseFindPanel();
        e.Handled = true;
    }

    private void FindPanelClose_Click(object sender, RoutedEventArgs e)
    {
        CloseFindPanel();
    }

    private void CloseFindPanel()
    {
        // Ignored when the panel is not open or is already closing.
        if (findPanel.Visibility != Visibility.Visible || _isFindPanelClosing) return;

        _isFindPanelClosing = true;
        // Anchor at current height so there's no jump when the close animation starts.
        findPanel.Height = findPanel.ActualHeight;
        AnimateFindPanelHeight(0, new QuadraticEase { EasingMode = EasingMode.EaseIn }, () =>
        {
            // If ShowFindPanel cleared the flag during the animation, the panel stays open.
            if (!_isFindPanelClosing)
                return;

            findPanel.BeginAnimation(HeightProperty, null);
            findPanel.Visibility = Visibility.Collapsed;
            _isFindPanelClosing = false;
            // Collapses the panel, clears the flag and hands focus back to the active tree.
            GetActiveTreeControl()?.FocusTree();
        });
    }

    private void AnimateFindPanelHeight(double to, IEasingFunction easing, Action completed)
    {
        // A 120 ms height animation. Starting it replaces any height animation already running on
        // the panel.
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(120)) { EasingFunction = easing };
        anim.Completed += (_, _) => completed();
        findPanel.BeginAnimation(HeightProperty, anim);
    }

    private void SetFindPanelNotFound(bool notFound)
    {
        // A not-found result sets a fixed brush. The normal colour is restored as a resource
        // reference, so it follows theme changes.
        if (notFound)
            findPanelTextBox.Foreground = AppColors.FindNotFound;
        else
            findPanelTextBox.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    /// <summary>
    /// Drives row 2 of contentArea. Hiding stores the row's actual height only when it is positive
    /// and collapses the row to 0. Showing restores the stored height with a minimum of 60.
    /// </summary>
    private void UpdateInformationPanelLayout()
    {
        var informationRow = contentArea.RowDefinitions[2];
        if (_vm.ShowInformation)
        {
            informationRow.Height = _infoPanelRowHeight;
            informationRow.MinHeight = 60;
        }
        else
        {
            if (informationRow.ActualHeight > 0)
                _infoPanelRowHeight = new GridLength(informationRow.ActualHeight);
            informationRow.Height = new GridLength(0);
            informationRow.MinHeight = 0;
        }
    }

    private void MenuAbout_Click(object s, RoutedEventArgs e)
    {
        var dlg = new AboutDialog { Owner = this };
        dlg.ShowDialog();
    }

    /// <summary>
    /// Only the title bar button reuses the background result; menu clicks pass null.
    /// </summary>
    private async void MenuCheckUpdates_Click(object s, RoutedEventArgs e)
    {
        var cachedInfo = ReferenceEquals(s, btnTitleBarUpdate) ? _backgroundUpdateInfo : null;
        await CheckForUpdatesAsync(showDialog: true, cachedInfo: cachedInfo);
    }

    /// <summary>
    /// With showDialog set, it only opens the dialog and makes no request here. Otherwise it runs
    /// the check and updates the cached result and the title bar button.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool showDialog = false, UpdateService.UpdateInfo? cachedInfo = null)
    {
        var current = AppVersion.Current;

        if (showDialog)
        {
            var dlg = new UpdateDialog(current, initialInfo: cachedInfo) { Owner = this };
            dlg.ShowDialog();
            return;
        }

        var service = new UpdateService();
        var info = await service.CheckAsync(current, CancellationToken.None);
        // A null result or one without a newer version clears the cache and collapses the button.
        _backgroundUpdateInfo = info?.IsNewVersionAvailable == true ? info : null;

        btnTitleBarUpdate.Visibility = info?.IsNewVersionAvailable == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// OnLoaded discards this task, so exceptions are caught and logged here instead of going
    /// unobserved.
    /// </summary>
    private async Task CheckForUpdatesOnStartupAsync()
    {
        try { await CheckForUpdatesAsync(); }
        catch (Exception ex) { AppLog.WriteException("Startup update check failed", ex); }
    }

    private void MenuDonate_Click(object s, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Branding.DonationUrl) { UseShellExecute = true });
    }

    /// <summary>
    /// The timer stops first, so no verification runs while the dialog is open. Then the theme
    /// watcher is released, and position and settings are saved before the view model is disposed.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _verifyTimer.Stop();

        if (_vm.ShouldAskExitConfirmation)
        {
            var result = ShowConfirmationDialog(
                LocalizationHelper.GetString("ConfirmSaveChangesMessage"),
                LocalizationHelper.GetString("InvariantAppTitle"),
                MessageBoxButton.YesNoCancel,
                ConfirmationDialogKind.Warning);
            // No closes without saving. Cancel keeps the window open, and so does a failed save,
            // which leaves IsModified set.
            if (result == MessageBoxResult.Yes)
                _vm.Save();
            if (result == MessageBoxResult.Cancel || (result == MessageBoxResult.Yes && _vm.IsModified))
            {
                e.Cancel = true;
                _verifyTimer.Start();
                return;
            }
        }

        // Unwatches only in the state where UpdateSystemThemeWatcher would have started watching.
        if (_vm.SelectedTheme == "System" && IsLoaded)
            SystemThemeWatcher.UnWatch(this);

        SaveWindowPosition();
        _vm.SaveSettings();
        _vm.Dispose();
    }

    /// <summary>
    /// The maximized flag is always saved. Bounds are saved only in Normal state, so maximized or
    /// minimized sizes never overwrite them; the casts truncate to whole pixels.
    /// </summary>
    private void SaveWindowPosition()
    {
        _vm.Settings.IsMaximized = WindowState == WindowState.Maximized;
        if (WindowState == WindowState.Normal)
        {
            _vm.Settings.Left = (int)Left;
            _vm.Settings.Top = (int)Top;
            _vm.Settings.Width = (int)Width;
            _vm.Settings.Height = (int)Height;
        }
    }

    /// <summary>
    /// Width and height must both be positive, so settings that were never saved leave the default
    /// bounds. Bounds are applied before maximizing.
    /// </summary>
    private void RestoreWindowPosition()
    {
        if (_vm.Settings.Width > 0 && _vm.Settings.Height > 0)
        {
            Left = _vm.Settings.Left;
            Top = _vm.Settings.Top;
            Width = _vm.Settings.Width;
            Height = _vm.Settings.Height;
        }
        if (_vm.Settings.IsMaximized)
            WindowState = WindowState.Maximized;
    }

    private void BtnHamburger_Click(object sender, RoutedEventArgs e)
    {
        // Opens below the button, using the same placement as PreInitializeContextMenu.
        var menu = btnHamburger.ContextMenu!;
        menu.PlacementTarget = btnHamburger;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void BtnToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        // Cycles Light, Dark, System, then back to Light; any other value moves to Light.
        var theme = _vm.SelectedTheme == "Light" ? "Dark"
            : _vm.SelectedTheme == "Dark" ? "System"
            : "Light";
        SetTheme(theme);
        // Saved at once here, while SetTheme alone, as used by the settings dialog, does not save.
        _vm.SaveSettings();
    }

    private void SetTheme(string theme)
    {
        _vm.SelectedTheme = theme;
        UpdateSystemThemeWatcher();
    }

    /// <summary>
    /// Watches only when the theme is "System" and the window is loaded, and otherwise unwatches.
    /// Before load it does nothing, and OnLoaded calls it again.
    /// </summary>
    private void UpdateSystemThemeWatcher()
    {
        if (_vm.SelectedTheme == "System" && IsLoaded)
            SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
        else if (IsLoaded)
            SystemThemeWatcher.UnWatch(this);
    }

    /// <summary>
    /// Double-clicking the splitter sets columns 0 and 2 of the trees grid to 1* each, so the two
    /// share the space equally; it does nothing if the first child is not a Grid.
    /// </summary>
    private void TreeSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (contentArea.Children[0] is not Grid treesPanel)
            return;

        treesPanel.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        treesPanel.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
    }
}
