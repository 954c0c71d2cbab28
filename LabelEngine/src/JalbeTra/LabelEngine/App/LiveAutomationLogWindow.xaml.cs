/*
 * Shows the automation log live. It first replays the entries already held by the log service,
 * then appends each new entry as the service raises EntryWritten. The subscription lasts only
 * while the window is open. Clearing empties both the text box and the service's stored entries.
 */
using System;
using System.Text;
using System.Windows;

namespace JalbeTra.LabelEngine.App;

public partial class LiveAutomationLogWindow : Window
{
    public LiveAutomationLogWindow()
    {
        InitializeComponent();

        // The snapshot is appended before subscribing, so existing entries appear first and live
        // ones follow them.
        foreach (Automation.AutomationLogEntry entry in Automation.AutomationLogService.GetSnapshot())
            AppendEntry(entry);

        Automation.AutomationLogService.EntryWritten += AutomationLogService_EntryWritten;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The event is static, so without unsubscribing the closed window would stay referenced
        // and keep receiving entries.
        Automation.AutomationLogService.EntryWritten -= AutomationLogService_EntryWritten;
        base.OnClosed(e);
    }

    private void AutomationLogService_EntryWritten(object? sender, Automation.AutomationLogEntry entry)
    {
        // The event can be raised on whatever thread wrote the entry. Invoke runs the append on
        // the UI thread and makes the writer wait until it is done.
        Dispatcher.Invoke(() => AppendEntry(entry));
    }

    private void AppendEntry(Automation.AutomationLogEntry entry)
    {
        LogTextBox.AppendText(FormatEntry(entry));
        LogTextBox.AppendText(Environment.NewLine);

        // Scrolls only while auto-scroll is ticked, so a user reading earlier lines isn't pulled
        // to the bottom.
        if (AutoScrollCheckBox.IsChecked == true)
            LogTextBox.ScrollToEnd();
    }

    /// <summary>
    /// Builds "HH:mm:ss.fff [LEVEL] [job] message | File: path", leaving out the job and file parts
    /// when they are blank and putting any exception's full text on the following lines.
    /// </summary>
    private static string FormatEntry(Automation.AutomationLogEntry entry)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(entry.Time.ToString("HH:mm:ss.fff"));
        builder.Append(" [");
        builder.Append(entry.Level.ToString().ToUpperInvariant());
        builder.Append("] ");

        if (!string.IsNullOrWhiteSpace(entry.JobName))
        {
            builder.Append('[');
            builder.Append(entry.JobName);
            builder.Append("] ");
        }

        builder.Append(entry.Message);

        if (!string.IsNullOrWhiteSpace(entry.FilePath))
        {
            builder.Append(" | File: ");
            builder.Append(entry.FilePath);
        }

        if (entry.Exception != null)
        {
            builder.AppendLine();
            builder.Append(entry.Exception.ToString());
        }

        return builder.ToString();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        LogTextBox.Clear();
        // Clearing the service too stops the same entries from returning through its snapshot the
        // next time the window opens.
        Automation.AutomationLogService.Clear();
    }

    private void CopyAll_Click(object sender, RoutedEventArgs e)
    {
        // Copies only the text currently in the box, which covers this window's session since it
        // was last cleared.
        Clipboard.SetText(LogTextBox.Text);
    }
}
