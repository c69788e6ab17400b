using System.Runtime.CompilerServices;
using System.Security.Cryptography;

// The app was written against a newer .NET and WinForms than net48, which it is built for here.
// Polyfill covers most of the difference (File.Move with overwrite, string.Split(char, options),
// Math.Clamp, Environment.ProcessPath, Process.Kill(bool), ProcessStartInfo.ArgumentList); the
// members below are the rest. They are C# 14 extension members, so the calls stand as written.

namespace System.Windows.Forms
{
    /// <summary>The DPI modes of Application.SetHighDpiMode (WinForms on .NET Core 3.0 and later).</summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }

    /// <summary>The colour modes of Application.SetColorMode (WinForms on .NET 9).</summary>
    internal enum SystemColorMode
    {
        Classic,
        System,
        Dark
    }
}

internal static class Compat
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(nint)
    {
        // net48 has no numeric IntPtr, so nint does not show IntPtr's members.
        public static nint Zero => IntPtr.Zero;
    }

    extension(Application)
    {
        /// <summary>
        /// net48 takes its DPI awareness from the app manifest or app.config, not from a call, so
        /// the mode is not changed and the result is false, as when the mode cannot be set.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;

        /// <summary>net48 WinForms draws in the classic colours only; the app's Theme paints its own dark mode.</summary>
        public static void SetColorMode(SystemColorMode systemColorMode) { }
    }

    // Mono's WinForms has no Control.DeviceDpi, LogicalToDeviceUnits or DpiChangedAfterParent, and Mono's JIT
    // refuses a whole method that names one. The calls on the app's start and pages go through these three,
    // which name them in methods of their own; under Mono a control stays at 96 DPI (its WinForms scales nothing).
    internal static int DeviceDpi(Control control)
    {
        try { return ReadDeviceDpi(control); }
        catch (MissingMethodException) { return 96; }
    }

    internal static int LogicalToDeviceUnits(Control control, int value)
    {
        try { return ToDeviceUnits(control, value); }
        catch (MissingMethodException) { return value; }
    }

    internal static void AddDpiChangedAfterParent(Control control, EventHandler handler)
    {
        try { AddDpiHandler(control, handler); }
        catch (MissingMethodException) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int ReadDeviceDpi(Control control) => control.DeviceDpi;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int ToDeviceUnits(Control control, int value) => control.LogicalToDeviceUnits(value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddDpiHandler(Control control, EventHandler handler) => control.DpiChangedAfterParent += handler;

    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new ConditionalWeakTable<TextBox, string>();

    extension(TextBox box)
    {
        /// <summary>Kept for each box; net48's TextBox has no cue text to draw it with.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out string text) ? text : string.Empty;
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? string.Empty);
            }
        }
    }

    extension(ECDsa key)
    {
        /// <summary>
        /// The public key as a DER SubjectPublicKeyInfo (RFC 5480): id-ecPublicKey with the named
        /// curve, then the uncompressed point 04 || X || Y.
        /// </summary>
        public byte[] ExportSubjectPublicKeyInfo()
        {
            ECParameters p = key.ExportParameters(false);
            string curve = p.Q.X.Length switch
            {
                32 => "1.2.840.10045.3.1.7",
                48 => "1.3.132.0.34",
                66 => "1.3.132.0.35",
                _ => throw new CryptographicException()
            };
            byte[] point = new byte[2 + p.Q.X.Length + p.Q.Y.Length];
            point[1] = 0x04;
            Buffer.BlockCopy(p.Q.X, 0, point, 2, p.Q.X.Length);
            Buffer.BlockCopy(p.Q.Y, 0, point, 2 + p.Q.X.Length, p.Q.Y.Length);
            byte[] algorithm = Der(0x30, Concat(Der(0x06, Oid("1.2.840.10045.2.1")), Der(0x06, Oid(curve))));
            return Der(0x30, Concat(algorithm, Der(0x03, point)));
        }
    }

    private static byte[] Der(byte tag, byte[] content)
    {
        int n = content.Length;
        byte[] length = n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
        return Concat(new[] { tag }, length, content);
    }

    private static byte[] Oid(string dotted)
    {
        string[] arcs = dotted.Split('.');
        var bytes = new List<byte> { (byte)(int.Parse(arcs[0]) * 40 + int.Parse(arcs[1])) };
        for (int i = 2; i < arcs.Length; i++)
        {
            long arc = long.Parse(arcs[i]);
            var base128 = new Stack<byte>();
            base128.Push((byte)(arc & 0x7F));
            while ((arc >>= 7) > 0) base128.Push((byte)(0x80 | (arc & 0x7F)));
            bytes.AddRange(base128);
        }
        return bytes.ToArray();
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(part => part).ToArray();
}
