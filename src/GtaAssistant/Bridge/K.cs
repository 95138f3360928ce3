/*
 * The Windows Forms start-up settings, called once before the first form: visual styles on and
 * compatible (GDI+) text rendering off.
 */
namespace Bridge;

internal static class K
{
    internal static void A()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
