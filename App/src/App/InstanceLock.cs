using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace App;

/// <summary>
/// Under Mono a named Mutex or EventWaitHandle is seen by its own process only (Global\ names too), so the
/// launcher's single-instance mutex and activation event do not reach another copy. This is their
/// cross-process part there: per name a file in the temp folder, locked with flock by the first copy and
/// holding the loopback port it listens on; a second copy connects to that port, and the first copy sets its
/// own activation event. On Windows every call leaves the named objects to decide.
/// </summary>
internal static class InstanceLock
{
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
    private static FileStream _held;

    [DllImport("libc", SetLastError = true)]
    private static extern int flock(int fd, int operation);

    private static string PathOf(string name) => Path.Combine(Path.GetTempPath(), name.Replace('\\', '.') + ".lock");

    /// <summary>False when another copy holds the name; the lock lasts as long as this process.</summary>
    internal static bool Claim(string name)
    {
        if (!OnMono) return true;
        var file = new FileStream(PathOf(name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        // LOCK_EX | LOCK_NB. Mono's file handle is the descriptor.
        if (flock((int)file.SafeFileHandle.DangerousGetHandle(), 2 | 4) != 0)
        {
            file.Dispose();
            return false;
        }
        _held = file;
        return true;
    }

    /// <summary>The first copy: each connection to its port sets <paramref name="signal"/>.</summary>
    internal static void Forward(EventWaitHandle signal)
    {
        if (_held == null) return;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        byte[] port = System.Text.Encoding.ASCII.GetBytes(((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        _held.SetLength(0);
        _held.Write(port, 0, port.Length);
        _held.Flush();
        new Thread(() =>
        {
            // Like the launcher's own wait loop, the forwarding ends only when it throws.
            try
            {
                while (true)
                {
                    using (listener.AcceptTcpClient()) signal.Set();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>A second copy: wakes the copy that holds <paramref name="name"/>.</summary>
    internal static void Signal(string name)
    {
        if (!OnMono) return;
        string port;
        using (var file = new FileStream(PathOf(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(file))
            port = reader.ReadToEnd();
        using (var client = new TcpClient())
            client.Connect(IPAddress.Loopback, int.Parse(port));
    }
}
