/*
 * An observable item with a variable name and two flags that default to true. The toolkit's source
 * generator turns each annotated field into a property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RapidEE.Models;

public partial class ExclusionEntry : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isSplit = true;

    [ObservableProperty]
    private bool _isCheck = true;

    public ExclusionEntry()
    {
    }

    public ExclusionEntry(string name, bool isSplit, bool isCheck)
    {
        Name = name;
        IsSplit = isSplit;
        IsCheck = isCheck;
    }
}
