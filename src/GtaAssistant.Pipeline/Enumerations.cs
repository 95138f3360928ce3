/*
 * Declares two enums: five input kinds and three conflict-resolution strategies.
 */
namespace GtaAssistant.Pipeline;

public enum InputKind
{
    Missing,
    Folder,
    RpfArchive,
    GeneralArchive,
    PlainFile,
}

public enum ConflictStrategy
{
    NewestDownload,
    OldestDownload,
    ByName,
}
