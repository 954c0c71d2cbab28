using System.Net;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App.Relay;

public sealed partial class RelayAgentService
{
    /// <summary>
    /// The poll loop: leases messages in batches and hands each one on in order, then waits for a
    /// doorbell ring or the poll interval. Runs until ct is cancelled.
    /// </summary>
    private async Task RunAsync(
        RelayAgentCredential credential,
        Dictionary<Guid, WatchFolderJob> jobsByEndpoint,
        TimeSpan pollInterval,
        CancellationToken ct)
    {
        var endpointIds = jobsByEndpoint.Keys.ToList();
        var client = new RelayApiClient(credential.BaseUrl, credential.AgentToken);
        var journal = RelayDeliveryJournal.Load();
        var doorbell = RelayDoorbell.RunAsync(credential, endpointIds, Wake, SetDoorbellConnected, ct);
        var failures = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                TimeSpan wait;
                try
                {
                    var messages = await client.LeaseAsync(endpointIds, LeaseBatchSize, ct);
                    _lastContactUtc = DateTime.UtcNow;
                    failures = 0;
                    SetState(RelayAgentState.Connected, message: null);

                    foreach (var message in messages)
                    {
                        await HandleMessageAsync(client, journal, jobsByEndpoint, message, ct);
                    }

                    // A full batch means more may be waiting: lease again at once.
                    if (messages.Count >= LeaseBatchSize)
                    {
                        continue;
                    }

                    // The doorbell announces new work, so the poll is only a safety net while it is up.
                    wait = _doorbellConnected ? TimeSpan.FromSeconds(DoorbellPollSeconds) : pollInterval;
                }
                catch (RelayApiException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    // The token was revoked or the pairing removed; retrying soon cannot help.
                    SetState(RelayAgentState.Unauthorized, $"{ex.Message} Re-pair this installation.", logAsError: true);
                    wait = SlowRetry;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Network errors and 5xx: back off 1, 2, 4 ... seconds, up to MaxBackoff.
                    SetState(RelayAgentState.Disconnected, ex.Message, logAsError: true);
                    wait = TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds, Math.Pow(2, failures++)));
                }

                await _wake.WaitAsync(wait, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            client.Dispose();
            await doorbell;
        }
    }
}
