/*
 * One piece of a variable's value: its text and a flag that marks it as a bad path. Both change
 * only through the internal setters, and ErrorTooltip is computed from the flag on each read.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RapidEE.Helpers;

namespace RapidEE.Models;

public class VariableValue : ObservableObject, ICloneable, IEquatable<VariableValue>
{
    private string _text = string.Empty;
    private bool _hasWrongPath;

    public string Text { get => _text; private set => SetProperty(ref _text, value); }

    public bool HasWrongPath
    {
        get => _hasWrongPath;
        private set
        {
            // ErrorTooltip depends on this flag, so it is re-announced only when the flag actually
            // flips.
            if (SetProperty(ref _hasWrongPath, value))
            {
                OnPropertyChanged(nameof(ErrorTooltip));
            }
        }
    }

    public VariableValue()
    {
    }

    public VariableValue(string text)
    {
        Text = text;
    }

    public string? ErrorTooltip => HasWrongPath ? LocalizationHelper.GetString("ErrorInvalidPath") : null;

    internal void SetText(string value)
    {
        Text = value;
    }

    internal void SetHasWrongPath(bool value)
    {
        HasWrongPath = value;
    }

    public object Clone()
    {
        // Copies both fields into a new instance, so the clone is equal to its source.
        return new VariableValue(Text).WithState(HasWrongPath);
    }

    private VariableValue WithState(bool hasWrongPath)
    {
        HasWrongPath = hasWrongPath;
        return this;
    }

    public bool Equals(VariableValue? other)
    {
        if (other is null)
        {
            return false;
        }
        // Text is compared ordinally, so values that differ only in letter case are unequal;
        // GetHashCode uses the same two fields.
        return Text == other.Text && HasWrongPath == other.HasWrongPath;
    }

    public override bool Equals(object? obj) => Equals(obj as VariableValue);

    public override int GetHashCode() => HashCode.Combine(Text, HasWrongPath);
}
