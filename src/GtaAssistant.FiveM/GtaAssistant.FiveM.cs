/*
 * Declares case-insensitive, line-anchored patterns for map-flag and data_file lines, plus
 * immutable records for archetype and entity references tied to a resource and source path.
 */
using System.Text.RegularExpressions;

namespace GtaAssistant.FiveM;

public static class FiveMMapScanner
{
    private static readonly Regex ThisIsAMapPattern = new(@"^\s*this_is_a_map\s+['""]yes['""]", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// Captures the quoted type and path, accepting either quote style; neither value may contain a
    /// quote character.
    /// </summary>
    private static readonly Regex DataFilePattern = new(@"^\s*data_file\s+['""](?<type>[^'""]+)['""]\s+['""](?<path>[^'""]+)['""]", RegexOptions.Multiline | RegexOptions.IgnoreCase);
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
