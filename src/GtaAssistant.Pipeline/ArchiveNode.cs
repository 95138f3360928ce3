/*
 * One node of an archive's tree as the editor shows it: a folder, a file, or a nested archive that
 * opens like a folder. The nodes hold no reference to the archive they were read from.
 */
namespace GtaAssistant.Pipeline;

public sealed class ArchiveNode
{
    public string Name { get; set; } = "";

    /// <summary>Logical "/"-separated path inside the archive; "" for the root.</summary>
    public string Path { get; set; } = "";

    public bool IsDirectory { get; set; }

    /// <summary>A nested <c>.rpf</c>: shown as a folder whose content is read on demand.</summary>
    public bool Nested { get; set; }

    public long Size { get; set; }

    /// <summary>Short Slovenian label of what the node is ("mapa", "datoteka", …).</summary>
    public string Kind { get; set; } = "";

    public List<ArchiveNode> Children { get; } = new();
}
