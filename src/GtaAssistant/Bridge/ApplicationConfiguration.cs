/*
 * The Windows Forms start-up settings, called once before the first form: visual styles on and
 * compatible (GDI+) text rendering off.
 */
namespace Bridge;

internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
