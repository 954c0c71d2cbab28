/*
 * Edits a JSON-cloned copy of the connection settings: one list of connections and one editor
 * panel that shows whichever connection is selected. When the selection changes, the panel is
 * validated and written back into the previously shown connection before the new one is loaded. If
 * that fails, the panel keeps the old connection. The _loadingUi flag mutes change handlers while
 * the code fills controls itself. Add, Duplicate and OK save the panel first. Test requests a
 * token for a throwaway connection built from the panel. OK clears cached tokens and closes with
 * DialogResult true.
 */
using System.Text.Json;
using System.Windows;
using JalbeTra.LabelEngine.App.Automation;

namespace JalbeTra.LabelEngine.App;

public partial class EpicorConnectionsWindow : Window
{
    /// <summary>
    /// The connection the panel is editing and the target of every save; during a selection change
    /// it still points to the previous item.
    /// </summary>
    private EpicorConnectionDefinition? _selectedConnection;
    /// <summary>
    /// True only inside LoadSelectedConnectionToUi, so control updates made by code are not treated
    /// as user edits or selection changes.
    /// </summary>
    private bool _loadingUi;

    public ConnectionSettings WorkingCopy { get; }

    /// <summary>
    /// Used only by Clone; case-insensitive names and the same options on both sides let the round
    /// trip restore every property.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public EpicorConnectionsWindow(ConnectionSettings source)
    {
        InitializeComponent();

        // Edits go to the clone, so the caller's settings change only if it takes WorkingCopy
        // after OK.
        WorkingCopy = Clone(source);

        RefreshConnectionsList();

        // Setting SelectedIndex raises SelectionChanged, which loads the first connection. An
        // empty list raises no event, so the panel is cleared and disabled directly.
        if (WorkingCopy.EpicorConnections.Count > 0)
        {
            ConnectionsListBox.SelectedIndex = 0;
        }
        else
        {
            LoadSelectedConnectionToUi();
        }
    }

    private void RefreshConnectionsList()
    {
        // Clearing first forces the list to rebind to the same collection instance, so added items
        // appear.
        ConnectionsListBox.ItemsSource = null;
        ConnectionsListBox.ItemsSource = WorkingCopy.EpicorConnections;
    }

