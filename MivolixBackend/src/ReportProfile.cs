/*
 * Describes, per printer model, where a report's serial, head rules and rows are read, and caches
 * each reply and EEPROM byte while a report is read. ReportProfile.Find builds the layout from the
 * model's ServiceProfile. ReportReader then serves Query for named replies and Read for single
 * EEPROM addresses, asking the printer only on the first request for each. Export copies both
 * caches and whether every row is available into a PrinterReport, so it must run after all rows
 * are filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AlleRel {
    /// <summary>A report row read either from offsets of the cd reply or from EEPROM register groups.</summary>
    public sealed class ReportField {
        public string Name;
        /// <summary>
        /// Byte positions inside the cd reply; this stays empty when the row comes from registers.
        /// </summary>
        public int[] Offsets = new int[0];
        /// <summary>
        /// Each inner array is one group of EEPROM addresses that together give one value.
        /// </summary>
        public int[][] Registers = new int[0][];
        public bool Period;
    }

    /// <summary>
    /// Where a model keeps what the report shows. The serial is the identity action's ten bytes;
    /// the Head ID rules and field addresses are placeholders until the model's map is known.
    /// </summary>
    public sealed class ReportProfile {
        public int[] Serial;
        public int[][] Head;
        public ReportField[] Fields;

        /// <summary>
        /// Returns null for a model without a ServiceProfile, so only models the service engine
        /// knows get a report layout.
        /// </summary>
        public static ReportProfile Find(string model) {
            var service = ServiceProfile.Find(model);
            if (service == null) return null;
            // L130 starts at 192, L8050 at 216 and any other profiled model at 206. For L130,
            // Serial is 192..201 and head is 202.
            int serial = model == "L130" ? 192 : model == "L8050" ? 216 : 206;
            int head = serial + 10;
            // The counter row is added only when the service profile has counter addresses, and
            // its group lists the second address before the first.
            return new ReportProfile {
                Serial = Enumerable.Range(serial, 10).ToArray(),
                Head = new[] { new[] { head, 5, 0, 255 }, new[] { head + 1, 5, 0, 255 }, new[] { head + 2, 4, 0, 39 }, new[] { 0, 2, 0, 7 } },
                Fields = new[] {
                    new ReportField { Name = "Всего напечатано страниц", Offsets = new[] { 16, 17, 18, 19 } },
                    new ReportField { Name = "Циклов прочистки", Offsets = new[] { 20, 21 } },
                    new ReportField { Name = "Дата инициализации", Registers = new[] { new[] { head + 3, head + 4 } }, Period = true }
                }.Concat(service.CounterAddresses.Length == 0 ? new ReportField[0] : new[] {
                    new ReportField { Name = "Счётчик отработки (сырое значение)", Registers = new[] { new[] { service.CounterAddresses[1], service.CounterAddresses[0] } } }
                }).ToArray()
            };
        }
    }

    public sealed class ReportRow {
        public string Name, Source, Value;
        public bool Available;
    }

    public sealed class PrinterReport {
        public string Version, CapturedAt, Model, WindowsNames, Port, Device, OperationId, UsbId;
        public List<ReportRow> Rows;
        public bool Complete;
        public Dictionary<string, string> Replies, Eeprom;
    }

    /// <summary>Asks each reply and EEPROM byte once and keeps it for the rows that share it.</summary>
    public sealed class ReportReader {
        readonly IPrinterExchange exchange;
        readonly ServiceProfile profile;
        readonly CancellationToken token;
        readonly Dictionary<string, byte[]> replies = new Dictionary<string, byte[]>();
        /// <summary>
        /// Sorted by address, so the EEPROM cache is walked in ascending address order.
        /// </summary>
        readonly SortedDictionary<int, byte> memory = new SortedDictionary<int, byte>();

        public ReportReader(IPrinterExchange exchange, ServiceProfile profile, CancellationToken token) {
            this.exchange = exchange; this.profile = profile; this.token = token;
        }

        public byte[] Query(string name, byte[] command) {
            byte[] reply;
            // Cancellation is checked only before a printer exchange, so a cached reply is still
            // returned after the token is cancelled.
            if (!replies.TryGetValue(name, out reply)) { token.ThrowIfCancellationRequested(); replies[name] = reply = exchange.Query(command); }
            return reply;
        }

        public byte Read(int address) {
            byte value;
            if (memory.TryGetValue(address, out value)) return value;
            // Reads one address through ServiceEngine.ReadMemory and caches the byte; a failing
            // read throws and leaves nothing cached.
            return memory[address] = ServiceEngine.ReadMemory(exchange, profile, new[] { address }, token)[address];
        }

        public void Export(PrinterReport report) {
            // Each reply becomes dash-separated hex bytes, keyed by the name it was queried under.
            report.Replies = replies.ToDictionary(r => r.Key, r => BitConverter.ToString(r.Value));
            // Addresses become four hex digits and values two, e.g. address 202 holding 5 gives
            // "00CA" → "05".
            report.Eeprom = memory.ToDictionary(m => m.Key.ToString("X4"), m => m.Value.ToString("X2"));
            // Rows must be assigned before this call; an empty row list counts as complete.
            report.Complete = report.Rows.All(r => r.Available);
        }
    }
}
