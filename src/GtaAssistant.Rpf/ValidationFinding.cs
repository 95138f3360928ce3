/*
 * One problem RpfValidator found: how serious it is, a stable code, a message and the entry it is
 * about (null for the archive as a whole).
 */
namespace GtaAssistant.Rpf;

public sealed record ValidationFinding(ValidationSeverity Severity, string Code, string Message, string? EntryPath);
