/*
 * The native file dialogs the web handlers open on the UI thread (inside Invoke). Each returns the
 * chosen path, or null when the user cancels.
 */
namespace Bridge;

internal static class Dialogs
{
    public static string? SaveXml(string defaultFileName) =>
        SaveFile("Shrani kot XML", defaultFileName, new[] { ("XML / meta (*.xml;*.meta)", "*.xml;*.meta"), ("Vse (*.*)", "*.*") });

    public static string? OpenImage(string title)
    {
        using var dialog = new OpenFileDialog { Title = title, Filter = "Slike (*.png;*.dds;*.jpg)|*.png;*.dds;*.jpg;*.jpeg" };
        return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
    }

    public static string? SaveFile(string title, string defaultFileName, (string Name, string Pattern)[] filters)
    {
        using var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = defaultFileName,
            Filter = string.Join("|", filters.Select(f => f.Name + "|" + f.Pattern)),
        };
        return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
    }
}
