/*
 * Lets the user change language, theme and three toggles, applying and saving each change as soon
 * as it is made rather than on close. OnLoaded copies the current values from the shared settings
 * service into the controls while _isInitializing is set. This makes the change handlers that
 * those assignments fire return early instead of saving. The theme itself is applied through the
 * callback supplied by the caller.
 */
using RapidEE.Services;
using System;
using System.Windows;
using RapidEE.Helpers;
using Wpf.Ui.Controls;

namespace RapidEE.Views.Dialogs;

/// <summary>
/// A modal Settings dialog.
/// </summary>
public partial class SettingsDialog : FluentDialogBase
{
    private readonly SettingsService _settings;
    private readonly Action<string> _setTheme;
    /// <summary>
    /// True only while OnLoaded pushes stored values into the controls; every change handler checks
    /// it and skips writing back.
    /// </summary>
    private bool _isInitializing;

    public SettingsDialog(SettingsService settings, Action<string> setTheme)
    {
        _settings = settings;
        _setTheme = setTheme;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _isInitializing = true;
        comboLanguage.ItemsSource = LocalizationHelper.AvailableLanguages;
        comboLanguage.SelectedItem = _settings.Language;
        comboTheme.SelectedValue = _settings.Skin;
        cbOnDelete.IsChecked = _settings.OnDeleteConfirmation;
        cbOnExit.IsChecked = _settings.OnExitConfirmation;
        cbCheckUpdates.IsChecked = _settings.CheckForUpdates;
        _isInitializing = false;
    }

    private void ComboTheme_Loaded(object sender, RoutedEventArgs e)
    {
        // Do not override Template property; just find the existing ContentPresenter and set its alignment.
        if (comboTheme.Template.FindName("PART_ContentPresenter", comboTheme) is System.Windows.Controls.ContentPresenter presenter)
        {
            presenter.HorizontalAlignment = HorizontalAlignment.Left;
        }
    }

    private void ComboLanguage_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isInitializing)
            return;

        if (comboLanguage.SelectedItem is string lang)
        {
            _settings.Language = lang;
            // Applies the language to the running UI at once, after storing it in the service and
            // before Save persists it.
            LocalizationHelper.SetLanguage(lang);
            _settings.Save();
        }
    }

    private void ComboTheme_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isInitializing)
            return;

        if (comboTheme.SelectedItem is System.Windows.Controls.ComboBoxItem item)
        {
            // A missing Tag falls back to "Light"; for example, an item tagged "Dark" passes
            // "Dark" to the callback.
            string themeName = item.Tag?.ToString() ?? "Light";

            _setTheme(themeName);
            // Forces a redraw and a layout pass so the open dialog picks up the new theme
            // immediately.
            InvalidateVisual();
            UpdateLayout();
            _settings.Save();
        }
    }

    private void Toggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing)
            return;

        // All three check boxes share this handler, so any change rewrites all three values and
        // saves once. An indeterminate (null) box counts as false.
        _settings.OnDeleteConfirmation = cbOnDelete.IsChecked ?? false;
        _settings.OnExitConfirmation = cbOnExit.IsChecked ?? false;
        _settings.CheckForUpdates = cbCheckUpdates.IsChecked ?? false;
        _settings.Save();
    }
}
