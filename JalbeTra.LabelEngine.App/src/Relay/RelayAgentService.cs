using System.Net;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App.Relay;

/// <summary>
/// Delivers Cloud Relay messages to local print jobs.
///
/// One poll loop per installation: lease messages from the relay, hand each message to the LOCAL job mapped to its endpoint
/// via the injected processJobAsync delegate, then acknowledge success/failure.
///
/// It never prints by itself while automation is off (AutomationSettings.Enabled): the messages simply wait in the relay
/// queue - no surprise label runs.
///
/// Crash safety: messages this installation already handled (found in the journal) are NOT printed again - the earlier
/// outcome is reported so the acknowledgement can be retried safely.
/// </summary>
public sealed partial class RelayAgentService : System.IDisposable
{
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan SlowRetry = TimeSpan.FromMinutes(5);
    private const int LeaseBatchSize = 10;
    // While the doorbell connection is up, the lease poll runs on this longer interval.
    private const int DoorbellPollSeconds = 30;

    private readonly Func<string, ApiPrintJobRequest, CancellationToken, Task> _processJobAsync;

    private CancellationTokenSource? _cts;
    private Task? _loop;
    private RelayAgentState _state = RelayAgentState.Stopped;
    private int _mappedEndpointCount;
    private DateTime? _lastContactUtc;
    private DateTime? _lastMessageUtc;
    private int _succeeded;
    private int _failed;
    private DateTime _lastStatusWriteUtc;
    private readonly SemaphoreSlim _wake = new(0);
    private volatile bool _doorbellConnected;

    /// <summary>processJobAsync(jobId, payload, ct) runs the print step of the given local job.</summary>
    public RelayAgentService(Func<string, ApiPrintJobRequest, CancellationToken, Task> processJobAsync)
    {
        _processJobAsync = processJobAsync;
    }

    public void Start(AutomationSettings settings, RelayAgentCredential? credential, Exception? credentialLoadError = null)
    {
        // Stop first so a restart never leaves two poll loops leasing for the same installation.
        Stop();

        // A credential that exists but cannot be read is reported apart from "not paired", so the
        // user is told to re-pair rather than to pair.
        if (credentialLoadError is not null)
        {
            AutomationLogService.Error(
                "Cloud Relay: the pairing credential (relay-agent.json) could not be read. Re-pair this installation in Automation Settings > Cloud Relay.",
                credentialLoadError);
            SetState(RelayAgentState.Idle, "The pairing credential could not be read. Re-pair this installation.");
            return;
        }

        if (credential is null)
        {
            SetState(RelayAgentState.Idle, "Not paired.");
            return;
        }

        // Both switches must be on; otherwise messages stay queued in the relay and are printed
        // once delivery is turned back on, never by this call.
        if (!settings.Enabled || !settings.Relay.Enabled)
        {
            var reason = settings.Enabled
                ? "Cloud Relay delivery is turned off (Automation Settings > Cloud Relay)."
                : "Automation is turned off (Automation Settings > \"Automation Enabled\"), so nothing sent to the relay will print.";
            AutomationLogService.Warning($"Cloud Relay idle: {reason}");
            SetState(RelayAgentState.Idle, reason);
            return;
        }

        var jobsByEndpoint = new Dictionary<Guid, WatchFolderJob>();
        // Only enabled jobs with an endpoint take part; disabled mappings are ignored as if
        // absent.
        foreach (var job in settings.WatchJobs.Where(x => x.Enabled && x.RelayEndpointId is not null))
        {
            // The first enabled job for an endpoint wins and later duplicates are only logged, so
            // job order in settings decides which one prints.
            if (!jobsByEndpoint.TryAdd(job.RelayEndpointId!.Value, job))
            {
                AutomationLogService.Warning(
                    $"Cloud Relay: endpoint {job.RelayEndpointId} is mapped to more than one enabled job - only '{jobsByEndpoint[job.RelayEndpointId!.Value].Name}' will receive its jobs.",
                    job.Name);
            }
        }

        _mappedEndpointCount = jobsByEndpoint.Count;

        if (jobsByEndpoint.Count == 0)
        {
            AutomationLogService.Info("Cloud Relay idle: paired, but no enabled job is mapped to a Cloud Relay endpoint.");
            SetState(RelayAgentState.Idle, "No enabled job is mapped to a Cloud Relay endpoint.");
            return;
        }

        // The configured interval is kept within 1..300 seconds; 0 becomes 1 second, 900 becomes 5
        // minutes.
        var pollInterval = TimeSpan.FromSeconds(Math.Clamp(settings.Relay.PollIntervalSeconds, 1, 300));
        // Instant delivery is reported only after the doorbell reconnects in this run, never
        // carried over from a previous run.
        _doorbellConnected = false;

        // Drop any doorbell that rang while the loop was stopped.
        while (_wake.CurrentCount > 0 && _wake.Wait(0)) { }

        // A fresh token source per run; Stop disposes the previous one, so it must not be reused.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(() => RunAsync(credential, jobsByEndpoint, pollInterval, ct), ct);
        AutomationLogService.Info($"Cloud Relay: delivering jobs for {jobsByEndpoint.Count} endpoint(s) from {credential.BaseUrl}.");
    }

