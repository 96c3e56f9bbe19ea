/*
 * Models one environment variable as an observable object for data binding: a name, a value type,
 * flags for read-only, errors, exclusion and special handling, and an ordered list of value
 * pieces. The pieces live in a private collection that is exposed read-only, so every change goes
 * through the internal mutators. A collection listener subscribes to each piece's Text changes, so
 * DisplayName is re-announced whenever the joined value changes. Computed properties such as
 * ErrorTooltip are rebuilt on each read, which is why several setters raise extra notifications
 * for them.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using RapidEE.Helpers;
using RapidEE.Services;

namespace RapidEE.Models;

public class EnvironmentVariable : ObservableObject, ICloneable, IEquatable<EnvironmentVariable>
{
    /// <summary>
    /// The mutable backing list; only this class edits it, and outside code sees it through
    /// _readonlyValues.
    /// </summary>
    private readonly ObservableCollection<VariableValue> _values = new();
    private readonly ReadOnlyObservableCollection<VariableValue> _readonlyValues;
    private string _name = string.Empty;
    private VariableType _variableType;
    /// <summary>
    /// Holds the type last pushed to TypeAnimationState; it stays null until SetVariableType first
    /// changes the type.
    /// </summary>
    private VariableType? _typeAnimationState;
    private bool _isReadOnly;
    private bool _hasErrors;
    private bool _isExcluded;
    private bool _isValueSplittingDisabled;
    private bool _isPathCheckingDisabled;

    public string Name
    {
        get => _name;
        private set
        {
            // DisplayName embeds the name, so it is re-announced only when the name really
            // changed.
            if (SetProperty(ref _name, value))
            {
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public VariableType VariableType
    {
        get => _variableType;
        private set => SetProperty(ref _variableType, value);
    }

    public VariableType? TypeAnimationState => _typeAnimationState;

    public bool IsReadOnly { get => _isReadOnly; private set => SetProperty(ref _isReadOnly, value); }

    public bool HasErrors
    {
        get => _hasErrors;
        private set
        {
            // ErrorTooltip is built from HasErrors, so it is re-announced only when the flag
            // flips.
            if (SetProperty(ref _hasErrors, value))
            {
                OnPropertyChanged(nameof(ErrorTooltip));
            }
        }
    }

    public bool IsExcluded
    {
        get => _isExcluded;
        private set
        {
            if (SetProperty(ref _isExcluded, value))
            {
                OnPropertyChanged(nameof(ErrorTooltip));
            }
        }
    }

    public bool IsValueSplittingDisabled { get => _isValueSplittingDisabled; private set => SetProperty(ref _isValueSplittingDisabled, value); }

    public bool IsPathCheckingDisabled { get => _isPathCheckingDisabled; private set => SetProperty(ref _isPathCheckingDisabled, value); }

    public bool HasSpecialHandling => IsValueSplittingDisabled || IsPathCheckingDisabled;

    public ReadOnlyObservableCollection<VariableValue> Values => _readonlyValues;

    /// <summary>
    /// Starts at int.MaxValue until assigned; Clone copies it, while Equals and GetHashCode ignore
    /// it.
    /// </summary>
    internal int LoadOrder { get; set; } = int.MaxValue;

    public EnvironmentVariable()
    {
        // The wrapper is a view over the same list, so it reflects later edits. The handler is
        // attached before any values are added, so the first pieces are subscribed too.
        _readonlyValues = new ReadOnlyObservableCollection<VariableValue>(_values);
        _values.CollectionChanged += OnValuesChanged;
    }

    /// <summary>
    /// A null values argument means no pieces; otherwise each string becomes one piece as it is,
    /// without splitting.
    /// </summary>
    public EnvironmentVariable(string name, VariableType type, bool readOnly = false, System.Collections.Generic.IEnumerable<string>? values = null)
        : this()
    {
        Name = name;
        VariableType = type;
        IsReadOnly = readOnly;

        if (values != null)
        {
            foreach (var value in values)
            {
                AddValue(value);
            }
        }
    }

    /// <summary>
    /// Example: name "PATH" with pieces "C:\a" and "C:\b" gives "PATH=C:\a;C:\b"; with no pieces it
    /// is just "PATH".
    /// </summary>
    public string DisplayName => Values.Count > 0 ? $"{Name}={GetCombinedValue()}" : Name;

    /// <summary>
    /// Keeps exactly one Text subscription per piece held: removed items are unsubscribed and added
    /// ones subscribed. A Move lists the same item in both lists, so that item ends up subscribed
    /// once.
    /// </summary>
    private void OnValuesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (VariableValue item in e.OldItems)
            {
                item.PropertyChanged -= OnValuePropertyChanged;
            }
        }
        if (e.NewItems != null)
        {
            foreach (VariableValue item in e.NewItems)
            {
                item.PropertyChanged += OnValuePropertyChanged;
            }
        }
        OnPropertyChanged(nameof(DisplayName));
    }

    /// <summary>
    /// Only Text affects the joined value; changes to HasWrongPath do not refresh DisplayName.
    /// </summary>
    private void OnValuePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(VariableValue.Text))
        {
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    /// <summary>
    /// Puts the error message and the special-handling text on separate lines. Either part may be
    /// absent, and null means no tooltip at all.
    /// </summary>
    public string? ErrorTooltip
    {
        get
        {
            // The localized message receives PathUtils.CmdValueLengthWarningThreshold as its
            // format argument.
            string? errorText = HasErrors
                ? LocalizationHelper.GetString("ErrorVariableInvalidPathOrLength", PathUtils.CmdValueLengthWarningThreshold)
                : null;

            string? specialText = HasSpecialHandling ? SpecialHandlingTooltip : null;

            if (errorText != null)
            {
                return specialText == null ? errorText : $"{errorText}\n{specialText}";
            }
            return specialText;
        }
    }

    public string? SpecialHandlingTooltip
    {
        get
        {
            if (HasSpecialHandling)
            {
                if (IsValueSplittingDisabled && IsPathCheckingDisabled)
                {
                    return LocalizationHelper.GetString("SpecialHandlingBoth");
                }
                else if (!IsValueSplittingDisabled)
                {
                    return LocalizationHelper.GetString("SpecialHandlingDontCheck");
                }
                else
                {
                    return LocalizationHelper.GetString("SpecialHandlingDontSplit");
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A single piece is returned unchanged. Otherwise the pieces are joined with ";" and empty
    /// pieces are kept: "a", "" and "b" give "a;;b".
    /// </summary>
    public string GetCombinedValue()
    {
        if (Values.Count == 0)
        {
            return string.Empty;
        }
        if (Values.Count == 1)
        {
            return Values[0].Text;
        }
        return string.Join(";", Values.Select(v => v.Text));
    }

    /// <summary>
    /// Replaces every piece. In split mode the pieces come from PathUtils.SplitStrings; otherwise
    /// the whole string becomes one piece, even if it contains semicolons.
    /// </summary>
    internal void SetCombinedValue(string value, bool isSplit)
    {
        ClearValues();
        if (isSplit)
        {
            foreach (var item in PathUtils.SplitStrings(value))
            {
                AddValue(item);
            }
        }
        else
        {
            AddValue(value);
        }
    }

    internal void SetName(string value)
    {
        Name = value;
    }

    internal void SetVariableType(VariableType value)
    {
        // Returning early on an unchanged type means TypeAnimationState is raised only for real
        // type changes.
        if (VariableType == value)
        {
            return;
        }

        VariableType = value;
        if (_typeAnimationState != value)
        {
            _typeAnimationState = value;
            OnPropertyChanged(nameof(TypeAnimationState));
        }
    }

    internal void SetIsReadOnly(bool value)
    {
        IsReadOnly = value;
    }

    internal void SetHasErrors(bool value)
    {
        HasErrors = value;
    }

    internal void SetIsExcluded(bool value)
    {
        IsExcluded = value;
    }

    internal void SetSpecialHandling(bool isSplit, bool isCheck)
    {
        // The arguments are inverted into "disabled" flags, and the variable counts as excluded
        // when either one is false. Example: (true, false) gives excluded, path checking disabled
        // and splitting enabled. The three notifications below cover computed properties that the
        // setters do not raise.
        IsExcluded = !isSplit || !isCheck;
        IsValueSplittingDisabled = !isSplit;
        IsPathCheckingDisabled = !isCheck;
        OnPropertyChanged(nameof(HasSpecialHandling));
        OnPropertyChanged(nameof(SpecialHandlingTooltip));
        OnPropertyChanged(nameof(ErrorTooltip));
    }

    internal void AddValue(string text)
    {
        // The new piece gets its Text subscription through the collection handler, not here.
        AddValue(new VariableValue(text));
    }

    internal void AddValue(VariableValue value)
    {
        _values.Add(value);
    }

    internal void InsertValue(int index, VariableValue value)
    {
        _values.Insert(index, value);
    }

    internal void RemoveValueAt(int index)
    {
        _values.RemoveAt(index);
    }

    internal void ClearValues()
    {
        // Clear raises Reset without old items, so the Text listeners are removed here.
        foreach (var value in _values)
        {
            value.PropertyChanged -= OnValuePropertyChanged;
        }
        _values.Clear();
    }

    internal void MoveValue(int oldIndex, int newIndex)
    {
        _values.Move(oldIndex, newIndex);
    }

    public RegistryValueKind GetRegistryKind()
    {
        // Only ExpandString maps to the expandable registry kind; every other type is written as a
        // plain string.
        return VariableType == VariableType.ExpandString
            ? RegistryValueKind.ExpandString
            : RegistryValueKind.String;
    }

    /// <summary>
    /// Deep copy: each piece is cloned, so edits to the copy leave the original untouched.
    /// HasErrors, IsExcluded and LoadOrder are carried over; the splitting and path-checking flags
    /// keep their defaults.
    /// </summary>
    public object Clone()
    {
        var variable = new EnvironmentVariable(Name, VariableType, IsReadOnly).WithState(HasErrors, IsExcluded);
        variable.LoadOrder = LoadOrder;
        foreach (var value in Values)
        {
            variable.AddValue((VariableValue)value.Clone());
        }
        return variable;
    }

    /// <summary>
    /// Sets the flags through the private setters, so the copy raises its own notifications, and
    /// returns the same instance for chaining.
    /// </summary>
    private EnvironmentVariable WithState(bool hasErrors, bool isExcluded)
    {
        HasErrors = hasErrors;
        IsExcluded = isExcluded;
        return this;
    }

    public bool Equals(EnvironmentVariable? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        // Pieces are compared in order by their Text and HasWrongPath. HasErrors, LoadOrder and
        // the special-handling flags take no part.
        return Name == other.Name &&
               VariableType == other.VariableType &&
               IsReadOnly == other.IsReadOnly &&
               IsExcluded == other.IsExcluded &&
               Values.SequenceEqual(other.Values);
    }

    public override bool Equals(object? obj) => Equals(obj as EnvironmentVariable);

    /// <summary>
    /// The hash leaves out the pieces, so variables that differ only in their values share a hash;
    /// this stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, VariableType, IsReadOnly, IsExcluded);
}
