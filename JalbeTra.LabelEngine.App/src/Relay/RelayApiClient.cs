using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using JalbeTra.LabelEngine.App.Licensing;

namespace JalbeTra.LabelEngine.App.Relay;

/// <summary>Thrown by <see cref="RelayApiClient"/> when the relay refuses a request, so the caller can distinguish "needs re-pairing" from "try again later".</summary>
public sealed class RelayApiException(HttpStatusCode? statusCode, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;
}

/// <summary>
/// Thin client for the relay's agent endpoints. The agent initiates every connection - the relay never connects to an
/// installation, so no inbound port is needed.
/// </summary>
public sealed class RelayApiClient : IDisposable
{
    public const string DefaultBaseUrl = "https://queue-service.example";

    private readonly HttpClient _http;

    /// <param name="agentToken">
    /// null for the one-shot pairing call (the token doesn't exist yet); a saved token for everything afterwards.
    /// </param>
    public RelayApiClient(string baseUrl, string? agentToken = null)
    {
        // The trailing slash is forced so relative paths like "agent/lease" append to the base
        // path instead of replacing its last segment.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        };

        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LabelEngine", AppVersionInfo.DisplayVersion));

        // Without a token no Authorization header is sent; only pairing is expected to work that
        // way.
        if (!string.IsNullOrEmpty(agentToken))
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", agentToken);
        }
    }

    public async Task<RelayPairResponse> PairAsync(RelayPairRequest request, CancellationToken ct = default)
    {
        var response = await SendAsync<RelayPairResponse>(HttpMethod.Post, "agent/pair", request, ct);

        // Pairing treats an empty body as failure, unlike the list calls, which read it as an
        // empty list.
        return response ?? throw new RelayApiException(null, "Cloud Relay returned an empty pairing response.");
    }

    public async Task<IReadOnlyList<RelayEndpointInfo>> GetEndpointsAsync(CancellationToken ct = default) =>
        await SendAsync<List<RelayEndpointInfo>>(HttpMethod.Get, "agent/endpoints", null, ct) ?? [];

    /// <returns>Messages newly leased to this agent; empty when the queue is idle.</returns>
    public async Task<IReadOnlyList<RelayLeasedMessage>> LeaseAsync(IReadOnlyCollection<Guid> endpointIds, int maxMessages, CancellationToken ct = default) =>
        await SendAsync<List<RelayLeasedMessage>>(HttpMethod.Post, "agent/lease", new RelayLeaseRequest
        {
            EndpointIds = endpointIds.ToList(),
            MaxMessages = maxMessages
        }, ct) ?? [];

    public Task CompleteAsync(Guid messageId, bool success, string? result, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Post, $"agent/messages/{messageId}/complete", new RelayCompleteRequest { Success = success, Result = result }, ct);

    public void Dispose() => _http.Dispose();

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);

        if (body is not null)
        {
            // Serialised by runtime type with web defaults, so property names are camelCase.
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonSerializerOptions.Web);
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Expected at shutdown, not an error - let the caller treat it as a stop signal.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new RelayApiException(null, $"Could not reach the Cloud Relay at {_http.BaseAddress}: {ex.Message}", ex);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var detail = await ReadProblemAsync(response, ct);
                throw new RelayApiException(response.StatusCode, detail);
            }

            // Requesting object means the body is ignored, as CompleteAsync does, even when the
            // relay returns one.
            if (response.StatusCode is HttpStatusCode.NoContent || typeof(T) == typeof(object))
            {
                return default;
            }

            return await response.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web, ct);
        }
    }

    /// <summary>
    /// The relay returns RFC 7807 problem details; fall back to a clean "status reason" line otherwise instead of leaking
    /// a raw response body into the UI.
    /// </summary>
    private static async Task<string> ReadProblemAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var fallback = $"Cloud Relay returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).";

        try
        {
            var content = await response.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(content))
            {
                return fallback;
            }

            // Only a non-blank string "title" is used; any other shape falls back to the status
            // line.
            using var doc = JsonDocument.Parse(content);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("title", out var title) &&
                title.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(title.GetString()))
            {
                return title.GetString()!;
            }
        }
        catch
        {
            // Not JSON (or already consumed) - the status-line fallback is fine.
        }

        return fallback;
    }
}
