/*
 * Entry point of the backend process and of the inventory snapshot it can write. Main accepts
 * exactly two command shapes. The --serve shape, with six arguments, hands control to
 * BackendHost.Run. The --inventory or --probe-usb shape, with an output path, collects an
 * InventorySnapshot, optionally reads USB identities, and writes the result as JSON. Exit codes
 * are 0 on success, 2 when part of the snapshot failed, 1 on an unexpected failure, and 64 for
 * arguments that fit neither shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlleRel.Updates;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Security;
using System.Windows.Forms;


namespace AlleRel
{
    /// <summary>
    /// Queues and USB devices are read independently. A failure in one is kept as text in
    /// QueueError or UsbError and leaves that list empty, while the other list is still filled.
    /// </summary>
    public sealed class InventorySnapshot
    {
        public string ApplicationVersion { get; set; }
        public string CapturedAt { get; set; }
        public List<PrinterRecord> Queues { get; set; }
        public List<UsbPrinterRecord> UsbDevices { get; set; }
        public string QueueError { get; set; }
        public string UsbError { get; set; }

        public static InventorySnapshot Read()
        {
            InventorySnapshot result = new InventorySnapshot { ApplicationVersion = Program.Version, CapturedAt = DateTimeOffset.Now.ToString("o"), Queues = new List<PrinterRecord>(), UsbDevices = new List<UsbPrinterRecord>() };
            try { result.Queues = PrinterInventory.ReadQueues(); }
            catch (Exception error) { result.QueueError = error.Message; }
            try { result.UsbDevices = PrinterInventory.ReadPresentUsbPrinters(); }
            catch (Exception error) { result.UsbError = error.Message; }
            // Each USB device with a port gets the names of every queue that PrinterMapping
            // matches to it, joined by semicolons. Devices without a port keep their WindowsNames
            // unchanged.
            foreach (UsbPrinterRecord device in result.UsbDevices)
                if (!string.IsNullOrEmpty(device.Port)) device.WindowsNames = string.Join("; ", result.Queues.Where(p => PrinterMapping.Matches(p, device)).Select(p => p.Name));
            return result;
        }
    }

    internal static class Program
    {
        internal const string Version = "0.5.12-development";
        /// <summary>
        /// When set, the ALLEREL_ROOT environment variable replaces the program directory as the
        /// base for logs.
        /// </summary>
        internal static string DataDirectory { get { return Environment.GetEnvironmentVariable("ALLEREL_ROOT") ?? AppDomain.CurrentDomain.BaseDirectory; } }

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 6 && args[0] == "--serve")
            {
                int port; int parent;
                // Port and parent must be integers and the mode must be lan or local. args[4] must
                // be mivolix- followed by 32 lowercase hex digits; anything else exits 64 without
                // starting.
                if (!int.TryParse(args[2], out port) || !int.TryParse(args[5], out parent)
                    || (args[3] != "lan" && args[3] != "local")
                    || !Regex.IsMatch(args[4], "^mivolix-[a-f0-9]{32}$"))
                    return 64;
                // The host's return value becomes the exit code. A start failure is written to the
                // audit under args[1], the same value passed to the host, and exits 1.
                try { return BackendHost.Run(args[1], port, args[3] == "lan", args[4], parent); }
                catch (Exception error) { LocalFiles.Audit(args[1], "backend", "backend.start", "error", new { error = error.ToString() }); return 1; }
            }
            if (args.Length == 2 && (args[0] == "--inventory" || args[0] == "--probe-usb"))
            {
                DiagnosticLog log = null;
                ActionContext context = new ActionContext { Source = "cli" };
                try
                {
                    log = new DiagnosticLog(Path.Combine(DataDirectory, "logs"));
                    log.Write(context, args[0], "start", null);
                    InventorySnapshot result = InventorySnapshot.Read();
                    // Probe mode also reads the device ID of each USB device whose path contains
                    // vid_04b8, ignoring case. A failure is stored on that device and the loop
                    // continues.
                    if (args[0] == "--probe-usb")
                        foreach (UsbPrinterRecord d in result.UsbDevices.Where(u => u.DevicePath.IndexOf("vid_04b8", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            try { d.DeviceId = UsbIdentity.Read(d).Raw; }
                            catch (Exception error) { d.DeviceIdError = error.Message; }
                            log.Write(context, args[0], "usb.identity", new { device = ServiceEngine.DeviceKey(d), diagnostic = d.IdentityRead });
                        }
                    // The JSON is written as UTF-8 without a byte order mark.
                    File.WriteAllText(args[1], new JavaScriptSerializer().Serialize(result), new UTF8Encoding(false));
                    log.Write(context, args[0], "complete", new { queues = result.Queues.Count, usb = result.UsbDevices.Count, result.QueueError, result.UsbError });
                    // Exit code 2 marks a partial snapshot: a queue or USB read error, or any
                    // device whose identity read failed.
                    return result.QueueError != null || result.UsbError != null || result.UsbDevices.Any(d => d.DeviceIdError != null) ? 2 : 0;
                }
                catch (Exception error)
                {
                    // The error log entry and the .error.txt file beside the output are each best
                    // effort, so a failure there cannot replace the exit code 1.
                    try { if (log != null) log.Write(context, args[0], "error", new { error = error.Message }); } catch { }
                    try { File.WriteAllText(args[1] + ".error.txt", error.ToString()); } catch { }
                    return 1;
                }
            }
            return 64;
        }
    }
}
