using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Textures;

namespace GtaAssistant.FiveM;

/// <summary>Reads an installed mod's package into a catalogue record: the display name the author
/// shipped, what kind of mod it is, what it changes, a preview, and a fingerprint distinguishing two
/// different drops of the same mod.</summary>
/// <remarks>Everything reads off the packages themselves. An <c>assembly.xml</c> names the author's
/// package; weapon texture names tell which weapon a skin is for; <c>.lua</c>, <c>.dll</c> or
/// <c>.asi</c> files with no game content mean script.</remarks>
public static class ModLibrary
{
    /// <summary>Scans a mods folder for packages. <c>.rpf</c> files can live in subfolders, so it
    /// walks the whole tree rather than just the top level.</summary>
    public static List<ModPackage> Scan(string folder, bool withPreviews = true, int previewMaxSide = 256,
        IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        var packages = new List<ModPackage>();
        if (!Directory.Exists(folder)) return packages;
        foreach (var path in Directory.EnumerateFiles(folder, "*.rpf", SearchOption.AllDirectories))
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report(Path.GetFileName(path));
            try { packages.Add(Read(path, withPreviews, previewMaxSide, cancellation)); }
            catch (OperationCanceledException) { throw; }
            catch { /* unreadable packages are skipped */ }
        }
        return packages;
    }

    // File extensions that mark a package as actual game content (textures, models, collisions,
    // animations, particles, maps, metadata, audio, UI) rather than a script, documentation or manifest.
    private static readonly string[] GameAssetExtensions =
        { ".ytd", ".ydr", ".ydd", ".yft", ".ybn", ".ycd", ".ypt", ".ymap", ".ytyp", ".ymt",
          ".meta",
          ".awc", ".rel", ".gfx" };

    /// <summary>Reads one <c>.rpf</c> package from disk, nested archives included.</summary>
    public static ModPackage Read(string path, bool withPreview = true, int previewMaxSide = 256,
        CancellationToken cancellation = default)
    {
        using var archive = RpfArchive.OpenFile(path);
        var assets = new List<ModAsset>();
        string? packageName = null, deviceName = null;
        GtaTexture? best = null;
        var formats = new Dictionary<TextureFormat, int>();
        var unreadable = 0;

        // The whole package, so an outer pack's own nested .rpf is opened and read too rather than
        // treated as one more opaque file.
        WalkArchive(archive, pathPrefix: "", assets, ref packageName, ref deviceName, ref best, formats, ref unreadable, withPreview, cancellation);

        var targets = assets.Where(a => IsGameAsset(a.Name)).Select(a => Path.GetFileNameWithoutExtension(a.Name).ToLowerInvariant()).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var kind = Classify(assets, targets);

        var package = new ModPackage
        {
            SourcePath = path,
            DisplayName = DisplayFrom(kind, targets),
            PackagedName = Clean(packageName) ?? Clean(deviceName),
            Kind = kind,
            Size = new FileInfo(path).Length,
            Fingerprint = Fingerprint(assets),
        };
        package.Assets.AddRange(assets);
        package.Targets.AddRange(targets);
        foreach (var (format, count) in formats) package.TextureFormats[format] = count;
        package.UnreadableTextureDictionaries = unreadable;
        if (best is not null && TextureDecoder.CanDecode(best.Format))
        {
            var rgba = TextureDecoder.Decode(best);
            if (rgba is not null)
            {
                var (small, width, height) = TextureDecoder.Downscale(rgba, best.Width, best.Height, previewMaxSide);
                package.Preview = Png.Encode(small, width, height);
            }
        }
        return package;
    }

    /// <summary>Reads one package that's been laid out loose on disk rather than packed into an
    /// <c>.rpf</c>. Walks the folder tree, recording each file's path relative to
    /// <paramref name="root"/>; nested <c>.rpf</c> files inside the tree are read through like the
    /// single-archive case. Reuses the same naming, fingerprinting and kind-inferring logic as
    /// <see cref="Read"/>.</summary>
    public static ModPackage ReadDirectory(string root, string sourcePath, bool withPreview = true, int previewMaxSide = 256,
        CancellationToken cancellation = default)
    {
        var assets = new List<ModAsset>();
        string? packageName = null, deviceName = null;
        GtaTexture? best = null;
        var formats = new Dictionary<TextureFormat, int>();
        var unreadable = 0;

        WalkDirectory(root, rootForRelative: root, assets, ref packageName, ref deviceName, ref best, formats, ref unreadable, withPreview, cancellation);

        // Lower-cased base names of the game assets, read straight off the asset list WalkDirectory
        // just filled.
        var targets = assets.Where(a => IsGameAsset(a.Name)).Select(a => Path.GetFileNameWithoutExtension(a.Name).ToLowerInvariant()).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var kind = Classify(assets, targets);

        var package = new ModPackage
        {
            SourcePath = sourcePath,
            DisplayName = DisplayFrom(kind, targets),
            PackagedName = Clean(packageName) ?? Clean(deviceName),
            Kind = kind,
            Size = Directory.Exists(root) ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Sum(p => new FileInfo(p).Length) : 0,
            Fingerprint = Fingerprint(assets),
        };
        package.Assets.AddRange(assets);
        package.Targets.AddRange(targets);
        foreach (var (format, count) in formats) package.TextureFormats[format] = count;
        package.UnreadableTextureDictionaries = unreadable;
        if (best is not null && TextureDecoder.CanDecode(best.Format))
        {
            var rgba = TextureDecoder.Decode(best);
            if (rgba is not null)
            {
                var (small, width, height) = TextureDecoder.Downscale(rgba, best.Width, best.Height, previewMaxSide);
                package.Preview = Png.Encode(small, width, height);
            }
        }
        return package;
    }

    /// <summary>Walks every entry of an archive, descending into nested archives.
    /// <paramref name="pathPrefix"/> is the path the archive itself sits at ("" at a package's root).</summary>
    private static void WalkArchive(RpfArchive archive, string pathPrefix, List<ModAsset> assets,
        ref string? packageName, ref string? deviceName, ref GtaTexture? best,
        Dictionary<TextureFormat, int> formats, ref int unreadable, bool withPreview, CancellationToken cancellation)
    {
        foreach (var entry in archive.Files)
        {
            cancellation.ThrowIfCancellationRequested();
            if (entry.IsNestedArchive)
            {
                try { using var nested = archive.OpenNested(entry); WalkArchive(nested, pathPrefix + entry.Path + "/", assets, ref packageName, ref deviceName, ref best, formats, ref unreadable, withPreview, cancellation); }
                catch (OperationCanceledException) { throw; }
                catch { /* an unreadable nested archive is skipped rather than failing the whole scan */ }
                continue;
            }
            byte[]? raw = null;
            var name = entry.Name;
            if (name.Equals("assembly.xml", StringComparison.OrdinalIgnoreCase) || name.Equals("setup2.xml", StringComparison.OrdinalIgnoreCase))
            {
                raw = ReadBytes(archive, entry);
                if (raw is not null && name.StartsWith("assembly", StringComparison.OrdinalIgnoreCase)) packageName ??= AssemblyName(raw);
                else if (raw is not null) deviceName ??= DeviceName(raw);
            }
            if (name.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase))
            {
                raw ??= ReadBytes(archive, entry);
                if (raw is not null) AddDictionary(raw, name, formats, ref unreadable, ref best, withPreview);
            }
            raw ??= ReadBytes(archive, entry);
            // An entry too large to read (or unreadable) is still an asset, with no content hash.
            assets.Add(new ModAsset(pathPrefix + entry.Path, name, entry.SizeOnDisk, raw is null ? "" : Convert.ToHexString(SHA256.HashData(raw))));
        }
    }

    private static void WalkDirectory(string dir, string rootForRelative, List<ModAsset> assets,
        ref string? packageName, ref string? deviceName, ref GtaTexture? best,
        Dictionary<TextureFormat, int> formats, ref int unreadable, bool withPreview, CancellationToken cancellation)
    {
        foreach (var path in Directory.EnumerateFiles(dir))
        {
            cancellation.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);
            if (name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase))
            {
                try { using var nested = RpfArchive.OpenFile(path); WalkArchive(nested, pathPrefix: Path.GetRelativePath(rootForRelative, path).Replace('\\', '/') + "/", assets, ref packageName, ref deviceName, ref best, formats, ref unreadable, withPreview, cancellation); }
                catch (OperationCanceledException) { throw; }
                catch { /* an unreadable nested archive is skipped rather than failing the whole scan */ }
                continue;
            }
            byte[]? raw = null;
            if (name.Equals("assembly.xml", StringComparison.OrdinalIgnoreCase) || name.Equals("setup2.xml", StringComparison.OrdinalIgnoreCase))
            {
                raw = ReadBytes(path);
                if (raw is not null && name.StartsWith("assembly", StringComparison.OrdinalIgnoreCase)) packageName ??= AssemblyName(raw);
                else if (raw is not null) deviceName ??= DeviceName(raw);
            }
            if (name.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase))
            {
                raw ??= ReadBytes(path);
                if (raw is not null) AddDictionary(raw, name, formats, ref unreadable, ref best, withPreview);
            }
            raw ??= ReadBytes(path);
            assets.Add(new ModAsset(Path.GetRelativePath(rootForRelative, path).Replace('\\', '/'), name, raw?.Length ?? new FileInfo(path).Length, raw is null ? "" : Convert.ToHexString(SHA256.HashData(raw))));
        }
        foreach (var sub in Directory.EnumerateDirectories(dir))
            WalkDirectory(sub, rootForRelative, assets, ref packageName, ref deviceName, ref best, formats, ref unreadable, withPreview, cancellation);
    }

    /// <summary>Counts a texture dictionary's formats and keeps its largest decodable texture as the
    /// preview candidate; a dictionary that can't be read is counted as unreadable.</summary>
    private static void AddDictionary(byte[] raw, string name, Dictionary<TextureFormat, int> formats, ref int unreadable,
        ref GtaTexture? best, bool withPreview)
    {
        try
        {
            foreach (var texture in TextureDictionary.Read(RageResource.Read(raw, name)).Textures)
            {
                formats.TryGetValue(texture.Format, out var count);
                formats[texture.Format] = count + 1;
                if (withPreview && TextureDecoder.CanDecode(texture.Format) && (best is null || texture.Pixels > best.Pixels))
                    best = texture;
            }
        }
        catch { unreadable++; }
    }

    // Past this size the file isn't read at all.
    private const long MaxMaterialisedBytes = 64 * 1024 * 1024;

    private static byte[]? ReadBytes(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Length > MaxMaterialisedBytes ? null : File.ReadAllBytes(path);
        }
        catch { return null; }
    }

    private static byte[]? ReadBytes(RpfArchive archive, RpfEntry entry)
    {
        try { return entry.SizeOnDisk > MaxMaterialisedBytes ? null : archive.ReadEntry(entry); }
        catch { return null; }
    }

    private static bool IsGameAsset(string name) => Array.Exists(GameAssetExtensions, e => string.Equals(Path.GetExtension(name), e, StringComparison.OrdinalIgnoreCase));

    /// <summary>Weapon model names mods ship skins under, and the weapon each one is.</summary>
    private static readonly Dictionary<string, string> WeaponNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["w_pi_appistol"] = "AP Pistol", ["w_pi_pistol"] = "Pistol", ["w_pi_pistol_mk2"] = "Pistol Mk II", ["w_pi_pistolmk2"] = "Pistol Mk II", ["w_sb_smgmk2"] = "SMG Mk II",
        ["w_ar_assaultriflemk2"] = "Assault Rifle Mk II", ["w_ar_carbineriflemk2"] = "Carbine Rifle Mk II",
        ["w_pi_combatpistol"] = "Combat Pistol", ["w_pi_heavypistol"] = "Heavy Pistol",
        ["w_pi_vintage_pistol"] = "Vintage Pistol", ["w_pi_revolver"] = "Heavy Revolver", ["w_pi_flaregun"] = "Flare Gun",
        ["w_sb_microsmg"] = "Micro SMG", ["w_sb_smg"] = "SMG", ["w_sb_smg_mk2"] = "SMG Mk II", ["w_sb_assaultsmg"] = "Assault SMG", ["w_sb_gusenberg"] = "Gusenberg Sweeper",
        ["w_ar_assaultrifle"] = "Assault Rifle", ["w_ar_assaultrifle_mk2"] = "Assault Rifle Mk II", ["w_ar_carbinerifle"] = "Carbine Rifle",
        ["w_ar_carbinerifle_mk2"] = "Carbine Rifle Mk II", ["w_ar_specialcarbine"] = "Special Carbine", ["w_ar_advancedrifle"] = "Advanced Rifle", ["w_ar_bullpuprifle"] = "Bullpup Rifle",
        ["w_sg_pumpshotgun"] = "Pump Shotgun", ["w_sg_assaultshotgun"] = "Assault Shotgun", ["w_sg_heavyshotgun"] = "Heavy Shotgun",
        ["w_sr_sniperrifle"] = "Sniper Rifle", ["w_sr_heavysniper"] = "Heavy Sniper", ["w_sr_marksmanrifle"] = "Marksman Rifle",
        ["w_mg_combatmg"] = "Combat MG", ["w_mg_mg"] = "MG", ["w_ex_grenadelauncher"] = "Grenade Launcher", ["w_ex_rpg"] = "RPG", ["w_me_knife"] = "Knife", ["w_me_bat"] = "Bat", ["w_me_machete"] = "Machete",
        ["w_sb_compactsmg"] = "Compact SMG", ["w_sb_minismg"] = "Mini SMG", ["w_ar_heavyrifle"] = "Heavy Rifle", ["w_ar_heavyrifleh"] = "Heavy Rifle", ["w_ar_militaryrifle"] = "Military Rifle",
        ["w_ar_tacticalrifle"] = "Service Carbine", ["w_pi_singleshot"] = "Marksman Pistol", ["w_pi_raypistol"] = "Up-n-Atomizer", ["w_sg_pumpshotgun_mk2"] = "Pump Shotgun Mk II",
        ["w_sg_sawnoff"] = "Sawed-Off Shotgun", ["w_sr_heavysniper_mk2"] = "Heavy Sniper Mk II", ["w_sr_marksmanrifle_mk2"] = "Marksman Rifle Mk II", ["w_mg_combatmg_mk2"] = "Combat MG Mk II",
        ["w_ex_pistolflare"] = "Flare Gun", ["w_pi_pistol50"] = "Pistol .50", ["w_pi_pistol_50"] = "Pistol .50", ["w_pi_sns_pistol"] = "SNS Pistol", ["w_pi_snspistol"] = "SNS Pistol", ["w_pi_sns_pistol_mk2"] = "SNS Pistol Mk II", ["w_pi_ceramicpistol"] = "Ceramic Pistol",
        ["w_pi_wep1_gun"] = "Perico Pistol", ["w_pi_wep1"] = "Perico Pistol", ["w_pi_stungun"] = "Stun Gun", ["w_pi_stungun_mp"] = "Stun Gun", ["w_pi_doubleaction"] = "Double-Action Revolver",
        ["w_pi_revolver_mk2"] = "Heavy Revolver Mk II", ["w_pi_gadgetpistol"] = "Perico Pistol", ["w_pi_vintage_pistol_1"] = "Vintage Pistol", ["w_sb_pdw"] = "Combat PDW", ["w_sb_machinepistol"] = "Machine Pistol",
        ["w_sr_marksmanriflemk2"] = "Marksman Rifle Mk II", ["w_sr_heavysnipermk2"] = "Heavy Sniper Mk II", ["w_sr_precisionrifle"] = "Precision Rifle",
        ["w_ar_bullpupriflemk2"] = "Bullpup Rifle Mk II", ["w_ar_bullpuprifle_mk2"] = "Bullpup Rifle Mk II", ["w_ar_pistolmk2"] = "Pistol Mk II", ["w_sg_pumpshotgunmk2"] = "Pump Shotgun Mk II",
        ["w_sg_bullpupshotgun"] = "Bullpup Shotgun", ["w_sg_dbshotgun"] = "Double Barrel Shotgun", ["w_mg_combatmgmk2"] = "Combat MG Mk II", ["w_me_machette"] = "Machete", ["w_me_machette_lr"] = "Machete",
        ["w_me_nightstick"] = "Nightstick", ["w_me_knife_01"] = "Knife", ["w_me_hatchet"] = "Hatchet", ["w_me_battleaxe"] = "Battle Axe", ["w_me_stone_hatchet"] = "Stone Hatchet",
        ["w_me_knuckle"] = "Knuckle Duster", ["w_me_poolcue"] = "Pool Cue", ["w_me_wrench"] = "Pipe Wrench",
    };

    private static bool IsAttachment(string modelName) => modelName.StartsWith("w_at_", StringComparison.Ordinal);

    private static void Tally(ModKind kind, int count, ref ScanState state)
    {
        if (count <= 0) return;
        state.Counts[kind] = state.Counts.GetValueOrDefault(kind) + count;
    }

    private static int Count(string[] extensions, ref ScanState state) =>
        state.Assets.Count(a => Array.Exists(extensions, e => string.Equals(Path.GetExtension(a.Name), e, StringComparison.OrdinalIgnoreCase)));

    private struct ScanState { public Dictionary<ModKind, int> Counts; public List<ModAsset> Assets; }

    private static ModKind Classify(List<ModAsset> assets, List<string> targets)
    {
        var state = new ScanState { Counts = new(), Assets = assets };
        Tally(ModKind.WeaponSkin, targets.Count(t => t.StartsWith("w_", StringComparison.Ordinal)), ref state);
        Tally(ModKind.Map, Count([".ymap", ".ytyp"], ref state), ref state);
        Tally(ModKind.Audio, Count([".awc", ".rel"], ref state), ref state);
        Tally(ModKind.Animations, Count([".ycd"], ref state), ref state);
        Tally(ModKind.Particles, Count([".ypt"], ref state), ref state);
        Tally(ModKind.Vehicle, Count([".yft"], ref state), ref state);
        Tally(ModKind.Ped, Count([".ydd"], ref state), ref state);
        Tally(ModKind.Prop, Count([".ydr"], ref state), ref state);
        Tally(ModKind.Textures, Count([".ytd"], ref state), ref state);

        if (state.Counts.Count == 0)
        {
            // Nothing recognisable as content: either a script or something not yet modelled —
            // which is an answer too rather than an error.
            return assets.Any(a => a.Name.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) || a.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || a.Name.EndsWith(".asi", StringComparison.OrdinalIgnoreCase)) ? ModKind.Script : (assets.Count > 0 ? ModKind.Mixed : ModKind.Unknown);
        }
        return state.Counts.OrderByDescending(x => x.Value).ThenBy(x => x.Key == ModKind.Textures ? 1 : 0).First().Key;
    }

    /// <summary>The readable name of a weapon model name, or the name itself when it isn't a known one.</summary>
    private static string WeaponName(string modelName) => WeaponNames.TryGetValue(modelName, out var name) ? name : modelName;

    /// <summary>The name a user reads in a picker, built from the mod's kind and the names of what it
    /// changes.</summary>
    private static string DisplayFrom(ModKind kind, List<string> targets)
    {
        if (kind == ModKind.WeaponSkin)
        {
            var weapons = targets.Where(t => t.StartsWith("w_", StringComparison.Ordinal) && !IsAttachment(t))
                .Select(StripAttachmentSuffix).Distinct().Select(WeaponName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            if (weapons.Count == 0)
            {
                // An attachment-only mod names no weapon, so it is named by its attachments instead.
                var attachments = targets.Where(IsAttachment).Select(StripAttachmentSuffix).Distinct().ToList();
                return attachments.Count switch { 0 => "Weapon skin", 1 => $"Attachment: {attachments[0]}", var n => $"Weapon attachments ({n})" };
            }
            return weapons.Count switch { 0 => "Weapon skin", 1 => $"{weapons[0]} skin", var n => $"{weapons[0]} skin +{n - 1}" };
        }
        return kind switch
        {
            ModKind.Map => Named("Map", targets), ModKind.Vehicle => Named("Vehicle", targets), ModKind.Ped => Named("Character", targets),
            ModKind.Prop => Named("Props", targets), ModKind.Particles => Named("Particle effects", targets), ModKind.Audio => Named("Sounds", targets),
            ModKind.Animations => Named("Animations", targets), ModKind.Textures => Named("Textures", targets),
            ModKind.Script => "Script", ModKind.Mixed => "Mixed content", _ => "Unknown",
        };
    }

    private static string Named(string label, List<string> targets)
    {
        var names = targets.Where(t => !t.StartsWith("w_", StringComparison.OrdinalIgnoreCase)).Select(StripAttachmentSuffix).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        return names.Count switch { 0 => label, 1 => $"{label}: {names[0]}", var n => $"{label}: {names[0]} +{n - 1}" };
    }

    private static string StripAttachmentSuffix(string name)
    {
        var lower = name.ToLowerInvariant();
        // The longer suffixes come first, so "_sight_hi" is not cut as "_hi".
        foreach (var suffix in new[] { "_sight_hi", "_supp_hi", "_hi", "+hi", "_mag1", "_mag2", "_mag3", "_clip1", "_clip2", "_sight", "_supp" })
            if (lower.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return name[..^suffix.Length];
        return name;
    }

    // ---- assembly.xml ----

    private static string? AssemblyName(byte[] raw) => ReadSetting(raw, "name");

    /// <summary>The <c>deviceName</c> element of a <c>setup2.xml</c>, used when no assembly name is
    /// found.</summary>
    private static string? DeviceName(byte[] raw) => ReadSetting(raw, "deviceName");

    private static string? ReadSetting(byte[] raw, string element)
    {
        try
        {
            var xml = Encoding.UTF8.GetString(raw);
            // The declaration and the `<!-- ... -->` before it would make Parse throw, so both go.
            var declEnd = xml.IndexOf("?>", StringComparison.Ordinal);
            if (declEnd > 0) xml = xml[(declEnd + 2)..];
            return XDocument.Parse(xml, LoadOptions.None).Descendants().FirstOrDefault(x => x.Name.LocalName.Equals(element, StringComparison.OrdinalIgnoreCase))?.Value.Trim();
        }
        catch { return null; }
    }

    private static string? Clean(string? name) => string.IsNullOrWhiteSpace(name) ? null : name.Trim();

    // ---- fingerprint ----

    private static string Fingerprint(List<ModAsset> assets)
    {
        if (assets.Count == 0) return "";
        var material = string.Join('\n', assets.Select(a => a.Name.ToLowerInvariant() + ":" + a.Sha256).OrderBy(x => x, StringComparer.Ordinal));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }
}
