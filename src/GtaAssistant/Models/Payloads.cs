/*
 * Message payloads the main window posts to the page. Each is a positional record: its parameter
 * names, camelCase, are the JSON property names the page reads.
 */
namespace Models;

// "modList": one row per mod in the Downloads folder.
internal sealed record ModRow<T1, T2, T3, T4, T5, T6, T7, T8, T9>(
    T1 file, T2 name, T3 kind, T4 targets, T5 description, T6 preview, T7 contested, T8 duplicateOf, T9 enabled);

// "modList": the rows and the archives that could not be read.
internal sealed record ModsResult<T1, T2>(T1 mods, T2 unreadable);

// "modList" when there is no Downloads folder.
internal sealed record ModList<T>(T mods);

// "autoDone": what the automatic install built.
internal sealed record InstallReport<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(
    T1 package, T2 files, T3 bytes, T4 mods, T5 superseded, T6 disabled, T7 skipped, T8 alsoCopiedTo, T9 readme, T10 needsLoader);

// "installDone": the result of a finished job.
internal sealed record DoneEvent<T>(T result);
