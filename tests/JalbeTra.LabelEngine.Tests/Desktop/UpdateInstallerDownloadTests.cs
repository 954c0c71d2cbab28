using System.Security.Cryptography;
using JalbeTra.LabelEngine.App.Updates;
using JalbeTra.LabelEngine.Tests.App;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace JalbeTra.LabelEngine.Tests.Desktop;

public sealed class UpdateInstallerDownloadTests
{
    private static readonly byte[] Installer = "MZ not really an installer"u8.ToArray();

    [Theory]
    [InlineData(true, InstallerDownloadOutcome.Success)]
    [InlineData(false, InstallerDownloadOutcome.HashMismatch)]
    public async Task InstallerIsKeptOnlyWhenItsSha256MatchesTheRelease(bool hashMatches, InstallerDownloadOutcome expected)
    {
        var (server, url) = await LocalServer.StartAsync(a => a.MapGet("/setup.exe", () => Results.Bytes(Installer)));
        await using var _ = server;

        var release = new ProductReleaseInfo
        {
            Version = "test-" + Guid.NewGuid().ToString("N"),
            InstallerUrl = url + "/setup.exe",
            InstallerSha256 = hashMatches ? Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant() : new string('0', 64)
        };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        var result = await UpdateCheckService.DownloadInstallerAsync(release, null, timeout.Token);

        var tempPath = Path.Combine(Path.GetTempPath(), $"LabelEngine-Setup-{release.Version}.exe");
        Assert.Equal(expected, result.Outcome);
        Assert.Equal(hashMatches, File.Exists(tempPath));
        Assert.Equal(hashMatches ? tempPath : null, result.FilePath);
        File.Delete(tempPath);
    }
}
