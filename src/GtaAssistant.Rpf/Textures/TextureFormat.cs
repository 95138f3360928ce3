/*
 * Pixel formats whose values are either small D3D format numbers or four ASCII characters packed
 * little-endian.
 */
namespace GtaAssistant.Rpf.Textures;

/// <summary>Pixel format. The underlying value is the D3D format code or FourCC.</summary>
public enum TextureFormat : uint
{
    A8R8G8B8 = 21,   // D3DFMT_A8R8G8B8
    X8R8G8B8 = 22,   // D3DFMT_X8R8G8B8
    A1R5G5B5 = 25,   // D3DFMT_A1R5G5B5
    A8 = 28,   // D3DFMT_A8
    A8B8G8R8 = 32,   // D3DFMT_A8B8G8R8
    L8 = 50,   // D3DFMT_L8
    Dxt1 = 0x31545844,   // "DXT1"
    Dxt3 = 0x33545844,   // "DXT3"
    Dxt5 = 0x35545844,   // "DXT5"
    Ati1 = 0x31495441,   // "ATI1"
    Ati2 = 0x32495441,   // "ATI2"
    Bc7 = 0x20374342,   // "BC7 "
}
