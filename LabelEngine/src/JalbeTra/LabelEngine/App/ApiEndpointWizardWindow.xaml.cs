/*
 * Drives a settings dialog for the print-job API listener. The constructor copies the given
 * settings into WorkingCopy and loads them into the controls. Every control change then goes
 * through RefreshDerivedUi, which rebuilds the listener URL, warning text, examples and checklist
 * from the current control values. Ok_Click checks the input and writes the controls back into
 * WorkingCopy before closing with DialogResult true; the source object is only read. Helper
 * buttons copy text to the clipboard, probe the local health endpoint, and launch an elevated
 * PowerShell that adds an inbound firewall rule for the chosen port.
 */
using JalbeTra.LabelEngine.Core;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalbeTra.LabelEngine.App
{
    public partial class ApiEndpointWizardWindow : Window
    {
        /// <summary>
        /// Holds the edited settings. Only Ok_Click writes to it after construction, so a cancelled
        /// dialog leaves it equal to the copied source values.
        /// </summary>
        public ApiListenerSettings WorkingCopy { get; }

        public ApiEndpointWizardWindow(ApiListenerSettings source)
        {
            InitializeComponent();

            // The allowlist is copied with ToList so that list edits here do not reach the
            // source's list; a null source list becomes an empty list.
            WorkingCopy = new ApiListenerSettings
            {
                Enabled = source.Enabled,
                Url = source.Url,
                ApiKey = source.ApiKey,
                RequireApiKey = source.RequireApiKey,
                BindMode = source.BindMode,
                MaxRequestBodyKb = source.MaxRequestBodyKb,
                PublicUrl = source.PublicUrl,
                RequireForwardedHttps = source.RequireForwardedHttps,
                AllowedIpAddresses = source.AllowedIpAddresses?.ToList() ?? new List<string>()
            };

            LoadToUi();
            // RefreshDerivedUi skips calls before the window is loaded, so the derived text and
            // checklist are first filled once it is.
            Loaded += (_, _) => RefreshDerivedUi();
        }

        /// <summary>
        /// Setting checkboxes and radios here raises their change handlers, but RefreshDerivedUi
        /// ignores them until the window is loaded.
        /// </summary>
        private void LoadToUi()
        {
            EnabledCheckBox.IsChecked = WorkingCopy.Enabled;
            RequireApiKeyCheckBox.IsChecked = WorkingCopy.RequireApiKey;
            ApiKeyTextBox.Text = WorkingCopy.ApiKey;
            PublicUrlTextBox.Text = WorkingCopy.PublicUrl ?? "";
            // A stored limit of zero or less is shown as 256, the same fallback that
            // GetMaxRequestBodyKbOrDefault uses when reading the box back.
            MaxRequestBodyKbTextBox.Text = WorkingCopy.MaxRequestBodyKb <= 0 ? "256" : WorkingCopy.MaxRequestBodyKb.ToString();
            AllowedIpsTextBox.Text = string.Join(", ", WorkingCopy.AllowedIpAddresses ?? new List<string>());
            var port = TryExtractPort(WorkingCopy.Url) ?? 5055;
            PortTextBox.Text = port.ToString();

            // PublicAdvanced also ticks the advanced-modes box so that its radio is visible. Any
            // other value, including LocalOnly, selects the local-only radio.
            switch (WorkingCopy.BindMode)
            {
                case ApiListenerBindMode.Lan:
                    LanRadio.IsChecked = true;
                    break;

                case ApiListenerBindMode.PublicAdvanced:
                    ShowAdvancedModesCheckBox.IsChecked = true;
                    PublicAdvancedRadio.IsChecked = true;
                    break;

                default:
                    LocalOnlyRadio.IsChecked = true;
                    break;
            }
        }

        private void AnySetting_Changed(object sender, RoutedEventArgs e)
        {
            RefreshDerivedUi();
        }

        private void ShowAdvancedModes_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early while the panel field is still null, which it is until
            // InitializeComponent has assigned it.
            if (AdvancedModesPanel == null)
                return;

            var showAdvanced = ShowAdvancedModesCheckBox.IsChecked == true;
            AdvancedModesPanel.Visibility = showAdvanced ? Visibility.Visible : Visibility.Collapsed;

            // Hiding the panel while the hidden public radio is selected moves the choice to LAN,
            // which still forces an API key.
            if (!showAdvanced && PublicAdvancedRadio.IsChecked == true)
            {
                LanRadio.IsChecked = true;
            }

            RefreshDerivedUi();
        }

        private void AnyTextSetting_Changed(object sender, RoutedEventArgs e)
        {
            RefreshDerivedUi();
        }

        private void RefreshDerivedUi()
        {
            // Change events raised while the controls are being filled would otherwise read
            // half-set values; the Loaded handler does the first real refresh.
            if (!IsLoaded)
                return;

            var selectedMode = GetSelectedMode();
            var port = GetPortOrDefault();

            // LAN and public modes bind to the same all-interfaces host. They differ only in the
            // warning text and in which checklist items apply.
            var bindHost = selectedMode switch
            {
                ApiListenerBindMode.LocalOnly => "localhost",
                ApiListenerBindMode.Lan => "0.0.0.0",
                ApiListenerBindMode.PublicAdvanced => "0.0.0.0",
                _ => "localhost"
            };

            var listenerUrl = $"http://{bindHost}:{port}";
            ListenerUrlTextBox.Text = listenerUrl;

            // For network modes the key requirement is forced on and locked. Going back to
            // local-only re-enables the box but leaves it ticked.
            if (selectedMode == ApiListenerBindMode.Lan ||
                selectedMode == ApiListenerBindMode.PublicAdvanced)
            {
                RequireApiKeyCheckBox.IsChecked = true;
                RequireApiKeyCheckBox.IsEnabled = false;
            }
            else
            {
                RequireApiKeyCheckBox.IsEnabled = true;
            }

            WarningTextBlock.Text = selectedMode switch
            {
                ApiListenerBindMode.LocalOnly =>
                    "Local-only mode is safest. Only this computer can submit print jobs.",
                ApiListenerBindMode.Lan =>
                    "LAN mode allows other computer on this network to submit print jobs. Use an API key and allow the port through Windows Firewall.",
                ApiListenerBindMode.PublicAdvanced =>
                    "Public mode should only be exposed through HTTPS, a secure tunel, or a customer-managed gateway. Do not expose plain HTTP directly to the internet.",
                _ => ""
            };

            ExampleTextBox.Text = BuildExampleText();
            RefreshChecklist();
        }

        /// <summary>
        /// Checked in order LAN, then public, so local-only is also the result when no radio is
        /// checked.
        /// </summary>
        private ApiListenerBindMode GetSelectedMode()
        {
            if (LanRadio.IsChecked == true)
                return ApiListenerBindMode.Lan;

            if (PublicAdvancedRadio.IsChecked == true)
                return ApiListenerBindMode.PublicAdvanced;

            return ApiListenerBindMode.LocalOnly;
        }

        private int GetPortOrDefault()
        {
            // Non-numeric or out-of-range text falls back to 5055, so "abc", "0" and "70000" all
            // give 5055.
            if (int.TryParse(PortTextBox.Text.Trim(), out var port) && port > 0 && port <= 65535)
                return port;

            return 5055;
        }

        /// <summary>
        /// Base for the displayed example URLs. A trailing slash is removed so that appending
        /// "/health" does not produce a double slash. With no public URL the base is localhost on
        /// the chosen port.
        /// </summary>
        private string GetExternalBaseUrl()
        {
            var publicUrl = PublicUrlTextBox.Text?.Trim();

            if (!string.IsNullOrWhiteSpace(publicUrl))
                return publicUrl.TrimEnd('/');

            return $"http://localhost:{GetPortOrDefault()}";
        }

        private string GetHealthUrl()
        {
            return GetExternalBaseUrl() + "/health";
        }

        private string GetPostUrl()
        {
            return GetExternalBaseUrl() + "/api/print-jobs/YOUR_JOB_ID";
        }

        private void GenerateApiKey_Click(object sender, RoutedEventArgs e)
        {
            ApiKeyTextBox.Text = GenerateApiKey();
        }

        private void CopyApiKey_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(ApiKeyTextBox.Text ?? "");
        }

        /// <summary>
        /// Async void handler, so every exception is caught here. This includes timeouts and
        /// non-success status codes, which GetStringAsync reports by throwing. It always probes
        /// localhost, whatever the mode or public URL, so it tests only the listener on this
        /// computer.
        /// </summary>
        private async void TestLocalHealth_Click(object sender, RoutedEventArgs e)
        {
            var port = GetPortOrDefault();
            var url = $"http://localhost:{port}/health";

            try
            {
                // A new client is created per click and disposed when the handler ends; the
                // 5-second timeout turns an unreachable port into an error message.
                using var client = new HttpClient();
                client.Timeout = System.TimeSpan.FromSeconds(5);

                var result = await client.GetStringAsync(url);

                MessageBox.Show(
                    "Health check succeeded.\n\n" +
                    url + "\n\n" +
                    result,
                    "API Listener Test",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Health check failed.\n\n{url}\n\n{ex.Message}\n\nMake sure automation is started and the API listener is enabled.",
                    "API Listener Test",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OpenFirewall_Click(object sender, RoutedEventArgs e)
        {
            var mode = GetSelectedMode();
            var port = GetPortOrDefault();

            // Local-only mode returns before any command is shown, since nothing outside this
            // computer has to reach the port.
            if (mode == ApiListenerBindMode.LocalOnly)
            {
                MessageBox.Show(
                    "Local-only mode does not require a Windows Firewall rule because only this computer can reach the listener.",
                    "Firewall Rule",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Built the same way as in CopyFirewallCommand_Click, so the copied and executed
            // commands match only while both strings are kept identical.
            var command = $"New-NetFirewallRule -DisplayName \"LabelEngine API {port}\" -Direction Inbound -Protocol TCP -LocalPort {port} -Action Allow";

            var result = MessageBox.Show(
                (mode == ApiListenerBindMode.Lan
                    ? "This will open an elevated PowerShell window with a command to allow other computers on this network to reach LabelEngine."
                    : "This will open an elevated PowerShell window with a command to allow inbound traffic to LabelEngine on this computer. " +
                      "Public access still requires HTTPS gateway/tunnel/firewall/NAT/DNS setup outside LabelEngine.") +
                 "\n\n" + command + "\n\nContinue?",
                "Open Firewall Rule",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the box, ends here without starting
            // PowerShell.
            if (result != MessageBoxResult.Yes)
                return;

            // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces. This keeps the embedded double quotes from needing escaping in the
            // argument string.
            var encoded = System.Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
            // Verb "runas" needs UseShellExecute and shows the elevation prompt; declining it
            // makes Process.Start throw, which is reported here rather than crashing the app.
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoExit -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                    UseShellExecute = true,
                    Verb = "runas"
                });
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                MessageBox.Show("The elevated PowerShell window was not opened: " + ex.Message, "Open Firewall Rule",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CopyFirewallCommand_Click(object sender, RoutedEventArgs e)
        {
            var port = GetPortOrDefault();
            var command = $"New-NetFirewallRule -DisplayName \"LabelEngine API {port}\" -Direction Inbound -Protocol TCP -LocalPort {port} -Action Allow";
            Clipboard.SetText(command);
            MessageBox.Show(
                "Firewall command copied to clipboard.",
                "Firewall Rule",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void CopyHealthUrl_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(GetHealthUrl());
        }

        private void CopyPostExample_Click(object sender, RoutedEventArgs e)
        {
            var example = BuildPowerShellPostExample();
            Clipboard.SetText(example);
        }

        /// <summary>
        /// All checks run before WorkingCopy is touched, so a rejected OK leaves both WorkingCopy
        /// and the dialog unchanged.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var selectedMode = GetSelectedMode();
            var port = GetPortOrDefault();

            if ((selectedMode == ApiListenerBindMode.Lan ||
                 selectedMode == ApiListenerBindMode.PublicAdvanced) &&
                string.IsNullOrWhiteSpace(ApiKeyTextBox.Text))
            {
                // The checkbox requirement alone is not enough here; a network mode with an empty
                // or whitespace key is refused.
                MessageBox.Show("LAN/Public API listener mode requires an API key.");
                return;
            }

            WorkingCopy.Enabled = EnabledCheckBox.IsChecked == true;
            WorkingCopy.BindMode = selectedMode;
            WorkingCopy.RequireApiKey = RequireApiKeyCheckBox.IsChecked == true;
            WorkingCopy.ApiKey = ApiKeyTextBox.Text.Trim();
            // An empty public URL is stored as null, and a non-empty one loses its surrounding
            // spaces and trailing slashes.
            WorkingCopy.PublicUrl = string.IsNullOrWhiteSpace(PublicUrlTextBox.Text)
                ? null
                : PublicUrlTextBox.Text.Trim().TrimEnd('/');

            WorkingCopy.MaxRequestBodyKb = GetMaxRequestBodyKbOrDefault();

            WorkingCopy.AllowedIpAddresses = AllowedIpsTextBox.Text
                .Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Recomputes the host from the mode instead of reading ListenerUrlTextBox, giving the
            // same result as RefreshDerivedUi for each mode.
            var bindHost = selectedMode == ApiListenerBindMode.LocalOnly ? "localhost" : "0.0.0.0";
            WorkingCopy.Url = $"http://{bindHost}:{port}";

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Only a lower bound is applied; values above 1024 are accepted here even though the
        /// checklist marks them with a cross.
        /// </summary>
        private int GetMaxRequestBodyKbOrDefault()
        {
            if (int.TryParse(MaxRequestBodyKbTextBox.Text.Trim(), out var value) && value > 0)
                return value;

            return 256;
        }

        /// <summary>
        /// Reads ListenerUrlTextBox, so it must run after RefreshDerivedUi has set that box, as it
        /// does there.
        /// </summary>
        private string BuildExampleText()
        {
            return
                "Internal listener URL:\r\n" +
                ListenerUrlTextBox.Text + "\r\n\r\n" +
                "Health check URL:\r\n" +
                GetHealthUrl() + "\r\n\r\n" +
                "POST URL:\r\n" +
                GetPostUrl() + "\r\n\r\n" +
                "PowerShell POST example:\r\n" +
                BuildPowerShellPostExample() +
                "\r\n\n" +
                BuildLanHealthTestText();
        }

        private string BuildLanHealthTestText()
        {
            var port = GetPortOrDefault();

            return
                $"From another computer on the same network, run:\r\n\r\n" +
                $"Invoke-RestMethod -Method Get -Uri \"http://YOUR_LABELENGINE_SERVER:{port}/health\"\r\n\r\n" +
                "Replace YOUR_LABELENGINE_SERVER with this computer's hostname or IP address.";
        }

        private string BuildPowerShellPostExample()
        {
            // When a key has been entered, the real key text goes into the example and therefore
            // into anything copied from it; otherwise a placeholder is used.
            var apiKey = string.IsNullOrWhiteSpace(ApiKeyTextBox.Text)
                ? "YOUR_API_KEY"
                : ApiKeyTextBox.Text.Trim();

            var postUrl = GetPostUrl();

            return
                "$body = @{\r\n" +
                "    rows = @(\r\n" +
                "        @{\r\n" +
                "            fields = @{\r\n" +
                "                PartNumber = \"000-0203\"\r\n" +
                "                Color = \"BLUE\"\r\n" +
                "                Series = \"TEST\"\r\n" +
                "            }\r\n" +
                "            copies = 1\r\n" +
                "            printerName = $null\r\n" +
                "        }\r\n" +
                "    )\r\n" +
                "} | ConvertTo-Json -Depth 10\r\n\r\n" +
                "Invoke-RestMethod `\r\n" +
                "    -Method Post `\r\n" +
                $"    -Uri \"{postUrl}\" `\r\n" +
                $"    -Headers @{{ \"X-LabelEngine-ApiKey\" = \"{apiKey}\" }} `\r\n" +
                "    -ContentType \"application/json\" `\r\n" +
                "    -Body $body";
        }

        /// <summary>
        /// 32 random bytes from the cryptographic generator encode to a 44-character Base64 string
        /// ending in one "=" padding character.
        /// </summary>
        private static string GenerateApiKey()
        {
            var bytes = RandomNumberGenerator.GetBytes(32);
            return System.Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Returns null for blank or non-absolute input so that the caller's 5055 default applies.
        /// </summary>
        private static int? TryExtractPort(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;

            if (System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri))
                return uri.Port;

            return null;
        }

        /// <summary>
        /// Builds a fresh list on every call and replaces ItemsSource, so the displayed rows always
        /// match the current control values.
        /// </summary>
        private void RefreshChecklist()
        {
            if (!IsLoaded || ChecklistItemsControl == null)
                return;

            var mode = GetSelectedMode();
            var port = GetPortOrDefault();
            var requestLimitKb = GetMaxRequestBodyKbOrDefault();
            var apiKeyPresent = !string.IsNullOrWhiteSpace(ApiKeyTextBox.Text);
            var publicUrl = PublicUrlTextBox.Text?.Trim() ?? "";
            var ipAllowlistPresent = !string.IsNullOrWhiteSpace(AllowedIpsTextBox.Text);

            var items = new List<EndpointChecklistItem>();

            AddChecklistItem(items, EnabledCheckBox.IsChecked == true, "API listener is enabled.");
            // This item always passes, because GetPortOrDefault only returns values from 1 to
            // 65535.
            AddChecklistItem(items, port > 0 && port <= 65535, $"Port is configured: {port}.");

            // Tests the displayed listener URL text, which RefreshDerivedUi has just rebuilt from
            // the selected mode.
            AddModeGatedChecklistItem(items,
                mode != ApiListenerBindMode.LocalOnly,
                ListenerUrlTextBox.Text.Contains("0.0.0.0"),
                "Listener is bound for network access when LAN/Public mode is selected.");

            AddModeGatedChecklistItem(items,
                mode != ApiListenerBindMode.LocalOnly,
                RequireApiKeyCheckBox.IsChecked == true,
                "API key is required for LAN/Public mode.");

            AddModeGatedChecklistItem(items,
                mode != ApiListenerBindMode.LocalOnly,
                apiKeyPresent,
                "API key has been generated.");

            // The lower bound always holds because of the 256 fallback, so only a limit above 1024
            // shows a cross; for example, 2048 fails.
            AddChecklistItem(items, requestLimitKb > 0 && requestLimitKb <= 1024, $"Request size limit is set to {requestLimitKb} KB.");

            AddModeGatedChecklistItem(items,
                mode == ApiListenerBindMode.PublicAdvanced,
                !string.IsNullOrWhiteSpace(publicUrl),
                "Public URL is entered.");

            AddModeGatedChecklistItem(items,
                mode == ApiListenerBindMode.PublicAdvanced,
                StartsWithHttps(publicUrl),
                "Public URL uses HTTPS.");

            // A missing allowlist in public mode shows as a warning rather than a failure.
            AddModeGatedChecklistItem(items,
                mode == ApiListenerBindMode.PublicAdvanced,
                ipAllowlistPresent,
                "Optional IP allowlist is configured.",
                warningWhenFalse: true);

            // This item is not mode-gated: it shows a check in LAN or public mode and a khaki
            // warning in local-only mode.
            AddChecklistItem(items,
                mode != ApiListenerBindMode.LocalOnly,
                "Windows Firewall rule may be needed for LAN/Public access.",
                warningWhenFalse: true);

            // Shows a check in local-only and LAN modes, and turns into a warning only when public
            // mode is selected.
            AddChecklistItem(items,
                mode != ApiListenerBindMode.PublicAdvanced,
                "Public exposure requires customer DNS/firewall/reverse proxy/tunnel setup outside LabelEngine.",
                warningWhenFalse: true);

            ChecklistItemsControl.ItemsSource = items;
        }

        /// <summary>
        /// Produces one of three rows: a green check, a khaki "!" when warningWhenFalse is set, or
        /// a coral cross.
        /// </summary>
        private static void AddChecklistItem(List<EndpointChecklistItem> items, bool passed, string text, bool warningWhenFalse = false)
        {
            if (passed)
            {
                items.Add(new EndpointChecklistItem
                {
                    Status = "✓",
                    Text = text,
                    Foreground = Brushes.LightGreen
                });
            }
            else
            {
                items.Add(new EndpointChecklistItem
                {
                    Status = warningWhenFalse ? "!" : "✕",
                    Text = text,
                    Foreground = warningWhenFalse ? Brushes.Khaki : Brushes.LightCoral
                });
            }
        }

        /// <summary>
        /// When the item does not apply, a gray dash row with gray text is added and the pass value
        /// is ignored; otherwise it behaves like AddChecklistItem.
        /// </summary>
        private static void AddModeGatedChecklistItem(List<EndpointChecklistItem> items, bool isApplicable, bool passedWhenApplicable, string text, bool warningWhenFalse = false)
        {
            if (!isApplicable)
            {
                items.Add(new EndpointChecklistItem
                {
                    Status = "–",
                    Text = text,
                    Foreground = Brushes.Gray,
                    TextForeground = Brushes.Gray
                });
                return;
            }

            AddChecklistItem(items, passedWhenApplicable, text, warningWhenFalse);
        }

        private static bool StartsWithHttps(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.Trim().StartsWith("https://", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One checklist row. Foreground colours the status symbol; TextForeground stays white
        /// except on gray rows for items that do not apply.
        /// </summary>
        private sealed class EndpointChecklistItem
        {
            public string Status { get; init; } = "";
            public string Text { get; init; } = "";
            public Brush Foreground { get; init; } = Brushes.White;
            public Brush TextForeground { get; init; } = Brushes.White;
        }
    }
}
