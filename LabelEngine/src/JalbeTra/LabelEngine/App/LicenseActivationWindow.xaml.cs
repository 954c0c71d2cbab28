/*
 * Modal dialog that activates a license key and reports the outcome to the code that opened it.
 * Activation runs only when the key is non-blank and the agreement box is ticked. While the
 * asynchronous activation call is pending, SetBusy locks the inputs. Success closes the window
 * with DialogResult true, Exit closes it with false, and any failure leaves it open with the error
 * shown in the status line.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using JalbeTra.LabelEngine.App.Licensing;

namespace JalbeTra.LabelEngine.App;

public partial class LicenseActivationWindow : Window
{
    public LicenseActivationWindow()
    {
        InitializeComponent();
    }

    public string ExitButtonText
    {
        // Falls back to "Exit" when the button has no content set.
        get { return ExitButton.Content?.ToString() ?? "Exit"; }
        set { ExitButton.Content = value; }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        string key = LicenseKeyTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowStatus("Enter a license key.");
            return;
        }

        // IsChecked is a nullable bool, so only an explicit true passes and an indeterminate box
        // counts as not accepted.
        if (AgreeCheckBox.IsChecked != true)
        {
            ShowStatus("Please accept the license agreement to activate.");
            return;
        }

        // Disabling the inputs, including Activate, before the await stops a second click from
        // starting another activation while the first is pending.
        SetBusy(true);
        LicenseActivationResult result = await global::LabelEngine.App.Licensing.ActivateAsync(key, true);
        SetBusy(false);

        if (result.Outcome == LicenseActivationOutcome.Success)
        {
            // DialogResult true is what tells the caller of ShowDialog that activation succeeded.
            DialogResult = true;
            Close();
        }
        else
        {
            ShowStatus(result.ErrorMessage ?? "Activation failed.");
        }
    }

    private void AgreeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // The checkbox's change event can fire while InitializeComponent is still loading the
        // XAML, before the ActivateButton field is assigned.
        if (ActivateButton == null)
            return;

        ActivateButton.IsEnabled = AgreeCheckBox.IsChecked == true;
    }

    private void AgreementLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser, because .NET
            // Core and later default it to false.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception)
        {
            ShowStatus("Couldn't open a browser. The agreement is at " + e.Uri.AbsoluteUri);
        }

        // Marking the event handled stops the Hyperlink from also trying to navigate on its own.
        e.Handled = true;
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowStatus(string message)
    {
        StatusTextBlock.Text = message;
        StatusTextBlock.Visibility = Visibility.Visible;
    }

    private void SetBusy(bool busy)
    {
        LicenseKeyTextBox.IsEnabled = !busy;
        AgreeCheckBox.IsEnabled = !busy;
        // On leaving the busy state, Activate is re-enabled only if the agreement is still ticked,
        // so the checkbox gate survives a failed attempt.
        ActivateButton.IsEnabled = !busy && AgreeCheckBox.IsChecked == true;
        ExitButton.IsEnabled = !busy;
        ActivateButton.Content = busy ? "Activating..." : "Activate";
    }
}