    public void Stop()
    {
        if (_cts is null)
        {
            return;
        }

        // The loop gets up to 15 seconds to finish the current message; after that Stop carries on
        // without it, and its errors are swallowed.
        _cts.Cancel();
        try
        {
            _loop?.Wait(TimeSpan.FromSeconds(15));
        }
        catch (AggregateException)
        {
        }

        _cts.Dispose();
        _cts = null;
        _loop = null;
        SetState(RelayAgentState.Stopped, "Stopped.");
    }

    public void Dispose() => Stop();

    private void Wake()
    {
        // Caps the semaphore at one pending wake-up, so a burst of doorbell rings wakes the loop
        // once rather than spinning it repeatedly.
        if (_wake.CurrentCount == 0)
        {
            _wake.Release();
        }
    }

    private void SetDoorbellConnected(bool connected)
    {
        if (_doorbellConnected == connected)
        {
            return;
        }

        _doorbellConnected = connected;
        // The state is unchanged, so force is needed to write the new InstantDelivery value to the
        // status file.
        SetState(_state, message: null, force: true);
    }

    private async Task HandleMessageAsync(
        RelayApiClient client,
        RelayDeliveryJournal journal,
        Dictionary<Guid, WatchFolderJob> jobsByEndpoint,
        RelayLeasedMessage message,
        CancellationToken ct)
    {
        // The journal is checked before anything prints; this lookup is what makes redelivered
        // messages safe.
        var existing = journal.Get(message.MessageId);
        bool success;
        string result;

        // Already handled by THIS installation (its earlier acknowledgement was lost): never print it twice.
        var countOutcome = existing is null;
        if (existing is not null)
        {
            if (existing.State == RelayDeliveryJournal.EntryState.Processing)
            {
                // The service died or lost power mid-print with no recorded outcome: this row may have printed. It is
                // reported as failed rather than reprinted - a duplicate label is the worse failure.
                success = false;
                result = $"Processing was interrupted on {Environment.MachineName} (service stopped or crashed mid-print); not reprinted to avoid duplicate labels.";
                journal.MarkFinished(message.MessageId, success, result);
            }
            else
            {
                success = existing.State == RelayDeliveryJournal.EntryState.Succeeded;
                result = existing.Result ?? (success ? "Printed." : "Failed.");
            }
            AutomationLogService.Warning(
                $"Cloud Relay: message {message.MessageId} was re-delivered after already being handled here - reporting the earlier outcome instead of printing again.");
        }
        else if (!jobsByEndpoint.TryGetValue(message.EndpointId, out var job))
        {
            // Mapping removed after this message leased: report failure rather than holding the lease until it expires.
            success = false;
            result = $"No enabled job on {Environment.MachineName} is mapped to this endpoint.";
            journal.MarkFinished(message.MessageId, success, result);
        }
        else
        {
            // Marked Processing before printing so a crash mid-print is recognised on redelivery
            // and not printed twice.
            journal.MarkProcessing(message.MessageId);
            try
            {
                // Printing is not cancelled on shutdown; stopping mid-job would leave a partly
                // printed batch whose outcome is never recorded.
                await _processJobAsync(job.Id, message.Payload, CancellationToken.None);
                success = true;
                result = $"Processed {message.Payload.Rows.Count} row(s) with job '{job.Name}' on {Environment.MachineName}.";
                AutomationLogService.Success($"Cloud Relay job printed ({message.Payload.Rows.Count} row(s)).", job.Name);
            }
            catch (Exception ex)
            {
                success = false;
                // The exception message becomes the result sent to the relay.
                result = ex.Message;
                AutomationLogService.Error("Cloud Relay job failed.", ex, job.Name);
            }

            // The outcome is journalled before acknowledging, so a failed acknowledgement can be
            // answered from the journal later.
            journal.MarkFinished(message.MessageId, success, result);
        }

        if (countOutcome)
        {
            _lastMessageUtc = DateTime.UtcNow;
            if (success)
            {
                _succeeded++;
            }
            else
            {
                _failed++;
            }
            SetState(_state, message: null, force: true);
        }

        // Acknowledgement happens for every path, including replays and unmapped endpoints, so the
        // lease is released promptly.
        await AcknowledgeAsync(client, message.MessageId, success, result, ct);
    }

