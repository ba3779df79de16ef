namespace ScreenTimeLimit.Core;

/// <summary>
/// The installed version's display string. Read once: the assembly version
/// cannot change under a running process, and the lookup walks the loader.
/// </summary>
public static class AppVersion
{
    public static string Current { get; } = typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
