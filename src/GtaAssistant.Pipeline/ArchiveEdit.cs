namespace GtaAssistant.Pipeline;

/// <summary>A requested edit to the global archive: either ADD/REPLACE a logical path (loose bytes from <see cref="SourceFile"/>) or DELETE one.</summary>
public sealed record ArchiveEdit(string LogicalPath, string? SourceFile = null, bool Delete = false);
