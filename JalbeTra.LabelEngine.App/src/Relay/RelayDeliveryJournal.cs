/*
 * Keeps an in-memory map of message state, loaded once from a JSON file and rewritten in full on
 * every state change while holding a single lock. Load keeps one entry per message id and starts
 * empty if the file is missing or unreadable. Each write first prunes entries older than seven
 * days, then the oldest beyond 5000, before saving the file.
 */
using System.Text.Json;
using JalbeTra.LabelEngine.App.Automation;

namespace JalbeTra.LabelEngine.App.Relay;

/// <summary>
/// Local, crash-durable record of what the Agent did with each leased message ID (RELAY-MVP
/// "Agent" section: spool before ACK). Consulted before a message touches any endpoint so a
/// message ack-lost in an earlier run — acknowledged and journaled, but never written down by
/// the server — can be ACK'd again without being run a second time.
/// </summary>
public sealed class RelayDeliveryJournal
{
    public enum EntryState
    {
        Processing,
        Succeeded,
        Failed,
    }

    public sealed class Entry
    {
        public Guid MessageId { get; set; }
        public EntryState State { get; set; }
        public string? Result { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    private static readonly TimeSpan Retention = TimeSpan.FromDays(7);
    private const int MaxEntries = 5000;

    private readonly object _lock = new();
    private readonly Dictionary<Guid, Entry> _entries;

    private RelayDeliveryJournal(Dictionary<Guid, Entry> entries) => _entries = entries;

    public static RelayDeliveryJournal Load()
    {
        try
        {
            if (File.Exists(AppPaths.RelayJournalPath))
            {
                // If the file lists a message id more than once, the later entry in the list wins;
                // for example, Processing followed by Succeeded for the same id loads as
                // Succeeded.
                var loaded = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(AppPaths.RelayJournalPath)) ?? [];
                var byMessage = loaded
                    .GroupBy(e => e.MessageId)
                    .ToDictionary(g => g.Key, g => g.Last());
                return new RelayDeliveryJournal(byMessage);
            }
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged and falls through to an empty journal instead of
            // throwing.
            AutomationLogService.Error("Cloud Relay delivery journal could not be read - starting a new one.", ex);
        }

        return new RelayDeliveryJournal([]);
    }

    public Entry? Get(Guid messageId)
    {
        lock (_lock)
            return _entries.TryGetValue(messageId, out var entry) ? entry : null;
    }

    public void MarkProcessing(Guid messageId) => Set(messageId, EntryState.Processing, null);

    public void MarkFinished(Guid messageId, bool success, string result) =>
        Set(messageId, success ? EntryState.Succeeded : EntryState.Failed, result);

    private void Set(Guid messageId, EntryState state, string? result)
    {
        lock (_lock)
        {
            // Replaces any earlier entry for this id with a new object stamped with the current
            // UTC time.
            _entries[messageId] = new Entry
            {
                MessageId = messageId,
                State = state,
                Result = result,
                UpdatedAtUtc = DateTime.UtcNow,
            };

            // Age pruning runs on every write, so stale entries only leave memory and disk when
            // some message changes state.
            var cutoff = DateTime.UtcNow - Retention;
            foreach (var id in _entries.Values.Where(x => x.UpdatedAtUtc < cutoff).Select(x => x.MessageId).ToList())
                _entries.Remove(id);

            // The count cap then drops the entries with the oldest UpdatedAtUtc; for example, 5003
            // entries lose their three oldest, leaving 5000.
            if (_entries.Count > MaxEntries)
            {
                foreach (var id in _entries.Values.OrderBy(x => x.UpdatedAtUtc).Take(_entries.Count - MaxEntries)
                             .Select(x => x.MessageId).ToList())
                    _entries.Remove(id);
            }

            Directory.CreateDirectory(AppPaths.SettingsDirectory);
            // The whole remaining set is written while the lock is still held, so two concurrent
            // Set calls cannot interleave their file writes.
            AtomicFileWriter.WriteAllText(AppPaths.RelayJournalPath, JsonSerializer.Serialize(_entries.Values.ToList()));
        }
    }
}