    private void ConnectionsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loadingUi)
        {
            return;
        }

        // A failed save keeps _selectedConnection on the old item, so the panel keeps showing it
        // until the name problem is fixed.
        if (_selectedConnection is not null && !TrySaveSelectedConnectionFromUi())
        {
            return;
        }

        _selectedConnection = ConnectionsListBox.SelectedItem as EpicorConnectionDefinition;
        LoadSelectedConnectionToUi();
    }

    private void LoadSelectedConnectionToUi()
    {
        _loadingUi = true;
        try
        {
            var selected = _selectedConnection;
            var hasSelection = selected is not null;

            NameTextBox.IsEnabled = hasSelection;
            HostTextBox.IsEnabled = hasSelection;
            CompanyIdTextBox.IsEnabled = hasSelection;
            ServiceAccountTextBox.IsEnabled = hasSelection;
            ServiceAccountPasswordBox.IsEnabled = hasSelection;
            ApiKeyTextBox.IsEnabled = hasSelection;
            TestConnectionButton.IsEnabled = hasSelection;

            if (selected is null)
            {
                NameTextBox.Text = "";
                HostTextBox.Text = "";
                CompanyIdTextBox.Text = "";
                ServiceAccountTextBox.Text = "";
                ServiceAccountPasswordBox.Password = "";
                ApiKeyTextBox.Text = "";
                RefreshUrlPreview();
                return;
            }

            NameTextBox.Text = selected.Name;
            HostTextBox.Text = selected.Host;
            CompanyIdTextBox.Text = selected.CompanyId;
            ServiceAccountTextBox.Text = selected.ServiceAccount;
            ServiceAccountPasswordBox.Password = selected.ServiceAccountPassword;
            ApiKeyTextBox.Text = selected.ApiKey;

            RefreshUrlPreview();
        }
        finally
        {
            _loadingUi = false;
        }
    }

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingUi)
        {
            return;
        }

        RefreshUrlPreview();
    }

    private void RefreshUrlPreview()
    {
        // Surrounding spaces and slashes are removed, so " app01/ " becomes "app01".
        var host = HostTextBox.Text.Trim().Trim('/');
        var company = CompanyIdTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(host))
        {
            TokenUrlPreviewText.Text = "Token URL: (enter an environment host)";
            BaseUrlPreviewText.Text = "Base API URL: (enter an environment host)";
            return;
        }

        TokenUrlPreviewText.Text = $"Token URL: https://{host}/server/TokenResource.svc";

        BaseUrlPreviewText.Text =
            $"Base API URL: https://{host}/server/api/v2/odata/{company}/";
    }

    private bool TrySaveSelectedConnectionFromUi()
    {
        // With nothing selected there is nothing to write, so callers may go ahead.
        if (_selectedConnection is null)
        {
            return true;
        }

        var name = NameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Connection name is required.");
            return false;
        }

        // The check ignores case and skips the edited connection itself by reference, so "Prod"
        // clashes with another "prod" but renaming "Prod" to "PROD" is allowed.
        var duplicate = WorkingCopy.EpicorConnections.Any(x =>
            !ReferenceEquals(x, _selectedConnection) &&
            string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

        if (duplicate)
        {
            MessageBox.Show($"A connection named '{name}' already exists.");
            return false;
        }

        _selectedConnection.Name = name;
        _selectedConnection.Host = HostTextBox.Text.Trim();
        _selectedConnection.CompanyId = CompanyIdTextBox.Text.Trim();
        _selectedConnection.ServiceAccount = ServiceAccountTextBox.Text.Trim();
        // The password is stored exactly as typed; every other field is trimmed.
        _selectedConnection.ServiceAccountPassword = ServiceAccountPasswordBox.Password;
        _selectedConnection.ApiKey = ApiKeyTextBox.Text.Trim();

        // Refreshing the items shows the new name and keeps the selection; rebinding would clear
        // it, so the item the user just clicked would never be loaded.
        ConnectionsListBox.Items.Refresh();
        return true;
    }

    private void AddConnection_Click(object sender, RoutedEventArgs e)
    {
        if (!TrySaveSelectedConnectionFromUi())
        {
            return;
        }

        var connection = new EpicorConnectionDefinition
        {
            Name = "NewEpicorConnection",
        };

        WorkingCopy.EpicorConnections.Add(connection);
        RefreshConnectionsList();
        // Selecting the new item raises SelectionChanged, which loads it into the panel.
        ConnectionsListBox.SelectedItem = connection;
    }

    private void DuplicateConnection_Click(object sender, RoutedEventArgs e)
    {
        if (!TrySaveSelectedConnectionFromUi())
        {
            return;
        }

        if (_selectedConnection is null)
        {
            return;
        }

        // The copy gets the suffix "Copy", so "Prod" becomes "ProdCopy", and carries the same
        // credentials.
        var copy = new EpicorConnectionDefinition
        {
            Name = _selectedConnection.Name + "Copy",
            Host = _selectedConnection.Host,
            CompanyId = _selectedConnection.CompanyId,
            ServiceAccount = _selectedConnection.ServiceAccount,
            ServiceAccountPassword = _selectedConnection.ServiceAccountPassword,
            ApiKey = _selectedConnection.ApiKey,
        };

        WorkingCopy.EpicorConnections.Add(copy);
        RefreshConnectionsList();
        ConnectionsListBox.SelectedItem = copy;
    }

    private void RemoveConnection_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedConnection is null)
        {
            return;
        }

        var result = MessageBox.Show(
            $"Remove Epicor connection '{_selectedConnection.Name}'?",
            "Remove Connection",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        WorkingCopy.EpicorConnections.Remove(_selectedConnection);
        // Cleared before the list is rebound, so the next selection change does not save the panel
        // into the removed connection.
        _selectedConnection = null;

        RefreshConnectionsList();

        if (WorkingCopy.EpicorConnections.Count > 0)
        {
            ConnectionsListBox.SelectedIndex = 0;
        }
        else
        {
            LoadSelectedConnectionToUi();
        }
    }

    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        // Built from the panel's current values, so unsaved edits can be tested; the connection
        // list itself is not changed.
        var connection = new EpicorConnectionDefinition
        {
            Name = string.IsNullOrWhiteSpace(NameTextBox.Text) ? "(test)" : NameTextBox.Text.Trim(),
            Host = HostTextBox.Text.Trim(),
            CompanyId = CompanyIdTextBox.Text.Trim(),
            ServiceAccount = ServiceAccountTextBox.Text.Trim(),
            ServiceAccountPassword = ServiceAccountPasswordBox.Password,
        };

        if (string.IsNullOrWhiteSpace(connection.Host))
        {
            MessageBox.Show("Environment Host is empty.");
            return;
        }

        TestConnectionButtonSetBusy(true);

        try
        {
            // Cached tokens are dropped so the test makes a fresh request with these credentials.
            EpicorAuthService.InvalidateAll();
            await EpicorAuthService.GetTokenAsync(connection, default);
            MessageBox.Show(
                "Token acquired successfully.",
                "Epicor Test",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Token request failed:\n\n{ex.Message}",
                "Epicor Test",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success and on failure, so the button always comes back enabled.
            TestConnectionButtonSetBusy(false);
        }
    }

    private void TestConnectionButtonSetBusy(bool busy)
    {
        TestConnectionButton.IsEnabled = !busy;
        TestConnectionButton.Content = busy ? "Testing..." : "Test Token";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!TrySaveSelectedConnectionFromUi())
        {
            return;
        }

        // Invalidate cached tokens so the next Print Setup picks up any
        // credential change immediately without waiting for token expiry.
        EpicorAuthService.InvalidateAll();

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// A deep copy made by a JSON round trip; a null result, such as from a null source, throws
    /// instead of returning null.
    /// </summary>
    private T Clone<T>(T source)
    {
        var json = JsonSerializer.Serialize(source, _jsonOptions);
        return JsonSerializer.Deserialize<T>(json, _jsonOptions)
            ?? throw new InvalidOperationException("Clone failed.");
    }
}
