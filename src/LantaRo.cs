using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Security.Principal;
using Microsoft.Win32;

public sealed class LantaRo : ServiceBase {
    [DllImport("wtsapi32.dll")] static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);
    [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr memory);
    [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(uint session, out IntPtr token);
    [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
    [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CreateProcessAsUser(IntPtr token, string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref Startup startup, out ProcessInfo info);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(IntPtr process, out uint code);
    [DllImport("kernel32.dll")] static extern bool TerminateProcess(IntPtr process, uint code);

    readonly object gate = new object();
    readonly Dictionary<int, IntPtr> workers = new Dictionary<int, IntPtr>();
    readonly HashSet<int> launchedSessions = new HashSet<int>();
    readonly string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "TaldaRel.exe"));
    Timer timer;
    volatile bool stopped;

    public LantaRo() { ServiceName = "TaldaRelAgent"; CanStop = true; AutoLog = true; }
    public static void Main() { ServiceBase.Run(new LantaRo()); }

    protected override void OnStart(string[] args) {
        timer = new Timer(Tick, null, 0, 30000);
    }

    protected override void OnStop() {
        stopped = true;
        if (timer != null) timer.Dispose();
        lock (gate) {
            foreach (IntPtr process in workers.Values) {
                TerminateProcess(process, 0);
                CloseHandle(process);
            }
            workers.Clear();
        }
    }

    void Tick(object ignored) {
        if (!Monitor.TryEnter(gate)) return;
        try {
            if (stopped || !File.Exists(exe)) return;
            IntPtr sessions;
            int count;
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessions, out count)) return;
            try {
                int size = Marshal.SizeOf(typeof(Session));
                HashSet<int> presentSessions = new HashSet<int>();
                for (int i = 0; i < count; i++) {
                    Session session = (Session)Marshal.PtrToStructure(IntPtr.Add(sessions, i * size), typeof(Session));
                    presentSessions.Add(session.id);
                    if (session.id == 0 || (session.state != 0 && session.state != 4)) continue;
                    IntPtr previous;
                    if (workers.TryGetValue(session.id, out previous)) {
                        uint code;
                        if (GetExitCodeProcess(previous, out code) && code == 259) continue;
                        CloseHandle(previous);
                        workers.Remove(session.id);
                    }
                    IntPtr token;
                    if (!WTSQueryUserToken((uint)session.id, out token)) continue;
                    try {
                        // The UI writes the two boot preferences to HKCU as "startup,visible".
                        // Both default to true; a malformed value skips the session.
                        bool startup = true, visible = true;
                        using (WindowsIdentity identity = new WindowsIdentity(token))
                        using (RegistryKey settings = Registry.Users.OpenSubKey(identity.User.Value + @"\Software\TaldaRel")) {
                            string prefs = settings == null ? null : settings.GetValue("StartupPreferences") as string;
                            if (prefs != null) {
                                if (prefs != "0,0" && prefs != "0,1" && prefs != "1,0" && prefs != "1,1") continue;
                                startup = prefs[0] == '1';
                                visible = prefs[2] == '1';
                            }
                        }
                        if (!startup) continue;
                        IntPtr environment;
                        if (!CreateEnvironmentBlock(out environment, token, false)) continue;
                        try {
                            Startup info = new Startup();
                            info.cb = Marshal.SizeOf(typeof(Startup));
                            info.desktop = "winsta0\\default";
                            bool startupVisible = visible && !launchedSessions.Contains(session.id);
                            StringBuilder command = new StringBuilder("\"" + exe + "\" --service-worker" + (startupVisible ? " --startup-visible" : ""));
                            ProcessInfo info2;
                            if (CreateProcessAsUser(token, exe, command, IntPtr.Zero, IntPtr.Zero, false, 0x08000400, environment, Path.GetDirectoryName(exe), ref info, out info2)) {
                                CloseHandle(info2.thread);
                                workers[session.id] = info2.process;
                                launchedSessions.Add(session.id);
                            }
                        } finally { DestroyEnvironmentBlock(environment); }
                    } finally { CloseHandle(token); }
                }
                launchedSessions.RemoveWhere(id => !presentSessions.Contains(id));
            } finally { WTSFreeMemory(sessions); }
        } catch (Exception e) { EventLog.WriteEntry("Worker supervision failed: " + e.GetType().Name); }
        finally { Monitor.Exit(gate); }
    }

    [StructLayout(LayoutKind.Sequential)] struct ProcessInfo { public IntPtr process, thread; public uint pid, tid; }
    [StructLayout(LayoutKind.Sequential)] struct Session { public int id; public IntPtr station; public int state; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct Startup { public int cb; public string reserved, desktop, title; public int x, y, xSize, ySize, xCount, yCount, fill, flags; public short show, reservedCount; public IntPtr reservedBytes, input, output, error; }
}
