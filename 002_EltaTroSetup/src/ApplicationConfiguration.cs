internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Must run before any window is created, or the visual styles and the text rendering do not take
        // effect.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
