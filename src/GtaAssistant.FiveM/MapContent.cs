namespace GtaAssistant.FiveM;

using System.IO;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Meta;

/// <summary>
/// The archetypes and entity placements that FiveM resources carry in the
/// ytyp and ymap files they stream.
///
/// They are read here rather than assumed.
/// </summary>
public sealed class MapContent
{
    public List<ArchetypeRef> Archetypes { get; } = new();
    public List<EntityRef> Entities { get; } = new();

    /// <summary>
    /// Map files that exist but could not be read, with the reason.
    /// </summary>
    public List<(StreamedAsset Asset, string Reason)> Unreadable { get; } = new();

    public static MapContent Read(IEnumerable<FiveMResource> resources,
                                  CancellationToken cancellation = default)
    {
        var content = new MapContent();
        var streamed = resources.SelectMany(r => r.StreamedAssets).ToList();

        // Before reading the archetypes: a name stored only as a hash can only
        // be resolved against the names of the streamed files.
        MetaNames.Learn(streamed.Select(m => Path.GetFileNameWithoutExtension(m.AssetName)));

        foreach (var asset in streamed)
        {
            cancellation.ThrowIfCancellationRequested();
            var extension = Path.GetExtension(asset.AssetName);
            var isArchetypeFile = extension.Equals(".ytyp", StringComparison.OrdinalIgnoreCase);
            var isEntityFile = extension.Equals(".ymap", StringComparison.OrdinalIgnoreCase);
            if (!isArchetypeFile && !isEntityFile) continue;
            if (!RageResource.IsResourceFile(asset.FullPath)) continue;

            try
            {
                var rsc = RageResource.OpenFile(asset.FullPath);
                if (!MetaFile.IsMeta(rsc)) continue;
                var meta = MetaReader.Read(MetaFile.Read(rsc));
                if (isArchetypeFile) content.ReadArchetypes(meta, asset);
                else content.ReadEntities(meta, asset);
            }
            catch (Exception e)
            {
                content.Unreadable.Add((asset, e.Message));
            }
        }

        return content;
    }

    private void ReadArchetypes(MetaObject root, StreamedAsset source)
    {
        if (root.Field("archetypes") is not MetaArray items) return;
        foreach (var item in items.Items.OfType<MetaObject>())
        {
            if (item.Field("name") is not MetaScalar name) continue;
            Archetypes.Add(new ArchetypeRef(
                name.Text, name.Hash, item.TypeName,
                (item.Field("assetName") as MetaScalar)?.Text ?? "",
                source.ResourceName, source.RelativePath));
        }
    }

    private void ReadEntities(MetaObject root, StreamedAsset source)
    {
        if (root.Field("entities") is not MetaArray items) return;
        foreach (var item in items.Items.OfType<MetaObject>())
        {
            if (item.Field("archetypeName") is not MetaScalar archetype) continue;
            Entities.Add(new EntityRef(archetype.Text, archetype.Hash,
                                       source.ResourceName, source.RelativePath));
        }
    }
}
