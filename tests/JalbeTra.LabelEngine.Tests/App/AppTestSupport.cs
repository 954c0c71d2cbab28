using System.Net;
using System.Net.Sockets;
using JalbeTra.LabelEngine.App;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace JalbeTra.LabelEngine.Tests.App;

/// <summary>Tests that make the code write under AppPaths.SettingsDirectory run one at a time and share the cleanup.</summary>
[CollectionDefinition(Name)]
public sealed class SettingsDirectoryCollection : ICollectionFixture<SettingsDirectoryCleanup>
{
    public const string Name = "App settings directory";
}

/// <summary>Deletes what the tests added under AppPaths.SettingsDirectory (the folders too, when they were new).</summary>
public sealed class SettingsDirectoryCleanup : IDisposable
{
    private static readonly string Root = AppPaths.SettingsDirectory;
    private static readonly string Parent = Path.GetDirectoryName(Root)!;
    private readonly string[] _before = Entries();
    private readonly bool _rootExisted = Directory.Exists(Root);
    private readonly bool _parentExisted = Directory.Exists(Parent);

    private static string[] Entries() =>
        Directory.Exists(Root) ? Directory.GetFileSystemEntries(Root, "*", SearchOption.AllDirectories) : [];

    public void Dispose()
    {
        // Longest paths first, so a folder's files go before the folder.
        foreach (var path in Entries().Except(_before).OrderByDescending(p => p.Length))
        {
            if (File.Exists(path)) File.Delete(path);
            else Directory.Delete(path);
        }

        if (!_rootExisted && Directory.Exists(Root) && Directory.GetFileSystemEntries(Root).Length == 0) Directory.Delete(Root);
        if (!_parentExisted && Directory.Exists(Parent) && Directory.GetFileSystemEntries(Parent).Length == 0) Directory.Delete(Parent);
    }
}

internal static class LocalServer
{
    /// <summary>A Kestrel app on 127.0.0.1 and a free port, with the routes <paramref name="map"/> adds.</summary>
    public static async Task<(WebApplication App, string Url)> StartAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return (app, app.Urls.First());
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Polls until <paramref name="condition"/> holds, failing after <paramref name="seconds"/>.</summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
            await Task.Delay(50);
        }
    }
}
