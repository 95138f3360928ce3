using System.Text.RegularExpressions;

namespace GtaAssistant.FiveM;

public static partial class FiveMMapScanner
{
    private static readonly Regex ThisIsAMapPatternRegex = new(@"^\s*this_is_a_map\s+['""]yes['""]", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    private static Regex ThisIsAMapPattern() => ThisIsAMapPatternRegex;

    private static readonly Regex DataFilePatternRegex = new(@"^\s*data_file\s+['""](?<type>[^'""]+)['""]\s+['""](?<path>[^'""]+)['""]", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    private static Regex DataFilePattern() => DataFilePatternRegex;
}

public sealed record ArchetypeRef(
    string Name,
    uint NameHash,
    string TypeName,
    string AssetName,
    string ResourceName,
    string SourcePath);

public sealed record EntityRef(
    string ArchetypeName,
    uint ArchetypeHash,
    string ResourceName,
    string SourcePath);
