/*
 * Creates the agent's named pipe server with an explicit access list, so the permissions are set
 * when the pipe is created rather than inherited from defaults.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// Creates the agent↔tray pipe: authenticated users may read and write, SYSTEM and the local
/// administrators have full control.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SecuredPipe
{
    public static NamedPipeServerStream Create(string name)
    {
        var acl = new PipeSecurity();
        // Authenticated users get only read and write access, without the right to change the
        // pipe's permissions or ownership.
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // Up to 10 server instances can share the name; byte mode, asynchronous I/O and 8 KiB
        // buffers each way.
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 10, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            inBufferSize: 8192, outBufferSize: 8192, acl);
    }
}
