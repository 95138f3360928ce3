namespace GtaAssistant.Rpf;

/// <summary>
/// A planned file: a logical path (backslash-separated, no leading backslash, e.g.
/// <c>common\data\default.meta</c>) plus a lazily-executed producer.</summary>
/// <param name="LogicalPath">Archive-internal path.</param>
/// <param name="Read">Returns the file's bytes at build time.</param>
/// <param name="ForceUncompressed">Store the file's bytes without compression.</param>
public sealed record PendingFile(
    string LogicalPath,
    Func<byte[]> Read,
    bool ForceUncompressed = false);
