/*
 * Declares enums for overwrite handling, compression mode, archive encryption and validation
 * severity.
 */
using GtaAssistant.Core;
using GtaAssistant.Rpf.Crypto;

namespace GtaAssistant.Rpf;

public enum OverwritePolicy
{
    Fail,
    Skip,
    Overwrite,
    Rename,
}

public enum RpfCompressionMode
{
    Auto,
    None,
    Preserve,
}

public enum RpfEncryption : uint
{
    /// <summary>
    /// Encryption members carry explicit 32-bit values rather than ordinals.
    /// </summary>
    None = 0x4E45504Fu,
    /// <summary>AES-256-ECB.</summary>
    Aes = 0x0FFFFFF9u,
    Ng = 0x0FEFFFFFu,
    CitizenFx = 0x50584643u,
}

public enum ValidationSeverity
{
    Info,
    Warning,
    Error,
}
