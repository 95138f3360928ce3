/*
 * The program's own errors: a message for the user plus where it happened (the file, the offset in
 * it) and what the user can do about it. Parse and unsupported-format errors derive from it.
 */
namespace GtaAssistant.Core;

public class GtaAssistantException : Exception
{
    public GtaAssistantException(string message)
        : base(message)
    {
    }

    public GtaAssistantException(string message, Exception inner)
        : base(message, inner)
    {
    }

    /// <summary>The file or archive the error is about, when known.</summary>
    public string? SourceName { get; init; }

    /// <summary>What the user can do about it, when there is something.</summary>
    public string? Remedy { get; init; }

    /// <summary>The byte offset in <see cref="SourceName"/> where the problem was found.</summary>
    public long? Offset { get; init; }
}

/// <summary>The bytes do not form what their format requires (truncated, corrupt or not that format).</summary>
public class RpfParseException : GtaAssistantException
{
    public RpfParseException(string message)
        : base(message)
    {
    }

    public RpfParseException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>The data is well formed but uses something this program cannot handle (e.g. missing keys).</summary>
public class RpfUnsupportedException : GtaAssistantException
{
    public RpfUnsupportedException(string message)
        : base(message)
    {
    }
}
