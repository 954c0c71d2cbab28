using System.Security.Cryptography;
using JalbeTra.LabelEngine.App.Updates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace JalbeTra.LabelEngine.Tests.Desktop;

public class UpdateInstallerDownloadTests
{
    private static readonly byte[] Installer = "MZ not really an installer"u8.ToArray();

    [Theory]
    [InlineData(true, InstallerDownloadOutcome.Success)]
    [InlineData(false, InstallerDownloadOutcome.HashMismatch)]
    public async Task The_installer_is_kept_only_when_its_SHA256_matches_the_release(bool hashMatches, InstallerDownloadOutcome expected)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapGet("/setup.exe", () => Results.Bytes(Installer));
        await server.StartAsync();

        var release = new ProductReleaseInfo
        {
            Version = "test-" + Guid.NewGuid().ToString("N"),
            InstallerUrl = server.Urls.First() + "/setup.exe",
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
