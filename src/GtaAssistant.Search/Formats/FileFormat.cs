/*
 * The formats the search tells apart when it sniffs a file: FileFormat names one, KnownFormats holds
 * every one FormatDetector can return.
 */
namespace GtaAssistant.Formats;

/// <summary>A detected file format, shown beside each search hit.</summary>
public sealed record FileFormat(string Name)
{
    public override string ToString() => Name;
}

/// <summary>Every format <see cref="FormatDetector"/> recognises.</summary>
public static class KnownFormats
{
    public static readonly FileFormat Unknown = new("unknown");
    public static readonly FileFormat Text = new("text");
    public static readonly FileFormat Xml = new("xml");
    public static readonly FileFormat Json = new("json");
    public static readonly FileFormat Lua = new("lua");
    public static readonly FileFormat Rpf7 = new("rpf7");
    public static readonly FileFormat Rsc7 = new("rsc7");
    public static readonly FileFormat Dds = new("dds");
    public static readonly FileFormat Png = new("png");
    public static readonly FileFormat Jpeg = new("jpeg");
    public static readonly FileFormat Zip = new("zip");
    public static readonly FileFormat Rar = new("rar");
    public static readonly FileFormat SevenZip = new("7z");
    public static readonly FileFormat Executable = new("exe");
}
