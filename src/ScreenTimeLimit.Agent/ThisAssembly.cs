using System.Reflection;

namespace ScreenTimeLimit.Agent;

internal static class ThisAssembly
{
    /// <summary>First three numeric segments of the assembly version.</summary>
    public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
}
