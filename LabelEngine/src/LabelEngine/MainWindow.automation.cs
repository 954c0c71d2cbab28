using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.Core;
using System.Windows;

namespace LabelEngine
{
    public partial class MainWindow
    {
        private string ResolveTargetPrinterForRow(LabelRow row) => ResolveTargetPrinter(row);

        /// <summary>
        /// Once the Automation Service is running, stops this window's own folder watching
        /// and API listener so the two processes never print the same labels.
        /// </summary>
        private async void OnAutomationServiceStarted()
        {
            ApplyServiceExclusivity();
            // Only acts if this window is itself watching or listening; otherwise there is nothing
            // to stop and no message should be shown.
            var runningHere = _automationService != null || _apiListener?.IsRunning == true;
            // The service state is checked again here, so a service that has already stopped again
            // leaves the local automation running.
            if (!runningHere || !AutomationServiceState.IsRunning()) return;

            StopAutomation();
            // Awaited so the warning and message appear only after the listener has stopped.
            await StopApiListenerAsync();
            AutomationLogService.Warning("The Automation Service started, so LabelEngine stopped its own folder watching / API listener to avoid duplicate labels.", null, null);
            MessageBox.Show(this, "The LabelEngine Automation Service started, so LabelEngine stopped its own folder watching and API listener to avoid printing duplicate labels. The service now handles automation.", "Automation", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
