using System.Runtime.InteropServices;

namespace App;

/// <summary>
/// Command-line modes of the windowed app write to the console of the shell that started them.
/// </summary>
public static class ConsoleAttach
{
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    /// <summary>Attaches to the parent's console; where there is none (or no kernel32), output stays where it is.</summary>
    public static void TryAttachConsole()
    {
        try { AttachConsole(AttachParentProcess); }
        catch { }
    }
}
