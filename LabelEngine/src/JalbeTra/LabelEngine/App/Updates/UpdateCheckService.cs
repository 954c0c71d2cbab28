using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using JalbeTra.LabelEngine.App.Licensing;

namespace JalbeTra.LabelEngine.App.Updates;

public sealed class UpdateCheckResult
{
    public required ProductReleaseInfo Release { get; init; }
    public UpdateUrgency Urgency { get; init; }

    // Null = the license covers this update; non-null = the available update is out of
    // this license's reach, with the reason to show instead of a Download button.
    public string? NotEntitledReason { get; init; }
}

public sealed class ProductReleaseInfo
{
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "";
    public bool IsRequired { get; set; }
    public string? MinimumSupportedVersion { get; set; }
    public string InstallerUrl { get; set; } = "";
    public string? InstallerSha256 { get; set; }
    public string? ReleaseNotesUrl { get; set; }
    public string? ReleaseNotes { get; set; }
    public DateTime PublishedAtUtc { get; set; }
}

public static class UpdateJson
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON fill these PascalCase properties.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

public sealed class InstallerDownloadResult
{
    public required InstallerDownloadOutcome Outcome { get; init; }
    public string? FilePath { get; init; }
    public string? ErrorMessage { get; init; }
}

// The manifest fetch is the only part of the update check that reaches the server;
// the license itself is checked locally and is never part of this HTTP call.
public static class UpdateCheckService
{
    private const string ProductCode = "LabelEngine";
    private const string Channel = "Stable";

    /// <summary>
    /// One shared client serves both the manifest check and the installer download, and the timeout
    /// applies to each request.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private const string LatestReleaseUrl = "https://api.jalbetra.com/api/ProductRelease/latest";

    public static async Task<UpdateCheckResult?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var url = $"{LatestReleaseUrl}?productCode={Uri.EscapeDataString(ProductCode)}&channel={Uri.EscapeDataString(Channel)}";

        // Network errors, timeouts and malformed JSON are not caught here and reach the caller.
        // Only HTTP status codes and empty payloads become null.
        using var response = await HttpClient.GetAsync(url, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null; // no release published for this channel yet - nothing to offer
        if (!response.IsSuccessStatusCode)
            return null;

        var release = await response.Content.ReadFromJsonAsync<ProductReleaseInfo>(UpdateJson.Options, ct);
        if (release is null || string.IsNullOrWhiteSpace(release.Version))
            return null;

        if (!IsNewerThanCurrent(release.Version))
            return null;

        var urgency = release.IsRequired || IsCurrentBelowMinimum(release.MinimumSupportedVersion)
            ? UpdateUrgency.Required
            : UpdateUrgency.Optional;

        return new UpdateCheckResult { Release = release, Urgency = urgency, NotEntitledReason = DescribeNotEntitled(release) };
    }

    // Returns null when the valid local license covers the release; otherwise the reason
    // (major version beyond the license, or released after support ended) to show.
    private static string? DescribeNotEntitled(ProductReleaseInfo release)
    {
        var status = global::LabelEngine.App.Licensing.Status;
        // With no valid license or no entitlement, nothing is flagged and the Download button
        // stays available.
        if (!status.IsValid || status.Entitlement is not { } entitlement) return null;

        // If the release version doesn't parse, the major-version check is skipped and only the
        // date check applies.
        if (Version.TryParse(NormalizeForParse(release.Version), out var releaseVersion) &&
            entitlement.MaxMajorVersion is { } maxMajorObj && releaseVersion.Major > maxMajorObj)
        {
            return $"Version {release.Version} is a major upgrade, which isn't included in your license. " +
                   "Renew updates and support to upgrade.";
        }

        if (entitlement.SupportExpiresAtUtc is { } expires &&
            new DateTimeOffset(DateTime.SpecifyKind(release.PublishedAtUtc, DateTimeKind.Utc)) > expires)
        {
            return $"This version was released after your updates and support ended on {expires.ToLocalTime():d}. " +
                   "Renew to install it; your current version keeps working.";
        }

        return null;
    }

    private static bool IsNewerThanCurrent(string remoteVersion)
    {
        // If either version doesn't parse, no update is offered, so a malformed manifest never
        // prompts the user.
        if (!Version.TryParse(NormalizeForParse(remoteVersion), out var remote)) return false;
        if (!Version.TryParse(NormalizeForParse(AppVersionInfo.DisplayVersion), out var current)) return false;
        return remote > current;
    }

