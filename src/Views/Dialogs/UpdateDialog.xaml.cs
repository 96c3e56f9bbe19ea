/*
 * Shows the result of an update check in a dialog with four display states. When an UpdateInfo is
 * passed in, it is shown at once. Otherwise the dialog starts in Loading and runs the check when
 * Loaded fires. SetState resets every panel, link and button before filling in the parts for the
 * new state, so a retry leaves nothing over from the previous state. A null result is shown as
 * Error with the service's LastError text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RapidEE.Helpers;
using RapidEE.Services;

namespace RapidEE.Views.Dialogs
{
    public partial class UpdateDialog : FluentDialogBase
    {
        /// <summary>
        /// Loading shows only the loading panel. Every other state shows the version card and a
        /// button host.
        /// </summary>
        private enum UpdateDialogState
        {
            Loading,
            Error,
            UpToDate,
            UpdateAvailable
        }

        private readonly string _currentVersion;
        private readonly UpdateService _svc;
        private readonly UpdateService.UpdateInfo? _initialInfo;
        /// <summary>
        /// Set only in the UpdateAvailable state and cleared on every SetState call.
        /// </summary>
        private string _releaseUrl = string.Empty;

        public UpdateDialog(string currentVersion, UpdateService? svc = null,
            UpdateService.UpdateInfo? initialInfo = null)
        {
            InitializeComponent();
            _currentVersion = currentVersion;
            // When no service is supplied, one is built with null constructor arguments.
            _svc = svc ?? new UpdateService(null, null);
            _initialInfo = initialInfo;

            lblCurrent.Text = currentVersion;

            if (_initialInfo == null)
            {
                SetState(UpdateDialogState.Loading);
            }
            else
            {
                SetStateFromInfo(_initialInfo);
            }

            Loaded += OnLoaded;
        }

        /// <summary>
        /// The check runs only after the dialog has loaded, and only when no result was supplied up
        /// front.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialInfo == null)
            {
                await CheckAsync();
            }
        }

        private async Task CheckAsync()
        {
            // Switching to Loading first hides the old result and its button while the check is
            // awaited.
            SetState(UpdateDialogState.Loading);
            var result = await _svc.CheckAsync(_currentVersion);
            SetStateFromInfo(result);
        }

        private void SetStateFromInfo(UpdateService.UpdateInfo? info)
        {
            if (info == null)
            {
                SetState(UpdateDialogState.Error);
            }
            else if (info.IsNewVersionAvailable)
            {
                SetState(UpdateDialogState.UpdateAvailable, info);
            }
            else
            {
                SetState(UpdateDialogState.UpToDate, info);
            }
        }

        private void SetState(UpdateDialogState state, UpdateService.UpdateInfo? info = null)
        {
            loadingPanel.Visibility = state == UpdateDialogState.Loading ? Visibility.Visible : Visibility.Collapsed;
            versionCard.Visibility = state == UpdateDialogState.Loading ? Visibility.Collapsed : Visibility.Visible;
            // The history card appears only when an update is available and release notes are
            // non-empty.
            historyCard.Visibility = state == UpdateDialogState.UpdateAvailable && !string.IsNullOrEmpty(info?.ReleaseNotes)
                ? Visibility.Visible : Visibility.Collapsed;
            statusMessage.Visibility = state == UpdateDialogState.UpdateAvailable ? Visibility.Collapsed : Visibility.Visible;
            // Collapsed by default. The Error case shows it again only when LastError has
            // non-whitespace text.
            errorDetails.Visibility = Visibility.Collapsed;
            iconUpToDate.Visibility = state == UpdateDialogState.UpToDate ? Visibility.Visible : Visibility.Collapsed;
            buttonHost.Visibility = state is UpdateDialogState.Error or UpdateDialogState.UpToDate or UpdateDialogState.UpdateAvailable
                ? Visibility.Visible : Visibility.Collapsed;

            _releaseUrl = string.Empty;
            lblLatest.Cursor = null;
            lblLatest.TextDecorations = null;
            // Removing a handler that was never added is harmless, so this reliably leaves the
            // label unclickable outside UpdateAvailable.
            lblLatest.MouseLeftButtonUp -= LblLatest_Click;

            txtHistory.Clear();
            // Clearing the panel keeps buttons from piling up across calls. Loading ends up with
            // none, and every other state adds exactly one.
            buttonPanel.Children.Clear();

            switch (state)
            {
                case UpdateDialogState.Loading:
                    lblLatest.Text = "";
                    statusMessage.Text = "";
                    break;
                case UpdateDialogState.Error:
                    lblLatest.Text = "—";
                    statusMessage.Text = LocalizationHelper.GetString("UpdateError");
                    errorDetails.Text = _svc.LastError ?? string.Empty;
                    errorDetails.Visibility = string.IsNullOrWhiteSpace(errorDetails.Text)
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                    AddButton(LocalizationHelper.GetString("UpdateRetry"), OnRetryClick);
                    break;
                case UpdateDialogState.UpToDate:
                    lblLatest.Text = info?.LatestVersion ?? "";
                    statusMessage.Text = LocalizationHelper.GetString("UpdateUpToDate");
                    AddButton(LocalizationHelper.GetString("DialogClose"), OnOkClick);
                    break;
                case UpdateDialogState.UpdateAvailable:
                    lblLatest.Text = info?.LatestVersion ?? "";
                    _releaseUrl = info?.ReleaseUrl ?? string.Empty;
                    txtHistory.Text = info?.ReleaseNotes ?? string.Empty;
                    SetupLatestLink();
                    AddButton(LocalizationHelper.GetString("UpdateDownload"), OnDownloadClick);
                    break;
            }
        }

        private void AddButton(string text, RoutedEventHandler handler)
        {
            var btn = new Wpf.Ui.Controls.Button
            {
                Content = text,
                Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
                Padding = new Thickness(24, 8, 24, 8)
            };
            btn.Click += handler;
            buttonPanel.Children.Add(btn);
        }

        /// <summary>
        /// The Retry button is removed as soon as CheckAsync sets Loading.
        /// </summary>
        private async void OnRetryClick(object sender, RoutedEventArgs e) => await CheckAsync();

        private void OnDownloadClick(object sender, RoutedEventArgs e) => OpenReleaseUrl();

        private void OnOkClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// With an invalid URL, the label stays plain text. The remove-then-add pair keeps the
        /// click handler from being attached twice.
        /// </summary>
        private void SetupLatestLink()
        {
            if (!IsValidReleaseUrl(_releaseUrl))
            {
                return;
            }

            lblLatest.Cursor = Cursors.Hand;
            lblLatest.TextDecorations = TextDecorations.Underline;
            lblLatest.MouseLeftButtonUp -= LblLatest_Click;
            lblLatest.MouseLeftButtonUp += LblLatest_Click;
        }

        private void LblLatest_Click(object sender, MouseButtonEventArgs e) => OpenReleaseUrl();

        private void OpenReleaseUrl()
        {
            if (!IsValidReleaseUrl(_releaseUrl))
            {
                return;
            }

            // With UseShellExecute, the URL is handed to the shell's default handler instead of
            // being run as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_releaseUrl)
            { UseShellExecute = true });
        }

        /// <summary>
        /// Accepts only absolute http or https URIs. Null, relative paths and other schemes such as
        /// file all return false.
        /// </summary>
        public static bool IsValidReleaseUrl(string? value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
