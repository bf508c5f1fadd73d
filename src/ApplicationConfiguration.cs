namespace DradaLor;

/// <summary>
/// The net48 counterpart of the start-up settings that newer Windows Forms projects generate.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