    private static bool IsCurrentBelowMinimum(string? minimumVersion)
    {
        // A missing or unparseable minimum never forces a required update.
        if (string.IsNullOrWhiteSpace(minimumVersion)) return false;
        if (!Version.TryParse(NormalizeForParse(minimumVersion), out var minimum)) return false;
        if (!Version.TryParse(NormalizeForParse(AppVersionInfo.DisplayVersion), out var current)) return false;
        return current < minimum;
    }

    private static string NormalizeForParse(string version)
    {
        // Strip a leading "v" (common tag style) and pad to major.minor.build.revision
        // so Version.TryParse doesn't reject "2" or "v2".
        version = version.Trim().TrimStart('v', 'V');
        var dotCount = version.Count(c => c == '.') + 1;
        return dotCount < 4 ? version + string.Concat(Enumerable.Repeat(".0", 4 - dotCount)) : version;
    }

    // Streams the installer to a temp location and, when the manifest carries a SHA256,
    // verifies it before handing the file back - a mismatched hash deletes the file
    // rather than launching it.
    public static async Task<InstallerDownloadResult> DownloadInstallerAsync(
        ProductReleaseInfo release,
        IProgress<double>? progress,
        CancellationToken ct = default)
    {
        // The version comes from the server. Replacing invalid characters keeps it a single file
        // name, so "2.1/beta" becomes "2.1_beta". Re-downloading the same version overwrites the
        // earlier file.
        var tempPath = Path.Combine(Path.GetTempPath(), $"LabelEngine-Setup-{SanitizeForFileName(release.Version)}.exe");

        try
        {
            // Reading headers first lets the body stream to disk instead of buffering the whole
            // installer in memory.
            using var response = await HttpClient.GetAsync(release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                return new InstallerDownloadResult { Outcome = InstallerDownloadOutcome.DownloadFailed, ErrorMessage = $"Server returned {(int)response.StatusCode}." };

            var totalBytes = response.Content.Headers.ContentLength;

            await using var httpStream = await response.Content.ReadAsStreamAsync(ct);
            await using var fileStream = File.Create(tempPath);

            var buffer = new byte[81920];
            long readTotal = 0;
            int read;
            while ((read = await httpStream.ReadAsync(buffer, ct)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                readTotal += read;
                // Progress is reported only when the length is known and positive, which avoids
                // dividing by zero. For example, 40,960 of 81,920 bytes reports 0.5.
                if (totalBytes is > 0)
                    progress?.Report((double)readTotal / totalBytes.Value);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            TryDelete(tempPath);
            return new InstallerDownloadResult { Outcome = InstallerDownloadOutcome.DownloadFailed, ErrorMessage = ex.Message };
        }

        // The streams above are disposed when the try block ends, so the file is closed before it
        // is reopened for hashing. Without a manifest hash, the file is returned unverified.
        if (!string.IsNullOrWhiteSpace(release.InstallerSha256))
        {
            var actual = ComputeSha256(tempPath);
            // ToHexString gives uppercase, so the case-insensitive compare also accepts lowercase
            // manifest hashes.
            if (!string.Equals(actual, release.InstallerSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(tempPath);
                return new InstallerDownloadResult { Outcome = InstallerDownloadOutcome.HashMismatch };
            }
        }

        return new InstallerDownloadResult { Outcome = InstallerDownloadOutcome.Success, FilePath = tempPath };
    }

    // Hands the installer off to run on its own, then shuts the app down - /VERYSILENT
    // skips all installer UI, /NORESTART keeps the installer from triggering a Windows
    // reboot; /DIR pins the reinstall to this running copy's own folder.
    public static void LaunchInstallerAndShutdown(string installerPath)
    {
        var startInfo = new ProcessStartInfo(installerPath) { UseShellExecute = true };
        startInfo.ArgumentList.Add("/VERYSILENT");
        startInfo.ArgumentList.Add("/SUPPRESSMSGBOX");
        startInfo.ArgumentList.Add("/NORESTART");

        var myDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(myDir))
            startInfo.ArgumentList.Add($"/DIR={myDir}");

        Process.Start(startInfo);
        System.Windows.Application.Current.Shutdown();
    }

    private static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
        }
    }

    private static string SanitizeForFileName(string value)
    {
        foreach (var badChar in Path.GetInvalidFileNameChars())
            value = value.Replace(badChar, '_');
        return value;
    }
}
