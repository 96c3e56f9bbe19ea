/*
 * Defines the event argument types that a variable tree control raises, plus the view model that
 * turns a tree's current selection into Inspector rows. Each event args class carries the
 * VariableTreeViewModel it came from, so a handler can tell which tree raised it.
 * InspectorViewModel.Update stores the tree, builds fresh rows with BuildRows, and replaces Rows
 * only when RowsEqual reports a difference. A culture change reruns Update on the last stored
 * tree, so the localized labels are rebuilt in the new language.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using RapidEE.Helpers;
using RapidEE.ViewModels;
using RapidEE.Models;
using RapidEE.Services;

namespace RapidEE.Views.Controls{
    /// <summary>
    /// Reports a selection change together with the tree whose selection changed.
    /// </summary>
    public sealed class TreeSelectionChangedEventArgs : EventArgs{
        public TreeSelectionChangedEventArgs(VariableTreeViewModel treeViewModel){
            TreeViewModel = treeViewModel;
        }
        public VariableTreeViewModel TreeViewModel { get; }
    }

    /// <summary>
    /// Carries only the tree that was activated.
    /// </summary>
    public sealed class TreeActivatedEventArgs : EventArgs{
        public TreeActivatedEventArgs(VariableTreeViewModel treeViewModel){
            TreeViewModel = treeViewModel;
        }
        public VariableTreeViewModel TreeViewModel { get; }
    }

    /// <summary>
    /// Carries the text before and after an inline edit. IsValue tells whether a value or the
    /// variable itself was edited, and Origin tells whether the edited item already existed.
    /// </summary>
    public sealed class InlineEditEventArgs : EventArgs{
        public InlineEditEventArgs(VariableTreeViewModel treeViewModel, EnvironmentVariable variable, VariableValue value, string originalText, string newText, bool isValue, InlineEditOrigin origin){
            TreeViewModel = treeViewModel;
            Variable = variable;
            Value = value;
            OriginalText = originalText;
            NewText = newText;
            IsValue = isValue;
            Origin = origin;
        }
        public VariableTreeViewModel TreeViewModel { get; }
        public EnvironmentVariable Variable { get; }
        public VariableValue Value { get; }
        public string OriginalText { get; }
        public string NewText { get; }
        public bool IsValue { get; }
        public InlineEditOrigin Origin { get; }

        /// <summary>
        /// Convenience property: true when this edit is for a newly created item.
        /// </summary>
        public bool IsNewItem => Origin != InlineEditOrigin.ExistingItem;
    }

    /// <summary>
    /// Pairs a tree with the FocusNavigationDirection of a Tab navigation request.
    /// </summary>
    public sealed class TabNavigationEventArgs : EventArgs{
        public TabNavigationEventArgs(VariableTreeViewModel treeViewModel, FocusNavigationDirection direction){
            TreeViewModel = treeViewModel;
            Direction = direction;
        }
        public VariableTreeViewModel TreeViewModel { get; }
        public FocusNavigationDirection Direction { get; }
    }

    /// <summary>
    /// Describes a value move within a tree. DraggedValue is the value being moved and TargetValue
    /// is the value it is moved against.
    /// </summary>
    public sealed class ValueMoveEventArgs : EventArgs{
        public ValueMoveEventArgs(VariableTreeViewModel treeViewModel, VariableValue draggedValue, VariableValue targetValue){
            TreeViewModel = treeViewModel;
            DraggedValue = draggedValue;
            TargetValue = targetValue;
        }
        public VariableTreeViewModel TreeViewModel { get; }
        public VariableValue DraggedValue { get; }
        public VariableValue TargetValue { get; }
    }


}






namespace RapidEE.ViewModels{

    /// <summary>
    /// One label/value line of the Inspector. BuildTypeRow fills the icon and badge fields, and
    /// error rows set IsError.
    /// </summary>
    public class InspectorRow{
        public string Property { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? IconColor { get; set; }
        public string? BadgeText { get; set; }
        public string? BadgeFont { get; set; }
        /// <summary>
        /// The default of 7 matches GetBadge's size for every color except "Neutral", which uses 9.
        /// </summary>
        public double BadgeFontSize { get; set; } = 7;
        public bool IsError { get; set; }
        public bool IsWarning { get; set; }
        public bool HasSpecialHandling { get; set; }
    }

    /// <summary>
    /// Builds the Inspector rows based on the current tree state.
    /// </summary>
    public partial class InspectorViewModel : ObservableObject{

        /// <summary>
        /// Rows is replaced as a whole collection rather than edited in place, so a changed row set
        /// raises a single property change.
        /// </summary>
        [ObservableProperty] public partial ObservableCollection<InspectorRow> Rows { get; set; } = [];

        /// <summary>
        /// Holds the last tree passed to Update, so a culture change can rebuild the rows without
        /// any caller.
        /// </summary>
        private VariableTreeViewModel? _currentTree;

        public InspectorViewModel(){
            // Rebuilding here re-reads every L() label in the new culture.
            LocalizationManager.CultureChanged += (_, _) => Update(_currentTree);
        }

        /// <summary>
        /// A null tree is allowed and produces an empty row list.
        /// </summary>
        public void Update(VariableTreeViewModel? tree){
            _currentTree = tree;
            var newRows = BuildRows(tree);
            // Skipping the assignment when the content matches keeps the existing collection
            // instance, so identical rows do not replace what is shown.
            if(RowsEqual(newRows, Rows))
                return;
            Rows = new ObservableCollection<InspectorRow>(newRows);
        }

        /// <summary>
        /// Uses two layouts. With a selected value, the rows describe that single value; otherwise
        /// they describe the whole variable. The result is empty when the tree or its selected
        /// variable is null.
        /// </summary>
        private static List<InspectorRow> BuildRows(VariableTreeViewModel? tree){
            var rows = new List<InspectorRow>();
            if(tree is null) return rows;
            var variable = tree.SelectedVariable;
            if(variable is null) return rows;

            var selectedValue = tree.SelectedValue;
            if(selectedValue is not null){
                // Only for a selected value → display general information about this exact value

                // Variable general info
                rows.Add(new InspectorRow { Property = L("InspectorVariable"), Value = variable.Name });
                rows.Add(BuildTypeRow(variable));

                // Value specific info
                rows.Add(new InspectorRow { Property = L("InspectorValue"), Value = selectedValue.Text });

                // Only REG_EXPAND_SZ values are resolved. When resolved is null, no expanded row
                // is added and the raw text serves as the effective value.
                var resolved = variable.VariableType == VariableType.ExpandString
                    ? tree.ResolveValue(variable, selectedValue.Text)
                    : null;
                var effective = resolved ?? selectedValue.Text;
                if(resolved is not null)
                    rows.Add(new InspectorRow { Property = L("InspectorExpandedValue"), Value = resolved });

                // Path-likeness is tested on the raw text, but the short and long conversions run
                // on the effective, possibly expanded, text.
                if(PathUtils.IsLikePath(selectedValue.Text)){
                    var @short = PathUtils.Long2Short(effective);
                    var @long  = PathUtils.Short2Long(effective);
                    // The comparison ignores case, so a conversion that differs only in letter
                    // case adds no row. Each row appears only when conversion actually changes the
                    // path.
                    if(!string.Equals(@short, effective, StringComparison.OrdinalIgnoreCase))
                        rows.Add(new InspectorRow { Property = L("InspectorShortPath"), Value = @short });
                    if(!string.Equals(@long, effective, StringComparison.OrdinalIgnoreCase))
                        rows.Add(new InspectorRow { Property = L("InspectorLongPath"), Value = @long });
                }
                // The error message is formatted with the effective path rather than the raw text.
                if(selectedValue.HasWrongPath)
                    rows.Add(new InspectorRow { Property = L("InspectorError"), Value = LocalizationHelper.GetString("InspectorPathDoesNotExist", effective), IsError = true });
            }
            else{
                // Only for a selected variable → display general information about this exact variable

                rows.Add(new InspectorRow { Property = L("InspectorName"), Value = variable.Name });

                var typeRow = BuildTypeRow(variable);
                // The type row's value grows by joining parts with " · ", for example "REG_SZ ·
                // <read-only label> · <don't-split label>".
                if(variable.IsReadOnly)
                    typeRow.Value += " · " + L("InspectorReadOnly");
                var flags = new List<string>();
                if(variable.IsValueSplittingDisabled) flags.Add(L("SpecialHandlingDontSplitShort"));
                if(variable.IsPathCheckingDisabled)   flags.Add(L("SpecialHandlingDontCheckShort"));
                if(flags.Count > 0)
                    typeRow.Value += " · " + string.Join(" · ", flags);
                // HasSpecialHandling is copied from the variable, not derived from the flags list
                // above.
                typeRow.HasSpecialHandling = variable.HasSpecialHandling;
                rows.Add(typeRow);

                var combinedValue = variable.GetCombinedValue();
                rows.Add(new InspectorRow { Property = L("InspectorValue"), Value = combinedValue });
                // The length is the character count of the combined value, formatted with the
                // invariant culture so the digits do not vary with the UI language.
                var length = combinedValue.Length;
                rows.Add(new InspectorRow { Property = L("InspectorLength"), Value = length.ToString(System.Globalization.CultureInfo.InvariantCulture) });

                // The test is strictly greater, so a length equal to the threshold adds no error
                // row.
                if(length > PathUtils.CmdValueLengthWarningThreshold)
                    rows.Add(new InspectorRow { Property = L("InspectorError"), Value = LocalizationHelper.GetString("InspectorLengthExceedsLimit", length, PathUtils.CmdValueLengthWarningThreshold), IsError = true });
                if(variable.HasErrors){
                    // Invalid paths are counted only when the variable reports errors. If none of
                    // its values has a wrong path, no row is added.
                    var wrong = variable.Values.Count(v => v.HasWrongPath);
                    if(wrong > 0)
                        rows.Add(new InspectorRow { Property = L("InspectorError"), Value = LocalizationHelper.GetString("InspectorInvalidPathsCount", wrong), IsError = true });
                }
            }

            return rows;
        }

        private static string L(string key) => LocalizationHelper.GetString(key);

        /// <summary>
        /// Read-only takes priority when choosing the color, so a read-only expand string gets
        /// "Neutral", not "Blue". The Value still reads REG_EXPAND_SZ or REG_SZ either way.
        /// </summary>
        private static InspectorRow BuildTypeRow(EnvironmentVariable variable){
            var isExpand = variable.VariableType == VariableType.ExpandString;
            var isReadOnly = variable.IsReadOnly;
            var typeColor = isReadOnly ? "Neutral" : (isExpand ? "Blue" : "Success");
            var (badgeText, badgeFont, badgeSize) = GetBadge(typeColor);
            return new InspectorRow {
                Property = L("InspectorType"),
                Value = isExpand ? "REG_EXPAND_SZ" : "REG_SZ",
                Description = isExpand ? L("LegendExpandString") : L("LegendString"),
                IconColor = typeColor,
                BadgeText = badgeText,
                BadgeFont = badgeFont,
                BadgeFontSize = badgeSize
            };
        }

        /// <summary>
        /// Maps an icon color to badge text, an optional font and a size. "Neutral" uses a single
        /// glyph from the Segoe MDL2 Assets font at size 9, and unknown colors get no badge.
        /// </summary>
        private static (string? badgeText, string? badgeFont, double badgeSize) GetBadge(string typeColor) => typeColor switch{
            "Success" => ("abc", null, 7),
            "Blue" => ("%", null, 7),
            "Neutral" => ("\uE72E", "Segoe MDL2 Assets", 9),
            _ => (null, null, 7)
        };

        /// <summary>
        /// Compares rows position by position because InspectorRow, a plain class, has only
        /// reference equality. The same rows in a different order count as a change.
        /// </summary>
        internal static bool RowsEqual(List<InspectorRow> newRows, ObservableCollection<InspectorRow> current){
            if(newRows.Count != current.Count)
                return false;
            for(var i = 0; i < newRows.Count; i++){
                var a = newRows[i];
                var b = current[i];
                // Every property is compared, so a change in any one of them, for example only
                // IsError, still makes Update replace Rows.
                if(a.Property != b.Property || a.Value != b.Value
                    || a.Description != b.Description || a.IconColor != b.IconColor
                    || a.BadgeText != b.BadgeText || a.BadgeFont != b.BadgeFont
                    || a.BadgeFontSize != b.BadgeFontSize || a.IsError != b.IsError
                    || a.IsWarning != b.IsWarning || a.HasSpecialHandling != b.HasSpecialHandling)
                    return false;
            }
            return true;
        }
    }
}
