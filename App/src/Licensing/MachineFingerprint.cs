/*
 * Builds a per-machine code from four local identifiers: the registry machine id, the board
 * manufacturer and product, the system volume serial, and the address of the fastest active
 * network adapter. Each reader returns null instead of throwing. GetFingerprintParts collects the
 * four in a fixed order, and B hashes them into the grouped display code. Both the parts and the
 * code are cached in static fields after the first call, so changes to the machine are not seen
 * until the process restarts.
 */
using System;


using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Resources;

namespace Licensing
{
// The component list is stable, so it is computed once.
internal static class MachineFingerprint
{
    private static string[] _parts;
    private static string _fingerprint;
    private static string _display;

    /// <summary>
    /// Win32 call used only for the serial number of the system volume; the name buffers are
    /// required arguments.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string rootPath, System.Text.StringBuilder volumeName, int volumeNameSize, out uint serialNumber, out uint maxComponentLength, out uint fileSystemFlags, System.Text.StringBuilder fileSystemName, int fileSystemNameSize);

    public static string[] GetFingerprintParts()
    {
        if (_parts != null)
        {
            return _parts;
        }
        // The order matters because B joins the parts in this order, so reordering would change
        // every machine code.
        _parts = new string[]
        {
            ReadMachineId(),
            ReadBoardId(),
            ReadVolumeSerial(),
            ReadPrimaryMac()
        };
        return _parts;
    }

    /// <summary>
    /// The machine code: the first 16 hex digits of the SHA-256 of the parts (one per line, a
    /// missing one as an empty line), in four groups of four, the shape
    /// DiagnosticBundle.MaskLicenseKey masks. Computed once.
    /// </summary>
    public static string B()
    {
        if (_display != null)
        {
            return _display;
        }
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", GetFingerprintParts())));
            // BitConverter writes the first 8 hash bytes as uppercase hex pairs with dashes, which
            // are then stripped. For example, hex 0123456789ABCDEF becomes 0123-4567-89AB-CDEF.
            string hex = BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
            _display = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        }
        return _display;
    }

    private static string ReadMachineId()
    {
        try
        {
            // The 64-bit registry view is forced so a 32-bit process reads the same key as a
            // 64-bit one. A missing key or a blank value gives null.
            using (Microsoft.Win32.RegistryKey r = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(Messages.MachineIdKeyPath()))
            {
                string guid = r?.GetValue(Messages.MachineIdValueName()) as string;
                return string.IsNullOrWhiteSpace(guid) ? null : guid;
            }
        }
        catch
        {
            return null;
        }
    }

    private static string ReadBoardId()
    {
        try
        {
            using (Microsoft.Win32.RegistryKey h = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(Messages.BoardKeyPath()))
            {
                if (h == null)
                {
                    return null;
                }
                string manufacturer = h.GetValue(Messages.BoardManufacturerName()) as string;
                string product = h.GetValue(Messages.BoardProductName()) as string;
                // If both values are missing this still returns the separator alone, not null,
                // because string concatenation treats null as empty.
                return manufacturer + Messages.BoardSeparator() + product;
            }
        }
        catch
        {
            return null;
        }
    }

    private static string ReadVolumeSerial()
    {
        try
        {
            // The root of the system directory's path, such as C:\, selects the system volume.
            string root = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            uint serial, maxLen, flags;
            // 261-character buffers for the volume name and the file system name.
            System.Text.StringBuilder name = new System.Text.StringBuilder(261);
            System.Text.StringBuilder fs = new System.Text.StringBuilder(261);
            if (!GetVolumeInformation(root, name, name.Capacity, out serial, out maxLen, out flags, fs, fs.Capacity))
            {
                return null;
            }
            // The serial is prefixed with the root, so a different system drive letter gives a
            // different part.
            return root + Messages.VolumeSerialSeparator() + serial.ToString(Messages.VolumeSerialFormat());
        }
        catch
        {
            return null;
        }
    }

    private static string ReadPrimaryMac()
    {
        try
        {
            NetworkInterface best = null;
            long bestSpeed = -1;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Skips loopback and tunnel adapters and any adapter that is not up, so which
                // adapter wins depends on adapter states at the first call.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                    nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                string desc = nic.Description + Messages.AdapterNameSeparator() + nic.Name;
                // Adapters whose description or name contains any of four marker texts, compared
                // case-insensitively, are also skipped.
                if (desc.IndexOf(Messages.AdapterSkipMarker1(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                    desc.IndexOf(Messages.AdapterSkipMarker2(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                    desc.IndexOf(Messages.AdapterSkipMarker3(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                    desc.IndexOf(Messages.AdapterSkipMarker4(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                PhysicalAddress mac = nic.GetPhysicalAddress();
                // Adapters without a hardware address of at least 6 bytes are ignored.
                if (mac == null || mac.GetAddressBytes().Length < 6)
                {
                    continue;
                }
                // The strict comparison keeps the first adapter found when several have the same
                // speed.
                if (nic.Speed > bestSpeed)
                {
                    bestSpeed = nic.Speed;
                    best = nic;
                }
            }
            if (best == null)
            {
                return null;
            }
            // The address is read again from the chosen adapter and each byte is formatted with
            // the MAC byte format.
            byte[] mac2 = best.GetPhysicalAddress().GetAddressBytes();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(mac2.Length * 2);
            foreach (byte b in mac2)
            {
                sb.Append(b.ToString(Messages.MacByteFormat()));
            }
            return sb.ToString();
        }
        catch
        {
            return null;
        }
    }
}
}
