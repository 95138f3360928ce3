/*
 * Copies a file aside before it is overwritten. The copy is named <file>.backup-<UTC time>, so the
 * names of one file's backups sort in time order as text (what pruning and restoring rely on).
 */
namespace GtaAssistant.Pipeline;

public static class Backup
{
    /// <summary>Copies <paramref name="path"/> into <paramref name="backupDir"/> (null means
    /// <see cref="AppSettings.BackupDir"/>) and returns the path of the copy.</summary>
    public static string Create(string path, string? backupDir)
    {
        var dir = backupDir ?? AppSettings.BackupDir;
        Directory.CreateDirectory(dir);
        // UTC down to the tick: fixed width, never repeats and never goes back at a clock change.
        var copy = Path.Combine(dir, Path.GetFileName(path) + ".backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"));
        File.Copy(path, copy, true);
        return copy;
    }
}
