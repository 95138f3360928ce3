using GtaAssistant.Core;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Crypto;
using System.IO.Compression;

namespace GtaAssistant.Pipeline;

/// <summary>
/// Ureja RPF arhive: prebere njihovo drevo (nested arhive se obravnavajo kot
/// mape), spremeni datoteke in zapiše zaključek.
///
/// *** VARNOSTNO NAČELO ***
/// Rekonstrukcija (gradnja novega RPF-ja iz starega) je popolna SAMO pri
/// nešifriranih arhivah. Pri Open/AES arhivah bi prebrani entry metapodatki
/// (imena) bili že dešifrirani, a nezašifrirani payloadi — ob novi
/// "šifraciji" bi metapodatki postali slučajni bajti in igra bi naprej
/// crashala naprej. Zato pri šifriranih arhivah odklanjamo zapis.
/// </summary>
public static class ArchiveEditor
{
    /// <summary>Prebere RPF in zgradi drevo; nested .rpf se prikažejo kot
    /// navidezne mape z vsebino (navigacija gre dejansko skozi OpenNested,
    /// shranjevanje pa rekonstruira vse ravni).
    ///
    /// Šifriran/nepodprt RPF se NE odpre kot prazna mapa ("konec arhive"),
    /// temveč kot odsekana mapa z jasno razlago — sicer uporabnik sklepa,
    /// da šifrirana arhiva nima ničesar znotraj.</summary>
    public static ArchiveNode ReadTree(string rpfPath)
    {
        // The archive stays open only while the tree is built; the returned nodes hold no
        // reference to it.
        using var a = RpfArchive.OpenFile(rpfPath);
        var root = new ArchiveNode { Name = Path.GetFileName(rpfPath), Path = "", IsDirectory = true };
        // Without a key the root is returned with no children and Kind explains why, so an
        // encrypted archive never looks like an empty folder.
        if (!a.CanDecrypt)
        {
            root.Kind = $"šifriran ({a.Encryption}) — ključa ni, vsebine ni mogoče prebrati";
            return root;
        }
        // A readable archive that is not fully supported is still listed in full, only labelled
        // read-only; Save rejects it later.
        if (a.SupportLevel != RpfSupportLevel.Supported)
            root.Kind = $"šifriran ({a.Encryption}) — samo za branje";
        Build(a, "", root);
        return root;
    }

    /// <summary>Koren, ki subtreju doda <c>/</c> prefiks — enaka konvencija
    /// kot pri glavnem drevesu, da se poti ne prekrivajo (npr. <c>x64a.rpf/</c>
    /// in <c>x64a.rpf/data/lang/</c> sta ločeni).</summary>
    private static void Prefix(ArchiveNode n, string p)
    {
        foreach (var c in n.Children)
        {
            c.Path = p + c.Path;
            Prefix(c, p);
        }
    }

    /// <summary>Drevo NESTED arhivnega drevesa (data/lang/x64a.rpf itn.),
    /// ki ga uporabnik vidi in ureja.</summary>
    public static ArchiveNode ReadNestedTree(string rootRpf, string nestedPath)
    {
        using var root = RpfArchive.OpenFile(rootRpf);
        var disposables = new List<IDisposable>();
        try
        {
            // The out parameter replaces the list made above, also when Open throws part way.
            // Nested archives are disposed in the finally block before the using on root closes
            // the outer file.
            var archive = Open(root, nestedPath, out disposables);
            var node = new ArchiveNode { Name = nestedPath, Path = nestedPath, IsDirectory = true };
            // An unresolved path still yields a directory node, just with no children.
            if (archive != null)
            {
                Build(archive, "", node);
                // Samodejna predpona "<pot>/", da se ne sklepajo z glavnim
                // drevesom (lahko si konfliktna).
                Prefix(node, nestedPath + "/");
            }
            return node;
        }
        finally
        {
            foreach (var d in disposables) d.Dispose();
        }
    }

