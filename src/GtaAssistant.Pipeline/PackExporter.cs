/*
 * Builds a shareable zip from an existing package .rpf. It checks that the package exists and
 * replaces any earlier zip at the target path. It stores the package under mods/ alongside a
 * generated Slovenian readme, then returns the zip path, its size and the package file name.
 */
using System.IO.Compression;
using GtaAssistant.Core;

namespace GtaAssistant.Pipeline;

/// <summary>
/// Packs the standalone package as a zip for sharing with friends — who then extract it into
/// FiveM's <c>mods</c> folder.
/// </summary>
public static class PackExporter
{
    /// <summary>
    /// Throws GtaAssistantException when the package is absent; the optional note is passed through
    /// to the readme.
    /// </summary>
    public static PackExportResult Export(string packageRpf, string zipPath, string? note = null)
    {
        if (!File.Exists(packageRpf))
        {
            throw new GtaAssistantException(
                "Paketa ni: " + packageRpf + ". Najprej zaženi »Namesti«, da se zgradi.");
        }

        string name = Path.GetFileName(packageRpf);
        // Resolving the full path first gives a bare file name like "pack.zip" a real parent
        // directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
        // Create mode opens the file as new and fails on an existing one, so the old zip is
        // removed first.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // Stored the same way FiveM expects it: inside the mods folder.
            zip.CreateEntryFromFile(packageRpf, "mods/" + name, CompressionLevel.Optimal);

            ZipArchiveEntry readme = zip.CreateEntry("PREBERI-ME.txt", CompressionLevel.Optimal);
            // The writer is disposed before the archive, so the readme text is flushed into its
            // entry before the zip is finalized.
            using var writer = new StreamWriter(readme.Open());
            writer.Write(Readme(name, note));
        }

        // The length is read only after the archive is closed, so it is the final size on disk.
        return new PackExportResult(zipPath, new FileInfo(zipPath).Length, name);
    }

    private static string Readme(string name, string? note)
    {
        // A null or blank note adds nothing; for example, "  hi " becomes "\r\nhi\r\n".
        string extra = string.IsNullOrWhiteSpace(note) ? "" : "\r\n" + note.Trim() + "\r\n";
        return
            "GTA V / FiveM — paket orožnih skinov\n" +
            "=====================================\n" +
            extra + "\n" +
            "NAMESTITEV\n" +
            "----------\n" +
            "1. Zapri FiveM, če teče.\n" +
            "2. Odpri mapo:  %LocalAppData%\\FiveM\\FiveM.app\\mods\n" +
            "   (če mape \"mods\" ni, jo ustvari)\n" +
            "3. Iz te datoteke prekopiraj  mods\\" + name + "  v to mapo.\n" +
            "4. Zaženi FiveM. Skini se naložijo samodejno.\n" +
            "\n" +
            "ODSTRANITEV\n" +
            "-----------\n" +
            "Izbriši  " + name + "  iz mape \"mods\".\n" +
            "\n" +
            "To je en sam nešifriran .rpf — vse orožne teksture so notri.\n" +
            "Zgradil gta-assistant.\n";
    }
}
