/*
 * Static brushes, one per display state named by its field, each created once when the type
 * initializes and then shared by every user.
 */
using System.Windows.Media;

namespace RapidEE.Helpers;

public static class AppColors
{
    /// <summary>
    /// A frozen brush cannot change, so one instance can be shared across threads and elements
    /// without change tracking; any attempt to modify it afterwards throws.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public static readonly SolidColorBrush String = Frozen(Color.FromRgb(0x3D, 0xA5, 0x3D));
    public static readonly SolidColorBrush ExpandString = Frozen(Color.FromRgb(0x4A, 0x90, 0xE2));
    public static readonly SolidColorBrush ReadOnly = Frozen(Color.FromRgb(0x90, 0x90, 0x90));
    public static readonly SolidColorBrush Error = Frozen(Color.FromRgb(0xE5, 0x39, 0x35));
    public static readonly SolidColorBrush Excluded = Frozen(Color.FromRgb(0xE8, 0x84, 0x1A));
    public static readonly SolidColorBrush FindNotFound = Frozen(Color.FromRgb(0xC4, 0x2B, 0x1C));
}