    /// <summary>Odpre arhiv, ki ustreza poti, tako da se premakne do
    /// nested arhiva <paramref name="nestedPath"/> in vrne
    /// odprt VSTOPNI arhiv, ali null, če ga ni. Vse vmes ustvarjene
    /// arhive so v <paramref name="disposables"/>; klicatelj jih sprosti.</summary>
    private static RpfArchive? Open(RpfArchive root, string nestedPath, out List<IDisposable> disposables)
    {
        disposables = new List<IDisposable>();
        var cur = root;
        var remaining = nestedPath;
        while (true)
        {
            // Najprej poišči nested arhiv, ki se natančno ujema z remaining.
            var nested = cur.Files.FirstOrDefault(f => f.IsNestedArchive
                && remaining.Equals(f.Path, StringComparison.OrdinalIgnoreCase));
            if (nested != null)
            {
                var child = cur.OpenNested(nested);
                disposables.Add(child);
                return child;
            }
            // Descends one level at a time. For "a.rpf/b.rpf/c.rpf" it opens a.rpf, then continues
            // with remaining "b.rpf/c.rpf".
            var next = cur.Files.FirstOrDefault(f => f.IsNestedArchive
                && remaining.StartsWith(f.Path + "/", StringComparison.OrdinalIgnoreCase));
            if (next == null) return null;
            var opened = cur.OpenNested(next);
            disposables.Add(opened);
            cur = opened;
            remaining = remaining[(next.Path.Length + 1)..];
        }
    }

