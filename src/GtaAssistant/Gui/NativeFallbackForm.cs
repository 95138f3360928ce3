/*
 * A Windows Forms window with two screens, switched by the pill buttons in the top bar. The
 * install screen runs the auto-installer on a background task and writes coloured progress and
 * summary lines into a log box. The files screen lists an .rpf archive as a tree and previews the
 * largest decodable texture of a selected .ytd. The tree comes from ArchiveEditor.ReadTree, and
 * texture bytes come from an RpfArchive kept in _archive. Dropping a folder fills the downloads
 * field, and dropping an .rpf opens it. The pending install's cancellation source and the open
 * archive are both released when the window closes.
 */
using System.Drawing;
using System.Windows.Forms;
using Bridge;
using GtaAssistant.Rpf;

namespace GtaAssistant.Gui;

/// <summary>
/// Native window with the install screen and the files screen.
/// </summary>
public sealed class NativeFallbackForm : Form
{
    /// <summary>
    /// Shared palette for every screen. Line is used for hairline borders, the nav underline and
    /// the splitter gap, and Dim is used for secondary text and log detail lines.
    /// </summary>
    private static readonly Color Bg      = Color.FromArgb(18, 19, 26);
    private static readonly Color Card    = Color.FromArgb(27, 29, 39);
    private static readonly Color Line    = Color.FromArgb(42, 45, 58);
    private static readonly Color Ink     = Color.FromArgb(233, 236, 245);
    private static readonly Color Dim     = Color.FromArgb(138, 144, 162);
    private static readonly Color Accent  = Color.FromArgb(88, 166, 255);

    // ── navigation ───────────────────────────────────────────────────────────
    private readonly Panel _navHost;
    /// <summary>
    /// Holds both screen panels. Only the one chosen by ShowView is visible at a time.
    /// </summary>
    private readonly Panel _content;
    /// <summary>
    /// Assigned in Nav and in the constructor after the readonly fields, so null! only covers the
    /// short window during construction.
    /// </summary>
    private RoundedButton _navInstall = null!;
    private RoundedButton _navFiles = null!;
    private Panel _installView = null!;
    private Panel _filesView = null!;

    // ── install screen ───────────────────────────────────────────────────────
    private readonly TextBox _downloads, _modsFolder;
    private readonly RichTextBox _log;
    private RoundedButton _install = null!;

    // ── files screen ─────────────────────────────────────────────────────────
    private readonly TreeView _tree;
    private readonly PictureBox _preview;
    private readonly TextBox _texInfo;
    /// <summary>
    /// Open archive that PreviewNode reads entries from. It is replaced on each OpenArchive and
    /// disposed on close, and while it is null, selecting a tree node does nothing.
    /// </summary>
    private RpfArchive? _archive;

    /// <summary>
    /// Cancellation source for the most recent install run. FormClosing is the only place that
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// Used only by DarkTitleBar, with the window handle.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public NativeFallbackForm()
    {
        _navHost = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Bg };
        _content = new Panel { Dock = DockStyle.Fill, BackColor = Bg };

