using System;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using JalbeTra.LabelEngine.Core;
using Microsoft.Data.SqlClient;

namespace JalbeTra.LabelEngine.App;

/// <summary>
/// Manages the set of named, reusable SQL field-source connections (<see cref="ConnectionSettings.SqlConnections"/>).
/// Each connection has a raw connection string plus a structured builder (server/database/auth/timeout) that
/// round-trips through Microsoft.Data.SqlClient's connection-string builder for convenience - the raw string
/// always wins on round-trip, because it's what gets saved.
/// </summary>
public partial class SqlConnectionsWindow : Window
{
	/// <summary>
	/// Edits go to a JSON deep clone, so the caller's settings stay untouched unless it reads this
	/// copy after DialogResult is true.
	/// </summary>
	public ConnectionSettings WorkingCopy { get; }

	private SqlConnectionDefinition _selectedConnection;
	/// <summary>
	/// Set while fields are filled programmatically so that the list selection handler doesn't save
	/// half-loaded values.
	/// </summary>
	private bool _loadingUi;
	private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

	public SqlConnectionsWindow(ConnectionSettings source)
	{
		InitializeComponent();
		WorkingCopy = Clone(source);
		AuthComboBox.SelectedIndex = 0;
		RefreshConnectionsList();
		if (WorkingCopy.SqlConnections.Count > 0)
		{
			ConnectionsListBox.SelectedIndex = 0;
		}
	}

	private void RefreshConnectionsList()
	{
		// Setting ItemsSource to null first forces the ListBox to re-read the list, because the
		// collection may not raise change notifications for renames and adds.
		ConnectionsListBox.ItemsSource = null;
		ConnectionsListBox.ItemsSource = WorkingCopy.SqlConnections;
	}

