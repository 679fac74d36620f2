namespace CashMigrator.WinForms;

/// <summary>
/// net48 counterpart of the start-up class the .NET 6+ WinForms SDK generates. Mono has no high-DPI
/// mode or default-font setting, so only these two calls remain.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
