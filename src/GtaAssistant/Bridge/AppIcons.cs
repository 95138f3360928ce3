/*
 * The program's window icon. A blank placeholder: the program ships no icon file, so this is a
 * transparent 16×16 icon, written once as .ico bytes (one 32-bit entry) and loaded at first use.
 */
namespace Bridge;

internal static class AppIcons
{
    private static readonly Lazy<Icon> Blank = new(() =>
    {
        const int side = 16, pixels = side * side * 4, mask = side * 4, image = 40 + pixels + mask;
        var ico = new byte[6 + 16 + image];
        using (var w = new BinaryWriter(new MemoryStream(ico)))
        {
            w.Write((short)0); w.Write((short)1); w.Write((short)1);                  // ICONDIR: icon, one entry
            w.Write((byte)side); w.Write((byte)side); w.Write((short)0);             // entry: size, no palette
            w.Write((short)1); w.Write((short)32); w.Write(image); w.Write(6 + 16);  // planes, bits, bytes, offset
            w.Write(40); w.Write(side); w.Write(side * 2); w.Write((short)1); w.Write((short)32); // BITMAPINFOHEADER
            w.Write(0); w.Write(pixels + mask);                                      // rest stays zero
        }
        // Zero pixels are transparent; the AND mask is all ones (transparent) too.
        for (int i = ico.Length - mask; i < ico.Length; i++) ico[i] = 0xFF;
        return new Icon(new MemoryStream(ico));
    });

    public static Icon Value => Blank.Value;
}
