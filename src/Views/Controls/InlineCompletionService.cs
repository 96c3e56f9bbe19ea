/*
 * Adapts IInlineCompletionService to InlineCompletionBehavior. It holds the system and user
 * variable trees given at construction and passes them along on every Attach, so callers supply
 * only the TextBox and the expandable flag.
 */
using RapidEE.Services.ContentAssist;
using RapidEE.ViewModels;

namespace RapidEE.Views.Controls
{
    /// <summary>
    /// TextBox へのインライン補完添付を WPF GUI 層へ橋渡しする実装。
    /// ViewModel は <see cref="IInlineCompletionService"/> インターフェース経由で呼ぶ。
    /// </summary>
    public sealed class InlineCompletionService : IInlineCompletionService
    {
        private readonly VariableTreeViewModel _sysTree;
        private readonly VariableTreeViewModel _userTree;

        public InlineCompletionService(VariableTreeViewModel sysTree, VariableTreeViewModel userTree)
        {
            _sysTree = sysTree;
            _userTree = userTree;
        }

        /// <summary>
        /// A box that is already attached keeps the settings from its first Attach.
        /// </summary>
        public void Attach(System.Windows.Controls.TextBox textBox, bool isExpandable)
            => InlineCompletionBehavior.Attach(textBox, isExpandable, _sysTree, _userTree);

        public void Detach(System.Windows.Controls.TextBox textBox)
            => InlineCompletionBehavior.Detach(textBox);
    }
}
