/*
 * Runs RelayAgentService against a fake relay on a local server to check delivery and
 * authorization. The fake hands out the same message on the first two leases and empty batches
 * afterwards, and records each completion. The agent's print callback records each delivery, so a
 * test can compare how often a message printed with how often it was acknowledged.
 */
using System.Collections.Concurrent;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.App.Relay;
using JalbeTra.LabelEngine.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace JalbeTra.LabelEngine.Tests.App;

[Collection(SettingsDirectoryCollection.Name)]
public sealed class RelayAgentTests
{
    private readonly Guid _endpointId = Guid.NewGuid();
    private readonly Guid _messageId = Guid.NewGuid();
    private readonly ConcurrentQueue<(Guid Id, bool Success)> _completed = new();
    private readonly ConcurrentQueue<(string JobId, ApiPrintJobRequest Payload)> _printed = new();
    /// <summary>
    /// Lease calls may be served on different threads, so the count is only changed through
    /// Interlocked.
    /// </summary>
    private int _leases;

    /// <summary>A relay that leases the same message twice (a lost acknowledgement) and only to the token "good".</summary>
    private Task<(WebApplication App, string Url)> StartRelayAsync() => LocalServer.StartAsync(app =>
    {
        // Leases 1 and 2 return the message, and lease 3 onward returns an empty array. Any token
        // other than good gets 401 before the count changes.
        app.MapPost("/agent/lease", (HttpRequest request) =>
            request.Headers.Authorization != "Bearer good" ? Results.Unauthorized()
            : Interlocked.Increment(ref _leases) > 2 ? Results.Json(Array.Empty<object>())
            : Results.Json(new[] { new { messageId = _messageId, endpointId = _endpointId, payload = new { rows = new[] { new { fields = new Dictionary<string, string> { ["Part"] = "AB-1" } } } } } }));
        app.MapPost("/agent/messages/{id}/complete", (Guid id, RelayCompleteRequest body) =>
        {
            _completed.Enqueue((id, body.Success));
            return Results.Ok();
        });
    });

    private RelayAgentService StartAgent(string url, string token)
    {
        var agent = new RelayAgentService((jobId, payload, _) => { _printed.Enqueue((jobId, payload)); return Task.CompletedTask; });
        // A one-second poll interval keeps the loop leasing again quickly after a batch smaller
        // than the lease size.
        var settings = new AutomationSettings { Enabled = true, Relay = { PollIntervalSeconds = 1 } };
        settings.WatchJobs.Add(new WatchFolderJob { Id = "job-1", RelayEndpointId = _endpointId });
        agent.Start(settings, new RelayAgentCredential(url, Guid.NewGuid(), Guid.NewGuid(), token, DateTime.UtcNow));
        return agent;
    }

    [Fact]
    public async Task LeasedMessagePrintsOnceAndIsCompletedEachTime()
    {
        var (app, url) = await StartRelayAsync();
        await using var _ = app;
        using (StartAgent(url, "good"))
        {
            await LocalServer.WaitUntil(() => _completed.Count == 2);
        }

        // Two leases produce only one print, because the repeated message id is not printed again.
        // Both completions still report success for that id.
        var (jobId, payload) = Assert.Single(_printed);
        Assert.Equal("job-1", jobId);
        Assert.Equal("AB-1", Assert.Single(payload.Rows).Fields["Part"]);
        Assert.All(_completed, c => Assert.Equal((_messageId, true), c));
    }

    [Fact]
    public async Task RejectedTokenLeavesTheAgentUnauthorized()
    {
        var (app, url) = await StartRelayAsync();
        await using var _ = app;
        using (StartAgent(url, "revoked"))
        {
            // A 401 from lease moves the agent to Unauthorized, and RelayAgentStatus.TryRead
            // reports that state. The loop then waits SlowRetry instead of backing off.
            await LocalServer.WaitUntil(() => RelayAgentStatus.TryRead()?.State == RelayAgentState.Unauthorized);
        }

        Assert.Empty(_printed);
    }
}
