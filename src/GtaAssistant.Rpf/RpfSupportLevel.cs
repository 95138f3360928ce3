/*
 * Ranks support levels in ascending order, from unsupported to fully supported.
 */
namespace GtaAssistant.Rpf;

public enum RpfSupportLevel
{
    Unsupported,
    ReadOnly,
    PartiallySupported,
    Supported,
}
