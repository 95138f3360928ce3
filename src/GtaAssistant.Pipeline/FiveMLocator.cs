/*
 * Finds the FiveM installs on this computer. FiveM keeps its game data in a "FiveM.app" folder
 * (by default under %LocalAppData%\FiveM); mods go in its "mods" subfolder, which may not exist yet.
 */
namespace GtaAssistant.Pipeline;

/// <summary>One FiveM install: its <c>FiveM.app</c> folder and the <c>mods</c> folder inside it.</summary>
public sealed record FiveMLocation(string AppFolder, string ModsFolder);

public static class FiveMLocator
{
    public static IReadOnlyList<FiveMLocation> Find()
    {
        var found = new List<FiveMLocation>();

        // The default install first, then the folders people pick when they install elsewhere.
        var roots = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
        foreach (var d in DriveInfo.GetDrives().Where(d => d is { IsReady: true, DriveType: DriveType.Fixed }))
        {
            roots.Add(d.RootDirectory.FullName);
            roots.Add(Path.Combine(d.RootDirectory.FullName, "Games"));
            roots.Add(Path.Combine(d.RootDirectory.FullName, "Program Files"));
        }
        foreach (var root in roots.Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var app = Path.Combine(root, "FiveM", "FiveM.app");
            // An unreadable drive only skips that folder.
            try { if (Directory.Exists(app)) found.Add(new FiveMLocation(app, Path.Combine(app, "mods"))); } catch { }
        }
        return found;
    }
}
