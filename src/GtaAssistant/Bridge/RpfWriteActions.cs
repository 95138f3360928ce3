/*
 * Archive work behind the "load a meta file into XML" handler: one entry is read out of an .rpf
 * (nested archives included) and written as XML. A RAGE resource (binary meta) is converted with
 * MetaXml; a plain-text entry is already XML and is written as it is.
 */
using GtaAssistant.Core;
using GtaAssistant.Pipeline;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Meta;

namespace Bridge;

public static class RpfWriteActions
{
    // innerPath may carry a device prefix ("common:/data/x.meta"); the archive stores "data/x.meta".
    public static void LoadIntoXml(string rpfPath, string innerPath, string outPath)
    {
        var logical = innerPath.Replace('\\', '/');
        int device = logical.IndexOf(":/", StringComparison.Ordinal);
        if (device >= 0) logical = logical[(device + 2)..];
        logical = logical.TrimStart('/');

        var bytes = ArchiveEditor.ReadEntryBytes(rpfPath, logical)
            ?? throw new GtaAssistantException($"V arhivu ni datoteke {logical}.")
            {
                SourceName = rpfPath,
                Remedy = "Preveri pot znotraj arhiva.",
            };
        if (RageResource.LooksLikeResource(bytes))
            File.WriteAllText(outPath, MetaXml.FromResource(RageResource.Read(bytes, Path.GetFileName(logical))));
        else
            File.WriteAllBytes(outPath, bytes);
    }
}
