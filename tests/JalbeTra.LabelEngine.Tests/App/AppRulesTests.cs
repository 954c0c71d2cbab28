/*
 * Checks two app rules without a running app: how the watch-folder file mover disposes of a
 * finished input file, and where the sheet layout puts a label in its grid. The mover test works
 * in a fresh temporary folder that the finally block deletes even when an assert fails. The layout
 * test feeds two label widths through SheetLayoutMath.Compute and CellOrigin.
 */
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.App.Relay;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Tests.App;

public sealed class AppRulesTests
{
    [Fact]
    public void FileMoverArchivesDeletesOrFilesWithErrorReport()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var job = new WatchFolderJob { WatchFolder = folder };
            // Drop writes a one-character file so each mover call has a real file to move, and
            // returns its full path.
            string Drop(string name) { var p = Path.Combine(folder, name); File.WriteAllText(p, "x"); return p; }

            WatchFolderFileMover.MoveToProcessed(job, Drop("ok.csv"));
            WatchFolderFileMover.MoveToError(job, Drop("bad.csv"), new InvalidOperationException("no template"));
            // A second job over the same folder with DeleteAfterPrint removes the file instead of
            // archiving it, which is why Processed ends with only the ok file.
            WatchFolderFileMover.MoveToProcessed(new WatchFolderJob { WatchFolder = folder, DeleteAfterPrint = true }, Drop("gone.csv"));

            // The watch folder ends empty. Processed holds the ok file under an ok_ prefix, and
            // Error holds the renamed bad file plus a .error.txt report that carries the exception
            // message.
            Assert.Empty(Directory.GetFiles(folder));
            Assert.StartsWith("ok_", Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(folder, "Processed")))));
            var report = Assert.Single(Directory.GetFiles(Path.Combine(folder, "Error"), "*.error.txt"));
            Assert.Contains("no template", File.ReadAllText(report));
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "Error"), "bad_*.csv"));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Theory]
    [InlineData(3.5, 2.5, true, 0.125, 4.375, 5.5)]
    [InlineData(4.0, 2.5, false, 0, 4.75, 5.5)]
    public void SheetGridIsCenteredInTheUsableArea(double width, double height, bool fits, double offsetX, double cellX, double cellY)
    {
        // Letter, 2 x 4, half-inch margins: 7.5 x 10 in usable.
        var page = new PageSetup { ColumnGapIn = 0.25 };
        var layout = SheetLayoutMath.Compute(page, width, height);

        Assert.Equal(fits, layout.Fits);
        Assert.Equal(offsetX, layout.CenterOffsetXIn, 6);
        // Column 1 and row 2 are zero-based. For a 3.5 in label, two columns take 3.5 + 0.25 + 3.5
        // = 7.25 in, which leaves 0.25 in, so the offset is 0.125 and x = 0.5 + 0.125 + 3.5 + 0.25
        // = 4.375. At 4.0 in, 8.25 in does not fit, so the offset is 0 and x = 0.5 + 4 + 0.25 =
        // 4.75. In both cases y = 0.5 + 2 × 2.5 = 5.5.
        Assert.Equal((cellX, cellY), SheetLayoutMath.CellOrigin(page, layout, 1, 2, width, height));
    }
}

/// <summary>
/// The journal file is AppPaths.RelayJournalPath under the settings directory, so these tests join
/// the collection that runs such tests one at a time and cleans up afterwards.
/// </summary>
[Collection(SettingsDirectoryCollection.Name)]
public sealed class RelayJournalTests
{
    [Fact]
    public void JournalOutcomeSurvivesReload()
    {
        var done = Guid.NewGuid();
        var interrupted = Guid.NewGuid();
        var journal = RelayDeliveryJournal.Load();
        journal.MarkProcessing(done);
        journal.MarkFinished(done, false, "printer offline");
        journal.MarkProcessing(interrupted);

        // A second Load reads the journal back from disk. That proves each mark was persisted: a
        // finished failure keeps its result text, an entry only marked Processing stays
        // Processing, and an unknown id gives null.
        var reloaded = RelayDeliveryJournal.Load();
        Assert.Equal(RelayDeliveryJournal.EntryState.Failed, reloaded.Get(done)!.State);
        Assert.Equal("printer offline", reloaded.Get(done)!.Result);
        Assert.Equal(RelayDeliveryJournal.EntryState.Processing, reloaded.Get(interrupted)!.State);
        Assert.Null(reloaded.Get(Guid.NewGuid()));
    }

    [Fact]
    public void UnreadableJournalStartsEmptyAndIsLoggedAsAnError()
    {
        Directory.CreateDirectory(AppPaths.SettingsDirectory);
        File.WriteAllText(AppPaths.RelayJournalPath, "not json");

        Assert.Null(RelayDeliveryJournal.Load().Get(Guid.NewGuid()));
        // Unreadable JSON does not make Load throw. It returns an empty journal and writes an
        // Error entry to the automation log.
        Assert.Contains(AutomationLogService.GetSnapshot(), e =>
            e.Level == AutomationLogLevel.Error && e.Message.StartsWith("Cloud Relay delivery journal could not be read"));
    }
}
