/*
 * A temporary folder for one test, removed afterwards. The program keeps its settings, readme and
 * backups under the user's profile folders with no way to point them elsewhere, so the first folder
 * made moves the profile folders (Mono reads XDG_CONFIG_HOME / XDG_DATA_HOME) into the temporary folder.
 */
namespace GtaAssistant.Tests;

internal sealed class TestFolder : IDisposable
{
    static TestFolder()
    {
        var profile = Path.Combine(Path.GetTempPath(), "gta-tests-profile");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(profile, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(profile, "data"));
    }

    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gta-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string PathOf(string relative) => Path.Combine(Root, relative);

    public string Dir(string relative) => Directory.CreateDirectory(PathOf(relative)).FullName;

    public string File(string relative, byte[] data)
    {
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    public string File(string relative, string text) => File(relative, TestData.Text(text));

    public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
}
