/*
 * Hosts an in-process HTTP listener that accepts print jobs, keeps bearer tokens per named
 * connection in a static cache, and watches folders for files that feed automation jobs.
 * EmbeddedPrintApiService builds a Kestrel app from ApiListenerSettings. It passes each POST
 * through key, IP, HTTPS, mode and size checks, then hands the job to the caller's
 * processPrintJobAsync delegate. EpicorAuthService refreshes a connection's token under a per-name
 * semaphore, so concurrent callers share one request. FolderWatchAutomationService turns watcher
 * events and files already present into background tasks. Each task waits for its file to settle
 * before calling the supplied processing delegate.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;

using JalbeTra.LabelEngine.Core;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;

namespace JalbeTra.LabelEngine.App.Automation
{
    /// <summary>
    /// Holds at most one WebApplication at a time. A non-null _app is the running state, and
    /// StopAsync or DisposeAsync tear it down.
    /// </summary>
    public sealed class EmbeddedPrintApiService : IAsyncDisposable
    {
        private WebApplication? _app;

        public bool IsRunning => _app != null;

        /// <summary>
        /// Returns without effect when a listener already exists or settings.Enabled is false.
        /// Otherwise it validates the URL and key configuration before building anything, so a
        /// misconfiguration throws InvalidOperationException here rather than showing up per
        /// request.
        /// </summary>
        public async Task StartAsync(ApiListenerSettings settings, Func<string, ApiPrintJobRequest, CancellationToken, Task> processPrintJobAsync, CancellationToken ct = default)
        {
            if (_app != null)
            {
                return;
            }

            if (!settings.Enabled)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(settings.Url))
            {
                throw new InvalidOperationException("API Listener URL is empty.");
            }

            if (settings.RequireApiKey && string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                throw new InvalidOperationException("API Listener requires an API key, but none is configured.");
            }

            ApiRequestLogService.Info($"API listener starting. Url={settings.Url}, mode={settings.BindMode}");

            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(settings.Url);
            builder.WebHost.ConfigureKestrel(options =>
            {
                // Kestrel enforces this body limit itself. For MaxRequestBodyKb 256 the limit is
                // 262144 bytes. The long literal makes the multiplication run in long.
                options.Limits.MaxRequestBodySize = settings.MaxRequestBodyKb * 1024L;
            });

            WebApplication app = builder.Build();

            // The /health and /ready endpoints skip the key and IP checks. Any client that reaches
            // the URL can read them, including whether a key is required and the size limit.
            app.MapGet("/health", () => Results.Ok(new { status = "ok", product = "LabelEngine" }));

            app.MapGet("/ready", () => Results.Ok(new { status = "ready", apiKeyRequired = settings.RequireApiKey, maxRequestBodyKb = settings.MaxRequestBodyKb }));

            // Minimal API binding takes jobId from the route and reads the JSON body into
            // ApiPrintJobRequest before this handler runs.
            app.MapPost("/api/print-jobs/{jobId}", async (string jobId, HttpContext httpContext, HttpRequest request, ApiPrintJobRequest body, CancellationToken requestCt) =>
            {
                string remoteIp = httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                // Null-conditional access lets this log line run even when the body bound to null.
                ApiRequestLogService.Info($"POST received. jobId={jobId}, remoteIp={remoteIp}, rows={body?.Rows?.Count ?? 0}, contentLenth={request.ContentLength}");
                try
                {
                    // The checks run in a fixed order: key (401), allowlist (403), forwarded HTTPS
                    // in PublicAdvanced mode (400), mode/key consistency, declared size (400),
                    // then empty rows (400). Reordering them changes which status a client sees
                    // when several checks fail.
                    if (!ApiKeyIsValid(settings, request))
                    {
                        ApiRequestLogService.Warn($"POST rejected by API key. jobId={jobId}, remoteIp={remoteIp}");
                        return Results.Unauthorized();
                    }

                    if (!RemoteIpIsAllowed(settings, httpContext))
                    {
                        ApiRequestLogService.Warn($"POST rejected by IP allowlist. jobId={jobId}, remoteIp={remoteIp}");
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    }

                    if (settings.BindMode == ApiListenerBindMode.PublicAdvanced && settings.RequireForwardedHttps && !RequestLooksHttps(request))
                    {
                        ApiRequestLogService.Warn($"POST rejected because HTTPS/forwarded HTTPS is required. jobId={jobId}, remoteIp={remoteIp}");
                        return Results.BadRequest("HTTPS is required for public API mode.");
                    }

                    // Lan and PublicAdvanced modes demand a configured key even when StartAsync
                    // accepted RequireApiKey false. The exception thrown here is caught below, so
                    // the client receives the generic 500 problem response.
                    if (settings.BindMode is ApiListenerBindMode.Lan or ApiListenerBindMode.PublicAdvanced)
                    {
                        if (!settings.RequireApiKey || string.IsNullOrWhiteSpace(settings.ApiKey))
                        {
                            ApiRequestLogService.Warn($"POST rejected because Lan/Public API mode requires an API key. jobId={jobId}, remoteIp={remoteIp}");
                            throw new InvalidOperationException("Lan/Public API mode require an API key.");
                        }
                    }

                    // This is a second size check on the declared Content-Length, and a missing
                    // header counts as 0. Example: a limit of 64 KB gives 65536, so a
                    // ContentLength of 70000 returns 400.
                    if ((request.ContentLength ?? 0) > settings.MaxRequestBodyKb * 1024)
                    {
                        ApiRequestLogService.Warn($"POST rejected by size limit. jobId={jobId}, remoteIp={remoteIp}, contentLength={request.ContentLength}, limitKb={settings.MaxRequestBodyKb}");
                        return Results.BadRequest("Request body is too large.");
                    }

                    if (body.Rows.Count == 0)
                    {
                        ApiRequestLogService.Warn($"POST rejected because body contained no rows. jobId={jobId}, remoteIp={remoteIp}");
                        return Results.BadRequest("Request must contain at least one row.");
                    }

                    // The request's cancellation token is passed on, so the delegate can observe a
                    // client disconnect.
                    await processPrintJobAsync(jobId, body, requestCt);
                    ApiRequestLogService.Info($"POST processed successfully. jobId={jobId}, remoteIp={remoteIp}, rows={body.Rows.Count}");

                    return Results.Ok(new { status = "processed", jobId, rows = body.Rows.Count });
                }
                catch (Exception ex)
                {
                    // Every exception from the checks or the delegate, cancellation included, is
                    // logged with its details. The client gets only a fixed 500 message.
                    ApiRequestLogService.Error($"POST failed. jobId={jobId}, remoteIp={remoteIp}, rows={body?.Rows?.Count ?? 0}", ex);
                    return Results.Problem("The request was received but LabelEngine failed to process it.", statusCode: StatusCodes.Status500InternalServerError, title: "Print job Failed.");
                }
            });

            // _app is assigned before StartAsync, so a second call while this one starts returns
            // early. A failed start (a port in use) clears it again, so IsRunning reports false
            // and a later StartAsync call tries again.
            _app = app;

            try
            {
                await _app.StartAsync(ct);
            }
            catch
            {
                // Clearing the field before disposal keeps IsRunning false, and a later StartAsync
                // can build a fresh app.
                _app = null;
                await app.DisposeAsync();
                throw;
            }
            ApiRequestLogService.Info($"API listener started. Url={settings.Url}");
        }

        /// <summary>
        /// Stops the host, then disposes it, then clears _app. If StopAsync throws, _app stays set,
        /// so a later call tries again.
        /// </summary>
        public async Task StopAsync(CancellationToken ct = default)
        {
            if (_app == null)
            {
                return;
            }

            await _app.StopAsync(ct);
            await _app.DisposeAsync();
            _app = null;
            ApiRequestLogService.Info("API listener stopped.");
        }

        public async ValueTask DisposeAsync()
        {
            // Passes no token. Disposing a service that is already stopped returns at the null
            // check.
            await StopAsync();
        }

        /// <summary>
        /// With RequireApiKey false every request passes. Otherwise the X-LabelEngine-ApiKey header
        /// must be present. Repeated header values are joined with commas by StringValues.ToString,
        /// so they would not equal a single configured key.
        /// </summary>
        private static bool ApiKeyIsValid(ApiListenerSettings settings, HttpRequest request)
        {
            if (!settings.RequireApiKey)
            {
                return true;
            }

            if (!request.Headers.TryGetValue("X-LabelEngine-ApiKey", out StringValues values))
            {
                return false;
            }

            string provided = values.ToString();
            return FixedTimeEquals(provided, settings.ApiKey);
        }

        /// <summary>
        /// Compares the UTF-8 bytes with CryptographicOperations.FixedTimeEquals, so the time taken
        /// does not depend on where equal-length keys first differ. Unequal lengths return false at
        /// once.
        /// </summary>
        private static bool FixedTimeEquals(string provided, string expected)
        {
            byte[] leftBytes = Encoding.UTF8.GetBytes(provided);
            byte[] rightBytes = Encoding.UTF8.GetBytes(expected);

            if (leftBytes.Length != rightBytes.Length)
            {
                return false;
            }

            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }

        private static bool RemoteIpIsAllowed(ApiListenerSettings settings, HttpContext context)
        {
            if (settings.AllowedIpAddresses.Count == 0)
            {
                return true;
            }

            string? remoteIp = context.Connection.RemoteIpAddress?.ToString();
            if (string.IsNullOrWhiteSpace(remoteIp))
            {
                return false;
            }

            return settings.AllowedIpAddresses.Any(x => string.Equals(x.Trim(), remoteIp, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Accepts a direct TLS connection, or an X-Forwarded-Proto header equal to "https" in any
        /// case. A combined value such as "https,http" does not match.
        /// </summary>
        private static bool RequestLooksHttps(HttpRequest request)
        {
            if (request.IsHttps)
            {
                return true;
            }

            if (request.Headers.TryGetValue("X-Forwarded-Proto", out StringValues values)
                && string.Equals(values.ToString(), "https", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Process-wide static state: one cached token and one gate semaphore per connection name, with
    /// names compared case-insensitively.
    /// </summary>
    public static class EpicorAuthService
    {
        /// <summary>
        /// A single shared HttpClient with a 30 second timeout sends every token request.
        /// </summary>
        private static readonly HttpClient HttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, CachedToken> Tokens = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gates are created on first use and never removed, so each connection name keeps its
        /// semaphore for the life of the process.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses a double-checked lookup. The fast path reads the cache without waiting. After the
        /// per-name gate is acquired the cache is checked again, so callers queued behind a refresh
        /// reuse the token it stored instead of sending another request.
        /// </summary>
        public static async Task<string> GetTokenAsync(EpicorConnectionDefinition connection, CancellationToken ct = default)
        {
            if (Tokens.TryGetValue(connection.Name, out CachedToken? cached)
                && DateTime.UtcNow < cached.ExpiresAtUtc)
            {
                return cached.AccessToken;
            }

            SemaphoreSlim gate = Gates.GetOrAdd(connection.Name, _ => new SemaphoreSlim(1, 1));

            await gate.WaitAsync(ct);
            try
            {
                if (Tokens.TryGetValue(connection.Name, out cached)
                    && DateTime.UtcNow < cached.ExpiresAtUtc)
                {
                    return cached.AccessToken;
                }

                using HttpRequestMessage request = new(HttpMethod.Post, connection.TokenUrl);

                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                // The credentials travel as custom username and password request headers.
                // TryAddWithoutValidation skips the header format checks.
                request.Headers.TryAddWithoutValidation("username", connection.ServiceAccount);
                request.Headers.TryAddWithoutValidation("password", connection.ServiceAccountPassword);

                using HttpResponseMessage response = await HttpClient.SendAsync(request, ct);
                string body = await response.Content.ReadAsStringAsync(ct);

                // A non-success status throws with the status code, reason phrase and raw response
                // body in the message.
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Epicor token request for connection '{connection.Name}' failed: {(int)response.StatusCode} {response.ReasonPhrase}\n{body}");
                }

                using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(body);

                // The token property is found case-insensitively. A missing or empty value throws
                // here. GetString itself throws InvalidOperationException when the element is
                // neither a string nor null.
                if (!TryGetPropertyIgnoreCase(document.RootElement, "AccessToken", out System.Text.Json.JsonElement tokenElement) || tokenElement.GetString() is not string accessToken || accessToken.Length == 0)
                {
                    throw new InvalidOperationException($"Epicor token response for connection '{connection.Name}' did not include an AccessToken.");
                }

                // Without an integer ExpiresIn, the token is taken to last 20 minutes (1200
                // seconds).
                int expiresInSeconds = 20 * 60;

                if (TryGetPropertyIgnoreCase(document.RootElement, "ExpiresIn", out System.Text.Json.JsonElement expiresInElement) && expiresInElement.TryGetInt32(out int parsedExpiresIn))
                {
                    expiresInSeconds = parsedExpiresIn;
                }

                // Expiry is set two minutes early, so the cache refreshes before the server stops
                // accepting the token. Example: ExpiresIn 3600 gives now plus 58 minutes, and the
                // default gives now plus 18 minutes. An ExpiresIn of 120 or less gives an expiry
                // already past, so every call fetches a new token.
                CachedToken newToken = new()
                {
                    AccessToken = accessToken,
                    ExpiresAtUtc = DateTime.UtcNow.AddSeconds(expiresInSeconds).AddMinutes(-2)
                };

                Tokens[connection.Name] = newToken;

                return newToken.AccessToken;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Only the cached tokens are cleared and the gates stay. A refresh already in progress can
        /// store its token after the clear.
        /// </summary>
        public static void InvalidateAll()
        {
            Tokens.Clear();
        }

        /// <summary>
        /// Scans the object's properties in order and returns the first whose name matches
        /// case-insensitively. EnumerateObject throws if the element is not a JSON object.
        /// </summary>
        private static bool TryGetPropertyIgnoreCase(System.Text.Json.JsonElement element, string propertyName, out System.Text.Json.JsonElement value)
        {
            foreach (System.Text.Json.JsonProperty property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }

        private sealed class CachedToken
        {
            public required string AccessToken;
            public DateTime ExpiresAtUtc;
        }
    }

    /// <summary>
    /// Turns each enabled watch job into a FileSystemWatcher and runs the processing delegate on
    /// the thread pool, at most once at a time per path.
    /// </summary>
    public sealed class FolderWatchAutomationService : IDisposable
    {
        private readonly Func<WatchFolderJob, string, Task> _processFileAsync;

        private readonly List<FileSystemWatcher> _watchers;

        /// <summary>
        /// Holds the paths that are waiting or being processed. Only the keys matter and the byte
        /// value carries nothing. Comparison ignores case.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _queuedFiles;

        /// <summary>
        /// One token serves the service's lifetime and only Dispose cancels it. Stop leaves it
        /// alone, so readiness waits already under way continue across a restart.
        /// </summary>
        private readonly CancellationTokenSource _cts;

        public FolderWatchAutomationService(Func<WatchFolderJob, string, Task> processFileAsync)
        {
            _processFileAsync = processFileAsync;
            _watchers = new List<FileSystemWatcher>();
            _queuedFiles = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            _cts = new CancellationTokenSource();
        }

        public void Start(AutomationSettings settings)
        {
            // Calling Stop first means a repeated Start replaces the watchers instead of adding to
            // them. A failure in one job is logged, and the loop goes on to the next job.
            Stop();

            if (!settings.Enabled)
            {
                return;
            }

            foreach (WatchFolderJob job in settings.WatchJobs.Where(x => x.Enabled))
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(job.WatchFolder))
                    {
                        if (!job.RelayEndpointId.HasValue)
                        {
                            // Neither a watch folder nor a relay endpoint - nothing to do.
                            AutomationLogService.Warning("Job has no watch folder configured - skipping.", job.Name, null);
                        }
                        // Otherwise the job is fed by a relay subscription - no FileSystemWatcher.
                        continue;
                    }

                    if (!Directory.Exists(job.WatchFolder))
                    {
                        // A missing watch folder is created so that the watcher can attach to it.
                        Directory.CreateDirectory(job.WatchFolder);
                    }

                    // An empty FilePattern falls back to *.csv. The same pattern filters both the
                    // watcher and the initial scan.
                    string pattern = string.IsNullOrWhiteSpace(job.FilePattern) ? "*.csv" : job.FilePattern;

                    FileSystemWatcher watcher = new(job.WatchFolder)
                    {
                        Filter = pattern,
                        IncludeSubdirectories = false,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                    };

                    // Only Created and Renamed events queue work. A file renamed into the pattern
                    // is queued under its new path.
                    watcher.Created += (_, e) => QueueFile(job, e.FullPath);
                    watcher.Renamed += (_, e) => QueueFile(job, e.FullPath);
                    watcher.Error += (_, e) => AutomationLogService.Error("FileSystemWatcher error.", e.GetException(), job.Name, job.WatchFolder);

                    // Events are enabled before the folder is listed, so a file arriving during
                    // the scan may be reported twice. The _queuedFiles claim drops the second
                    // report while the first is still pending.
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);

                    // Also process files that are already in the folder at startup.
                    string[] existing = Directory.GetFiles(job.WatchFolder, pattern);
                    AutomationLogService.Info($"Watching '{job.WatchFolder}' (filter: {pattern}). {existing.Length} existing file(s) found.", job.Name, null);
                    foreach (string file in existing)
                    {
                        QueueFile(job, file);
                    }
                }
                catch (Exception ex)
                {
                    AutomationLogService.Error($"Failed to start watching for this job.", ex, job.Name, job.WatchFolder);
                }
            }
        }

        public void Stop()
        {
            // Disposes every watcher and empties the list. Background tasks already started keep
            // running.
            foreach (FileSystemWatcher watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }

            _watchers.Clear();
        }

        private void QueueFile(WatchFolderJob job, string path)
        {
            // Paths that no longer exist are ignored. TryAdd is the atomic claim, so concurrent
            // events for one path start only one task.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            if (!_queuedFiles.TryAdd(path, 0))
            {
                // Already queued and processing.
                return;
            }

            // The task is fire-and-forget. Failures, timeouts included, are logged inside it. The
            // finally releases the path, so a later event for the same file can queue it again.
            _ = Task.Run(async () =>
            {
                try
                {
                    await WaitForFileReadyAsync(path, _cts.Token);
                    await _processFileAsync(job, path);
                }
                catch (Exception ex)
                {
                    AutomationLogService.Error($"Failed to queue automation file: {ex.Message}", ex, job.Name, path);
                }
                finally
                {
                    _queuedFiles.TryRemove(path, out _);
                }
            });
        }

        /// <summary>
        /// Waits until a file is no longer changing and can be opened for reading.
        /// </summary>
        private static async Task WaitForFileReadyAsync(string path, CancellationToken ct)
        {
            long? lastLength = null;
            int stableCount = 0;

            // Polls up to 30 times, 500 ms apart, for about 15 seconds in all. An open with
            // FileShare.None fails while another handle holds the file, and the catch counts that
            // as not ready.
            for (int i = 0; i < 30; i++)
            {
                ct.ThrowIfCancellationRequested();

                try
                {
                    FileInfo info = new(path);

                    using (FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // Readiness needs two successful opens in a row with equal length. The
                        // first open records the length, and an equal second length makes
                        // stableCount 1. Example: lengths 0, 4096, 4096 return on the third poll,
                        // about one second in.
                        if (lastLength == info.Length)
                        {
                            stableCount++;
                        }
                        else
                        {
                            stableCount = 0;
                            lastLength = info.Length;
                        }

                        if (stableCount >= 1)
                        {
                            return;
                        }
                    }
                }
                catch
                {
                    // File is still locked or being written.
                }

                // Task.Delay with the token throws on cancellation, which ends the wait before the
                // next poll.
                await Task.Delay(500, ct);
            }

            // After 30 polls without success, QueueFile's catch logs this IOException and the path
            // is released.
            throw new IOException($"File was not ready for processing: {path}");
        }

        public void Dispose()
        {
            // Cancelling first stops pending readiness waits. Processing already inside
            // _processFileAsync is not given this token.
            _cts.Cancel();
            // Stop follows the cancel, so the watchers are disposed and raise no new events before
            // _cts is disposed.
            Stop();
            _cts.Dispose();
        }
    }
}
