// Stand-in for System.Security.Principal.WindowsIdentity, whose User Mono lacks. A token is a Unix uid
// (stubs/win32.c) and User its Unix-user SID. LantaRo.csproj compiles it off Windows only.
using System;
using System.Security.Principal;

public sealed class WindowsIdentity : IDisposable {
    readonly IntPtr token;

    public WindowsIdentity(IntPtr token) { this.token = token; }
    public SecurityIdentifier User { get { return new SecurityIdentifier("S-1-22-1-" + token); } }
    public void Dispose() { }
}
