/*
 * Starts the embedded print API on a free loopback port and checks which requests reach the job
 * handler. StartAsync records every handler call in a list, so a test can tell a handled request
 * from one refused before the handler. Each test disposes the service with await using so the port
 * is released.
 */
using System.Net;
using System.Text;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Tests.App;

/// <summary>
/// Membership in the settings-directory collection keeps these tests from running alongside the
/// others in it.
/// </summary>
[Collection(SettingsDirectoryCollection.Name)]
public sealed class EmbeddedPrintApiTests
{
    /// <summary>
    /// One row with a Part field and two copies; the lower-case JSON names bind to Rows, Fields and
    /// Copies, as the asserts show.
    /// </summary>
    private const string OneRow = """{"rows":[{"fields":{"Part":"AB-1"},"copies":2}]}""";

    private static async Task<(EmbeddedPrintApiService Api, HttpClient Client, List<(string JobId, ApiPrintJobRequest Body)> Calls)> StartAsync()
    {
        var calls = new List<(string, ApiPrintJobRequest)>();
        var url = $"http://127.0.0.1:{LocalServer.FreePort()}";
        var api = new EmbeddedPrintApiService();
        await api.StartAsync(new ApiListenerSettings { Enabled = true, Url = url, ApiKey = "secret" },
            (jobId, body, _) => { calls.Add((jobId, body)); return Task.CompletedTask; });
        return (api, new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(10) }, calls);
    }

    private static HttpRequestMessage Post(string? key, string json)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/print-jobs/Shipping") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        // A null key sends no header at all, which the refusal theory uses as its missing-key
        // case.
        if (key is not null) request.Headers.Add("X-LabelEngine-ApiKey", key);
        return request;
    }

    [Fact]
    public async Task PrintRequestWithKeyReachesTheJobHandler()
    {
        var (api, client, calls) = await StartAsync();
        await using var _ = api;

        // The health route answers a request that carries no key header.
        Assert.Contains("\"ok\"", await client.GetStringAsync("/health"));
        var response = await client.SendAsync(Post("secret", OneRow));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var (jobId, body) = Assert.Single(calls);
        Assert.Equal("Shipping", jobId);
        var row = Assert.Single(body.Rows);
        Assert.Equal("AB-1", row.Fields["Part"]);
        Assert.Equal(2, row.Copies);
    }

    [Fact]
    public async Task ListenerThatCouldNotStartIsNotRunningAndStartsOnceThePortIsFree()
    {
        var port = LocalServer.FreePort();
        var settings = new ApiListenerSettings { Enabled = true, Url = $"http://127.0.0.1:{port}", ApiKey = "secret" };
        await using var api = new EmbeddedPrintApiService();
        // Holding the port with a raw listener makes the first start fail with an
        // IOException-derived error and leaves IsRunning false. After Stop, the same service
        // object must start successfully.
        var taken = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port);
        taken.Start();

        await Assert.ThrowsAnyAsync<IOException>(() => api.StartAsync(settings, (_, _, _) => Task.CompletedTask));
        Assert.False(api.IsRunning);

        taken.Stop();
        await api.StartAsync(settings, (_, _, _) => Task.CompletedTask);
        Assert.True(api.IsRunning);
    }

    /// <summary>
    /// A missing or wrong key gives Unauthorized, and an empty rows array with the right key gives
    /// BadRequest. In every case the handler list must stay empty.
    /// </summary>
    [Theory]
    [InlineData(null, OneRow, HttpStatusCode.Unauthorized)]
    [InlineData("wrong", OneRow, HttpStatusCode.Unauthorized)]
    [InlineData("secret", """{"rows":[]}""", HttpStatusCode.BadRequest)]
    public async Task RefusedRequestsNeverReachTheHandler(string? key, string json, HttpStatusCode expected)
    {
        var (api, client, calls) = await StartAsync();
        await using var _ = api;

        Assert.Equal(expected, (await client.SendAsync(Post(key, json))).StatusCode);
        Assert.Empty(calls);
    }
}