        _downloads = Field();
        _modsFolder = Field();
        _log = new RichTextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(13, 14, 20),
            ForeColor = Ink,
            Font = new Font("Consolas", 9.5f),
            Dock = DockStyle.Fill,
            WordWrap = false,
        };

        _tree = new TreeView
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(13, 14, 20),
            ForeColor = Ink,
            BorderStyle = BorderStyle.None,
            HideSelection = false,
            Font = new Font("Segoe UI", 10f),
            FullRowSelect = true,
            ShowLines = false,
            Indent = 18,
        };
        _preview = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(13, 14, 20),
        };
        _texInfo = new TextBox
        {
            Multiline = true, ReadOnly = true, Dock = DockStyle.Bottom, Height = 150,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Card, ForeColor = Ink, BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 9),
        };

        Text = "gta-assistant";
        // This window has no HTML favicon, so without this it shows Windows' generic window icon.
        Icon = AppIcons.Value;
        MinimumSize = new Size(980, 660);
        Size = new Size(1220, 840);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Bg;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 10f);

        AllowDrop = true;
        // Drops are accepted, with the copy cursor, only when they carry file paths. OnDrop then
        // decides what a folder or an .rpf file does.
        DragEnter += (_, e) =>
            e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
                ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += OnDrop;
        // The DWM call needs a real window handle, so it runs on HandleCreated instead of in the
        // constructor. It also runs again if the handle is ever recreated.
        HandleCreated += (_, _) => DarkTitleBar();

        // Nav runs before the views exist, which is fine because the pills only call ShowView when
        // clicked. ShowView(0) below must come after both views are assigned.
        Nav();
        _installView = BuildInstall();
        _filesView = BuildFiles();
        _content.Controls.Add(_installView);
        _content.Controls.Add(_filesView);
        // Docking is laid out in reverse order of addition. Adding the fill panel before the top
        // bar lets the 52-pixel bar claim the top edge first, and the content fills the rest.
        Controls.Add(_content);
        Controls.Add(_navHost);

        _downloads.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Uses the mods folder of the first FiveM install the locator returns. If it returns none,
        // it falls back to the usual FiveM.app\mods path under local app data.
        _modsFolder.Text = GtaAssistant.Pipeline.FiveMLocator.Find().FirstOrDefault()?.ModsFolder
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "FiveM", "FiveM.app", "mods");

        ShowView(0);
        // Cancelling only signals the token passed to the installer. The archive is disposed so
        // its file is released.
        FormClosing += (_, _) => { _work?.Cancel(); _archive?.Dispose(); };
    }

    // ── chrome ───────────────────────────────────────────────────────────────

    private void Nav()
    {
        _navHost.Controls.Add(new Label
        {
            Text = "gta-assistant", ForeColor = Ink,
            Font = new Font("Segoe UI Semibold", 12f), AutoSize = true, Location = new Point(20, 14),
        });

        _navInstall = Pill("Namesti", 0);
        _navFiles = Pill("Datoteke", 1);
        _navInstall.Location = new Point(160, 10);
        _navFiles.Location = new Point(270, 10);

        var line = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Line };
        _navHost.Controls.AddRange(new Control[] { _navInstall, _navFiles, line });
    }

    /// <summary>
    /// Each pill captures its own view index, 0 for install and 1 for files, so a click calls
    /// ShowView with that fixed number.
    /// </summary>
    private RoundedButton Pill(string text, int index)
    {
        var p = new RoundedButton { Text = text, Size = new Size(100, 32), Subtle = true };
        p.Click += (_, _) => ShowView(index);
        return p;
    }

    /// <summary>
    /// Any index other than 0 or 1 hides both views and deactivates both pills. The pills are
    /// invalidated so their Active look is repainted at once.
    /// </summary>
    private void ShowView(int index)
    {
        _installView.Visible = index == 0;
        _filesView.Visible = index == 1;
        _navInstall.Active = index == 0;
        _navFiles.Active = index == 1;
        _navInstall.Invalidate();
        _navFiles.Invalidate();
    }

    // ── install screen ───────────────────────────────────────────────────────

    private Panel BuildInstall()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Padding = new Padding(28) };

        var form = new Panel { Dock = DockStyle.Top, Height = 250, BackColor = Card, Padding = new Padding(24) };
        form.Paint += (_, e) => Outline(e, form);

        form.Controls.Add(new Label
        {
            Text = "Namesti svoje mode",
            Font = new Font("Segoe UI Semibold", 15f),
            ForeColor = Ink, AutoSize = true, Location = new Point(24, 20),
        });
        form.Controls.Add(new Label
        {
            Text = "Prebere vsak .rpf / .zip / .rar / .7z / .oiv v mapi s prenosi, ugotovi kaj vsak mod prepiše,\nob sporu zmaga novejši prenos, in zgradi en preverjen paket v FiveM mods mapi + NAMESTITEV.md.",
            ForeColor = Dim, AutoSize = true, Location = new Point(24, 52),
        });

        // Three fixed columns of 150, 640 and 110 pixels sum to 900 and fit in the 910-pixel grid.
        // Each row holds a label, the path box and its browse button.
        var grid = new TableLayoutPanel
        {
            Location = new Point(24, 100), Size = new Size(910, 84),
            ColumnCount = 3, RowCount = 2, BackColor = Card,
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 640));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        grid.Controls.Add(CellLabel("Mapa s prenosi"), 0, 0);
        grid.Controls.Add(_downloads, 1, 0);
        grid.Controls.Add(BrowseButton(_downloads), 2, 0);
        grid.Controls.Add(CellLabel("FiveM mods mapa"), 0, 1);
        grid.Controls.Add(_modsFolder, 1, 1);
        grid.Controls.Add(BrowseButton(_modsFolder), 2, 1);
        form.Controls.Add(grid);

        _install = new RoundedButton
        {
            Text = "Poberi vse in namesti",
            Size = new Size(320, 46), Location = new Point(24, 188),
            Primary = true, Font = new Font("Segoe UI Semibold", 11f),
        };
        // The button is disabled for the whole run inside RunAsync, so repeated clicks cannot
        // start overlapping installs.
        _install.Click += async (_, _) => await RunAsync();
        form.Controls.Add(_install);

        var logHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(13, 14, 20), Padding = new Padding(14), Margin = new Padding(0, 14, 0, 0) };
        logHost.Controls.Add(_log);
        var logCard = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Padding = new Padding(0, 14, 0, 0) };
        logCard.Controls.Add(logHost);

        // The fill log card is added before the top-docked form card, so the form takes its 250
        // pixels first and the log fills the remaining height.
        panel.Controls.Add(logCard);
        panel.Controls.Add(form);
        return panel;
    }

    private async Task RunAsync()
    {
        // This check happens before the button is disabled, so a missing folder logs one red line
        // and leaves the screen usable.
        if (!Directory.Exists(_downloads.Text))
        { Log("Mapa s prenosi ne obstaja.", Color.Salmon); return; }

        _install.Enabled = false;
        _log.Clear();
        Log($"Berem  {_downloads.Text}", Dim);

        _work = new CancellationTokenSource();
        var ct = _work.Token;
        var work = Path.Combine(Path.GetTempPath(), "gta-assistant-work");
        // Progress<T> captures the UI synchronization context when created here. Installer
        // messages are therefore posted back to the UI thread and indented under the first log
        // line.
        var progress = new Progress<string>(m => Log("   " + m, Dim));

        try
        {
            // The installer runs on a thread-pool task so the window stays responsive. The same
            // token reaches both Task.Run and the installer.
            var result = await Task.Run(() => GtaAssistant.Pipeline.AutoInstaller.InstallFromDownloads(_downloads.Text, _modsFolder.Text, work, progress, ct), ct);

            Log("", Ink);
            Log($"OK   {Path.GetFileName(result.Package)}  —  {result.FilesInstalled} datotek, {result.Bytes / 1024 / 1024} MB, preverjen.", Color.FromArgb(140, 214, 128));
            Log($"     {result.Scan.Mods.Count} modov prebranih  ·  {result.Superseded.Count} sporov razrešenih (novejši zmaga)", Dim);
            if (result.BackupOf != null) Log("     Star paket shranjen kot varnostna kopija.", Dim);
            foreach (var d in result.Disabled) Log("     Onemogočen star paket: " + d, Dim);
            if (result.Scan.Unreadable.Count > 0)
                Log($"     {result.Scan.Unreadable.Count} arhivov se ni dalo odpreti.", Dim);

            // Mods whose package kind is particles or animations are listed by distinct display
            // name. Several scanned mods sharing one package therefore produce one line.
            var skipped = result.Scan.Mods.Where(m => m.Package.Kind is GtaAssistant.FiveM.ModKind.Particles or GtaAssistant.FiveM.ModKind.Animations)
                .Select(m => m.Package.DisplayName).Distinct().ToList();
            if (skipped.Count > 0)
            {
                Log("", Ink);
                Log("Ti niso v paketu (particli / animacije rabijo drug način):", Color.FromArgb(240, 196, 88));
                foreach (var s in skipped) Log("     " + s, Dim);
            }

            Log("", Ink);
            Log("Odpiram NAMESTITEV.md …", Dim);
            BridgeApi.RevealInExplorer(result.Package);
            // The readme opens through the shell's file association. Any failure there is
            // swallowed so an already successful install is not reported as an error.
            if (result.ReadmePath != null && File.Exists(result.ReadmePath))
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.ReadmePath) { UseShellExecute = true }); } catch { }
        }
        catch (OperationCanceledException) { Log("Preklicano.", Dim); }
        catch (Exception ex) { Log("NAPAKA: " + ex.Message, Color.Salmon); }
        finally { _install.Enabled = true; }
    }

    private void Log(string text, Color colour)
    {
        // Calls from a background thread are re-queued onto the UI thread with BeginInvoke and
        // return immediately. The same method then runs again there and does the actual append.
        if (_log.InvokeRequired) { _log.BeginInvoke(() => Log(text, colour)); return; }
        // The caret is moved to the end before setting the colour, so only the appended text takes
        // that colour. Earlier lines keep theirs.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = colour;
        _log.AppendText(text + "\n");
        _log.ScrollToCaret();
    }

    // ── files screen ─────────────────────────────────────────────────────────

    private Panel BuildFiles()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Padding = new Padding(20) };

        var open = new RoundedButton { Text = "Odpri .rpf …", Size = new Size(140, 34), Dock = DockStyle.Top };
        open.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "RPF arhiv (*.rpf)|*.rpf|Vse (*.*)|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK) OpenArchive(dialog.FileName);
        };

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill, BackColor = Line, SplitterWidth = 3,
        };
        // The split has no real width on the first layout pass — place the splitter once it does.
        bool placed = false;
        // Math.Clamp throws when its minimum exceeds its maximum. The 200-pixel guard keeps Width
        // minus 60 at 140 or more. For example, a width of 1000 gives 460, and a width of 400
        // gives 340. The placed flag stops later resizes from moving a splitter the user dragged.
        split.SizeChanged += (_, _) =>
        {
            if (placed || split.Width < 200) return;
            placed = true;
            split.SplitterDistance = Math.Clamp(460, 60, split.Width - 60);
        };
        split.Panel1.Controls.Add(_tree);
        split.Panel1.Padding = new Padding(0, 10, 0, 0);
        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 0, 0) };
        // The preview (Fill) is added before the info box (Bottom), so the 150-pixel box is docked
        // first and the image fills what remains above it.
        right.Controls.Add(_preview);
        right.Controls.Add(_texInfo);
        split.Panel2.Controls.Add(right);

        // Each tree node's Tag holds its ArchiveNode. Nodes without one arrive as null and are
        // ignored by PreviewNode.
        _tree.AfterSelect += (_, e) => PreviewNode(e.Node?.Tag as GtaAssistant.Pipeline.ArchiveNode);

        var legend = new Label
        {
            Dock = DockStyle.Bottom, Height = 26, ForeColor = Dim,
            Font = new Font("Segoe UI", 8.5f),
            Text = "",
        };
        legend.Paint += (s, e) =>
        {
            var g = e.Graphics;
            // Six colours are zipped with six labels in the same order. ".x" stands for any
            // unlisted extension and so gets KindColour's default grey.
            Color[] colours =
            {
                KindColour(".ytd"), KindColour(".ydr"), KindColour(".ybn"),
                KindColour(".ymap"), KindColour(".ycd"), KindColour(".x"),
            };
            float x = 6;
            foreach (var (text, colour) in new[] { "teksture", "modeli", "trki", "zemljevid", "animacije", "ostalo" }.Zip(colours))
            {
                using var dot = new SolidBrush(colour);
                g.FillEllipse(dot, x, 9, 8, 8);
                using var ink = new SolidBrush(Dim);
                g.DrawString(text, legend.Font, ink, x + 12, 5);
                // Each entry advances by the 12-pixel dot slot, the measured label width and an
                // 18-pixel gap.
                x += 12 + g.MeasureString(text, legend.Font).Width + 18;
            }
        };
        // The split is added first so the bottom legend and the top open button dock before the
        // split fills the middle.
        panel.Controls.Add(split);
        panel.Controls.Add(legend);
        panel.Controls.Add(open);
        return panel;
    }

    private void OpenArchive(string path)
    {
        try
        {
            // Old state is cleared before reading the new file, so a failed open leaves an empty
            // preview and no archive rather than a stale one.
            _archive?.Dispose();
            _archive = null;
            _preview.Image?.Dispose();
            _preview.Image = null;
            _texInfo.Clear();

            var node = GtaAssistant.Pipeline.ArchiveEditor.ReadTree(path);
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            var top = Build(node);
            _tree.Nodes.Add(top);
            top.Expand();
            _tree.EndUpdate();

            // The archive is opened after the tree is built. If building throws, _archive stays
            // null, and node selection does nothing until a later open succeeds.
            _archive = RpfArchive.OpenFile(path, null);
            Text = $"gta-assistant  —  {Path.GetFileName(path)}";
            ShowView(1);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "gta-assistant", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static TreeNode Build(GtaAssistant.Pipeline.ArchiveNode node)
    {
        // Files show their name followed by a formatted size, and directories show only the name.
        var n = new TreeNode(node.Name + (node.IsDirectory ? "" : "    " + FormatSize(node.Size))) { Tag = node };
        if (!node.IsDirectory)
        {
            // Colour by file type, matching the legend under the tree.
            n.ForeColor = KindColour(node.Name);
        }
        // OrderByDescending on a bool puts directories (true) before files. Entries are then
        // ordered by name, ignoring case, and each child is built recursively.
        foreach (var child in node.Children.OrderByDescending(c => c.IsDirectory).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            n.Nodes.Add(Build(child));
        return n;
    }

    /// <summary>
    /// The extension is lowercased before matching, so ".YTD" colours like ".ytd". Names with no
    /// extension, or with an unlisted one, get grey.
    /// </summary>
    private static Color KindColour(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".ytd" => Color.FromArgb(240, 196, 88),
        ".ydr" or ".ydd" or ".yft" => Color.FromArgb(102, 217, 224),
        ".ybn" => Color.FromArgb(240, 142, 90),
        ".ymap" or ".ytyp" => Color.FromArgb(140, 214, 128),
        ".ycd" => Color.FromArgb(198, 156, 240),
        _ => Color.FromArgb(150, 156, 170),
    };

    private void PreviewNode(GtaAssistant.Pipeline.ArchiveNode? node)
    {
        if (node == null || node.IsDirectory || _archive == null) return;
        // Only texture dictionaries are decoded. Any other file just shows its name, formatted
        // size and kind in the info box.
        if (!node.Name.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase))
        { _texInfo.Text = $"{node.Name}\r\n{FormatSize(node.Size)}\r\n{node.Kind}"; return; }

        try
        {
            // Entries are matched to the tree node by exact path string equality. If nothing
            // matches, the method returns without changing the info box or the preview.
            var entry = _archive.Files.FirstOrDefault(f => f.Path == node.Path);
            if (entry == null) return;
            var resource = RageResource.Read(_archive.ReadEntry(entry), node.Name);
            var dict = GtaAssistant.Rpf.Textures.TextureDictionary.Read(resource);

            // Textures are listed largest first by pixel count. Formats the decoder cannot handle
            // are marked as having no preview.
            _texInfo.Text = string.Join("\r\n", dict.Textures
                .OrderByDescending(t => t.Pixels)
                .Select(t => $"{t.Name}   {t.Width}×{t.Height}   {t.Format}{(GtaAssistant.Rpf.Textures.TextureDecoder.CanDecode(t.Format) ? "" : "   (predogled ni mogoč)")}"));

            // The preview shows the single largest texture the decoder supports. If none
            // qualifies, the image is just cleared.
            var pick = dict.Textures.Where(t => GtaAssistant.Rpf.Textures.TextureDecoder.CanDecode(t.Format)).MaxBy(t => t.Pixels);
            _preview.Image?.Dispose();
            _preview.Image = null;
            if (pick != null)
            {
                var rgba = GtaAssistant.Rpf.Textures.TextureDecoder.Decode(pick);
                if (rgba != null)
                {
                    // The decoded RGBA is downscaled with a limit of 720 and encoded as PNG so
                    // GDI+ can load it.
                    var (small, sw, sh) = GtaAssistant.Rpf.Textures.TextureDecoder.Downscale(rgba, pick.Width, pick.Height, 720);
                    var png = GtaAssistant.Rpf.Textures.Png.Encode(small, sw, sh);
                    // The MemoryStream is left open because Image.FromStream needs its stream for
                    // the lifetime of the image.
                    _preview.Image = Image.FromStream(new MemoryStream(png));
                }
            }
        }
        catch (Exception ex) { _texInfo.Text = "Napaka pri branju teksture: " + ex.Message; }
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // Only the first dropped path is used. A folder becomes the downloads path and switches to
        // the install screen, an .rpf opens in the files screen, and anything else is ignored.
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        var path = paths[0];
        if (Directory.Exists(path)) { _downloads.Text = path; ShowView(0); }
        else if (path.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase)) OpenArchive(path);
    }

    private void DarkTitleBar()
    {
        try
        {
            int on = 1;
            // The HRESULT is ignored, and any exception from the call is caught below. On systems
            // that reject the attribute, the title bar simply keeps its default look.
            DwmSetWindowAttribute(Handle, 20, ref on, 4); // DWMWA_USE_IMMERSIVE_DARK_MODE
        }
        catch { }
    }

    /// <summary>
    /// Shared style for both path boxes. Dock Fill makes each one fill its grid cell, inset by the
    /// margins.
    /// </summary>
    private static TextBox Field() => new()
    {
        Dock = DockStyle.Fill, BackColor = Color.FromArgb(13, 14, 20), ForeColor = Ink,
        BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(4, 6, 4, 6), Font = new Font("Segoe UI", 9.5f),
    };

    private static Label CellLabel(string text) => new()
    {
        Text = text, ForeColor = Dim, TextAlign = ContentAlignment.MiddleLeft,
        Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6),
    };

    /// <summary>
    /// The dialog starts at the box's current path when that folder exists. A confirmed choice is
    /// written back into the same box.
    /// </summary>
    private RoundedButton BrowseButton(TextBox target)
    {
        var b = new RoundedButton { Text = "Prebrskaj", Dock = DockStyle.Fill, Margin = new Padding(6) };
        b.Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog { Description = "Izberi mapo" };
            if (Directory.Exists(target.Text)) d.SelectedPath = target.Text;
            if (d.ShowDialog(this) == DialogResult.OK) target.Text = d.SelectedPath;
        };
        return b;
    }

    private static string FormatSize(long bytes)
    {
        // Binary units are used. For example, 500 gives "500 B", 1536 gives "1.5 KB" and 3145728
        // gives "3 MB", since the 0.# format drops a zero decimal.
        const long oneMb = 1L << 20, oneGb = 1L << 30;
        return bytes >= oneGb ? $"{bytes / (double)oneGb:0.#} GB"
             : bytes >= oneMb ? $"{bytes / (double)oneMb:0.#} MB"
             : bytes >= 1024 ? $"{bytes / 1024d:0.#} KB" : $"{bytes} B";
    }

    /// <summary>Hairline border around a painted panel.</summary>
    private static void Outline(PaintEventArgs e, Control s)
    {
        using var pen = new Pen(Line);
        // Width and height are reduced by one because DrawRectangle includes the far edge pixel.
        // Without that, the right and bottom lines would fall outside the control.
        e.Graphics.DrawRectangle(pen, 0, 0, s.Width - 1, s.Height - 1);
    }
}
