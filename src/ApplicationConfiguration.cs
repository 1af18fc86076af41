internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Runs before any form is created; visual styles and the text rendering default must be
        // set before the first window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
