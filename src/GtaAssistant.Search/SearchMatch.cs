/*
 * Holds one match; text hits set LineNumber, binary hits set ByteOffset.
 */
namespace GtaAssistant.Search;

public sealed record SearchMatch(
    int? LineNumber,
    string Line,
    int Column,
    long? ByteOffset = null,
    IReadOnlyList<string>? ContextBefore = null,
    IReadOnlyList<string>? ContextAfter = null);
