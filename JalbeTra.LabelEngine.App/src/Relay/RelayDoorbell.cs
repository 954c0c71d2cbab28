using JalbeTra.LabelEngine.App.Automation;
using Microsoft.AspNetCore.SignalR.Client;

namespace JalbeTra.LabelEngine.App.Relay;

/// <summary>
/// The Agent's "work is ready" push channel (RELAY-MVP "The fix - the doorbell with a
/// long-poll safety net"): one long-lived SignalR connection per Agent, authenticated with
/// the same agent_token as the polling path, that never delivers any message body - its
/// only message is WorkAvailable(endpointId), meaning "drain now". Advisory by design:
/// losing it only means falling back to the steady poll, never losing a message.
/// </summary>
internal static class RelayDoorbell
{
    private const string WorkAvailableMethod = "WorkAvailable";
    private const string SubscribeMethod = "Subscribe";
    private static readonly TimeSpan MinRetry = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxRetry = TimeSpan.FromMinutes(5);

    /// <param name="onWork">
    /// Invoked (possibly from several threads at once - SignalR dispatches each
    /// invocation as it arrives) for every WorkAvailable signal, and once after every
    /// successful Subscribe, so any backlog is drained without waiting for a poll.
    /// </param>
    /// <param name="onConnectedChanged">
    /// Invoked with true when the doorbell has just connected/reconnected and
    /// subscribed successfully, false when it drops - letting the caller's UI show
    /// "Live" vs "Catching up (poll)" without polling this hub connection itself.
    /// </param>
    public static async Task RunAsync(
        RelayAgentCredential credential,
        IReadOnlyList<Guid> endpointIds,
        Action onWork,
        Action<bool> onConnectedChanged,
        CancellationToken ct)
    {
        // Backoff doubles after each failed or closed session, giving 5s, 10s, 20s and so on up to
        // 5 minutes, and resets to 5s after a successful subscribe.
        var retry = MinRetry;
        bool loggedFailure = false;
        while (!ct.IsCancellationRequested)
        {
            // A new HubConnection is built on every pass because the previous one is disposed
            // before the delay.
            var hub = new HubConnectionBuilder()
                .WithUrl(new Uri(new Uri(credential.BaseUrl.TrimEnd('/') + "/"), "agent/hub"), options =>
                {
                    options.AccessTokenProvider = () => Task.FromResult<string?>(credential.AgentToken);
                })
                .WithAutomaticReconnect(new ForeverRetryPolicy())
                .Build();

            // Set by Closed so one place signals "this connection is done for good" -
            // waiting on it below is what keeps RunAsync alive for the session.
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            // The endpoint ID is ignored because any signal just triggers a full drain.
            hub.On<Guid>(WorkAvailableMethod, _ => onWork());

            hub.Reconnecting += _ =>
            {
                // Automatic reconnect gets a fresh ConnectionId, so the server's
                // record of which endpoints this connection subscribed to is gone -
                // stop claiming "Live" until the re-subscribe below succeeds.
                onConnectedChanged(false);
                return Task.CompletedTask;
            };
            hub.Reconnected += async connectionId =>
            {
                try
                {
                    await SubscribeAsync(hub, endpointIds, ct);
                    onConnectedChanged(true);
                    onWork();
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // The connection is up, but the re-subscribe that the status chip's
                    // "Live" claim depends on didn't happen - stopping the connection
                    // fires Closed, which hands control back to RunAsync's own retry loop.
                    AutomationLogService.Warning(
                        $"Cloud Relay: instant delivery reconnected but couldn't subscribe ({ex.Message}); reconnecting.");
                    // Not awaited: this runs inside the connection's own Reconnected handler, and
                    // Closed will complete the wait in RunAsync.
                    _ = hub.StopAsync();
                }
            };
            hub.Closed += _ =>
            {
                onConnectedChanged(false);
                closed.TrySetResult();
                return Task.CompletedTask;
            };

            try
            {
                await hub.StartAsync(ct);
                await SubscribeAsync(hub, endpointIds, ct);
                onConnectedChanged(true);
                // Drain any backlog right after every (re)connect's subscription -
                // a signal missed while disconnected would otherwise leave the Agent
                // idle until the next poll.
                onWork();
                AutomationLogService.Info("Cloud Relay: instant delivery connected.");
                loggedFailure = false;
                retry = MinRetry;
                // Only returns when Closed fires or ct is cancelled, so one loop pass lasts as
                // long as one connection session.
                await closed.Task.WaitAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                await DisposeQuietlyAsync(hub);
                break;
            }
            catch (Exception ex)
            {
                // Reports the drop even when the connection never came up, so the UI never keeps
                // showing "Live" after a failed start.
                onConnectedChanged(false);
                // Logged once per outage, not once per backoff delay - on a network
                // where SignalR's WebSocket handshake fails within milliseconds
                // (wrong CA/TLS cert, blocked websockets, etc.) retrying forever
                // would otherwise drown the log file without telling the
                // operator anything they didn't already know after the first attempt.
                if (!loggedFailure)
                {
                    AutomationLogService.Info($"Cloud Relay: instant delivery unavailable ({ex.Message}). Still delivering by polling; retrying in the background.");
                    loggedFailure = true;
                }
            }

            await DisposeQuietlyAsync(hub);
            try { await Task.Delay(retry, ct); }
            catch (OperationCanceledException) { break; }
            // The Math.Min on ticks keeps the delay at MaxRetry, so repeated doubling never grows
            // past 5 minutes.
            retry = TimeSpan.FromTicks(Math.Min(MaxRetry.Ticks, retry.Ticks * 2));
        }
    }

    private static async Task SubscribeAsync(HubConnection hub, IReadOnlyList<Guid> endpointIds, CancellationToken ct) =>
        await hub.InvokeAsync<int>(SubscribeMethod, endpointIds, ct);

    private static async Task DisposeQuietlyAsync(HubConnection hub)
    {
        try { await hub.DisposeAsync(); }
        catch { /* best effort - a failed dispose must never take RunAsync's own exit path down with it. */ }
    }

    private sealed class ForeverRetryPolicy : IRetryPolicy
    {
        /// <summary>
        /// Never returns null, so automatic reconnect never gives up on its own; delays are 1, 2, 4
        /// ... 60 seconds, and 2^6=64 is clamped to 60.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
            TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, Math.Min(retryContext.PreviousRetryCount, 6))));
    }
}
