/*
 * Moves one PropertyChanged handler from the previously tracked item to the new one, so at most
 * one item carries it at a time. Clear detaches it.
 */
using System.ComponentModel;

namespace RapidEE.ViewModels;

/// <summary>
/// Keeps one PropertyChanged subscription on whichever item is selected now.
/// </summary>
internal sealed class SelectionObserver<T>(PropertyChangedEventHandler handler)
    where T : class, INotifyPropertyChanged
{
    private T? _item;

    public void SwitchTo(T? item)
    {
        // Switching to the same reference, null included, changes nothing.
        if (ReferenceEquals(_item, item))
        {
            return;
        }
        if (_item is not null)
        {
            _item.PropertyChanged -= handler;
        }
        _item = item;
        if (_item is not null)
        {
            _item.PropertyChanged += handler;
        }
    }

    public void Clear() => SwitchTo(null);
}
