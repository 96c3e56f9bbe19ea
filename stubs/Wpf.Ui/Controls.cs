// Stand-in for the WPF-UI (Wpf.Ui.Controls) controls the program uses, which the package source
// here does not serve. Written from the program's callers on plain WPF: the standard window frame
// stays, and colours come from the brushes ApplicationThemeManager puts into the application's
// resources.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    None,
    Mica,
}

public enum ControlAppearance
{
    Primary,
    Secondary,
    Caution,
    Danger,
}

/// <summary>
/// A window whose background and text follow the applied theme. The title-bar and backdrop
/// settings are kept but do not change the standard frame.
/// </summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public bool ExtendsContentIntoTitleBar { get; set; }

    public WindowBackdropType WindowBackdropType { get; set; }
}

/// <summary>
/// Shows an icon and a title. Turning off ShowMinimize and ShowMaximize removes those buttons from
/// the owning window's frame through its ResizeMode.
/// </summary>
public class TitleBar : Control
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(object), typeof(TitleBar), new PropertyMetadata(null));

    private static readonly ControlTemplate DefaultTemplate = CreateTemplate();

    public TitleBar()
    {
        Template = DefaultTemplate;
        Loaded += (_, _) => ApplyWindowButtons();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public bool ShowMinimize { get; set; } = true;

    public bool ShowMaximize { get; set; } = true;

    private void ApplyWindowButtons()
    {
        if (Window.GetWindow(this) is not { } window)
            return;
        if (!ShowMinimize && !ShowMaximize)
            window.ResizeMode = ResizeMode.NoResize;
        else if (!ShowMaximize)
            window.ResizeMode = ResizeMode.CanMinimize;
    }

    private static ControlTemplate CreateTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(MarginProperty, new Thickness(12, 8, 12, 8));

        var icon = new FrameworkElementFactory(typeof(ContentPresenter));
        icon.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(IconProperty));
        icon.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        icon.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(icon);

        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(TitleProperty));
        title.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(title);

        var template = new ControlTemplate(typeof(TitleBar)) { VisualTree = panel };
        template.Seal();
        return template;
    }
}

/// <summary>
/// Base of the icon controls. Foreground is the inherited Control.Foreground.
/// </summary>
public abstract class IconElement : Control
{
}

/// <summary>
/// Draws the Segoe MDL2 Assets glyph of its symbol.
/// </summary>
public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(default(SymbolRegular), OnSymbolChanged));

    private static readonly DependencyPropertyKey GlyphPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(Glyph), typeof(string), typeof(SymbolIcon),
            new PropertyMetadata(GlyphOf(default)));

    public static readonly DependencyProperty GlyphProperty = GlyphPropertyKey.DependencyProperty;

    private static readonly ControlTemplate DefaultTemplate = CreateTemplate();

    public SymbolIcon()
    {
        Template = DefaultTemplate;
        FontSize = 16;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public string Glyph => (string)GetValue(GlyphProperty);

    private static void OnSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => d.SetValue(GlyphPropertyKey, GlyphOf((SymbolRegular)e.NewValue));

    private static string GlyphOf(SymbolRegular symbol) => symbol switch
    {
        SymbolRegular.QuestionCircle48 => "\uE9CE",
        SymbolRegular.Warning48 => "\uE7BA",
        SymbolRegular.ErrorCircle48 => "\uEA39",
        SymbolRegular.Navigation24 => "\uE700",
        SymbolRegular.Shield24 => "\uEA18",
        SymbolRegular.ArrowDownload24 => "\uE896",
        SymbolRegular.DarkTheme24 => "\uE708",
        SymbolRegular.Save24 => "\uE74E",
        SymbolRegular.ArrowUndo24 => "\uE7A7",
        SymbolRegular.ArrowRedo24 => "\uE7A6",
        SymbolRegular.ArrowClockwise24 => "\uE72C",
        SymbolRegular.Add24 => "\uE710",
        SymbolRegular.TextAdd24 => "\uE8D2",
        SymbolRegular.Delete24 => "\uE74D",
        SymbolRegular.ArrowUp24 => "\uE74A",
        SymbolRegular.ArrowDown24 => "\uE74B",
        SymbolRegular.Dismiss24 => "\uE711",
        SymbolRegular.ChevronDown24 => "\uE70D",
        SymbolRegular.ChevronUp24 => "\uE70E",
        SymbolRegular.Info24 => "\uE946",
        SymbolRegular.CheckmarkCircle24 => "\uE930",
        _ => string.Empty,
    };

    private static ControlTemplate CreateTemplate()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(GlyphProperty));
        text.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        text.SetValue(TextBlock.FontSizeProperty, new TemplateBindingExtension(FontSizeProperty));
        text.SetValue(TextBlock.ForegroundProperty, new TemplateBindingExtension(ForegroundProperty));
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);

        var template = new ControlTemplate(typeof(SymbolIcon)) { VisualTree = text };
        template.Seal();
        return template;
    }
}

/// <summary>
/// The symbols the program shows.
/// </summary>
public enum SymbolRegular
{
    QuestionCircle48,
    Warning48,
    ErrorCircle48,
    Navigation24,
    Shield24,
    ArrowDownload24,
    DarkTheme24,
    Save24,
    ArrowUndo24,
    ArrowRedo24,
    ArrowClockwise24,
    Add24,
    TextAdd24,
    Delete24,
    ArrowUp24,
    ArrowDown24,
    Dismiss24,
    ChevronDown24,
    ChevronUp24,
    Info24,
    CheckmarkCircle24,
}

/// <summary>
/// A button whose Appearance picks its colours from the theme brushes. Secondary is the default
/// button look.
/// </summary>
public class Button : System.Windows.Controls.Button
{
    private ControlAppearance _appearance = ControlAppearance.Secondary;

    public ControlAppearance Appearance
    {
        get => _appearance;
        set
        {
            _appearance = value;
            string? brushKey = value switch
            {
                ControlAppearance.Primary => "SystemAccentColorPrimaryBrush",
                ControlAppearance.Caution => "SystemFillColorCautionBrush",
                ControlAppearance.Danger => "SystemFillColorCriticalBrush",
                _ => null,
            };
            if (brushKey is null)
            {
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
                return;
            }
            SetResourceReference(BackgroundProperty, brushKey);
            Foreground = Brushes.White;
        }
    }
}

/// <summary>
/// An on/off switch with a label: a check box under another name.
/// </summary>
public class ToggleSwitch : CheckBox
{
}

/// <summary>
/// A busy indicator; with IsIndeterminate it runs until hidden.
/// </summary>
public class ProgressRing : ProgressBar
{
    public ProgressRing()
    {
        Width = 120;
        Height = 6;
    }
}
