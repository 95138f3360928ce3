/*
 * Nested classes hold the state for the form's jobs. Most pair a UI step with a worker method: a
 * save, open or folder dialog, or a Yes/No box, shown with Owner as its parent, fills fields that
 * the worker then reads to handle textures, models, archives, mod scans or installs. The picking
 * step must run before the worker, and a cancelled dialog leaves its field unset, so callers can
 * test that field before starting the work. Workers that overwrite an existing file or archive
 * call Backup.Create first. Small matcher and loader classes capture one value so their instance
 * method can be passed as a predicate or delegate.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using Bridge;
using GtaAssistant.Core;
using GtaAssistant.Pipeline;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Textures;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Models;

namespace GtaAssistant.Gui;

public sealed partial class MainForm : Form
{
    private sealed partial class ExportContext
    {
        /// <summary>
        /// Suggests a zip name built from the package name; outPath changes only on OK, so a
        /// cancelled dialog leaves it as it was.
        /// </summary>
        internal void ShowSaveDialog()
        {
            using var dialog = new SaveFileDialog
            {
                Title = "Izvozi paket za prijatelja",
                Filter = "ZIP arhiv (*.zip)|*.zip",
                FileName = Path.GetFileNameWithoutExtension(name) + "-za-prijatelja.zip",
            };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                outPath = dialog.FileName;
            }
        }

        /// <summary>
        /// Passes the package archive, the chosen outPath and the request's Query to PackExporter,
        /// so it belongs after ShowSaveDialog has set outPath.
        /// </summary>
        internal PackExportResult Export()
        {
            return PackExporter.Export(packageRpf, outPath, msg.Query);
        }
    }

    /// <summary>
    /// Holds the output choice (DDS or PNG), the target folder and a request whose Query names a
    /// texture dictionary, either on disk or as an entry in the archive at msg.Path.
    /// </summary>
    private sealed class TextureExportContext
    {
        public bool asDds;
        public MainForm Owner;
        public string folder;
        public ArchiveRequest msg;

        /// <summary>
        /// The prompt depends on asDds, so set asDds before calling; folder stays unchanged on
        /// cancel.
        /// </summary>
        internal void ChooseFolder()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = asDds ? "Kam shranim teksture (DDS, brezizgubno)?" : "Kam shranim teksture (PNG)?",
            };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                folder = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Returns how many image files were written, which can be fewer than the dictionary's
        /// texture count when PNG output skips formats.
        /// </summary>
        internal int ExportTextures()
        {
            // An existing file at Query is read from disk; otherwise Query is treated as an entry
            // path inside the archive at msg.Path.
            byte[] bytes = File.Exists(msg.Query) ? File.ReadAllBytes(msg.Query) : ArchiveEditor.ReadEntryBytes(msg.Path, msg.Query);
            // An unreadable entry yields a count of zero instead of an exception.
            if (bytes == null)
            {
                return 0;
            }

            // The file name is passed along with the bytes when the resource is parsed, and the
            // texture dictionary is read from the result.
            TextureDictionary dictionary = TextureDictionary.Read(RageResource.Read(bytes, Path.GetFileName(msg.Query)));
            int written = 0;
            foreach (GtaTexture texture in dictionary.Textures)
            {
                // Each invalid file-name character becomes a split point, so "a:b" becomes "a_b"
                // and "a:/b" becomes "a__b".
                string safeName = string.Join("_", texture.Name.Split(Path.GetInvalidFileNameChars()));
                if (asDds)
                {
                    // DDS output writes the stored texture data as is, so every texture counts,
                    // whatever its format.
                    File.WriteAllBytes(Path.Combine(folder, safeName + ".dds"), DdsImage.Write(texture.Width, texture.Height, 1, texture.Format, texture.Data));
                    written++;
                }
                else if (TextureDecoder.CanDecode(texture.Format))
                {
                    // PNG output covers only formats TextureDecoder reports as decodable, and a
                    // null decode result is skipped without counting.
                    byte[] rgba = TextureDecoder.Decode(texture);
                    if (rgba != null)
                    {
                        File.WriteAllBytes(Path.Combine(folder, safeName + ".png"), Png.Encode(rgba, texture.Width, texture.Height));
                        written++;
                    }
                }
            }
            return written;
        }
    }

    /// <summary>
    /// Collects a skin image, a base weapon file (.ytd or .rpf) and a fit mode, then BuildSkin
    /// writes a new file beside the base with "_skin" added to its name.
    /// </summary>
    private sealed class SkinArtContext
    {
        public MainForm Owner;
        public string image;
        public string baseFile;
        public bool cover;

        /// <summary>
        /// If the second dialog is cancelled, image is reset to null, so a non-null image means
        /// both files were chosen; the fit question is asked only after both.
        /// </summary>
        internal void PickSkinFiles()
        {
            using var imageDialog = new OpenFileDialog
            {
                Title = "1/2 — slika za skin",
                Filter = "Slike (*.png;*.dds)|*.png;*.dds",
            };
            if (imageDialog.ShowDialog(Owner) != DialogResult.OK)
            {
                return;
            }
            image = imageDialog.FileName;

            using var baseDialog = new OpenFileDialog
            {
                Title = "2/2 — osnovni .ytd ali .rpf orožja",
                Filter = "Orožje (*.ytd;*.rpf)|*.ytd;*.rpf",
            };
            if (baseDialog.ShowDialog(Owner) != DialogResult.OK)
            {
                image = null;
                return;
            }
            baseFile = baseDialog.FileName;
            // Yes maps to cover (crop at the centre), No to stretch, and the choice only matters
            // when the image's aspect ratio differs from the texture's.
            cover = MessageBox.Show(
                Owner,
                "Če slika nima istega razmerja kot tekstura:\n\nDA = obreži na sredini (cover)\nNE = raztegni (stretch)",
                "Prileganje",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Returns the path of the written file. For example, C:\w\pistol.rpf gives
        /// C:\w\pistol_skin.rpf and pistol.ytd gives pistol_skin.ytd.
        /// </summary>
        internal string BuildSkin()
        {
            SkinMaker.Fit fit = cover ? SkinMaker.Fit.Cover : SkinMaker.Fit.Stretch;
            string outBase = Path.Combine(Path.GetDirectoryName(baseFile), Path.GetFileNameWithoutExtension(baseFile) + "_skin");

            if (baseFile.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase))
            {
                string rpfPath;
                using (RpfArchive archive = RpfArchive.OpenFile(baseFile, null))
                {
                    // First throws InvalidOperationException when no entry matches IsYtdEntry;
                    // only the first matching entry is reskinned.
                    RpfEntry ytd = archive.Files.First(DelegateCache.Instance.IsYtdEntry);
                    byte[] skinned = SkinMaker.Apply(archive.ReadEntry(ytd), File.ReadAllBytes(image), Path.GetExtension(image), null, fit);
                    // The new archive keeps the source archive's Encryption marker and lets the
                    // builder choose compression per entry.
                    var builder = new RpfBuilder { Compression = RpfCompressionMode.Auto, Marker = archive.Encryption };
                    // Every entry except the reskinned one is copied; the skinned bytes are then
                    // added under the same path, so they take the original's place.
                    foreach (RpfEntry entry in archive.Files)
                    {
                        if (entry.Path != ytd.Path)
                        {
                            builder.AddEntryFrom(archive, entry, entry.Path);
                        }
                    }
                    builder.AddFile(ytd.Path, skinned, false);
                    rpfPath = outBase + ".rpf";
                    // Write is called inside the using block, before the source archive that the
                    // copied entries came from is disposed.
                    builder.Write(rpfPath, null);
                }
                return rpfPath;
            }

            // Any base file that does not end in .rpf is treated as a loose texture dictionary.
            byte[] result = SkinMaker.Apply(File.ReadAllBytes(baseFile), File.ReadAllBytes(image), Path.GetExtension(image), null, fit);
            string ytdPath = outBase + ".ytd";
            File.WriteAllBytes(ytdPath, result);
            return ytdPath;
        }
    }

    /// <summary>
    /// Applies a skin image directly to the loose texture dictionary at msg.Query, overwriting it
    /// in place.
    /// </summary>
    private sealed class SkinApplyJob
    {
        public MainForm Owner;
        public string image;
        public bool cover;
        public ArchiveRequest msg;

        /// <summary>
        /// On cancel image stays null and the fit question is not asked.
        /// </summary>
        internal void PickSkinImage()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Slika za skin (prilagodi se na diffuse teksturo)",
                Filter = "Slike (*.png;*.dds)|*.png;*.dds",
            };
            if (dialog.ShowDialog(Owner) != DialogResult.OK)
            {
                return;
            }
            image = dialog.FileName;
            cover = MessageBox.Show(
                Owner,
                "Če slika nima istega razmerja kot tekstura:\n\nDA = obreži na sredini (cover)\nNE = raztegni (stretch)",
                "Prileganje slike",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes;
        }

        internal void ApplySkin()
        {
            // The image extension travels with its bytes; the fit mode comes from the Yes/No
            // answer in PickSkinImage.
            byte[] skinned = SkinMaker.Apply(
                File.ReadAllBytes(msg.Query),
                File.ReadAllBytes(image),
                Path.GetExtension(image),
                null,
                cover ? SkinMaker.Fit.Cover : SkinMaker.Fit.Stretch);
            // Backup happens only after Apply succeeds, so a failed skin leaves the file untouched
            // and without a new backup.
            Backup.Create(msg.Query, AppSettings.BackupDir);
            File.WriteAllBytes(msg.Query, skinned);
        }
    }

    /// <summary>
    /// Adds or removes one texture in the loose .ytd at msg.Query, chosen by the add flag.
    /// </summary>
    private sealed class YtdEditJob
    {
        public MainForm Owner;
        public string image;
        public ArchiveRequest msg;
        public bool add;

        internal void PickNewTexture()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Nova tekstura",
                Filter = "Slike (*.png;*.dds)|*.png;*.dds",
            };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                image = dialog.FileName;
            }
        }

        internal void WriteTexture()
        {
            // The dictionary is read from disk and its textures are copied into a list so entries
            // can be removed and added before the rewrite.
            TextureDictionary dictionary = TextureDictionary.Read(RageResource.OpenFile(msg.Query));
            List<GtaTexture> textures = dictionary.Textures.ToList();
            // Adding names the texture after the image file, lower-cased: "Gun_Diffuse.PNG" gives
            // "gun_diffuse". Any texture of that name, ignoring case, is removed first, so an add
            // replaces instead of duplicating.
            if (add)
            {
                var matcher = new TextureNameMatcher();
                matcher.name = Path.GetFileNameWithoutExtension(image).ToLowerInvariant();
                textures.RemoveAll(matcher.MatchesName);
                textures.Add(BuildTexture(matcher.name, image));
            }
            else
            {
                // Removing drops every texture whose name equals msg.Texture, ignoring case; an
                // emptied list throws before the backup, leaving the file unchanged.
                textures.RemoveAll(MatchesTexture);
                if (textures.Count == 0)
                {
                    throw new Exception("To bi izpraznilo .ytd.");
                }
            }
            Backup.Create(msg.Query, AppSettings.BackupDir);
            // The writer receives the original dictionary together with the edited list.
            File.WriteAllBytes(msg.Query, TextureDictionaryWriter.Write(dictionary, textures));
        }

        /// <summary>
        /// Predicate for RemoveAll, comparing against the request's texture name without regard to
        /// case.
        /// </summary>
        internal bool MatchesTexture(GtaTexture texture)
        {
            return texture.Name.Equals(msg.Texture, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Captures a name so MatchesName can be passed to RemoveAll as a predicate.
    /// </summary>
    private sealed class TextureNameMatcher
    {
        public string name;

        internal bool MatchesName(GtaTexture texture)
        {
            return texture.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Exports the drawable named by msg.Query to a .glb or .obj file chosen by the user.
    /// </summary>
    private sealed class ModelExportContext
    {
        public ArchiveRequest msg;
        public MainForm Owner;
        public string dest;

        /// <summary>
        /// The default name uses .glb; the format actually written is decided later from the
        /// extension of dest.
        /// </summary>
        internal void ChooseModelDestination()
        {
            using var dialog = new SaveFileDialog
            {
                Title = "Kam shranim model?",
                Filter = "glTF 2.0 (*.glb)|*.glb|Wavefront OBJ (*.obj)|*.obj",
                FileName = Path.GetFileNameWithoutExtension(msg.Query) + ".glb",
            };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                dest = dialog.FileName;
            }
        }

        internal void ExportModel()
        {
            // Unlike texture export, an unreadable entry throws here.
            byte[] bytes = File.Exists(msg.Query) ? File.ReadAllBytes(msg.Query) : ArchiveEditor.ReadEntryBytes(msg.Path, msg.Query);
            if (bytes == null)
            {
                throw new Exception("Modela ni bilo mogoče prebrati.");
            }

            // TryRead returning null means no readable geometry and ends the export with an
            // exception.
            DrawableMesh mesh = DrawableReader.TryRead(RageResource.Read(bytes, Path.GetFileName(msg.Query)))
                ?? throw new Exception("Ta datoteka nima berljive geometrije.");
            string name = Path.GetFileNameWithoutExtension(msg.Query);
            // Only .glb output embeds the texture PNG; any other extension writes OBJ text,
            // passing null for both optional arguments.
            if (dest.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
            {
                byte[] texturePng = ReadTexturePng(msg);
                File.WriteAllBytes(dest, GlbExporter.ToGlb(mesh, name, texturePng));
                return;
            }
            File.WriteAllText(dest, ObjExporter.ToObj(mesh, name, null, null));
        }
    }

    /// <summary>
    /// Holds the request for one texture plus the replacement image; the two Read methods produce a
    /// preview from an archive entry or from a loose file.
    /// </summary>
    private sealed class TextureReplaceJob
    {
        public ArchiveRequest msg;
        public MainForm Owner;
        public string image;

        /// <summary>
        /// The dialog title names msg.Texture; image stays unchanged on cancel.
        /// </summary>
        internal void PickReplacementImage()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Nova slika za teksturo „" + msg.Texture + "“",
                Filter = "Slike (*.png;*.dds)|*.png;*.dds",
            };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                image = dialog.FileName;
            }
        }

        internal object ReadTextureEntry()
        {
            return BridgeApi.PreviewTexture(ArchiveEditor.ReadEntryBytes(msg.Path, msg.Query), Path.GetFileName(msg.Query));
        }

        internal object ReadLooseTexture()
        {
            return BridgeApi.PreviewTexture(File.ReadAllBytes(msg.Query), Path.GetFileName(msg.Query));
        }
    }

    private sealed class TextureSaveJob
    {
        public bool loose;
        public TextureReplaceJob Source;

        /// <summary>
        /// Replaces texture Source.msg.Texture with Source.image, either in a loose .ytd or in an
        /// entry of the archive at Source.msg.Path.
        /// </summary>
        internal void ReplaceTexture()
        {
            byte[] imageBytes = File.ReadAllBytes(Source.image);
            string extension = Path.GetExtension(Source.image);
            if (loose)
            {
                // The patch is computed before Backup and the overwrite, so a failing patch leaves
                // the loose file untouched.
                byte[] patchedLoose = TexturePatcher.ReplaceOrRebuild(File.ReadAllBytes(Source.msg.Query), Source.msg.Texture, imageBytes, extension);
                Backup.Create(Source.msg.Query, AppSettings.BackupDir);
                File.WriteAllBytes(Source.msg.Query, patchedLoose);
                return;
            }

            // The archive case needs the containing archive's path, which the loose case does not
            // use.
            if (string.IsNullOrWhiteSpace(Source.msg.Path))
            {
                throw new Exception("Ni znano, iz katerega arhiva je ta .ytd.");
            }

            byte[] patched = TexturePatcher.ReplaceOrRebuild(
                ArchiveEditor.ReadEntryBytes(Source.msg.Path, Source.msg.Query)
                    ?? throw new Exception("Slovarja tekstur ni bilo mogoče prebrati iz arhiva."),
                Source.msg.Texture,
                imageBytes,
                extension);
            // The patched dictionary is staged as a uniquely named file in a temp subfolder
            // because ArchiveEdit takes a source file path.
            string tempYtd = Path.Combine(Path.GetTempPath(), "gta-assistant-retex", Guid.NewGuid().ToString("N") + ".ytd");
            Directory.CreateDirectory(Path.GetDirectoryName(tempYtd));
            File.WriteAllBytes(tempYtd, patched);
            // The rebuilt archive goes beside the original (x.rpf becomes x.rpf.retex.rpf); the
            // original is backed up and only then replaced by a move with overwrite, so it changes
            // only after the rebuild succeeds.
            string rebuilt = Source.msg.Path + ".retex.rpf";
            ArchiveEditor.Save(Source.msg.Path, [new ArchiveEdit(Source.msg.Query, tempYtd, false)], rebuilt);
            Backup.Create(Source.msg.Path, AppSettings.BackupDir);
            File.Move(rebuilt, Source.msg.Path, true);
            // Failure to delete the temp file is ignored; the archive has already been replaced by
            // then.
            try
            {
                File.Delete(tempYtd);
            }
            catch
            {
            }
        }
    }

    private sealed class ArchiveTreeContext
    {
        public ArchiveRequest msg;

        /// <summary>
        /// Reads the nested entry tree of Query within the archive at Path.
        /// </summary>
        internal ArchiveNode ReadTree()
        {
            return ArchiveEditor.ReadNestedTree(msg.Path, msg.Query);
        }
    }

    private sealed class ConsideredExtensionFilter
    {
        public string[] considered;

        /// <summary>
        /// Path.GetExtension includes the dot and returns "" for no extension, so entries in
        /// considered must look like ".ytd"; case is ignored.
        /// </summary>
        internal bool HasConsideredExtension(string file)
        {
            return considered.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase);
        }
    }

    private sealed class FileBytesLoader
    {
        public ArchiveRequest msg;

        /// <summary>
        /// Reads the whole file at msg.Path, not at Query.
        /// </summary>
        internal byte[] ReadFileBytes()
        {
            return File.ReadAllBytes(msg.Path);
        }
    }

    private sealed class YtdBytesLoader
    {
        public string ytd;

        /// <summary>
        /// Captures a .ytd path so the read can be passed around as a delegate.
        /// </summary>
        internal byte[] ReadYtdBytes()
        {
            return File.ReadAllBytes(ytd);
        }
    }

    private sealed class EntryBytesLoader
    {
        public ArchiveRequest msg;

        internal byte[] ReadEntryBytes()
        {
            // Returns whatever ArchiveEditor gives for entry Query in archive Path, including
            // null.
            return ArchiveEditor.ReadEntryBytes(msg.Path, msg.Query);
        }
    }

    private sealed class NestedYtdBytesLoader
    {
        public string ytdPath;
        public EntryBytesLoader Parent;

        /// <summary>
        /// Reads a different entry, ytdPath, from the same archive as the parent request.
        /// </summary>
        internal byte[] ReadNestedYtdBytes()
        {
            return ArchiveEditor.ReadEntryBytes(Parent.msg.Path, ytdPath);
        }
    }

    private sealed class FolderPickState
    {
        public MainForm Owner;
        public string picked;

        /// <summary>
        /// picked stays unchanged on cancel.
        /// </summary>
        internal void PickModsFolder()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Dodatna FiveM 'mods' mapa",
            };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                picked = dialog.SelectedPath;
            }
        }
    }

    private sealed class ExtraFolderMatcher
    {
        public string path;

        /// <summary>
        /// Whole-string, case-insensitive comparison, so paths that differ only by a trailing
        /// separator do not match.
        /// </summary>
        internal bool MatchesPath(string candidate)
        {
            return candidate.Equals(path, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ModScanJob
    {
        public CancellationToken token;
        public Dictionary<string, string[]> contest;
        public HashSet<string> disabled;
        public Dictionary<string, string> dupeOf;
        public MainForm Owner;

        /// <summary>
        /// Scans the owner's downloads folder and effective work folder, sending progress text to
        /// ReportScanProgress and honouring token.
        /// </summary>
        internal ScanReport ScanMods()
        {
            return ModScanner.Scan(
                Owner._settings.DownloadsFolder,
                Owner._settings.EffectiveWorkFolder,
                true,
                new Progress<string>(Owner.ReportScanProgress),
                token,
                true);
        }

        /// <summary>
        /// Builds one UI row per mod; disabled and duplicate lookups are keyed by the source
        /// archive's file name, the preview becomes a PNG data URI or null, and the last value is
        /// true when the mod is not disabled.
        /// </summary>
        internal ModRow<string, string, string, string[], string, string, string[], string, bool> BuildModRow(ScannedMod mod)
        {
            var checker = new ContestChecker();
            checker.Owner = this;
            checker.Mod = mod;
            return new ModRow<string, string, string, string[], string, string, string[], string, bool>(
                Path.GetFileName(checker.Mod.SourceArchive),
                checker.Mod.Package.DisplayName,
                checker.Mod.Package.Kind.ToString(),
                checker.Mod.Package.Targets.ToArray(),
                DescribeMod(checker.Mod.Package),
                checker.Mod.Package.Preview == null ? null : "data:image/png;base64," + Convert.ToBase64String(checker.Mod.Package.Preview),
                checker.Mod.Package.Targets.Where(checker.HasMultipleCandidates).Distinct().ToArray(),
                dupeOf.GetValueOrDefault(Path.GetFileName(checker.Mod.SourceArchive)),
                !disabled.Contains(Path.GetFileName(checker.Mod.SourceArchive)));
        }
    }

    private sealed class ContestChecker
    {
        public ScannedMod Mod;
        public ModScanJob Owner;

        /// <summary>
        /// A target counts as contested when the contest map lists more than one candidate for it
        /// and this mod is not disabled. For example, contest["x"] = [a.zip, b.zip] flags "x" for
        /// enabled a.zip but not for a disabled one.
        /// </summary>
        internal bool HasMultipleCandidates(string target)
        {
            return Owner.contest.TryGetValue(target, out string[] candidates)
                && candidates.Length > 1
                && !Owner.disabled.Contains(Path.GetFileName(Mod.SourceArchive));
        }
    }

    private sealed class DisabledModMatcher
    {
        public string fileName;

        internal bool MatchesFile(string candidate)
        {
            // Case-insensitive match of a mod file name.
            return candidate.Equals(fileName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class FolderPicker
    {
        public string which;
        public MainForm Owner;
        public string picked;

        internal void PickFolder()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Izberi mapo",
            };
            // which picks the current setting to start from; an unknown key gives "", which fails
            // Directory.Exists, so the dialog keeps its default folder.
            string current = which switch
            {
                "downloads" => Owner._settings.DownloadsFolder,
                "mods" => Owner._settings.ModsFolder,
                "game" => Owner._settings.GameFolder,
                _ => "",
            };
            if (Directory.Exists(current))
            {
                dialog.SelectedPath = current;
            }
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                picked = dialog.SelectedPath;
            }
        }
    }

    private sealed class InstallJob
    {
        public Progress<string> progress;
        public CancellationToken token;
        public MainForm Owner;

        internal AutoInstallResult InstallAll()
        {
            // Runs the automatic installer over the owner's settings with the given progress
            // reporter and token.
            return AutoInstaller.Install(Owner._settings, progress, token);
        }
    }

    private sealed class PackJob
    {
        public string format;
        public MainForm Owner;
        public string outPath;
        public ArchiveRequest msg;

        internal void PickPackPath()
        {
            // format "zip" selects the zip filter, any other value the RPF filter; the suggested
            // name is "pack." followed by format.
            using var dialog = new SaveFileDialog
            {
                Title = "Zapakiraj kot",
                Filter = format == "zip" ? "ZIP arhiv (*.zip)|*.zip" : "RPF arhiv (*.rpf)|*.rpf",
                FileName = "pack." + format,
            };
            if (dialog.ShowDialog(Owner) == DialogResult.OK)
            {
                outPath = dialog.FileName;
            }
        }

        internal SaveResult PackMod()
        {
            // Packs every path in msg.Paths into outPath.
            return ModInstaller.PackTo(outPath, msg.Paths);
        }
    }

    private sealed class InstallContext
    {
        public ArchiveRequest msg;
        public bool includeLoose;
        public InstallPlan plan;
        public bool Confirmed;
        public MainForm Owner;
        public bool merge;

        /// <summary>
        /// Expected order: store this result in plan, call ConfirmInstall, then RunInstall only if
        /// Confirmed; ConfirmInstall reads plan and needs it set.
        /// </summary>
        internal InstallPlan PreviewInstall()
        {
            return ModInstaller.Preview(msg.Path, msg.Paths, msg.ArchiveName, includeLoose);
        }

        internal void ConfirmInstall()
        {
            // Lines for a missing mods folder, loose files and an existing target archive appear
            // only when the matching condition holds.
            string text = "Cilj: " + plan.TargetArchive + "\n"
                + (plan.ModsFolderExists ? "" : "mods mapa še ne obstaja — ustvarim jo.\n")
                + $"\nNove datoteke: {plan.NewFiles}\n"
                + (includeLoose ? $"Obstoječe proste datoteke v mods: {plan.LooseFiles}\n" : "")
                + (plan.TargetExists ? $"Obstoječi {Path.GetFileName(plan.TargetArchive)}: {plan.FromExistingArchive} datotek (varnostna kopija se naredi)\n" : "")
                + "\nNadaljujem?";
            Confirmed = MessageBox.Show(Owner, text, "Namestitev v FiveM", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        internal SaveResult RunInstall()
        {
            // Uses the same request and includeLoose as the preview, plus the merge flag.
            return ModInstaller.Install(msg.Path, msg.Paths, msg.ArchiveName, includeLoose, merge, null);
        }
    }

    private sealed class ServerReportContext
    {
        public ArchiveRequest msg;
        public MainForm Owner;

        /// <summary>
        /// Runs the audit on the thread pool and, once it finishes, posts the result to the web
        /// view under "serverReport".
        /// </summary>
        internal async Task RunServerReport(CancellationToken token)
        {
            var work = new ServerReportWork();
            work.Owner = this;
            work.token = token;
            // The token passed to Task.Run only stops a task that has not yet started; the audit
            // itself receives the same token to stop work in progress.
            object report = await Task.Run(() => work.LoadReport(), work.token);
            Owner.PostToWeb("serverReport", new ServerReport<object>(report));
        }
    }

    private sealed class ServerReportWork
    {
        public CancellationToken token;
        public ServerReportContext Owner;

        /// <summary>
        /// Audits the server at the request's Path, with cancellation through token.
        /// </summary>
        internal object LoadReport()
        {
            return BridgeApi.RunServerAudit(Owner.msg.Path, token);
        }
    }

    private sealed partial class ArchiveOpenDialog
    {
        public MainForm Owner;
        public string path;
    }
}
