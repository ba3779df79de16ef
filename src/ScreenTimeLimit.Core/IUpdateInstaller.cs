namespace ScreenTimeLimit.Core;

/// <summary>
/// Runs an authenticode-verified MSI silently as a child
/// process (msiexec /i ... /t {tag} /qn) and returns its exit code. The
/// authenticode verification happens in the update service,
/// before this is ever called — this interface is just the process-runner seam.
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>
    /// Returns the process exit code unchanged; interpreting it is left to the caller.
    /// </summary>
    Task<int> InstallAsync(string msiPath, CancellationToken ct);
}