    /// <summary>
    /// Reports the outcome, retrying transient failures a few times. If the relay is truly unreachable the lease eventually
    /// expires and the relay redelivers the message, but THIS installation already has it in its journal, so the replay is
    /// answered from there instead of printing a second label.
    /// </summary>
    private static async Task AcknowledgeAsync(RelayApiClient client, Guid messageId, bool success, string result, CancellationToken ct)
    {
        // At most three attempts, waiting 2 then 4 seconds; cancellation during a wait ends
        // retrying by throwing.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                await client.CompleteAsync(messageId, success, result, ct);
                return;
            }
            catch (RelayApiException ex) when (ex.StatusCode is HttpStatusCode.Conflict)
            {
                // Lease expired while we were printing; the message was (or will be) redelivered and answered from the journal.
                AutomationLogService.Warning($"Cloud Relay: lost the lease on message {messageId} before acknowledging it ({ex.Message}).");
                return;
            }
            catch (RelayApiException) when (attempt < 3)
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
            }
            catch (RelayApiException ex)
            {
                AutomationLogService.Warning($"Cloud Relay: could not acknowledge message {messageId} ({ex.Message}); it will be re-delivered and reported from the local journal.");
                return;
            }
        }
    }

    private void SetState(RelayAgentState state, string? message, bool logAsError = false, bool force = false)
    {
        var changed = state != _state;
        _state = state;

        if (changed && state == RelayAgentState.Connected)
        {
            AutomationLogService.Success("Cloud Relay: connected.");
        }
        else if (changed && logAsError)
        {
            AutomationLogService.Warning($"Cloud Relay: {state} - {message}");
        }

        // Per-message accounting forces a write (the UI must see the message that just finished); connectivity-only changes don't.
        if (!changed && !force && DateTime.UtcNow - _lastStatusWriteUtc < TimeSpan.FromMinutes(1))
        {
            return;
        }

        _lastStatusWriteUtc = DateTime.UtcNow;
        var status = new RelayAgentStatus
        {
            State = state,
            Message = message,
            MappedEndpointCount = _mappedEndpointCount,
            LastContactUtc = _lastContactUtc,
            LastMessageUtc = _lastMessageUtc,
            MessagesSucceeded = _succeeded,
            MessagesFailed = _failed,
            InstantDelivery = _doorbellConnected,
            UpdatedAtUtc = DateTime.UtcNow
        };
        status.Write();
    }
}
