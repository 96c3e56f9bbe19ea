/*
 * Shows an inline completion suggestion as faint text after the end of a TextBox, and lets Tab,
 * Shift+Tab and Right accept or cycle it. Attach keeps one State per box in a weak table. Text and
 * selection changes queue a single background refresh that asks the CompletionController to
 * recompute from the current text and caret, then pushes its ghost into a GhostTextAdorner in the
 * box's adorner layer. Key presses flush any queued refresh first, and controller edits run under
 * the Suppress flag so they do not queue another refresh. Detach unhooks everything and forgets
 * the state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RapidEE.Services.ContentAssist;
using RapidEE.ViewModels;

namespace RapidEE.Views.Controls
{
    /// <summary>ゴーストテキスト（末尾の淡い補完候補）描画用アドーナー。</summary>
    public sealed class GhostTextAdorner : Adorner
    {
        private readonly TextBox _textBox;
        private string _ghost = string.Empty;

        /// <summary>
        /// Hit testing is turned off so mouse clicks on the ghost text reach the TextBox
        /// underneath.
        /// </summary>
        public GhostTextAdorner(TextBox adornedElement) : base(adornedElement)
        {
            _textBox = adornedElement;
            IsHitTestVisible = false;
        }

        public string Ghost
        {
            get => _ghost;
            set
            {
                // Assigning the same text skips the redraw. A null value is stored as empty, which
                // hides the ghost.
                if (_ghost == value) return;
                _ghost = value ?? string.Empty;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Nothing is drawn when there is no ghost or the box has no size yet. The draw position
        /// comes from the character rectangle at index Text.Length, which is the slot just past the
        /// last character.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (string.IsNullOrEmpty(_ghost)) return;
            if (_textBox.ActualWidth <= 0 || _textBox.ActualHeight <= 0) return;

            Rect rect;
            // If the TextBox cannot give this rectangle, the ghost is skipped for this frame
            // rather than the exception escaping OnRender.
            try { rect = _textBox.GetRectFromCharacterIndex(_textBox.Text?.Length ?? 0); }
            catch { return; }
            if (double.IsNaN(rect.X) || double.IsInfinity(rect.X)) return;

            var brush = ResolveBrush();
            var typeface = new Typeface(_textBox.FontFamily, _textBox.FontStyle, _textBox.FontWeight, _textBox.FontStretch);
            double ppdip;
            // If the DPI lookup throws, 1.0 pixels per DIP is used.
            try { ppdip = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { ppdip = 1.0; }

            var formatted = new FormattedText(
                _ghost,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                _textBox.FontSize,
                brush,
                ppdip);

            // 親 TextBox の描画領域内に収める（ビューポート外へ文字が漏れないようにクリップする）。
            drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, _textBox.ActualWidth, _textBox.ActualHeight)));
            // 末尾文字位置の右端（rect.Right）から描画する。
            drawingContext.DrawText(formatted, new Point(rect.Right, rect.Top));
            // The Pop matches the PushClip above, so the clip does not apply to later drawing in
            // the same context.
            drawingContext.Pop();
        }

        private Brush ResolveBrush()
        {
            // Theme-aware ghost color (falls back to a Gray brush).
            var brush = _textBox.TryFindResource("TextFillColorTertiaryBrush") as Brush;
            return brush ?? Brushes.Gray;
        }
    }

    /// <summary>
    /// TextBox に CompletionController を添付する WPF グルー。
    /// 補完ロジックは CompletionController に委ね、State が ITextEditor を実装する。
    /// </summary>
    public static class InlineCompletionBehavior
    {
        /// <summary>
        /// Keyed weakly by TextBox, so a State lives only as long as its box and does not keep the
        /// box alive.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBox, State> _states = new();

        /// <summary>
        /// As the ITextEditor handed to the controller, it reads and writes text and caret straight
        /// through the TextBox. A null Text is read as empty.
        /// </summary>
        private sealed class State : ITextEditor
        {
            public required TextBox TextBox;
            public required CompletionController Controller;
            public GhostTextAdorner? Adorner;
            /// <summary>
            /// Suppress is true only while Run executes a controller action. RefreshPending is true
            /// from ScheduleRefresh until the next FlushRefresh.
            /// </summary>
            public bool Suppress;
            public bool RefreshPending;

            /// <summary>
            /// The handler delegates are kept so that Detach can remove exactly the instances that
            /// Attach added.
            /// </summary>
            public TextChangedEventHandler? OnTextChanged;
            public RoutedEventHandler? OnLoaded;
            public KeyEventHandler? OnPreviewKeyDown;
            public RoutedEventHandler? OnLostFocus;
            public RoutedEventHandler? OnSelectionChanged;

            public string Text { get => TextBox.Text ?? string.Empty; set => TextBox.Text = value; }
            public int CaretIndex { get => TextBox.CaretIndex; set => TextBox.CaretIndex = value; }
        }

        /// <summary>
        /// 指定の TextBox にインライン補完を添付する。
        /// </summary>
        public static void Attach(
            TextBox tb,
            bool isExpandable,
            VariableTreeViewModel sysTree,
            VariableTreeViewModel userTree)
        {
            // A second Attach on the same box is ignored, so its isExpandable and trees are not
            // applied.
            if (_states.TryGetValue(tb, out _)) return;

            var controller = new CompletionController(isExpandable, sysTree, userTree);
            var state = new State { TextBox = tb, Controller = controller };

            state.OnTextChanged = (_, __) => OnTextChanged(state);
            state.OnPreviewKeyDown = (_, e) => OnPreviewKeyDown(state, e);
            state.OnLostFocus = (_, __) => OnLostFocus(state);
            state.OnSelectionChanged = (_, __) => OnSelectionChanged(state);
            state.OnLoaded = (_, __) => EnsureAdorner(state);

            tb.TextChanged += state.OnTextChanged;
            // handledEventsToo lets Tab and Right still reach the handler when an earlier handler
            // has already marked the key handled.
            tb.AddHandler(UIElement.PreviewKeyDownEvent, state.OnPreviewKeyDown, handledEventsToo: true);
            tb.LostFocus += state.OnLostFocus;
            tb.SelectionChanged += state.OnSelectionChanged;
            tb.Loaded += state.OnLoaded;

            _states.Add(tb, state);
            // If the box is already loaded, the adorner is made now. Otherwise the Loaded handler
            // makes it. The scheduled refresh computes the first ghost.
            if (tb.IsLoaded) EnsureAdorner(state);
            ScheduleRefresh(state);
        }

        /// <summary>インライン補完を解除する。</summary>
        public static void Detach(TextBox tb)
        {
            // Detaching a box that was never attached does nothing.
            if (!_states.TryGetValue(tb, out var s)) return;
            if (s.OnTextChanged != null) tb.TextChanged -= s.OnTextChanged;
            if (s.OnPreviewKeyDown != null) tb.RemoveHandler(UIElement.PreviewKeyDownEvent, s.OnPreviewKeyDown);
            if (s.OnLostFocus != null) tb.LostFocus -= s.OnLostFocus;
            if (s.OnSelectionChanged != null) tb.SelectionChanged -= s.OnSelectionChanged;
            if (s.OnLoaded != null) tb.Loaded -= s.OnLoaded;
            // A refresh still queued finds the flag cleared and does nothing, so it cannot put an
            // adorner back on the detached box.
            s.RefreshPending = false;
            // The adorner is removed while the State is still at hand, before the table entry goes
            // away.
            RemoveAdorner(s);
            _states.Remove(tb);
        }

        private static void OnTextChanged(State s)
        {
            if (s.Suppress) return;
            ScheduleRefresh(s);
        }

        private static void OnSelectionChanged(State s)
        {
            if (s.Suppress) return;
            ScheduleRefresh(s);
        }

        /// <summary>
        /// Losing focus only hides the ghost. The controller keeps its state, and the next refresh
        /// can show the ghost again.
        /// </summary>
        private static void OnLostFocus(State s) => SetGhost(s, string.Empty);

        private static void OnPreviewKeyDown(State s, KeyEventArgs e)
        {
            var ctrl = s.Controller;

            // Tab（通常）: Accept 済みで候補が 2件以上なら次候補へ、完全一致から巡回できればそこから巡回、それ以外はゴーストを確定。
            // Tab（Shift）: Accept 済みで候補が 2件以上なら前候補に戻る。
            // Right: キャレットが末尾で選択なしならゴーストを確定。
            // 保留中の再計算を先に反映し、現在の本文に対して Accept/Cycle する。
            FlushRefresh(s);
            // Only Shift is tested, so Ctrl+Tab also enters this branch.
            if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                // The branches are exclusive. If cycling is possible but CycleNext returns false,
                // the key is not handled and Accept is not tried, so Tab moves focus as usual.
                if (ctrl.AcceptState && ctrl.Candidates.Count > 1)
                {
                    if (Run(s, () => ctrl.CycleNext(s)))
                    {
                        UpdateGhost(s);
                        e.Handled = true;
                        return;
                    }
                }
                else if (ctrl.CanCycleFromExactMatch)
                {
                    if (Run(s, () => ctrl.CycleFromExactMatch(s)))
                    {
                        UpdateGhost(s);
                        e.Handled = true;
                        return;
                    }
                }
                else if (ctrl.Ghost.Length > 0 && Run(s, () => ctrl.Accept(s)))
                {
                    UpdateGhost(s);
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                if (ctrl.AcceptState && ctrl.Candidates.Count > 1 &&
                    Run(s, () => ctrl.CyclePrev(s)))
                {
                    UpdateGhost(s);
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Right)
            {
                // This is the same caret-at-end, no-selection condition under which UpdateGhost
                // shows the ghost. In any other case Right moves the caret normally.
                if (s.TextBox.CaretIndex == (s.TextBox.Text?.Length ?? 0)
                    && s.TextBox.SelectionLength == 0
                    && ctrl.Ghost.Length > 0 && Run(s, () => ctrl.Accept(s)))
                {
                    UpdateGhost(s);
                    e.Handled = true;
                }
            }
        }

        /// <summary>action を Suppress フラグ付きで実行する（プログラム編集中の補完を抑止）。</summary>
        private static bool Run(State s, Func<bool> action)
        {
            // The finally block clears the flag even if the action throws, so later text changes
            // are not silently ignored.
            s.Suppress = true;
            try { return action(); }
            finally { s.Suppress = false; }
        }

        /// <summary>
        /// Coalesces refreshes. For example, three characters typed before the queued callback runs
        /// give one Recompute with the final text and caret.
        /// </summary>
        private static void ScheduleRefresh(State s)
        {
            if (s.RefreshPending) return;
            s.RefreshPending = true;
            s.TextBox.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => FlushRefresh(s)));
        }

        /// <summary>
        /// Called both by the queued callback and directly from key handling. Clearing the flag
        /// first makes the queued callback a no-op once a key press has already flushed.
        /// </summary>
        private static void FlushRefresh(State s)
        {
            if (!s.RefreshPending) return;
            s.RefreshPending = false;
            // The flag is already cleared here, so a refresh reached during Suppress is dropped
            // rather than retried.
            if (s.Suppress) return;

            s.Controller.Recompute(s.TextBox.Text ?? string.Empty, s.TextBox.CaretIndex);
            UpdateGhost(s);
        }

        /// <summary>
        /// With no adorner layer yet, this returns, and the Loaded handler or the next UpdateGhost
        /// tries again.
        /// </summary>
        private static void EnsureAdorner(State s)
        {
            if (s.Adorner != null) return;
            var layer = AdornerLayer.GetAdornerLayer(s.TextBox);
            if (layer == null) return; // 未ロード時は後で再試行
            s.Adorner = new GhostTextAdorner(s.TextBox);
            layer.Add(s.Adorner);
            // This call does not recurse: its own EnsureAdorner call sees that the adorner is now
            // set and returns at once.
            UpdateGhost(s);
        }

        private static void RemoveAdorner(State s)
        {
            if (s.Adorner == null) return;
            // The field is cleared even when no layer is found, so a later EnsureAdorner builds a
            // fresh adorner.
            AdornerLayer.GetAdornerLayer(s.TextBox)?.Remove(s.Adorner);
            s.Adorner = null;
        }

        private static void UpdateGhost(State s)
        {
            EnsureAdorner(s);
            if (s.Adorner == null) return;

            // For example, with text "PA" and the caret at 1 the ghost is hidden. With the caret
            // at 2 and no selection, the controller's ghost is shown.
            var atEnd = s.TextBox.CaretIndex == (s.TextBox.Text?.Length ?? 0)
                        && s.TextBox.SelectionLength == 0;
            s.Adorner.Ghost = atEnd ? s.Controller.Ghost : string.Empty;
        }

        private static void SetGhost(State s, string text)
        {
            // Unlike UpdateGhost, this never creates the adorner.
            if (s.Adorner != null)
            {
                s.Adorner.Ghost = text;
            }
        }

        /// <summary>テスト等から添付済み TextBox のコントローラを取得する（内部用）。</summary>
        internal static CompletionController? GetController(TextBox tb)
            => _states.TryGetValue(tb, out var s) ? s.Controller : null;

        /// <summary>テスト等から添付済み TextBox の Adorner を取得する（内部用）。</summary>
        internal static GhostTextAdorner? GetAdorner(TextBox tb)
            => _states.TryGetValue(tb, out var s) ? s.Adorner : null;
    }
}