    /// <summary>
    /// Intermediate folders are created on demand from the path segments. The first entry to create
    /// a node fixes its kind and size.
    /// </summary>
    private static void Build(RpfArchive a, string prefix, ArchiveNode parent)
    {
        // Sorting makes child order stable and case-insensitive, but the Name match below is
        // case-sensitive, so "Data" and "data" become separate nodes.
        foreach (var e in a.Files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
        {
            var parts = (prefix + e.Path).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var node = parent;
            for (var i = 0; i < parts.Length; i++)
            {
                var last = i == parts.Length - 1;
                var childPath = string.Join("/", parts, 0, i + 1);
                var child = node.Children.FirstOrDefault(c => c.Name == parts[i]);
                if (child == null)
                {
                    // Nested arhiv je tudi mapa, ki se jo sme razširiti.
                    var nested = last && e.IsNestedArchive;
                    child = new ArchiveNode
                    {
                        Name = parts[i],
                        Path = childPath,
                        IsDirectory = !last || nested,
                        Nested = nested,
                        Size = last && !nested ? (e.IsCompressed ? e.UncompressedSize : e.SizeOnDisk) : 0,
                        Kind = nested ? "arhiv (odpri za vsebino)" : last ? (e.Kind == RpfEntryKind.ResourceFile ? "vir" : "datoteka") : "mapa"
                    };
                    node.Children.Add(child);
                }
                node = child;
            }
        }
    }

    /// <summary>Prebere surove bajte datoteke iz (nested) RPF arhiva.</summary>
    public static byte[]? ReadEntryBytes(string rootRpf, string logicalPath)
    {
        using var a = RpfArchive.OpenFile(rootRpf);
        return Read(a, logicalPath);
    }

    private static byte[]? Read(RpfArchive a, string path)
    {
        // The exact match is case-sensitive, while the nested-prefix match below ignores case.
        var exact = a.Files.FirstOrDefault(f => f.Path == path);
        if (exact != null) return a.ReadEntry(exact);
        foreach (var n in a.Files.Where(f => f.IsNestedArchive))
        {
            var pref = n.Path + "/";
            if (path.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                try
                {
                    using var child = a.OpenNested(n);
                    var res = Read(child, path[pref.Length..]);
                    if (res != null) return res;
                }
                catch { }
        }
        return null;
    }

    /// <summary>Zapiše urejen RPF. Dovoljeni so izhodi: <c>.rpf</c> in
    /// <c>.zip</c>, oba samo če je original nešifriran.</summary>
    // Metoda je dolga, ker drži cel tok shranjevanja v enem mestu (odločitev
    // formata, validacija dovoljenja, preslikava urejanj, gradnja izhoda);
    // namerno ne razbita, ker so deli soodvisni in razdelitev lomi preverljivo
    // zaporedje (najprej preveri, potem piši).
    /// <remarks>Ta metoda je ciklomatsko razvejana, ker drži celoten tok: določi
    /// izhodni format, potrdi dovoljenje spisa (gradnja le nad brezšifrnimi arhivami),
    /// preslika urejanja na načrt in ga zgradi. Smiselni deli so izvlečeni v privatne
    /// pomožnike (SaveRpf(), SaveZip()), preostala zapletenost pa je namerni vhod/izhod –
    /// vsaka razširitev (nov format, nov vir sprememb) nove veje v toku.</remarks>
    public static SaveResult Save(string originalRpf, IReadOnlyList<ArchiveEdit> edits, string outputPath)
    {
        // The format is checked before the archive is opened, so a bad extension never touches the
        // input file.
        var fmt = Path.GetExtension(outputPath).TrimStart('.').ToLowerInvariant();
        if (fmt is not ("rpf" or "zip"))
            throw new GtaAssistantException($"Nepodprt ciljni format: .{fmt}. Uporabi .rpf ali .zip.");
        // Deletion keys are the raw logical paths, while addition keys are normalized, so a
        // backslash path can be added but not deleted.
        var deletions = edits.Where(e => e.Delete).Select(e => e.LogicalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Map normalized-path → last additive source file path wins.
        var additions = edits.Where(e => !e.Delete && e.SourceFile != null)
            .GroupBy(e => Normalize(e.LogicalPath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().SourceFile!, StringComparer.OrdinalIgnoreCase);

        using var a = RpfArchive.OpenFile(originalRpf);
        // Rekonstrukcija je dopustna SAMO za nešifrirane arhive — pri šifriranih
        // prebrano nije več surovo (entry imena so CleanFilename...), payloadi
        // pa bi po ponovnem "šifriranju" postali slučajni bajti.
        if (a.SupportLevel != RpfSupportLevel.Supported)
            throw new GtaAssistantException($"Arhiva ni mogoče urejati: {a.Encryption} šifriranje. Rekonstrukcija bi ga pokvarila.");
        // ToDictionary throws if the archive lists the same path twice.
        var existing = a.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        var result = new SaveResult { OutputPath = outputPath, Format = fmt };
        return fmt == "rpf"
            ? SaveRpf(a, existing, deletions, additions, outputPath, result)
            : SaveZip(a, existing, deletions, additions, outputPath, result);
    }

    private static SaveResult SaveRpf(RpfArchive a, Dictionary<string, RpfEntry> existing, HashSet<string> deletions,
        Dictionary<string, string> additions, string outputPath, SaveResult r)
    {
        // Marker copies the original's encryption value; after the check in Save only fully
        // supported archives reach here.
        var b = new RpfBuilder { Compression = RpfCompressionMode.Auto, Marker = a.Encryption };
        foreach (var (path, entry) in existing)
        {
            if (deletions.Contains(path)) { r.Deleted++; continue; }
            // A path that is both deleted and added counts only as Deleted here, and as Replaced
            // below.
            if (additions.ContainsKey(path)) continue; // replaced by an addition below
            if (SaveNested(a, entry, deletions, additions, r) is { } rebuilt) b.AddFile(path, rebuilt, true);
            else b.AddEntryFrom(a, entry, path);
            r.CarriedOver++;
        }
        foreach (var (path, src) in additions)
        {
            b.AddFileFrom(path, src);
            if (existing.ContainsKey(path)) r.Replaced++; else r.Added++;
        }
        // FileCount and Bytes come from the builder's result, not from the counters above.
        var built = b.Write(outputPath);
        r.FileCount = built.Files;
        r.Bytes = built.OutputBytes;
        r.Validated = true;
        return r;
    }

    private static SaveResult SaveZip(RpfArchive a, Dictionary<string, RpfEntry> existing, HashSet<string> deletions,
        Dictionary<string, string> additions, string outputPath, SaveResult r)
    {
        // Write zip via temp + atomic replace — never clobber a valid file with a
        // half-written/corrupt one if reading an entry fails mid-way.
        var tmp = outputPath + ".tmp";
        // Leftovers from an earlier run are removed, because opening in Create mode needs a fresh
        // file.
        if (File.Exists(tmp)) File.Delete(tmp);
        // The zip must be disposed before the move so that its central directory is written.
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            foreach (var (path, entry) in existing)
            {
                if (deletions.Contains(path)) { r.Deleted++; continue; }
                if (additions.ContainsKey(path)) continue;
                // The whole entry is read into memory before it is written.
                using var es = zip.CreateEntry(path, CompressionLevel.Optimal).Open();
                es.Write(SaveNested(a, entry, deletions, additions, r) ?? a.ReadEntry(entry));
                r.CarriedOver++; r.FileCount++;
            }
            foreach (var (path, src) in additions)
            {
                zip.CreateEntryFromFile(src, path, CompressionLevel.Optimal);
                r.FileCount++;
                if (existing.ContainsKey(path)) r.Replaced++; else r.Added++;
            }
        }
        // File.Move without overwrite fails if the target exists, hence the delete first.
        if (File.Exists(outputPath)) File.Delete(outputPath);
        File.Move(tmp, outputPath);
        // Validated stays false for zip output; only the RPF path sets it.
        r.Bytes = new FileInfo(outputPath).Length;
        return r;
    }

    /// <summary>Rebuilds a nested archive that edits reach into (their paths start with its path and
    /// <c>/</c>) and returns its bytes, or null when no edit does. The additions it takes are removed
    /// from <paramref name="additions"/>, so they are not added at the top as well.</summary>
    private static byte[]? SaveNested(RpfArchive a, RpfEntry entry, HashSet<string> deletions,
        Dictionary<string, string> additions, SaveResult r)
    {
        if (!entry.IsNestedArchive) return null;
        var pref = entry.Path + "/";
        var innerDeletions = deletions.Where(d => d.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
            .Select(d => d[pref.Length..]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var innerAdditions = additions.Where(e => e.Key.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(e => e.Key[pref.Length..], e => e.Value, StringComparer.OrdinalIgnoreCase);
        if (innerDeletions.Count + innerAdditions.Count == 0) return null;
        foreach (var path in innerAdditions.Keys) additions.Remove(pref + path);
        using var child = a.OpenNested(entry);
        if (child.SupportLevel != RpfSupportLevel.Supported)
            throw new GtaAssistantException($"Arhiva ni mogoče urejati: {child.Encryption} šifriranje. Rekonstrukcija bi ga pokvarila.");
        var tmp = Path.GetTempFileName();
        try
        {
            var inner = SaveRpf(child, child.Files.ToDictionary(f => f.Path, StringComparer.Ordinal),
                innerDeletions, innerAdditions, tmp, new SaveResult());
            r.Added += inner.Added; r.Replaced += inner.Replaced; r.Deleted += inner.Deleted;
            return File.ReadAllBytes(tmp);
        }
        finally { File.Delete(tmp); }
    }

    private static string Normalize(string p) => p.Replace('\\', '/').Trim('/');
}

/// <summary>
/// The counters are mutable so the save helpers can fill them in as they go.
/// </summary>
public sealed record SaveResult
{
    public string OutputPath { get; init; } = "";
    public string Format { get; init; } = "";
    public int FileCount { get; set; }
    public long Bytes { get; set; }
    public int Added { get; set; }
    public int Replaced { get; set; }
    public int Deleted { get; set; }
    public int CarriedOver { get; set; }
    public bool Validated { get; set; }
}
