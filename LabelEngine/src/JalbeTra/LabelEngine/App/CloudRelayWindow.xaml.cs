/*
 * Dialog that manages this installation's pairing with the Cloud Relay, reports whether relay jobs
 * can actually be delivered here, and lists the relay endpoints with the watch-folder job each one
 * feeds. RefreshConnectionUi loads the saved credential into _credential, and LoadEndpointsAsync
 * and IngressUrl read that field, so every path (load, connect, disconnect) runs
 * RefreshConnectionUi before LoadEndpointsAsync. Pairing and unpairing are written to the
 * credential store at once, whether or not the dialog is later accepted. The only setting the
 * dialog edits is WorkingCopy.Enabled, which OK copies from the checkbox for the caller to read
 * when DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using JalbeTra.LabelEngine.App.Licensing;
using JalbeTra.LabelEngine.App.Relay;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

public partial class CloudRelayWindow : Window
{
    /// <summary>
    /// Used only to find, for each endpoint row, the job whose RelayEndpointId points at it.
    /// </summary>
    private readonly IReadOnlyList<WatchFolderJob> _jobs;
    /// <summary>
    /// Supplied by the caller; it only decides whether RefreshDeliveryStatus shows the "Automation
    /// Enabled is off" warning.
    /// </summary>
    private readonly bool _automationEnabled;
    /// <summary>
    /// Last fetched endpoint list; reset to empty when there is no pairing or the fetch fails.
    /// </summary>
    private List<RelayEndpointInfo> _endpoints = new();
    /// <summary>
    /// Written only by RefreshConnectionUi; it stays null both when unpaired and when the saved
    /// pairing is unreadable.
    /// </summary>
    private RelayAgentCredential? _credential;

    public RelaySettings WorkingCopy { get; }

    public CloudRelayWindow(RelaySettings source, IReadOnlyList<WatchFolderJob> jobs, bool automationEnabled)
    {
        _automationEnabled = automationEnabled;
        InitializeComponent();
        // Only Enabled and PollIntervalSeconds are carried over, so edits never touch the caller's
        // object until it reads WorkingCopy after OK.
        WorkingCopy = new RelaySettings
        {
            Enabled = source.Enabled,
            PollIntervalSeconds = source.PollIntervalSeconds
        };
        _jobs = jobs;
        DeliveryEnabledCheckBox.IsChecked = WorkingCopy.Enabled;
    }

    /// <summary>
    /// The credential must be loaded into _credential before the endpoint fetch, which returns
    /// early while it is null.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshConnectionUi();
        RefreshDeliveryStatus();
        await LoadEndpointsAsync();
    }

    /// <summary>Loaded credential, or <c>null</c> with a human-readable reason if the file is unreadable.</summary>
    public static (RelayAgentCredential? Credential, string? Problem) TryLoadCredential()
    {
        // Load returning null without throwing means "not paired"; callers tell it apart from an
        // unreadable file because Problem is then null.
        try
        {
            return (RelayCredentialStore.Load(), null);
        }
        catch (Exception ex)
        {
            return (null, $"The saved pairing can't be read ({ex.Message}). Disconnect and pair again.");
        }
    }

    /// <summary>Live endpoint list for the signed-in installation, or <c>null</c> plus a friendly status line.</summary>
    public static async Task<(List<RelayEndpointInfo>? Endpoints, string? Problem)> FetchEndpointsAsync()
    {
        var (credential, problem) = TryLoadCredential();
        if (problem != null)
        {
            return (null, problem);
        }

        if (credential == null)
        {
            return (null, null);
        }

        try
        {
            using var client = new RelayApiClient(credential.BaseUrl, credential.AgentToken);
            var endpoints = await client.GetEndpointsAsync();
            return (endpoints.ToList(), null);
        }
        catch (RelayApiException ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>Formats endpoint message TTL minutes as minutes, whole hours, or hours and minutes.</summary>
    public static string FormatTtl(int minutes)
    {
        if (minutes < 60)
        {
            return $"{minutes} min";
        }

        return minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes / 60} h {minutes % 60} min";
    }

    /// <summary>
    /// Sets one of three states (unreadable, paired, not paired) and enables controls to match; it
    /// is also what re-enables Connect after a pairing attempt.
    /// </summary>
    private void RefreshConnectionUi()
    {
        var (credential, problem) = TryLoadCredential();
        _credential = credential;
        var paired = credential != null;

        if (problem != null)
        {
            ConnectionStateTextBlock.Text = "Pairing unreadable";
            ConnectionStateTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0x96, 0x5A));
            ConnectionDetailsTextBlock.Text = problem;
        }
        else if (paired)
        {
            ConnectionStateTextBlock.Text = "Paired with the Cloud Relay";
            ConnectionStateTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8C, 0xC8, 0x8C));
            ConnectionDetailsTextBlock.Text = $"Paired {credential!.PairedAtUtc.ToLocalTime():g} as agent {credential.AgentId} on license {credential.ProductLicenseId}.";
        }
        else
        {
            ConnectionStateTextBlock.Text = "Not paired";
            ConnectionStateTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC));
            ConnectionDetailsTextBlock.Text = "Enter a pairing code from your JalbeTra account to connect this installation.";
        }

        // When paired, the stored base URL is shown; otherwise the user's typed URL is kept, or
        // the default relay address fills an empty box.
        RelayUrlTextBox.Text = credential?.BaseUrl ?? (string.IsNullOrWhiteSpace(RelayUrlTextBox.Text) ? "https://relay.jalbetra.com" : RelayUrlTextBox.Text);

        // Gate the controls on the Automation license; leave Disconnect available so an
        // existing pairing can still be removed.
        var licensed = LicenseGate.Allows("Automation");
        // The license message replaces only the "not paired" hint; an unreadable pairing keeps its
        // problem text.
        if (!licensed && !paired && problem == null)
        {
            ConnectionDetailsTextBlock.Text = LicenseGate.NotLicensedMessage("Automation") + " Cloud Relay requires Automation.";
        }

        RelayUrlTextBox.IsEnabled = !paired && problem == null && licensed;
        PairingCodeTextBox.IsEnabled = !paired && problem == null && licensed;
        ConnectButton.IsEnabled = !paired && problem == null && licensed;
        // Disconnect stays usable for an unreadable pairing so the broken file can be deleted.
        DisconnectButton.IsEnabled = paired || problem != null;
        RefreshEndpointsButton.IsEnabled = paired;
        CopyUrlButton.IsEnabled = paired;
    }

    /// <summary>
    /// Builds up to three paragraphs separated by a blank line; the text is empty when automation
    /// is on, the service is running and no status report exists.
    /// </summary>
    private void RefreshDeliveryStatus()
    {
        var lines = new List<string>();

        if (!_automationEnabled)
        {
            lines.Add("⚠ \"Automation Enabled\" is off in Automation Settings, so nothing sent to the relay " +
                      "will be picked up (jobs expire at the relay). Turn it on to deliver Cloud Relay jobs.");
        }

        if (!AutomationServiceState.IsRunning())
        {
            lines.Add("Cloud Relay jobs are delivered by the LabelEngine Automation Service, which isn't " +
                      "running on this machine. Set it up under Automation > Automation Service... - until " +
                      "then, nothing sent to the relay will print here.");
        }

        // A null report adds no service line at all.
        var report = RelayAgentStatus.TryRead();
        if (report != null)
        {
            var state = $"Service relay client: {report.State}";
            if (!string.IsNullOrWhiteSpace(report.Message))
            {
                state += $" - {report.Message}";
            }

            // Instant delivery is only mentioned while connected, since it means nothing in other
            // states.
            if (report.State == RelayAgentState.Connected)
            {
                state += report.InstantDelivery ? " (instant delivery)" : " (polling only; instant delivery unavailable)";
            }

            if (report.LastContactUtc is { } lastContact)
            {
                state += $". Last contact {lastContact.ToLocalTime():g}";
            }

            state += $". Jobs delivered: {report.MessagesSucceeded} succeeded, {report.MessagesFailed} " +
                     $"failed (since the service last started).";
            lines.Add(state);
        }

        DeliveryStatusTextBlock.Text = string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    private async Task LoadEndpointsAsync()
    {
        // With no credential the grid is cleared without a network call.
        if (_credential == null)
        {
            _endpoints = new List<RelayEndpointInfo>();
            EndpointsGrid.ItemsSource = null;
            return;
        }

        // Disabled during the fetch so repeated clicks don't start overlapping loads.
        RefreshEndpointsButton.IsEnabled = false;
        EndpointsMessageTextBlock.Text = "Loading endpoints...";
        var (endpoints, problem) = await FetchEndpointsAsync();
        // Re-read after the await because Disconnect may have cleared the credential while the
        // fetch was running; its result then belongs to the removed pairing and is dropped.
        RefreshEndpointsButton.IsEnabled = _credential != null;
        if (_credential == null)
        {
            EndpointsMessageTextBlock.Text = "";
            return;
        }

        // On failure the grid is rebuilt from an empty list and the message below shows the
        // problem instead.
        _endpoints = endpoints ?? new List<RelayEndpointInfo>();
        EndpointsGrid.ItemsSource = _endpoints
            .Select(x => new EndpointRow
            {
                Endpoint = x,
                Name = x.Name,
                IngressUrl = IngressUrl(x),
                Ttl = FormatTtl(x.TtlMinutes),
                Status = x.IsActive ? "Active" : "Disabled",
                MappedJob = _jobs.FirstOrDefault(j => j.RelayEndpointId == x.EndpointId)?.Name ?? "(none)"
            })
            .ToList();
        EndpointsMessageTextBlock.Text = problem != null
            ? "Couldn't load endpoints: " + problem
            : _endpoints.Count == 0
                ? "No endpoints on this license yet. Create one in your JalbeTra account."
                : "Pick which endpoint feeds a job on that job's General tab (Cloud Relay Endpoint).";
    }

    /// <summary>
    /// Trailing slashes are trimmed so a base ending in "/" doesn't produce "//in/"; without a
    /// credential the default relay address is used.
    /// </summary>
    private string IngressUrl(RelayEndpointInfo endpoint)
    {
        return $"{(_credential?.BaseUrl ?? "https://relay.jalbetra.com").TrimEnd('/')}/in/{endpoint.PublicId}";
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // EnsureAllowed receives this window and handles telling the user; the handler only stops
        // here.
        if (!LicenseGate.EnsureAllowed(this, "Automation"))
        {
            return;
        }

        var code = PairingCodeTextBox.Text.Trim();
        var url = RelayUrlTextBox.Text.Trim();
        if (code.Length == 0)
        {
            MessageBox.Show(this, "Enter the pairing code from your JalbeTra account.", "Cloud Relay");
            return;
        }

        // Accepts any https address, and plain http only for a loopback host such as localhost;
        // anything else, or text that isn't an absolute URI, is rejected.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var relayUri)
            || (relayUri.Scheme != Uri.UriSchemeHttps && (relayUri.Scheme != Uri.UriSchemeHttp || !relayUri.IsLoopback)))
        {
            MessageBox.Show(this, "Relay URL must be an https:// address.", "Cloud Relay");
            return;
        }

        ConnectButton.IsEnabled = false;
        ConnectButton.Content = "Connecting...";
        try
        {
            // No agent token exists before pairing, so the client is created without one.
            using var prePair = new RelayApiClient(url, null);
            var response = await prePair.PairAsync(new RelayPairRequest
            {
                PairingCode = code,
                InstallationId = global::LabelEngine.App.Licensing.InstallationId,
                MachineName = Environment.MachineName,
                AppVersion = AppVersionInfo.DisplayVersion
            });

            // The credential keeps the URL as typed (trimmed) and the pairing time in UTC, which
            // RefreshConnectionUi shows in local time.
            RelayCredentialStore.Save(new RelayAgentCredential(
                url, response.AgentId, response.ProductLicenseId, response.AgentToken, DateTime.UtcNow));
            PairingCodeTextBox.Text = string.Empty;
        }
        catch (RelayApiException ex)
        {
            MessageBox.Show(this, ex.Message, "Cloud Relay - pairing failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Pairing succeeded but the credential couldn't be saved: " + ex.Message, "Cloud Relay", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // RefreshConnectionUi sets Connect's enabled state from what is now on disk, so it
            // stays disabled after a successful pairing and comes back after a failure.
            ConnectButton.Content = "Connect";
            RefreshConnectionUi();
        }

        // After a failed pairing _credential is still null, so this just clears the grid.
        await LoadEndpointsAsync();
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(this,
            "Stop receiving Cloud Relay print jobs on this machine?\n\nJobs sent to your endpoints will wait " +
            "in the relay (and expire after each endpoint's time to live) until an installation is paired again.",
            "Cloud Relay", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // If deletion fails, the refresh below still reflects whatever pairing remains on disk.
        try
        {
            RelayCredentialStore.Delete();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't remove the pairing: " + ex.Message, "Cloud Relay", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        RefreshConnectionUi();
        await LoadEndpointsAsync();
    }

    private async void RefreshEndpoints_Click(object sender, RoutedEventArgs e)
    {
        // Refresh also re-reads the service status, since it can change while the dialog is open.
        RefreshDeliveryStatus();
        await LoadEndpointsAsync();
    }

    private void CopyUrl_Click(object sender, RoutedEventArgs e)
    {
        if (EndpointsGrid.SelectedItem is not EndpointRow row)
        {
            MessageBox.Show(this, "Select an endpoint first.", "Cloud Relay");
            return;
        }

        // The copied URL is the one computed when the grid was last loaded.
        Clipboard.SetText(row.IngressUrl);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox (null) counts as disabled.
        WorkingCopy.Enabled = DeliveryEnabledCheckBox.IsChecked ?? false;
        DialogResult = true;
        Close();
    }

    /// <summary>One row for the endpoint grid: live endpoint stats plus the job that points at it.</summary>
    public sealed class EndpointRow
    {
        /// <summary>
        /// Keeps the source endpoint next to the display strings, which are computed once when the
        /// row is built.
        /// </summary>
        public required RelayEndpointInfo Endpoint { get; init; }
        public required string Name { get; init; }
        public required string IngressUrl { get; init; }
        public required string Ttl { get; init; }
        public required string Status { get; init; }
        public required string MappedJob { get; init; }
    }
}
