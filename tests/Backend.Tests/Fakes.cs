using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AlleRel;
using AlleRel.Protocol;

namespace Backend.Tests {
    /// <summary>A printer answering from a byte array, for rules that the stand-in never breaks.</summary>
    sealed class FakeExchange : IPrinterExchange {
        /// <summary>
        /// EEPROM contents addressed by the low and high address bytes of each command.
        /// </summary>
        public readonly byte[] Memory = new byte[0x800];
        public string Model = "L130", Firmware = "@BDC PS\r\nvi:00:MV12K9;\x0c";
        /// <summary>
        /// Counts down on each write; once it reaches zero, further writes are answered with NA.
        /// int.MaxValue leaves every write acknowledged.
        /// </summary>
        public int AcknowledgedWrites = int.MaxValue;
        public ManualResetEventSlim Hold;
        public PrinterIdentity ReadIdentity(UsbPrinterRecord device) {
            // Waits at most 5 seconds, so a test that never sets Hold still ends.
            if (Hold != null) Hold.Wait(5000);
            var id = Encoding.ASCII.GetBytes("MFG:MIVOLIX;CMD:D4;MDL:" + Model + ";CLS:PRINTER;");
            return PrinterIdentity.Parse(id, id.Length);
        }
        public void Start(Action<string, byte[]> trace, CancellationToken token, int totalTimeout) { }
        public byte[] Query(byte[] command) {
            string name = Encoding.ASCII.GetString(command, 0, 2);
            if (name == "st") return new byte[] { 0x40, 0x42, 0x44, 0x43, 0x20, 0x53, 0x54, 0x32, 0x0d, 0x0a, 3, 0, 1, 1, 4 };
            if (name == "vi") return Encoding.ASCII.GetBytes(Firmware);
            if (name == "cd") return Encoding.ASCII.GetBytes("@BDC PS\r\ncd:00\x08\x00\x00\x00\x01\x2c\x00\x05\x00\x00\x00\x00;\x0c");
            // Any other command is an EEPROM access, with the address in bytes 9 (low) and 10
            // (high).
            int address = command[9] | (command[10] << 8);
            // Byte 6 equal to 0x42 marks a write, and byte 11 holds the value stored.
            if (command[6] == 0x42) {
                if (AcknowledgedWrites-- <= 0) return Encoding.ASCII.GetBytes("@BDC PS\r\nNA;\x0c");
                Memory[address] = command[11];
                return Encoding.ASCII.GetBytes("@BDC PS\r\nOK;\x0c");
            }
            // A read answers address and value in hex; address 0x00C0 holding 0x12 gives
            // "EE:00C012;".
            return Encoding.ASCII.GetBytes(string.Format("@BDC PS\r\nEE:{0:X4}{1:X2};\x0c", address, Memory[address]));
        }
        public void SendData(byte[] command) { }
        public void Complete() { }
        public void Dispose() { }
    }

    sealed class FakeJobs : IPrintJobs, IColourPrinter {
        public readonly List<PrintJobView> Jobs = new List<PrintJobView>();
        public PrintJobView[] Read(string queue) { return Jobs.ToArray(); }
        /// <summary>
        /// Removes by id alone; the queue and expected document are not checked here.
        /// </summary>
        public void CancelTest(string queue, uint id, string expectedDocument) { Jobs.RemoveAll(j => j.Id == id); }
        /// <summary>
        /// Always creates job 7 and calls created before returning its id, so the engine sees the
        /// job while Print is still running.
        /// </summary>
        public uint Print(string queue, string document, CancellationToken cancellation, Action<uint> created) {
            Jobs.Add(new PrintJobView { Id = 7, Document = document, RawStatus = 0x10, Status = "Печать" });
            created(7);
            return 7;
        }
    }

    /// <summary>Answers the IEEE 1284.4 transactions; Misbehave changes one answer.</summary>
    sealed class FakeTransport : IPrinterTransport {
        readonly Queue<byte> output = new Queue<byte>();
        public Func<byte[], byte[]> Misbehave = payload => null;
        public bool Disposed;
        public void Write(byte[] bytes, int timeout, CancellationToken token) {
            // Writes shorter than 6 bytes, with non-zero first bytes, or whose byte 3 differs from
            // the total length get no answer.
            if (bytes.Length < 6 || bytes[0] != 0 || bytes[1] != 0 || bytes[3] != bytes.Length) return;
            var payload = bytes.Skip(6).ToArray();
            // A null from Misbehave falls back to the normal answer.
            var reply = Misbehave(payload) ?? Answer(payload);
            foreach (var b in reply) output.Enqueue(b);
        }
        static byte[] Answer(byte[] p) {
            byte[] r;
            switch (p[0]) {
                // Each answer's first byte is the request's first byte with 0x80 set.
                case 0x00: r = new byte[] { 0x80, 0, p[1] }; break;
                case 0x09: r = new byte[] { 0x89, 0, (byte)(p.Length == 13 && p[12] == (byte)'L' ? 2 : 0x40) }; break;
                case 0x01: r = new byte[] { 0x81, 0, p[1], p[2], 0x02, 0x00, 0x02, 0x00, 0, 8, 0, 8 }; break;
                case 0x04: r = new byte[] { 0x84, 0, p[1], p[2], 0, 8 }; break;
                // Unknown requests echo up to two bytes after the request byte, using zero where
                // the payload is shorter.
                default: r = new byte[] { (byte)(p[0] | 0x80), 0, p.Length > 1 ? p[1] : (byte)0, p.Length > 2 ? p[2] : (byte)0 }; break;
            }
            return Frame(r);
        }
        public static byte[] Frame(byte[] payload) { return new D4Frame(0, 0, 1, 0, payload).Encode(); }
        /// <summary>
        /// Returns everything queued so far and empties the queue, ignoring the timeout; nothing
        /// queued gives an empty array.
        /// </summary>
        public byte[] Read(int timeout, CancellationToken token) { var bytes = output.ToArray(); output.Clear(); return bytes; }
        public void Dispose() { Disposed = true; }
    }

    static class Snapshots {
        public static UsbPrinterRecord Device(string name, string port, string serial) {
            // The serial is placed in the instance part of the USB device path.
            return new UsbPrinterRecord { Name = name, Port = port, DevicePath = @"\\?\usb#vid_04b8&pid_0491#" + serial + "#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}" };
        }
        public static InventorySnapshot Of(params object[] items) {
            // Items are split by type, and anything that is neither record type is dropped.
            return new InventorySnapshot { Queues = items.OfType<PrinterRecord>().ToList(), UsbDevices = items.OfType<UsbPrinterRecord>().ToList() };
        }
        public static string TempDirectory() {
            // A fresh GUID-named folder per call keeps tests from sharing files; it is not deleted
            // afterwards.
            var dir = Path.Combine(Path.GetTempPath(), "allerel-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
