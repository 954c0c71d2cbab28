/*
 * Checks that the folder watch service hands a dropped CSV to its handler together with the job it
 * came from, and ignores a file of another kind. The handler enqueues into a concurrent queue
 * because it can be called off the test thread.
 */
using System.Collections.Concurrent;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Tests.App;

public sealed class FolderWatchTests
{
    [Fact]
    public async Task DroppedCsvReachesTheHandlerAndOtherFilesDoNot()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var job = new WatchFolderJob { WatchFolder = folder };
            var seen = new ConcurrentQueue<(WatchFolderJob Job, string Path)>();
            using var watch = new FolderWatchAutomationService((j, path) => { seen.Enqueue((j, path)); return Task.CompletedTask; });
            watch.Start(new AutomationSettings { Enabled = true, WatchJobs = { job } });

            File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");
            var csv = Path.Combine(folder, "labels.csv");
            File.WriteAllText(csv, "Part\nAB-1\n");

            await LocalServer.WaitUntil(() => !seen.IsEmpty);
            // The readiness wait is the same for both files, so a second one would have arrived by now.
            await Task.Delay(1500);
            // Assert.Same proves the handler receives the very job instance passed in the
            // settings.
            var (handledJob, handledPath) = Assert.Single(seen);
            Assert.Same(job, handledJob);
            Assert.Equal(csv, handledPath);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
