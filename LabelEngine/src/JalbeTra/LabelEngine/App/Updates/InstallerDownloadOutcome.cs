/*
 * Reports how an installer download ended: success, a hash mismatch, or a failed download.
 */
namespace JalbeTra.LabelEngine.App.Updates;

public enum InstallerDownloadOutcome
{
    Success,
    HashMismatch,
    DownloadFailed
}
