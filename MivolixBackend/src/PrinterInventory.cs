/*
 * Lists Windows print queues and present USB printer interfaces through native calls, and links
 * them by port name. ReadQueues copies level-2 printer info into PrinterRecord and detects the
 * model from the driver name. ReadPresentUsbPrinters walks the USBPRINT interface set, reading
 * each interface's path, a display name, and a port built from registry values. Matches then pairs
 * a queue with a device when one of the queue's ports equals the device port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace AlleRel {
    /// <summary>A Windows print queue.</summary>
    public sealed class PrinterRecord {
        public string Name { get; set; }
        public string Driver { get; set; }
        public string Port { get; set; }
        public uint QueueStatus { get; set; }
        public int Jobs { get; set; }
        public string Model { get; set; }
    }

    /// <summary>A present USBPRINT interface and what was read from it.</summary>
    public sealed class UsbPrinterRecord {
        public string Name { get; set; }
        public string DevicePath { get; set; }
        public string Port { get; set; }
        public string WindowsNames { get; set; }
        public string DeviceId { get; set; }
        public string DeviceIdError { get; set; }
        public UsbIdentityDiagnostic IdentityRead { get; set; }
    }

    public static class PrinterMapping {
        /// <summary>The queue prints to the device's port; a queue may list several ports.</summary>
        public static bool Matches(PrinterRecord queue, UsbPrinterRecord device) {
            if (queue == null || device == null || string.IsNullOrEmpty(device.Port) || string.IsNullOrEmpty(queue.Port)) return false;
            // Ports are compared trimmed and case-insensitive, so queue port "USB002, USB003"
            // matches device port "usb003".
            return queue.Port.Split(',').Any(p => string.Equals(p.Trim(), device.Port, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class ModelCatalog {
        /// <summary>
        /// The longest code wins and no digit may follow it, so "L8050" is never read as L805 or
        /// L800.
        /// </summary>
        public static string Detect(string text, string fallback) {
            // The lookbehind rejects a letter or digit before L, and the lookahead rejects a
            // following digit. The alternatives are tried longest first, so "XL805" and "L8051"
            // both fail and return the fallback.
            var match = Regex.Match(text ?? "", @"(?<![A-Z0-9])L(8050|805|800|130)(?![0-9])", RegexOptions.IgnoreCase);
            // The group is prefixed with an uppercase L, so a match on "l805" returns "L805".
            return match.Success ? "L" + match.Groups[1].Value : fallback;
        }
    }

    /// <summary>Windows print queues through winspool, USB printer interfaces through SetupAPI.</summary>
    public static class PrinterInventory {
        static readonly Guid UsbPrintInterface = new Guid("28d78fad-5a12-11d1-ae5b-0000f803a8c2");
        const uint EnumLocal = 0x2, EnumConnections = 0x4, Present = 0x2, DeviceInterface = 0x10, KeyRead = 0x20019;
        const int InsufficientBuffer = 122, NoMoreItems = 259;

        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr buffer, uint size, out uint needed, out uint returned);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr GetClassDevs(ref Guid guid, string enumerator, IntPtr parent, uint flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr info, ref Guid guid, uint index, ref InterfaceData data);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetInterfaceDetail(IntPtr set, ref InterfaceData data, IntPtr detail, uint size, out uint required, ref DeviceInfoData info);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetRegistryProperty(IntPtr set, ref DeviceInfoData info, uint property, out uint type, byte[] buffer, uint size, out uint required);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiOpenDeviceInterfaceRegKey(IntPtr set, ref InterfaceData data, uint reserved, uint access);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
        static extern int RegQueryValueEx(IntPtr key, string name, IntPtr reserved, out uint type, byte[] data, ref uint size);
        [DllImport("advapi32.dll")]
        static extern int RegCloseKey(IntPtr key);

        [StructLayout(LayoutKind.Sequential)]
        struct InterfaceData { public uint Size; public Guid Class; public uint Flags; public IntPtr Reserved; }
        [StructLayout(LayoutKind.Sequential)]
        struct DeviceInfoData { public uint Size; public Guid Class; public uint Instance; public IntPtr Reserved; }
        /// <summary>
        /// Field order follows the native level-2 record, so PtrToStructure and the SizeOf stride
        /// can walk the returned array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PrinterInfo2 {
            public IntPtr ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location, DevMode, SepFile, PrintProcessor, Datatype, Parameters, SecurityDescriptor;
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePpm;
        }

        /// <summary>Local and connected queues, level 2; throws when the spooler cannot answer.</summary>
        public static List<PrinterRecord> ReadQueues() {
            // Runs up to three rounds of the size-then-fill call pair, in case the list grows
            // between the two calls.
            for (int attempt = 0; attempt < 3; attempt++) {
                uint needed, returned;
                // A zero-size buffer is expected to fail with the insufficient-buffer code; only a
                // different code throws.
                if (!EnumPrinters(EnumLocal | EnumConnections, null, 2, IntPtr.Zero, 0, out needed, out returned)) {
                    int code = Marshal.GetLastWin32Error();
                    if (code != InsufficientBuffer) throw new Win32Exception(code, "Не удалось прочитать очереди печати Windows");
                }
                // Zero bytes needed means there are no queues.
                if (needed == 0) return new List<PrinterRecord>();
                // The checked conversion turns a size beyond int into an OverflowException instead
                // of a wrong allocation.
                IntPtr data = Marshal.AllocHGlobal(checked((int)needed));
                try {
                    if (!EnumPrinters(EnumLocal | EnumConnections, null, 2, data, needed, out needed, out returned)) {
                        int code = Marshal.GetLastWin32Error();
                        // The list grew after sizing, so the buffer is freed and the loop sizes
                        // again.
                        if (code == InsufficientBuffer) continue;
                        throw new Win32Exception(code, "Не удалось прочитать очереди печати Windows");
                    }
                    int stride = Marshal.SizeOf(typeof(PrinterInfo2));
                    // ToList runs the projection inside the try, before the buffer is freed,
                    // because every string is read from that buffer.
                    return Enumerable.Range(0, checked((int)returned)).Select(i => {
                        var info = (PrinterInfo2)Marshal.PtrToStructure(IntPtr.Add(data, i * stride), typeof(PrinterInfo2));
                        string driver = PrintJobs.Text(info.DriverName);
                        return new PrinterRecord { Name = PrintJobs.Text(info.PrinterName), Driver = driver, Port = PrintJobs.Text(info.PortName), QueueStatus = info.Status, Jobs = checked((int)info.Jobs), Model = ModelCatalog.Detect(driver, null) };
                    }).ToList();
                } finally { Marshal.FreeHGlobal(data); }
            }
            // Reached only after three rounds of growth.
            throw new InvalidOperationException("Список очередей меняется: повторите чтение");
        }

        /// <summary>Present USBPRINT interfaces with their name and port ("USB001").</summary>
        public static List<UsbPrinterRecord> ReadPresentUsbPrinters() {
            Guid guid = UsbPrintInterface;
            // The Present and DeviceInterface flags limit the set to interfaces of attached
            // devices.
            IntPtr set = GetClassDevs(ref guid, null, IntPtr.Zero, Present | DeviceInterface);
            // Failure comes back as a handle of -1, not zero.
            if (set == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось перечислить USB-принтеры");
            try {
                var result = new List<UsbPrinterRecord>();
                // Indexes run until the enumeration reports no more items, which returns the list
                // gathered so far.
                for (uint index = 0; ; index++) {
                    var data = new InterfaceData { Size = (uint)Marshal.SizeOf(typeof(InterfaceData)) };
                    if (!SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref guid, index, ref data)) {
                        int code = Marshal.GetLastWin32Error();
                        if (code == NoMoreItems) return result;
                        throw new Win32Exception(code, "Не удалось перечислить USB-принтеры");
                    }
                    var info = new DeviceInfoData { Size = (uint)Marshal.SizeOf(typeof(DeviceInfoData)) };
                    uint required;
                    // This first call only learns the size, and its failure is expected; a
                    // required size of 0 is what counts as an error.
                    GetInterfaceDetail(set, ref data, IntPtr.Zero, 0, out required, ref info);
                    if (required == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось прочитать путь USB-принтера");
                    IntPtr detail = Marshal.AllocHGlobal(checked((int)required));
                    string path;
                    try {
                        // SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize is 8 on x64, then the path.
                        Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                        if (!GetInterfaceDetail(set, ref data, detail, required, out required, ref info)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось прочитать путь USB-принтера");
                        // The path follows the 4-byte cbSize field.
                        path = Marshal.PtrToStringUni(IntPtr.Add(detail, 4));
                    } finally { Marshal.FreeHGlobal(detail); }
                    // The name falls back through two device properties and then the path. Port is
                    // null when the registry holds no port number.
                    result.Add(new UsbPrinterRecord { DevicePath = path, Name = Property(set, ref info, 0x0c) ?? Property(set, ref info, 0x00) ?? path, Port = PortName(set, ref data) });
                }
            } finally { SetupDiDestroyDeviceInfoList(set); }
        }

        static string Property(IntPtr set, ref DeviceInfoData info, uint property) {
            var buffer = new byte[1024]; uint type, required;
            // A failed read, including one that needs more than 1024 bytes, gives null.
            if (!GetRegistryProperty(set, ref info, property, out type, buffer, (uint)buffer.Length, out required)) return null;
            // Decoded as UTF-16 with trailing nulls trimmed, and an empty result is treated as
            // missing.
            var text = Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(required, (uint)buffer.Length)).TrimEnd('\0');
            return text.Length == 0 ? null : text;
        }

        /// <summary>Device Parameters hold "Base Name" ("USB") and "Port Number" (1 gives USB001).</summary>
        static string PortName(IntPtr set, ref InterfaceData data) {
            IntPtr key = SetupDiOpenDeviceInterfaceRegKey(set, ref data, 0, KeyRead);
            // Both -1 and zero are treated as no key.
            if (key == new IntPtr(-1) || key == IntPtr.Zero) return null;
            try {
                uint type, size = 512; var buffer = new byte[512];
                // On success, size holds the byte length written; a missing base name defaults to
                // USB.
                string baseName = RegQueryValueEx(key, "Base Name", IntPtr.Zero, out type, buffer, ref size) == 0 ? Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0') : "USB";
                // Reset because the previous query replaced size, and the port number is read as a
                // 4-byte value.
                size = 4;
                if (RegQueryValueEx(key, "Port Number", IntPtr.Zero, out type, buffer, ref size) != 0) return null;
                // Formatted to at least three digits: 1 gives USB001, 12 gives USB012, and 1234
                // gives USB1234.
                return baseName + BitConverter.ToUInt32(buffer, 0).ToString("000");
            } finally { RegCloseKey(key); }
        }
    }
}
