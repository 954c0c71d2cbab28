/*
 * Fills its text and buttons from one UpdateCheckResult and then either offers the download or,
 * when NotEntitledReason is set, offers renewal instead. A download runs through
 * UpdateCheckService.DownloadInstallerAsync with a progress callback, and its outcome picks what
 * happens next. On success, UpdateCheckService.LaunchInstallerAndShutdown ends the app. Every
 * failure shows a message box and restores the buttons so the user can try again.
 */
using System.Diagnostics;
using System.Windows;
using JalbeTra.LabelEngine.App.Licensing;

namespace JalbeTra.LabelEngine.App.Updates;

// Minimal modal offering an available update: downloads, verifies and installs it, or
// falls back to opening the installer link in the browser. When the license does not
// cover the release, the reason is shown with a Renew button instead of the download.
public partial class UpdateAvailableWindow : Window
{
    /// <summary>
    /// Kept so that the later handlers (release notes link, download, browser fallback) act on the
    /// same release the constructor displayed.
    /// </summary>
    private readonly UpdateCheckResult _result;

    public UpdateAvailableWindow(UpdateCheckResult result)
    {
        InitializeComponent();
        _result = result;

        var release = result.Release;
        // Required urgency changes the title and shows the banner, unless the entitlement block
        // below overrides both.
        var isRequired = result.Urgency == UpdateUrgency.Required;

        TitleTextBlock.Text = isRequired ? "Update Required" : "Update Available";
        RequiredBannerTextBlock.Visibility = isRequired ? Visibility.Visible : Visibility.Collapsed;
        SummaryTextBlock.Text =
            $"LabelEngine {release.Version} is available. You have {AppVersionInfo.DisplayVersion}.";
        if (!string.IsNullOrWhiteSpace(release.ReleaseNotes))
            ReleaseNotesTextBlock.Text = release.ReleaseNotes;
        if (!string.IsNullOrWhiteSpace(release.ReleaseNotesUrl))
            ReleaseNotesLinkTextBlock.Visibility = Visibility.Visible;

        // The release is outside this license's update entitlement: show why and offer
        // renewal instead of the download.
        if (result.NotEntitledReason is { } reason)
        {
            // This resets the title and banner even for a required update, because the download it
            // would demand is hidden here; such a release shows as "Update Available" with only
            // Renew and Close.
            TitleTextBlock.Text = "Update Available";
            RequiredBannerTextBlock.Visibility = Visibility.Collapsed;
            SummaryTextBlock.Text =
                $"LabelEngine {release.Version} is available. You have {AppVersionInfo.DisplayVersion}.\n\n{reason}";
            SummaryTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF2, 0xE5, 0x8F));
            DownloadButton.Visibility = Visibility.Collapsed;
            RenewButton.Visibility = Visibility.Visible;
            // The button keeps its RemindLaterButton_Click handler, so Close still sets
            // DialogResult to false.
            RemindLaterButton.Content = "Close";
        }
    }

    private void RenewButton_Click(object sender, RoutedEventArgs e)
    {
        OpenInBrowser("https://jalbetra.com/Account");
    }

    private void ReleaseNotesLink_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenInBrowser(_result.Release.ReleaseNotesUrl);
    }

    private void RemindLaterButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled while the download runs, so a second download can't be
        // started and the dialog can't be dismissed through them.
        DownloadButton.IsEnabled = false;
        RemindLaterButton.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressStatusTextBlock.Text = "Downloading...";

        // Progress<double> is created on the UI thread, so each Report from the download loop is
        // posted back there before it touches the controls; a fraction of 0.42 shows as roughly
        // "Downloading... 42 %".
        var progress = new Progress<double>(fraction =>
        {
            DownloadProgressBar.Value = fraction;
            ProgressStatusTextBlock.Text = $"Downloading... {fraction:P0}";
        });

        InstallerDownloadResult installerResult;
        try
        {
            // Any exception that escapes the service is turned into a DownloadFailed result below,
            // so it gets the same message and browser fallback as a failed HTTP status.
            installerResult = await UpdateCheckService.DownloadInstallerAsync(_result.Release, progress);
        }
        catch (Exception ex)
        {
            installerResult = new InstallerDownloadResult
                { Outcome = InstallerDownloadOutcome.DownloadFailed, ErrorMessage = ex.Message };
        }

        switch (installerResult.Outcome)
        {
            case InstallerDownloadOutcome.Success:
                ProgressStatusTextBlock.Text =
                    "Download complete. Installing update - LabelEngine will restart automatically...";
                // A declined elevation prompt or a failed launch makes Process.Start throw; this
                // async void handler reports it and offers the download again instead of crashing.
                try
                {
                    // A Success result from DownloadInstallerAsync always carries FilePath. The
                    // return skips restoring the buttons because the application is shutting down.
                    UpdateCheckService.LaunchInstallerAndShutdown(installerResult.FilePath!);
                    return;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"The installer could not be started: {ex.Message}",
                        "Update Not Installed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Reached only when the launch threw; it falls through to the reset below so the
                // download can be retried.
                break;
            case InstallerDownloadOutcome.HashMismatch:
                MessageBox.Show(this,
                    "The downloaded installer did not match the expected checksum and was discarded. " +
                    "This can happen if the download was corrupted or intercepted - please try again.",
                    "Download Verification Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                break;
            case InstallerDownloadOutcome.DownloadFailed:
                var fallback = MessageBox.Show(this,
                    $"Download failed: {installerResult.ErrorMessage}\n\n" +
                    "Open the download link in your browser instead?",
                    "Download Failed", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Only an explicit Yes opens the installer link; No just returns the dialog to its
                // idle state.
                if (fallback == MessageBoxResult.Yes)
                    OpenInBrowser(_result.Release.InstallerUrl);
                break;
        }

        // Runs after every outcome except a successful launch.
        ProgressPanel.Visibility = Visibility.Collapsed;
        DownloadButton.IsEnabled = true;
        RemindLaterButton.IsEnabled = true;
    }

    // UseShellExecute hands the URL to the default browser; failures are ignored.
    private static void OpenInBrowser(string? url)
    {
        // A release without a ReleaseNotesUrl makes the link a no-op here instead of starting an
        // empty process.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}
