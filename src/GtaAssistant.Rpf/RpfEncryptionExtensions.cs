/*
 * Tells whether an archive's encryption marker leaves its tables and payloads readable without keys.
 */
namespace GtaAssistant.Rpf;

public static class RpfEncryptionExtensions
{
    /// <summary>True for the markers whose tables are stored in clear: none (OPEN) and CitizenFx.</summary>
    public static bool IsPlaintext(this RpfEncryption encryption)
        => encryption is RpfEncryption.None or RpfEncryption.CitizenFx;
}
