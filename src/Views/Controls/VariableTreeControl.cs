/*
 * Shows environment variables and their values in a WPF TreeView and keeps the view model's
 * SelectedVariable and SelectedValue in step with the tree in both directions. It edits text in
 * place by hiding an item's tagged TextBlock and putting a TextBox next to it in the same panel.
 * Drag-and-drop, Tab presses and finished edits are not applied here: they are passed to the host
 * as events. A private set of fields shared across calls tracks the inline edit, and
 * BeginInlineEdit sets all of them while its local CompleteEdit clears all of them. A suppression
 * counter lets tree-to-view-model selection sync be switched off while the control itself sets
 * IsSelected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RapidEE.Models;
using RapidEE.ViewModels;

namespace RapidEE.Views.Controls
{
    /// <summary>
    /// Reusable tree control for displaying and editing environment variables.
    /// Supports inline editing, selection sync, and drag-and-drop reordering of values.
    /// </summary>
    public partial class VariableTreeControl : UserControl
    {
        /// <summary>
        /// Recorded on left-button down. GetPosition(null) is given null, so this point is relative
        /// to the root element, and the move handler compares against points taken the same way.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Set for the whole time DoDragDrop is running, so a mouse move during that time cannot
        /// start a second drag.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// A non-null value means an inline edit is running, and BeginInlineEdit then refuses to
        /// start another.
        /// </summary>
        private TextBox? _activeInlineEditor;
        /// <summary>
        /// Holds the running edit's CompleteEdit, taking a cancel flag. It is null when no edit is
        /// active, and CommitInlineEditIfActive checks this.
        /// </summary>
        private Action<bool>? _completeInlineEdit;
        /// <summary>
        /// Ends the running edit without raising InlineEditCommitted or InlineEditCancelled. It is
        /// null when no edit is active.
        /// </summary>
        private Action? _abortInlineEditForHistoryNavigation;
        /// <summary>
        /// TypeBadge_Click reads this to learn whether a new-variable name is being typed.
        /// </summary>
        private InlineEditOrigin? _currentInlineOrigin;
        /// <summary>
        /// Tree_SelectedItemChanged ignores WPF selection changes while this is above zero. It is a
        /// counter, not a flag, so scopes can overlap and the count only reaches zero when every
        /// scope is disposed.
        /// </summary>
        private int _selectionSynchronizationSuppressCount;
        /// <summary>
        /// Raises the owner's suppression count when created and lowers it on Dispose.
        /// </summary>
        private sealed class SelectionSynchronizationScope : IDisposable
        {
            private readonly VariableTreeControl _owner;
            private bool _disposed;

            public SelectionSynchronizationScope(VariableTreeControl owner)
            {
                _owner = owner;
                _owner._selectionSynchronizationSuppressCount++;
            }

            public void Dispose()
            {
                // A second Dispose does nothing, so the count is lowered only once for each scope.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _owner._selectionSynchronizationSuppressCount--;
            }
        }

        /// <summary>
        /// Gets the inner TreeView for advanced scenarios (focus management, etc.).
        /// </summary>
        internal TreeView InnerTreeView => _treeView;

        /// <summary>
        /// Raised when tree selection changes.
        /// </summary>
        public event EventHandler<TreeSelectionChangedEventArgs>? TreeSelectionChanged;

        /// <summary>
        /// Raised when the tree gets focus and an item is selected.
        /// </summary>
        public event EventHandler<TreeActivatedEventArgs>? TreeActivated;

        /// <summary>
        /// Raised when an inline edit is committed. Contains old value, new value, variable, value item.
        /// </summary>
        public event EventHandler<InlineEditEventArgs>? InlineEditCommitted;

        /// <summary>
        /// Raised when an inline edit is cancelled. Contains old value, variable, value item.
        /// </summary>
        public event EventHandler<InlineEditEventArgs>? InlineEditCancelled;

        /// <summary>
        /// Raised when Tab or Shift+Tab is pressed in the tree.
        /// </summary>
        public event EventHandler<TabNavigationEventArgs>? TabNavigationRequested;

        /// <summary>
        /// Raised when a value is dragged to another position.
        /// </summary>
        public event EventHandler<ValueMoveEventArgs>? ValueMoveRequested;

        /// <summary>
        /// The backing ViewModel for the tree.
        /// </summary>
        public static readonly DependencyProperty TreeViewModelProperty =
            DependencyProperty.Register(nameof(TreeViewModel), typeof(VariableTreeViewModel), typeof(VariableTreeControl),
                new PropertyMetadata(null));

        public VariableTreeViewModel? TreeViewModel
        {
            get => (VariableTreeViewModel?)GetValue(TreeViewModelProperty);
            set => SetValue(TreeViewModelProperty, value);
        }

        /// <summary>
        /// Context menu for the tree (set by the host window).
        /// </summary>
        public static readonly DependencyProperty TreeContextMenuProperty =
            DependencyProperty.Register(nameof(TreeContextMenu), typeof(ContextMenu), typeof(VariableTreeControl),
                new PropertyMetadata(null));

        public ContextMenu? TreeContextMenu
        {
            get => (ContextMenu?)GetValue(TreeContextMenuProperty);
            set => SetValue(TreeContextMenuProperty, value);
        }

        /// <summary>
        /// Path completion service for inline value editors.
        /// Set by the host window after construction.
        /// </summary>
        public IInlineCompletionService? InlineCompletionService { get; set; }

        /// <summary>
        /// Suppresses source-to-ViewModel selection synchronization until the returned scope is disposed.
        /// </summary>
        public IDisposable SuppressSelectionSynchronization()
        {
            // The caller must dispose the scope. If it is never disposed, the count stays above
            // zero and tree selection changes never reach the view model again.
            return new SelectionSynchronizationScope(this);
        }

        public VariableTreeControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Begins an inline edit for the currently selected value item.
        /// </summary>
        public void BeginInlineEdit(InlineEditOrigin origin)
        {
            // Only one edit can run at a time. A call made while an edit is open is ignored rather
            // than replacing that edit.
            if (_activeInlineEditor != null)
                return;

            if (TreeViewModel == null)
                return;

            if (TreeViewModel.IsReadOnly)
                return;

            if (TreeViewModel.SelectedVariable?.IsReadOnly == true)
                return;

            // ContainerFromItem returns null for items whose containers have not been generated
            // yet. A layout pass first lets the lookups below find them.
            _treeView.UpdateLayout();

            // Find the container for the TreeViewModel selected item.
            // ViewModels own SelectedVariable independently of tree focus;
            // WPF may still have a stale SelectedItem from a previous scope tree.
            bool isValue = origin != InlineEditOrigin.NewVariableName && TreeViewModel.SelectedValue != null;
            TreeViewItem? targetItem;
            // With origin NewVariableName the variable's name is always edited, even when a value
            // is also selected.
            if (isValue)
            {
                var parentItem = FindTreeViewItemByData(_treeView, TreeViewModel.SelectedVariable);
                // Children of a collapsed item have no containers. Expanding it and running layout
                // again creates them before the child lookup.
                if (parentItem != null && !parentItem.IsExpanded)
                {
                    parentItem.IsExpanded = true;
                    _treeView.UpdateLayout();
                }

                // If the variable's container cannot be found, the whole tree is searched for the
                // value instead.
                targetItem = parentItem != null
                    ? FindTreeViewItemByData(parentItem, TreeViewModel.SelectedValue)
                    : FindTreeViewItemByData(_treeView, TreeViewModel.SelectedValue);
            }
            else
            {
                if (TreeViewModel.SelectedVariable == null)
                    return;

                targetItem = FindTreeViewItemByData(_treeView, TreeViewModel.SelectedVariable);
            }

            // If no container or no tagged TextBlock is found, the method returns before changing
            // anything, and no event is raised.
            if (targetItem == null)
                return;

            // Find the editable TextBlock
            var textBlock = FindEditableTextBlock(targetItem);
            if (textBlock == null)
                return;

            // The editor is added as a sibling of the TextBlock, so the TextBlock's parent must be
            // a Panel.
            var parent = textBlock.Parent as Panel;
            if (parent == null)
                return;

            var variable = TreeViewModel.SelectedVariable;
            var value = isValue ? TreeViewModel.SelectedValue : null;
            // value! cannot fail here, because isValue requires SelectedValue to be non-null. In
            // the other branch, variable was checked for null above.
            var originalText = isValue ? value!.Text : variable!.Name;

            // Hide the TextBlock
            var blockHeight = textBlock.ActualHeight + 4;
            // The index is read before the TextBlock is collapsed, so the TextBox can be inserted
            // directly after it.
            var textBlockIndex = parent.Children.IndexOf(textBlock);
            textBlock.Visibility = Visibility.Collapsed;

            // All of the text starts selected, so the first keystroke replaces the old text.
            var textBox = new TextBox
            {
                Text = originalText,
                MinWidth = 0,
                SelectionStart = 0,
                SelectionLength = originalText.Length,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(-3, -1, 0, -3),
                MinHeight = 0,
                Height = blockHeight,
                MaxHeight = blockHeight,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                FocusVisualStyle = null
            };

            _activeInlineEditor = textBox;
            _currentInlineOrigin = origin;

            // Insert the TextBox into the same parent, right after the textblock
            parent.Children.Insert(textBlockIndex + 1, textBox);
            parent.UpdateLayout();
            // Layout was just updated, so the editor's position is known and its width can be
            // fitted to the viewport. The handler is kept in a local variable so CompleteEdit can
            // unsubscribe the same delegate.
            UpdateInlineEditorWidth(textBox, _treeView);

            SizeChangedEventHandler updateEditorWidth = (_, _) => UpdateInlineEditorWidth(textBox, _treeView);
            _treeView.SizeChanged += updateEditorWidth;

            // Completion is attached only when editing values. The flag is true when the owning
            // variable is of type ExpandString.
            if (isValue)
            {
                var isExpand = variable?.VariableType == VariableType.ExpandString;
                InlineCompletionService?.Attach(textBox, isExpand);
            }

            Popup? errorPopup = null;
            // The error popup exists only for new-variable names. It stays closed until Enter
            // fails validation, and CompleteEdit removes it together with the editor.
            if (origin == InlineEditOrigin.NewVariableName)
            {
                errorPopup = new Popup
                {
                    PlacementTarget = textBox,
                    Placement = PlacementMode.Bottom,
                    VerticalOffset = 2,
                    AllowsTransparency = true,
                    StaysOpen = false,
                    Child = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0xEB)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0x35, 0x45)),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(6, 2, 6, 2),
                        Child = new TextBlock
                        {
                            Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0x1E, 0x2D)),
                            FontSize = 11
                        }
                    }
                };

                parent.Children.Insert(textBlockIndex + 2, errorPopup);
            }

            // Focusing the editor matters because losing focus later ends the edit through the
            // LostFocus handler.
            textBox.Focus();

            // CompleteEdit can be reached from Enter, Escape, LostFocus, the public commit method
            // and the abort method. Removing the TextBox and focusing the tree can themselves
            // raise LostFocus, and this flag makes every call after the first do nothing.
            bool editDone = false;
            // Set only by the history-navigation abort, so that CompleteEdit tears down the editor
            // without raising any edit event.
            bool suppressEvent = false;

            // The shared editor state is cleared before any event is raised. A handler can
            // therefore start a new edit right away, because BeginInlineEdit would otherwise
            // return early while _activeInlineEditor was still set.
            void CompleteEdit(bool cancel)
            {
                if (editDone)
                    return;

                editDone = true;
                _treeView.SizeChanged -= updateEditorWidth;
                InlineCompletionService?.Detach(textBox);

                if (errorPopup != null)
                {
                    errorPopup.IsOpen = false;
                }

                parent.Children.Remove(textBox);
                if (errorPopup != null)
                {
                    parent.Children.Remove(errorPopup);
                }

                textBlock.Visibility = Visibility.Visible;

                _activeInlineEditor = null;
                _completeInlineEdit = null;
                _abortInlineEditForHistoryNavigation = null;
                _currentInlineOrigin = null;

                // The text is read after the TextBox has been removed from the panel. Removing it
                // does not change its Text property.
                var args = new InlineEditEventArgs(TreeViewModel!, variable, value, originalText, textBox.Text, isValue, origin);

                // The silent abort path only puts focus back on the tree.
                if (suppressEvent)
                {
                    _treeView.Focus();
                    return;
                }

                if (cancel)
                {
                    InlineEditCancelled?.Invoke(this, args);
                }
                else
                {
                    InlineEditCommitted?.Invoke(this, args);
                }

                // Focus returns to the tree after the event, so keyboard navigation carries on
                // from the item that was edited.
                _treeView.Focus();
            }

            // Stored so that CommitInlineEditIfActive and AbortInlineEditForHistoryNavigation can
            // end this edit from outside.
            _completeInlineEdit = CompleteEdit;
            _abortInlineEditForHistoryNavigation = () =>
            {
                suppressEvent = true;
                CompleteEdit(cancel: true);
            };

            // Losing focus commits an edit to an existing item, but cancels a new-variable name.
            // Clicking away therefore never commits a name that has not been through Enter's
            // validation.
            textBox.LostFocus += (_, _) => CompleteEdit(origin == InlineEditOrigin.NewVariableName);

            // PreviewKeyDown runs before KeyDown, so any key hides an old error message. When
            // Enter still fails validation, the KeyDown handler reopens the popup.
            textBox.PreviewKeyDown += (_, ke) =>
            {
                if (errorPopup?.IsOpen == true)
                {
                    errorPopup.IsOpen = false;
                }
            };

            textBox.KeyDown += (_, ke) =>
            {
                // F6 toggles the pending new-variable type between REG_SZ and REG_EXPAND_SZ
                if (origin == InlineEditOrigin.NewVariableName && ke.Key == Key.F6)
                {
                    TreeViewModel!.ToggleCreatedVariableType();
                    ke.Handled = true;
                    return;
                }

                // On Enter, a new name is committed only if ValidateCreatedVariableName succeeds.
                // Otherwise the error text is shown, the text is reselected and the editor stays
                // open.
                if (origin == InlineEditOrigin.NewVariableName &&
                    ke.Key == Key.Enter)
                {
                    var validation = TreeViewModel!.ValidateCreatedVariableName(variable!, textBox.Text);
                    if (validation.Success)
                    {
                        CompleteEdit(cancel: false);
                    }
                    else
                    {
                        if (errorPopup?.Child is Border errorBorder &&
                            errorBorder.Child is TextBlock errorTextBlock)
                        {
                            errorTextBlock.Text = validation.Error ?? string.Empty;
                        }

                        if (errorPopup != null)
                        {
                            errorPopup.IsOpen = true;
                        }

                        textBox.SelectAll();
                    }

                    ke.Handled = true;
                }
                else if (ke.Key == Key.Enter)
                {
                    CompleteEdit(cancel: false);
                    ke.Handled = true;
                }
                else if (ke.Key == Key.Escape)
                {
                    CompleteEdit(cancel: true);
                    ke.Handled = true;
                }
            };
        }

        /// <summary>
        /// Commits any active inline edit. Returns true if an edit was active.
        /// </summary>
        public bool CommitInlineEditIfActive()
        {
            if (_completeInlineEdit == null)
                return false;
            // Calls the stored completion with cancel set to false. This raises
            // InlineEditCommitted unless the edit is already done.
            _completeInlineEdit(false);
            return true;
        }

        /// <summary>
        /// Cancels any active inline edit without raising edit events before history navigation.
        /// Returns false when no edit is active.
        /// </summary>
        public bool AbortInlineEditForHistoryNavigation()
        {
            if (_abortInlineEditForHistoryNavigation == null)
                return false;
            // Runs the stored abort, which sets suppressEvent before completing, so neither edit
            // event is raised.
            _abortInlineEditForHistoryNavigation();
            return true;
        }

        /// <summary>
        /// Handles clicks on a variable's type badge.
        /// </summary>
        private void TypeBadge_Click(object sender, RoutedEventArgs e)
        {
            if (TreeViewModel == null)
                return;

            if (sender is not FrameworkElement { DataContext: EnvironmentVariable variable })
                return;

            if (variable.IsReadOnly)
                return;

            // While a new-variable name is being typed, only the badge of that same variable
            // responds. Clicks on any other badge are ignored.
            if (_currentInlineOrigin == InlineEditOrigin.NewVariableName && !ReferenceEquals(TreeViewModel.SelectedVariable, variable))
                return;

            // The selection moves to the clicked variable and TreeActivated is raised before the
            // type changes. Handlers therefore see this tree and this variable as active.
            TreeViewModel.SelectedVariable = variable;
            TreeViewModel.SelectedValue = null;
            TreeActivated?.Invoke(this, new TreeActivatedEventArgs(TreeViewModel));

            // During a new-variable edit, the pending type is toggled. Otherwise the view model's
            // ChangeType is called on the selected variable.
            if (_currentInlineOrigin == InlineEditOrigin.NewVariableName)
            {
                TreeViewModel.ToggleCreatedVariableType();
            }
            else
            {
                TreeViewModel.ChangeType();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Applies the current normal-mode selection to host-owned inline edit shortcuts.
        /// The view model owns the selection independently of tree focus; WPF may still have
        /// a stale <see cref="TreeView.SelectedItem"/> after a mode switch or external invalidation.
        /// </summary>
        public bool SyncSelectionFromViewModel(bool focus)
            => SyncSelectionFromViewModel(focus, quiet: false);

        /// <summary>
        /// Synchronizes the WPF tree to the view model's current selection.
        /// In quiet mode, it restores the existing visual selection without changing history
        /// or raising selection notifications; ordinary backdrop/tab focus remains non-destructive.
        /// </summary>
        public bool SyncSelectionFromViewModel(bool focus, bool quiet, bool bringIntoView = false)
        {
            // The result is false only when the view model has a selection but no matching
            // container can be found. An empty selection counts as success.
            if (TreeViewModel == null)
                return true;

            _treeView.UpdateLayout();

            TreeViewItem? selectedItem = null;
            // A selected value is located under its variable's container, and that container is
            // expanded first so the value's container exists.
            if (TreeViewModel.SelectedValue != null && TreeViewModel.SelectedVariable != null)
            {
                var parentItem = FindTreeViewItemByData(_treeView, TreeViewModel.SelectedVariable);
                if (parentItem != null)
                {
                    if (!parentItem.IsExpanded)
                    {
                        parentItem.IsExpanded = true;
                    }

                    parentItem.UpdateLayout();
                    _treeView.UpdateLayout();
                    selectedItem = FindTreeViewItemByData(parentItem, TreeViewModel.SelectedValue);
                }
            }
            else if (TreeViewModel.SelectedVariable != null)
            {
                selectedItem = FindTreeViewItemByData(_treeView, TreeViewModel.SelectedVariable);
            }

            if (selectedItem == null)
            {
                return TreeViewModel.SelectedVariable == null && TreeViewModel.SelectedValue == null;
            }

            // A null from the conditional is allowed in a using declaration. In quiet mode, the
            // scope keeps the SelectedItemChanged raised by IsSelected from writing back to the
            // view model or raising TreeSelectionChanged. The scope is disposed when the method
            // returns.
            using var selectionSynchronizationScope = quiet ? SuppressSelectionSynchronization() : null;
            selectedItem.IsSelected = true;
            // Quiet mode does not scroll unless bringIntoView is passed, so restoring the
            // highlight does not move the viewport.
            if (!quiet || bringIntoView)
            {
                BringItemIntoView(selectedItem);
            }

            // Focus is moved only when not quiet and focus is true.
            if (!quiet && focus)
            {
                selectedItem.Focus();
            }

            return true;
        }

        /// <summary>
        /// Expands all tree items.
        /// </summary>
        public void ExpandAll()
        {
            SetAllExpanded(true);
        }

        /// <summary>
        /// Collapses all tree items.
        /// </summary>
        public void CollapseAll()
        {
            SetAllExpanded(false);
        }

        /// <summary>
        /// Sets expanded state for all top-level tree items.
        /// </summary>
        private void SetAllExpanded(bool expand)
        {
            // Only top-level containers are changed, so nested items keep their own expanded
            // state.
            _treeView.UpdateLayout();
            foreach (var item in _treeView.Items)
            {
                if (_treeView.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem tvi)
                {
                    tvi.IsExpanded = expand;
                }
            }
        }

        /// <summary>
        /// Selects the first top-level item in the tree.
        /// </summary>
        public void SelectFirstItem()
        {
            // A layout pass first makes sure the first item's container is generated.
            _treeView.UpdateLayout();
            if (_treeView.Items.Count == 0)
                return;

            var firstItem = _treeView.Items[0];
            var tvi = FindTreeViewItemByData(_treeView, firstItem);
            if (tvi != null)
            {
                // Setting IsSelected raises SelectedItemChanged, which copies the selection into
                // the view model unless suppression is active.
                tvi.IsSelected = true;
                tvi.Focus();
            }
        }

        /// <summary>
        /// Focuses the tree control.
        /// </summary>
        public void FocusTree() => _treeView.Focus();

        #region Event Handlers

        private void ExpandAll_Click(object sender, RoutedEventArgs e) => ExpandAll();
        private void CollapseAll_Click(object sender, RoutedEventArgs e) => CollapseAll();

        /// <summary>
        /// GotFocus is a bubbling routed event, so this runs again each time focus moves between
        /// elements inside the tree.
        /// </summary>
        private void Tree_GotFocus(object sender, RoutedEventArgs e)
        {
            if (TreeViewModel != null)
            {
                TreeActivated?.Invoke(this, new TreeActivatedEventArgs(TreeViewModel));
            }
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (TreeViewModel == null)
                return;

            // Selections made by code inside a suppression scope stop here, so the view model is
            // not written back to.
            if (_selectionSynchronizationSuppressCount > 0)
                return;

            SyncSelectionAndNotify(e.NewValue);
        }

        private void Tree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Focus and selection move to the item under the pointer before the context menu
            // opens, so the menu acts on that item.
            _treeView.Focus();

            var tvi = FindTreeViewItemAtPoint(_treeView, e.GetPosition(_treeView));
            if (tvi != null)
            {
                tvi.IsSelected = true;
                tvi.Focus();
                // The view model is synced and TreeSelectionChanged is raised here directly, as
                // well as through the IsSelected change above.
                SyncSelectionAndNotify(tvi.DataContext);
            }

            // Left unhandled so that the right-click still goes on to open the context menu.
            e.Handled = false;
        }

        private void Tree_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F2)
                return;

            BeginInlineEdit(InlineEditOrigin.ExistingItem);
            e.Handled = true;
        }

        /// <summary>
        /// Tab pressed inside the inline editor is left to the TextBox.
        /// </summary>
        private void Tree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (IsEventFromTextBox(e.OriginalSource))
                return;

            if (e.Key != Key.Tab)
                return;

            // Shift+Tab gives Previous and plain Tab gives Next. Marking the key handled stops the
            // TreeView's own focus move, and the host decides where focus goes.
            var direction = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                ? FocusNavigationDirection.Previous
                : FocusNavigationDirection.Next;

            TabNavigationRequested?.Invoke(this, new TabNavigationEventArgs(TreeViewModel!, direction));
            e.Handled = true;
        }

        /// <summary>
        /// Only a left double-click with a value selected starts an edit. A double-click on a
        /// variable is left unhandled.
        /// </summary>
        private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (IsEventFromTextBox(e.OriginalSource))
                return;

            if (TreeViewModel?.SelectedValue != null)
            {
                BeginInlineEdit(InlineEditOrigin.ExistingItem);
                e.Handled = true;
            }
        }

        private void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The start point is reset on every left press, so each drag's distance is measured
            // from its own press.
            _dragStartPoint = e.GetPosition(null);
            _isDragging = false;
        }

        private void Tree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            // A drag inside the inline editor selects text there instead of moving the value.
            if (IsEventFromTextBox(e.OriginalSource))
                return;

            var currentPoint = e.GetPosition(null);
            var diff = _dragStartPoint - currentPoint;

            // A drag starts only when the pointer moves past the system minimum on at least one
            // axis. For example, with both minimums at 4, a move of 3 across and 2 down does
            // nothing, but 5 across starts a drag.
            if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
                return;

            // DoDragDrop does not return until the drop ends. This flag keeps mouse moves during
            // that time from starting another drag.
            if (_isDragging)
                return;

            // Only drag values, not variables
            if (TreeViewModel?.SelectedValue == null)
                return;

            if (TreeViewModel.IsReadOnly)
                return;

            if (TreeViewModel.SelectedVariable?.IsReadOnly == true)
                return;

            _isDragging = true;
            // The "VariableValue" format name must match the checks in Tree_DragOver and
            // Tree_Drop.
            var dragData = new DataObject("VariableValue", TreeViewModel.SelectedValue);
            DragDrop.DoDragDrop((DependencyObject)sender, dragData, DragDropEffects.Move);
            _isDragging = false;
        }

        /// <summary>
        /// Only data carrying the "VariableValue" format shows the Move cursor. Anything else is
        /// refused.
        /// </summary>
        private void Tree_DragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("VariableValue"))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void Tree_Drop(object sender, DragEventArgs e)
        {
            if (TreeViewModel == null)
                return;

            if (!e.Data.GetDataPresent("VariableValue"))
                return;

            if (e.Data.GetData("VariableValue") is not VariableValue draggedValue)
                return;

            // The target is the value whose element is directly under the pointer. Drops on a
            // variable row, on empty space or on the dragged value itself are ignored. The move is
            // not done here: the host receives both values through ValueMoveRequested.
            if (e.OriginalSource is not FrameworkElement { DataContext: VariableValue droppedValue } || ReferenceEquals(droppedValue, draggedValue))
                return;

            ValueMoveRequested?.Invoke(this, new ValueMoveEventArgs(TreeViewModel, draggedValue, droppedValue));
            e.Handled = true;
        }

        #endregion

        #region Selection Sync

        /// <summary>
        /// Syncs WPF tree selection to the ViewModel and notifies the host.
        /// </summary>
        private void SyncSelectionAndNotify(object? selected)
        {
            // The view model is updated before the event is raised, so handlers read the new
            // selection.
            SyncSelectionToViewModel(selected);
            TreeSelectionChanged?.Invoke(this, new TreeSelectionChangedEventArgs(TreeViewModel));
        }

        /// <summary>
        /// Syncs WPF tree selection to the ViewModel's SelectedVariable/SelectedValue.
        /// </summary>
        private void SyncSelectionToViewModel(object? selected)
        {
            if (TreeViewModel == null)
                return;

            // Choosing a variable clears SelectedValue, so only the variable is selected.
            if (selected is EnvironmentVariable variable)
            {
                TreeViewModel.SelectedVariable = variable;
                TreeViewModel.SelectedValue = null;
                return;
            }

            // The owner is found by scanning every variable's values with ==. If no owner matches,
            // SelectedVariable keeps its old value. Selections of any other type change nothing.
            if (selected is VariableValue value)
            {
                TreeViewModel.SelectedValue = value;
                foreach (var owner in TreeViewModel.Variables)
                {
                    if (owner.Values.Any(x => x == value))
                    {
                        TreeViewModel.SelectedVariable = owner;
                        return;
                    }
                }
            }
        }

        #endregion

        #region Scroll Into View Fix

        /// <summary>
        /// A depth-first search that compares DataContext by reference. Only containers that have
        /// already been generated are visited, so callers expand parents and run layout before
        /// calling it.
        /// </summary>
        internal static TreeViewItem? FindTreeViewItemByData(ItemsControl container, object? data)
        {
            foreach (var item in container.Items)
            {
                if (container.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem tvi)
                {
                    if (tvi.DataContext == data)
                        return tvi;
                    var child = FindTreeViewItemByData(tvi, data);
                    if (child != null)
                        return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Prevents the TreeView from auto-scrolling to the currently selected item
        /// when focus enters, which causes unwanted jumps after tab navigation.
        /// </summary>
        private void TreeViewItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking the event handled stops the default bring-into-view scroll.
            // BringItemIntoView is used instead, and it scrolls only vertically.
            e.Handled = true;
            if (sender is not TreeViewItem tvi)
                return;

            BringItemIntoView(tvi);
        }

        private static void BringItemIntoView(TreeViewItem item)
        {
            ScrollItemIntoView(item);
            // A second pass at Loaded priority runs after pending layout has finished, for example
            // once heights have changed after an item was expanded.
            item.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ScrollItemIntoView(item)));
        }

        private static void ScrollItemIntoView(TreeViewItem item)
        {
            var scrollViewer = FindVisualParent<ScrollViewer>(item);
            if (scrollViewer == null)
                return;

            // The rectangle is zero-width at the item's left edge, so only vertical scrolling
            // happens. For example, a Top of -30 scrolls up 30, and a Bottom of 520 in a 500-high
            // viewport scrolls down 20.
            var itemBounds = item.TransformToAncestor(scrollViewer)
                .TransformBounds(new Rect(new Point(0, 0), new Point(0, item.ActualHeight)));
            if (itemBounds.Top < 0)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + itemBounds.Top);
            }
            else if (itemBounds.Bottom > scrollViewer.ViewportHeight)
            {
                scrollViewer.ScrollToVerticalOffset(
                    scrollViewer.VerticalOffset + itemBounds.Bottom - scrollViewer.ViewportHeight);
            }
        }

        #endregion

        #region Visual Tree Helpers

        /// <summary>
        /// Walks up from the element that was hit to the nearest TreeViewItem. It stops at the tree
        /// itself, so clicking empty tree space returns null.
        /// </summary>
        private static TreeViewItem? FindTreeViewItemAtPoint(TreeView tree, Point point)
        {
            var hitTest = VisualTreeHelper.HitTest(tree, point);
            var visual = hitTest?.VisualHit as DependencyObject;
            while (visual != null && visual != tree)
            {
                if (visual is TreeViewItem tvi)
                    return tvi;
                visual = VisualTreeHelper.GetParent(visual);
            }
            return null;
        }

        private static TextBlock? FindEditableTextBlock(TreeViewItem tvi)
        {
            // The text that can be edited is the TextBlock whose Tag is the string "editable".
            // Items without such a TextBlock cannot be edited in place.
            return FindVisualChildByTag<TextBlock>(tvi, "editable");
        }

        /// <summary>
        /// A depth-first search over the visual tree that returns the first element of type T whose
        /// Tag equals the given tag.
        /// </summary>
        private static T? FindVisualChildByTag<T>(DependencyObject parent, object tag) where T : FrameworkElement
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typed && Equals(typed.Tag, tag))
                    return typed;

                var result = FindVisualChildByTag<T>(child, tag);
                if (result != null)
                    return result;
            }
            return null;
        }

        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T typed)
                    return typed;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// The result is true if the source or any of its visual ancestors is a TextBox. This way,
        /// events coming from the inline editor's inner parts are recognised.
        /// </summary>
        private static bool IsEventFromTextBox(object? source)
        {
            if (source is not DependencyObject dependencyObject)
            {
                return false;
            }

            while (dependencyObject != null)
            {
                if (dependencyObject is TextBox)
                {
                    return true;
                }

                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
            }

            return false;
        }

        /// <summary>
        /// The editor is stretched from its left edge to one unit short of the viewport's right
        /// edge. For example, a 300-wide viewport with the editor at x=120 gives a width of 179.
        /// Negative results are clamped to 0.
        /// </summary>
        private static void UpdateInlineEditorWidth(TextBox textBox, TreeView tree)
        {
            if (!textBox.IsVisible || tree.ActualWidth <= 0)
            {
                return;
            }

            try
            {
                var viewport = FindVisualParent<ScrollContentPresenter>(textBox);
                if (viewport == null || viewport.ActualWidth <= 0)
                {
                    return;
                }

                var offset = textBox.TransformToAncestor(viewport).Transform(new Point(0, 0));
                var available = viewport.ActualWidth - offset.X - 1;
                if (double.IsNaN(available) || double.IsInfinity(available))
                {
                    return;
                }

                var width = Math.Max(0, available);
                textBox.Width = width;
                textBox.MaxWidth = width;
            }
            catch (InvalidOperationException)
            {
                // TransformToAncestor can throw if the visual tree is being rebuilt.
            }
        }
        #endregion
    }
}
