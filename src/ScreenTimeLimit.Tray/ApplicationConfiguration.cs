namespace ScreenTimeLimit.Tray;

/// <summary>
/// What the .NET 6+ WinForms generator writes as ApplicationConfiguration; net48 has no generator,
/// and no high-DPI mode or default font setting, so this is what of it net48 has.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Both calls must come before any window is created; SetCompatibleTextRenderingDefault throws
    /// after that.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
