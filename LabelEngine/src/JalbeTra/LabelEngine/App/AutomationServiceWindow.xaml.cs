/*
 * Shows and controls the Windows service "LabelEngineAutomation" from a WPF window. A five-second
 * DispatcherTimer and the Refresh button both run Refresh, which reads the service control manager
 * state, the service's JSON status file, the tail of its log and its configured logon account. The
 * SCM step sets _isInstalled, which the account step and the button states then read. Start, stop
 * and redeploy launch elevated shell commands, while install, account update and uninstall go
 * through ServiceInstaller. Both kinds of operation turn the buttons off through
 * SetButtonsEnabled, then turn them back on and refresh in a finally block.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace JalbeTra.LabelEngine.App;

/// <summary>
/// Manages the Label Engine Windows service: install/uninstall, start/stop/restart,
/// status monitoring, and log viewing.
/// </summary>
public partial class AutomationServiceWindow : Window
{
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so Refresh can write to controls directly.
    /// It keeps ticking until OnClosed stops it.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Rewritten by RefreshScmState on every refresh. RefreshAccountInfo and the button states read
    /// it afterwards.
    /// </summary>
    private bool _isInstalled;

    /// <summary>Set while an operation has the buttons turned off, so a timer tick leaves them off.</summary>
    private bool _operationRunning;

    public AutomationServiceWindow()
    {
        InitializeComponent();

        _refreshTimer.Tick += (_, _) => Refresh();
        _refreshTimer.Start();
        // Fills the window at once instead of leaving it blank until the first tick five seconds
        // later.
        Refresh();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Without this the timer would go on calling Refresh against a window that is already
        // closed.
        _refreshTimer.Stop();
        base.OnClosed(e);
    }

    private void Refresh()
    {
        // This call must come before RefreshAccountInfo, because it sets the _isInstalled flag
        // that the account step checks.
        RefreshScmState();
        RefreshStatusFile();
        RefreshLogTail();
        RefreshAccountInfo();
    }

    private void RefreshScmState()
    {
        try
        {
            using ServiceController controller = new("LabelEngineAutomation");
            // Constructing the controller does not contact the service control manager; reading
            // Status does. If no service has that name, the read throws InvalidOperationException,
            // which is shown as "Not Installed".
            ScmStateText.Text = controller.Status.ToString();
            _isInstalled = true;
        }
        catch (InvalidOperationException)
        {
            ScmStateText.Text = "Not Installed";
            _isInstalled = false;
        }
        catch (Exception ex)
        {
            // Any other failure also counts as not installed, so only Install can be enabled.
            ScmStateText.Text = $"Unknown ({ex.Message})";
            _isInstalled = false;
        }

        // The operation's own finally turns the buttons back on and refreshes.
        if (_operationRunning) return;

        StartButton.IsEnabled = _isInstalled;
        StopButton.IsEnabled = _isInstalled;
        RedeployButton.IsEnabled = _isInstalled;
        UpdateAccountButton.IsEnabled = _isInstalled;
        UninstallButton.IsEnabled = _isInstalled;
        // Install is enabled only when the service is absent and a bundled service executable is
        // found.
        InstallButton.IsEnabled = !_isInstalled && ServiceInstaller.FindBundledServiceExePath() != null;
    }

    /// <summary>Reads the account the service is configured to run as via "sc qc".</summary>
    private void RefreshAccountInfo()
    {
        // When the service is absent, nothing is queried and the field shows a dash.
        if (!_isInstalled)
        {
            RunningAsText.Text = "-";
            return;
        }
        try
        {
            ProcessStartInfo psi = new()
            {
                FileName = "sc.exe",
                Arguments = "qc LabelEngineAutomation",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using Process? process = Process.Start(psi);
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // stall both processes. If Process.Start returns null, the output is empty and the
            // field shows "-".
            string output = process?.StandardOutput.ReadToEnd() ?? "";
            process?.WaitForExit();

            string? line = output.Split('\n')
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("SERVICE_START_NAME", StringComparison.OrdinalIgnoreCase));
            if (line != null)
            {
                // Splitting at the first colon only keeps any later colons inside the account. For
                // example, "SERVICE_START_NAME : LocalSystem" gives "LocalSystem".
                string account = line.Split(':', 2).ElementAtOrDefault(1)?.Trim() ?? "";
                RunningAsText.Text = string.IsNullOrWhiteSpace(account) ? "-" : account;
                // Pre-fill the update box with the current account to save retyping.
                if (string.IsNullOrWhiteSpace(AccountTextBox.Text) && !string.IsNullOrWhiteSpace(account))
                    AccountTextBox.Text = account;
            }
            else
            {
                RunningAsText.Text = "-";
            }
        }
        catch (Exception ex)
        {
            RunningAsText.Text = $"Unknown ({ex.Message})";
        }
    }

    /// <summary>Reads the service's own JSON status file (written by the service process).</summary>
    private void RefreshStatusFile()
    {
        try
        {
            string path = AppPaths.ServiceStatusPath;
            if (!File.Exists(path))
            {
                MessageText.Text = "No status reported yet - the service may never have started.";
                LastUpdateText.Text = "-";
                ProcessIdText.Text = "-";
                VersionText.Text = "-";
                return;
            }

            string json = File.ReadAllText(path);
            // Case-insensitive matching lets the JSON property names differ in casing from the
            // ServiceStatus properties.
            ServiceStatus? status = JsonSerializer.Deserialize<ServiceStatus>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The deserializer returns null when the file holds the JSON literal null. In that
            // case the other fields keep the values from the previous refresh.
            if (status == null)
            {
                MessageText.Text = "Status file could not be read.";
                return;
            }

            // An empty message falls back to the Running flag. For example, an empty message with
            // Running true shows "Running normally."
            MessageText.Text = string.IsNullOrWhiteSpace(status.Message)
                ? (status.Running ? "Running normally." : "Stopped.")
                : status.Message;
            // A default timestamp means the service never set one. Other timestamps are shown in
            // local time in the culture's short "g" date and time form.
            LastUpdateText.Text = status.UpdatedAtUtc == default
                ? "-"
                : status.UpdatedAtUtc.ToLocalTime().ToString("g");
            // A process ID of zero or less is treated as missing.
            ProcessIdText.Text = status.ProcessId > 0 ? status.ProcessId.ToString() : "-";
            VersionText.Text = string.IsNullOrWhiteSpace(status.Version) ? "-" : status.Version;
        }
        catch (Exception ex)
        {
            MessageText.Text = $"Failed to read status: {ex.Message}";
        }
    }

    private void RefreshLogTail()
    {
        try
        {
            string path = AppPaths.ServiceLogPath(DateTime.Now);
            if (!File.Exists(path))
                path = AppPaths.ServiceLogPath(DateTime.Now.AddDays(-1)); // fall back to yesterday's log
            if (!File.Exists(path))
            {
                LogTextBox.Text = "(no log file found)";
                return;
            }

            // The whole file is read on every tick and only the last 50 lines are kept. A 30-line
            // file shows all 30 lines.
            string[] lines = File.ReadAllLines(path);
            string[] tail = lines.TakeLast(50).ToArray();
            LogTextBox.Text = string.Join(Environment.NewLine, tail);
            // Scrolls so the newest line is in view.
            LogTextBox.ScrollToEnd();
        }
        catch (Exception ex)
        {
            LogTextBox.Text = $"(failed to read log: {ex.Message})";
        }
    }

    // --- Button handlers ---

    private void Start_Click(object sender, RoutedEventArgs e) =>
        RunElevatedCommand("sc.exe", "start LabelEngineAutomation", "Starting...");

    private void Stop_Click(object sender, RoutedEventArgs e) =>
        RunElevatedCommand("sc.exe", "stop LabelEngineAutomation", "Stopping...");

    // net stop waits until the service has stopped (sc stop only asks), so the start that
    // follows does not meet a service that is still stopping.
    private void Redeploy_Click(object sender, RoutedEventArgs e) =>
        RunElevatedCommand("cmd.exe", "/c \"net stop LabelEngineAutomation & net start LabelEngineAutomation\"", "Redeploying...");

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        // If the credentials are missing, a message is set and no operation starts.
        if (!TryGetAccountCredentials(out string account, out string password)) return;
        // The task is discarded here, which is acceptable because RunInstallerOperationAsync
        // catches every exception itself.
        _ = RunInstallerOperationAsync(() => ServiceInstaller.InstallAsync(account, password), "Installing...");
    }

    private void UpdateAccount_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetAccountCredentials(out string account, out string password)) return;
        _ = RunInstallerOperationAsync(() => ServiceInstaller.UpdateAccountAsync(account, password), "Updating account...");
    }

    /// <summary>
    /// Uninstalling needs no credentials, so the password box is not checked.
    /// </summary>
    private void Uninstall_Click(object sender, RoutedEventArgs e) =>
        _ = RunInstallerOperationAsync(ServiceInstaller.UninstallAsync, "Uninstalling...");

    private bool TryGetAccountCredentials(out string account, out string password)
    {
        account = AccountTextBox.Text.Trim();
        password = AccountPasswordBox.Password;
        // The password is not trimmed, but a password made only of whitespace is refused.
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
        {
            ActionStatusText.Text = "Enter both an account and a password first.";
            return false;
        }
        // For example, "svc" becomes ".\svc", while "DOMAIN\svc" is left unchanged.
        if (!account.Contains('\\'))
            account = @".\" + account; // Simple names mean a local account.
        return true;
    }

    private async Task RunInstallerOperationAsync(Func<Task<int>> operation, string workingMessage)
    {
        SetButtonsEnabled(false);
        ActionStatusText.Text = workingMessage;
        try
        {
            // The continuation resumes on the UI thread, so the status text can be set directly. A
            // non-zero exit code is reported but does not throw.
            int exitCode = await operation();
            ActionStatusText.Text = exitCode == 0 ? "Done." : $"Command exited with code {exitCode}.";
            if (exitCode == 0)
                AccountPasswordBox.Password = ""; // Never leave the password sitting in the UI.
        }
        catch (Win32Exception)
        {
            ActionStatusText.Text = "Cancelled or failed to launch.";
        }
        catch (Exception ex)
        {
            ActionStatusText.Text = $"Failed: {ex.Message}";
        }
        finally
        {
            // SetButtonsEnabled(true) clears _operationRunning and turns every button on,
            // including Install. The Refresh that follows then narrows the buttons to the current
            // install state.
            SetButtonsEnabled(true);
            Refresh();
        }
    }

    /// <summary>Runs a command elevated (UAC prompt).</summary>
    private async void RunElevatedCommand(string fileName, string arguments, string workingMessage)
    {
        SetButtonsEnabled(false);
        ActionStatusText.Text = workingMessage;
        try
        {
            int exitCode = await Task.Run(() =>
            {
                // The "runas" verb needs UseShellExecute to be true. Declining the UAC prompt
                // makes Process.Start throw Win32Exception, which is reported as cancelled.
                ProcessStartInfo psi = new()
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                using Process process = Process.Start(psi)
                    ?? throw new InvalidOperationException("Failed to launch the command.");
                // Running inside Task.Run keeps this blocking wait off the UI thread.
                process.WaitForExit();
                return process.ExitCode;
            });
            ActionStatusText.Text = exitCode == 0 ? "Done." : $"Command exited with code {exitCode}.";
        }
        catch (Win32Exception)
        {
            ActionStatusText.Text = "Cancelled or failed to launch.";
        }
        catch (Exception ex)
        {
            ActionStatusText.Text = $"Failed: {ex.Message}";
        }
        finally
        {
            SetButtonsEnabled(true);
            Refresh();
        }
    }

    private void SetButtonsEnabled(bool enabled)
    {
        // The flag is set as part of every toggle, so a timer tick during an operation does not
        // turn the buttons back on.
        _operationRunning = !enabled;
        StartButton.IsEnabled = enabled;
        StopButton.IsEnabled = enabled;
        RedeployButton.IsEnabled = enabled;
        InstallButton.IsEnabled = enabled;
        UpdateAccountButton.IsEnabled = enabled;
        UninstallButton.IsEnabled = enabled;
    }
}
