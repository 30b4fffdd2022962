/*
 * Reads an IEEE 1284 device ID string from a USB printer through a Windows DeviceIoControl request
 * and parses it into case-insensitive key/value fields. Read opens the device path and issues the
 * request. It hands the raw bytes to DecodeResponse, which records hex, both byte-order length
 * readings and any error in a diagnostic on the device record. DecodeResponse then calls
 * PrinterIdentity.Parse. Parse tries length-prefixed layouts in a fixed order, then a duplicated
 * single-byte length, then the bare body, and the first layout that yields a valid body wins. On
 * failure the message is stored on the record and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace AlleRel
{
    public sealed class PrinterIdentity
    {
        public string Raw { get; private set; }
        public Dictionary<string, string> Fields { get; private set; }
        public string LengthFormat { get; private set; }

        public static PrinterIdentity Parse(byte[] bytes, int received)
        {
            if (bytes == null || received < 2 || received > bytes.Length) throw new FormatException("Неполный ответ IEEE 1284");
            // Both byte orders are read from the same two leading bytes. For example, 00 1E gives
            // BE=30 and LE=7680, and the LE reading then fails the length check against received.
            int be = (bytes[0] << 8) | bytes[1], le = (bytes[1] << 8) | bytes[0];
            PrinterIdentity decoded;
            if (TryFrame(bytes, received, be, true, "big-endian/inclusive", out decoded) ||
                TryFrame(bytes, received, be, false, "big-endian/payload", out decoded) ||
                TryFrame(bytes, received, le, true, "little-endian/inclusive", out decoded) ||
                TryFrame(bytes, received, le, false, "little-endian/payload", out decoded) ||
                TryMivolixDuplicatedLength(bytes, received, out decoded) ||
                TryBody(bytes, 0, received, out decoded))
            {
                // Only the bare-body fallback leaves LengthFormat unset.
                if (decoded.LengthFormat == null) decoded.LengthFormat = "unprefixed";
                return decoded;
            }
            throw new FormatException(string.Format("Неверный формат ответа IEEE 1284. Получено {0} байт; длина BE={1}, LE={2}.", received, be, le));
        }

        /// <summary>
        /// Used when the prefix is one count byte written twice. For example, 60 received bytes
        /// starting 3C 3C put the body at bytes 2 to 60. Any received value over 255 cannot match.
        /// </summary>
        static bool TryMivolixDuplicatedLength(byte[] bytes, int received, out PrinterIdentity result)
        {
            result = null;
            if (received > 255 || bytes[0] != received || bytes[1] != received) return false;
            PrinterIdentity value;
            if (!TryBody(bytes, 2, received, out value)) return false;
            // The MFG/MANUFACTURER style fallbacks mirror TryBody, and the dictionary's comparer
            // makes key case irrelevant.
            string manufacturer; if (!value.Fields.TryGetValue("MFG", out manufacturer)) value.Fields.TryGetValue("MANUFACTURER", out manufacturer);
            string command; if (!value.Fields.TryGetValue("CMD", out command)) value.Fields.TryGetValue("COMMAND SET", out command);
            string cls; if (!value.Fields.TryGetValue("CLS", out cls)) value.Fields.TryGetValue("CLASS", out cls);
            // A chance match of the two leading bytes is rejected unless the body names MIVOLIX,
            // class PRINTER and a non-blank command set.
            if (!string.Equals(manufacturer, "MIVOLIX", StringComparison.OrdinalIgnoreCase) || !string.Equals(cls, "PRINTER", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(command)) return false;
            value.LengthFormat = "mivolix-duplicated-byte-length";
            result = value;
            return true;
        }

        /// <summary>
        /// With includesPrefix the declared count covers the two prefix bytes. Otherwise 2 is
        /// added. With BE=30 the inclusive frame is bytes 2 to 30, and the payload frame is bytes 2
        /// to 32.
        /// </summary>
        static bool TryFrame(byte[] bytes, int received, int declared, bool includesPrefix, string format, out PrinterIdentity result)
        {
            result = null;
            int length = includesPrefix ? declared : declared + 2;
            if (declared < 2 || length < 2 || length > received) return false;
            // Bytes past the frame must all be zero padding, or this layout is rejected and the
            // next one is tried.
            for (int index = length; index < received; index++) if (bytes[index] != 0) return false;
            if (!TryBody(bytes, 2, length, out result)) return false;
            result.LengthFormat = format;
            return true;
        }

        static bool TryBody(byte[] bytes, int start, int end, out PrinterIdentity result)
        {
            result = null;
            while (end > start && bytes[end - 1] == 0) end--;
            // Trailing NULs were stripped above, so an all-zero body fails here.
            if (end <= start) return false;
            // Only printable ASCII plus tab, LF and CR are accepted. Any other byte rejects the
            // whole body.
            for (int index = start; index < end; index++) if (bytes[index] < 32 || bytes[index] > 126) if (bytes[index] != 9 && bytes[index] != 10 && bytes[index] != 13) return false;
            string raw = Encoding.ASCII.GetString(bytes, start, end - start).Trim();
            if (!raw.EndsWith(";", StringComparison.Ordinal)) return false;
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in raw.Split(';'))
            {
                if (part.Trim().Length == 0) continue;
                int separator = part.IndexOf(':');
                // A segment with no colon, or with a colon at position 0, fails the entire parse.
                if (separator <= 0) return false;
                string key = part.Substring(0, separator).Trim();
                if (!Regex.IsMatch(key, @"\A[A-Za-z][A-Za-z0-9 _-]*\z")) return false;
                // Only the first colon splits, so values may contain colons. A repeated key
                // overwrites its earlier value.
                fields[key] = part.Substring(separator + 1).Trim();
            }
            string manufacturer, model;
            if (!fields.TryGetValue("MFG", out manufacturer)) fields.TryGetValue("MANUFACTURER", out manufacturer);
            if (!fields.TryGetValue("MDL", out model)) fields.TryGetValue("MODEL", out model);
            // A body counts as an identity only when it names both a manufacturer and a model.
            if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model)) return false;
            result = new PrinterIdentity { Raw = raw, Fields = fields };
            return true;
        }
    }

    /// <summary>
    /// Snapshot of one identity read. DecodeResponse fills the bytes, lengths and format, and Read
    /// adds the Win32 code when the failure comes from the OS.
    /// </summary>
    public sealed class UsbIdentityDiagnostic
    {
        public string CapturedAt { get; set; }
        public int BytesReturned { get; set; }
        public int? LengthBigEndian { get; set; }
        public int? LengthLittleEndian { get; set; }
        public string ResponseHex { get; set; }
        public string LengthFormat { get; set; }
        public int? Win32Error { get; set; }
        public string Error { get; set; }
    }

    public static class UsbIdentity
    {
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle OpenFile(string name, uint access, uint sharing, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle handle, uint code, IntPtr input, uint inputSize, byte[] output, uint outputSize, out uint returned, IntPtr overlapped);
        public static PrinterIdentity Read(UsbPrinterRecord device)
        {
            // Only device interface paths with the USB prefix are accepted.
            if (device == null || string.IsNullOrEmpty(device.DevicePath) || !device.DevicePath.StartsWith(@"\\?\usb#", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Выберите USB-принтер из текущего списка устройств");
            // Earlier results are cleared before any I/O, so a failure leaves no stale ID on the
            // record.
            device.DeviceId = null; device.DeviceIdError = null; device.IdentityRead = NewDiagnostic();
            try
            {
                using (SafeFileHandle handle = OpenFile(device.DevicePath, 0x80000000, 0x00000003, IntPtr.Zero, 3, 0, IntPtr.Zero))
                {
                    if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                    byte[] output = new byte[4094]; uint returned;
                    if (!DeviceIoControl(handle, 0x220034, IntPtr.Zero, 0, output, (uint)output.Length, out returned, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    // The checked cast throws OverflowException if the returned count does not fit
                    // in an int.
                    return DecodeResponse(device, output, checked((int)returned));
                }
            }
            catch (Exception ex)
            {
                // If DecodeResponse threw, it has already replaced IdentityRead with its own
                // diagnostic, so this writes the same message into that newer object.
                device.DeviceIdError = ex.Message;
                device.IdentityRead.Error = ex.Message;
                var win32 = ex as Win32Exception;
                if (win32 != null) device.IdentityRead.Win32Error = win32.NativeErrorCode;
                throw;
            }
        }
        /// <summary>
        /// Timestamp in round-trip "o" format with the local offset.
        /// </summary>
        static UsbIdentityDiagnostic NewDiagnostic() { return new UsbIdentityDiagnostic { CapturedAt = DateTimeOffset.Now.ToString("o") }; }
        internal static PrinterIdentity DecodeResponse(UsbPrinterRecord device, byte[] bytes, int received)
        {
            if (device == null) throw new ArgumentNullException("device");
            // Creates a fresh diagnostic again, so direct callers of DecodeResponse get a complete
            // record as well.
            UsbIdentityDiagnostic diagnostic = NewDiagnostic(); device.IdentityRead = diagnostic; device.DeviceId = null; device.DeviceIdError = null;
            diagnostic.BytesReturned = received;
            // The count is clamped to the buffer and to zero, so an oversized or negative received
            // value cannot break the hex dump.
            diagnostic.ResponseHex = bytes == null ? "" : BitConverter.ToString(bytes, 0, Math.Max(0, Math.Min(received, bytes.Length)));
            // Both length readings stay null when fewer than two bytes exist.
            if (bytes != null && received >= 2 && bytes.Length >= 2)
            {
                diagnostic.LengthBigEndian = (bytes[0] << 8) | bytes[1];
                diagnostic.LengthLittleEndian = (bytes[1] << 8) | bytes[0];
            }
            try
            {
                PrinterIdentity identity = PrinterIdentity.Parse(bytes, received);
                device.DeviceId = identity.Raw;
                diagnostic.LengthFormat = identity.LengthFormat;
                diagnostic.Error = null;
                return identity;
            }
            catch (Exception ex)
            {
                device.DeviceIdError = ex.Message;
                diagnostic.Error = ex.Message;
                throw;
            }
        }
    }
}