	private void ConnectionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_loadingUi)
		{
			return;
		}

		// Save whatever's in the fields back onto the previously selected connection before switching.
		if (_selectedConnection != null && !TrySaveSelectedConnectionFromUi())
		{
			// Validation failed (e.g. empty name) - the fields stay bound to the connection we came from.
			return;
		}

		// Reached only after a successful save, or when nothing was selected before.
		_selectedConnection = ConnectionsListBox.SelectedItem as SqlConnectionDefinition;
		LoadSelectedConnectionToUi();
	}

	private void LoadSelectedConnectionToUi()
	{
		_loadingUi = true;
		try
		{
			var connection = _selectedConnection;
			var hasSelection = connection != null;
			NameTextBox.IsEnabled = hasSelection;
			ServerTextBox.IsEnabled = hasSelection;
			DatabaseTextBox.IsEnabled = hasSelection;
			AuthComboBox.IsEnabled = hasSelection;
			UserTextBox.IsEnabled = hasSelection;
			PasswordBox.IsEnabled = hasSelection;
			TrustServerCertificateCheckBox.IsEnabled = hasSelection;
			TimeoutTextBox.IsEnabled = hasSelection;
			ConnectionStringTextBox.IsEnabled = hasSelection;

			if (connection == null)
			{
				NameTextBox.Text = "";
				ServerTextBox.Text = "";
				DatabaseTextBox.Text = "";
				AuthComboBox.SelectedIndex = 0;
				UserTextBox.Text = "";
				PasswordBox.Password = "";
				// These defaults match the ones the Add button uses: trusted certificate and a
				// 5-second timeout.
				TrustServerCertificateCheckBox.IsChecked = true;
				TimeoutTextBox.Text = "5";
				ConnectionStringTextBox.Text = "";
				RefreshAuthVisibility();
				return;
			}

			NameTextBox.Text = connection.Name;
			ConnectionStringTextBox.Text = connection.ConnectionString;
			// The raw string is shown as saved; the builder fields are derived from it and never
			// written back to it automatically.
			PopulateBuilderFieldsFromConnectionString(connection.ConnectionString);
			RefreshAuthVisibility();
		}
		finally
		{
			_loadingUi = false;
		}
	}

	/// <summary>Copies the UI's current values onto the currently selected connection. Validates the name.</summary>
	private bool TrySaveSelectedConnectionFromUi()
	{
		if (_selectedConnection == null)
		{
			return true;
		}

		// Names are compared case-insensitively against every other entry, so "Orders" and
		// "orders" cannot both exist.
		var name = NameTextBox.Text.Trim();
		if (string.IsNullOrWhiteSpace(name))
		{
			MessageBox.Show("Connection name is required.");
			return false;
		}

		// Name must not collide with another connection in the list.
		if (WorkingCopy.SqlConnections.Any(x =>
			    !ReferenceEquals(x, _selectedConnection) &&
			    string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
		{
			MessageBox.Show($"A connection named '{name}' already exists.");
			return false;
		}

		_selectedConnection.Name = name;
		// Only the name and the raw string are persisted; builder field changes count only after
		// Build String copies them into the raw box.
		_selectedConnection.ConnectionString = ConnectionStringTextBox.Text.Trim();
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

		var newConnection = new SqlConnectionDefinition
		{
			Name = "NewConnection",
			ConnectionString = BuildConnectionStringFromUi("", "", true, "", "", true, 5)
		};
		WorkingCopy.SqlConnections.Add(newConnection);
		RefreshConnectionsList();
		ConnectionsListBox.SelectedItem = newConnection;
	}

	private void DuplicateConnection_Click(object sender, RoutedEventArgs e)
	{
		if (!TrySaveSelectedConnectionFromUi())
		{
			return;
		}

		if (_selectedConnection == null)
		{
			return;
		}

		var duplicate = new SqlConnectionDefinition
		{
			Name = _selectedConnection.Name + "Copy",
			ConnectionString = _selectedConnection.ConnectionString
		};
		WorkingCopy.SqlConnections.Add(duplicate);
		RefreshConnectionsList();
		ConnectionsListBox.SelectedItem = duplicate;
	}

	private void RemoveConnection_Click(object sender, RoutedEventArgs e)
	{
		if (_selectedConnection == null)
		{
			return;
		}

		if (MessageBox.Show(
			$"Remove SQL connection '{_selectedConnection.Name}'?",
			"Remove Connection",
			MessageBoxButton.YesNo,
			MessageBoxImage.Warning) != MessageBoxResult.Yes)
		{
			return;
		}

		WorkingCopy.SqlConnections.Remove(_selectedConnection);
		// Cleared before the list refresh so the SelectionChanged that follows doesn't try to save
		// onto the removed connection.
		_selectedConnection = null;
		RefreshConnectionsList();
		if (WorkingCopy.SqlConnections.Count > 0)
		{
			ConnectionsListBox.SelectedIndex = 0;
		}
		else
		{
			LoadSelectedConnectionToUi();
		}
	}

	/// <summary>Builds the raw connection string from the structured UI fields and puts it in the raw box.</summary>
	private void BuildString_Click(object sender, RoutedEventArgs e)
	{
		ConnectionStringTextBox.Text = BuildConnectionStringFromUi(
			ServerTextBox.Text.Trim(),
			DatabaseTextBox.Text.Trim(),
			IsWindowsAuth(),
			UserTextBox.Text.Trim(),
			PasswordBox.Password,
			TrustServerCertificateCheckBox.IsChecked == true,
			ParseTimeoutSeconds());
	}

	/// <summary>
	/// Opens a connection to whatever's currently in the raw ConnectionString text box - the raw string is
	/// tested, not the structured fields.
	/// </summary>
	private async void TestConnection_Click(object sender, RoutedEventArgs e)
	{
		var connectionString = ConnectionStringTextBox.Text.Trim();
		if (string.IsNullOrWhiteSpace(connectionString))
		{
			MessageBox.Show("Connection string is empty.");
			return;
		}

		TestConnectionButtonSetBusy(true);
		try
		{
			// Opens the raw text as it stands, so an unsaved edit in the box is tested even before
			// it is stored.
			await using var connection = new SqlConnection(connectionString);
			await connection.OpenAsync();
			MessageBox.Show("Connection successful.", "SQL Test", MessageBoxButton.OK, MessageBoxImage.Information);
		}
		catch (Exception ex)
		{
			MessageBox.Show($"Connection failed:\n\n{ex.Message}", "SQL Test", MessageBoxButton.OK, MessageBoxImage.Error);
		}
		finally
		{
			TestConnectionButtonSetBusy(false);
		}
	}

	private void TestConnectionButtonSetBusy(bool busy)
	{
		TestConnectionButton.IsEnabled = !busy;
		TestConnectionButton.Content = busy ? "Testing..." : "Test";
	}

	private void AuthComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		RefreshAuthVisibility();
	}

	private void RefreshAuthVisibility()
	{
		var isSql = !IsWindowsAuth();
		SqlAuthGrid.Visibility = isSql ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// A SelectedIndex of -1 (nothing chosen) counts as Windows authentication.
	/// </summary>
	private bool IsWindowsAuth() => AuthComboBox.SelectedIndex <= 0;

	private int ParseTimeoutSeconds()
	{
		// Zero, negative or non-numeric input falls back to 5 seconds. For example, "0" gives 5
		// and "30" gives 30.
		if (int.TryParse(TimeoutTextBox.Text.Trim(), out var value) && value > 0)
		{
			return value;
		}

		return 5;
	}

	private static string BuildConnectionStringFromUi(
		string server,
		string database,
		bool useWindowsAuth,
		string user,
		string password,
		bool trustServerCertificate,
		int timeoutSeconds)
	{
		var builder = new SqlConnectionStringBuilder
		{
			DataSource = server,
			InitialCatalog = database,
			TrustServerCertificate = trustServerCertificate,
			ConnectTimeout = timeoutSeconds
		};

		if (useWindowsAuth)
		{
			builder.IntegratedSecurity = true;
		}
		else
		{
			builder.IntegratedSecurity = false;
			builder.UserID = user;
			builder.Password = password;
		}

		return builder.ConnectionString;
	}

	private void PopulateBuilderFieldsFromConnectionString(string connectionString)
	{
		// Reset builder fields first.
		ServerTextBox.Text = "";
		DatabaseTextBox.Text = "";
		AuthComboBox.SelectedIndex = 0;
		UserTextBox.Text = "";
		PasswordBox.Password = "";
		TrustServerCertificateCheckBox.IsChecked = true;
		TimeoutTextBox.Text = "5";

		if (string.IsNullOrWhiteSpace(connectionString))
		{
			return;
		}

		try
		{
			// The SqlConnectionStringBuilder constructor throws on malformed keywords, which the
			// catch below absorbs.
			var builder = new SqlConnectionStringBuilder(connectionString);
			ServerTextBox.Text = builder.DataSource;
			DatabaseTextBox.Text = builder.InitialCatalog;
			TrustServerCertificateCheckBox.IsChecked = builder.TrustServerCertificate;
			TimeoutTextBox.Text = builder.ConnectTimeout.ToString();
			if (builder.IntegratedSecurity)
			{
				AuthComboBox.SelectedIndex = 0;
			}
			else
			{
				AuthComboBox.SelectedIndex = 1;
				UserTextBox.Text = builder.UserID;
				PasswordBox.Password = builder.Password;
			}
		}
		catch
		{
			// Unparseable string - leave the structured fields at their defaults; the raw text box
			// still holds the original string, which is what gets saved.
		}
	}

	private void Ok_Click(object sender, RoutedEventArgs e)
	{
		// Without this save, OK would discard edits to the connection currently being edited.
		if (!TrySaveSelectedConnectionFromUi())
		{
			return;
		}

		DialogResult = true;
		Close();
	}

	private T Clone<T>(T source)
	{
		var json = JsonSerializer.Serialize(source, _jsonOptions);
		return JsonSerializer.Deserialize<T>(json, _jsonOptions)
			   ?? throw new InvalidOperationException("Clone failed.");
	}
}
