/*
 * Builds a service report for one printer as a list of named rows. Each row is read from a status
 * query, a control command reply, or EEPROM addresses listed in a model-specific ReportProfile.
 * Read defines one add helper that runs a field delegate, turns any failure other than
 * cancellation into an unavailable row, and logs each row, so one broken field does not stop the
 * rest. Rows follow a fixed order: model name, status, firmware, serial, head ID, profile
 * counters, then last error codes from the model's error profile. The helpers decode raw bytes
 * into big-endian numbers, packed dates, firmware dates and the head ID string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AlleRel.Protocol;

namespace AlleRel
{
    public static class PrinterReports
    {
        const string HeadAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789%*+-$:";
        /// <summary>
        /// Same set minus the last three characters, 37 in all; used only for the trailing check
        /// character.
        /// </summary>
        const string HeadHash = "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789%*+";

        internal static PrinterReport Read(IPrinterExchange exchange, ServiceProfile service, string modelName,
            PrinterIdentity identity, UsbPrinterRecord device, ActionContext context, DiagnosticLog log,
            System.Threading.CancellationToken token)
        {
            // The report profile, the reader and the error profile are all chosen by
            // service.Model.
            ReportProfile profile = ReportProfile.Find(service.Model);
            ReportReader reader = new ReportReader(exchange, service, token);
            PrinterReport report = new PrinterReport
            {
                Version = Program.Version,
                CapturedAt = DateTimeOffset.Now.ToString("o"),
                Model = service.Model,
                WindowsNames = device.WindowsNames,
                Port = device.Port,
                Device = ServiceEngine.DeviceKey(device),
                OperationId = context.Id,
                UsbId = identity.Raw,
                Rows = new List<ReportRow>()
            };
            // Cancellation is checked before every field and rethrown from inside it, so a
            // cancelled token ends the whole report instead of becoming an unavailable row.
            Action<string, string, Func<string>> add = delegate(string name, string source, Func<string> read)
            {
                token.ThrowIfCancellationRequested();
                ReportRow row = new ReportRow { Name = name, Source = source };
                try { row.Value = read(); row.Available = true; }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) { row.Value = "Недоступно: " + error.Message; row.Available = false; }
                report.Rows.Add(row);
                log.Write(context, "report", row.Available ? "field.success" : "field.error",
                    new { name, source, value = row.Value });
            };
            // The name comes from the caller, so this row cannot fail.
            add("Название модели", "USB ID", delegate { return modelName; });
            add("Статус", "st 01", delegate
            {
                MivolixStatus status = MivolixStatus.Parse(reader.Query("status", MivolixPackets.StatusQuery()));
                // The error byte is appended only when status parsing produced one.
                return status.StateName + (status.Error.HasValue ? " · Код ошибки: 0x" + status.Error.Value.ToString("X2") : "");
            });
            add("Версия прошивки", "vi 00", delegate { return Firmware(reader.Query("firmware", MivolixPackets.ControlCommand("vi", new byte[1]))); });
            add("Серийный номер", "EEPROM", delegate
            {
                // Reads one EEPROM byte per profile address, in profile order. NUL and space
                // padding at either end is trimmed, and any remaining character outside printable
                // ASCII rejects the row.
                byte[] raw = profile.Serial.Select(reader.Read).ToArray();
                string text = Encoding.ASCII.GetString(raw).Trim('\0', ' ');
                if (text.Length == 0 || text.Any(c => c < 0x20 || c > 0x7e))
                    throw new FormatException("Некорректные данные серийного номера");
                return text;
            });
            add("Идентификатор печатающей головки", "EEPROM / Head ID", delegate { return HeadId(profile.Head, reader.Read); });
            foreach (ReportField current in profile.Fields)
            {
                // The Source text records where the value came from: counter-reply offsets in
                // two-digit hex, or EEPROM register groups in four-digit hex, with groups
                // separated by plus signs.
                add(current.Name, current.Offsets.Length > 0
                    ? "cd 00 / " + string.Join(",", current.Offsets.Select(a => a.ToString("X2")))
                    : "EEPROM / " + string.Join(" + ", current.Registers.Select(g => string.Join(",", g.Select(a => a.ToString("X4")))))
                    , delegate
                {
                    ulong total;
                    if (current.Offsets.Length > 0)
                    {
                        // The cd reply is requested inside each field delegate. Offsets index the
                        // whole reply and must fall within the body bounds found by
                        // CounterData.Parse.
                        byte[] data = reader.Query("counters", MivolixPackets.ControlCommand("cd", new byte[1]));
                        CounterData layout = ValidateCounterReply(data);
                        total = Number(current.Offsets, a =>
                        {
                            if (a >= layout.BodyStart && a < layout.BodyEnd) return data[a];
                            throw new FormatException("Ответ cd короче нужного поля");
                        });
                    }
                    else
                    {
                        // Each register group is one big-endian number, and the groups are added
                        // together. A repeated address would count the same byte twice, so the row
                        // fails instead. Example: groups {a,b} and {c} reading 0x01,0x02 and 0x03
                        // give 258 + 3 = 261.
                        int[] all = current.Registers.SelectMany(g => g).ToArray();
                        if (all.Length != all.Distinct().Count()) throw new FormatException("В исходной карте есть повторный адрес; итог не подтверждён");
                        total = 0;
                        foreach (int[] g in current.Registers) total = checked(total + Number(g, reader.Read));
                    }
                    // Period fields hold a packed date; the others print as a plain
                    // invariant-culture integer.
                    return current.Period ? InitializationDate(total) : total.ToString(CultureInfo.InvariantCulture);
                });
            }
            ServiceEngine.ErrorProfile errors = ServiceEngine.LoadErrorProfile(service.Model);
            int printerErrorCount = 0, generalErrorCount = 0;
            foreach (ServiceEngine.ErrorField current in errors.fatalRegisters)
            {
                // Captions are numbered separately per type, in the order the profile lists the
                // registers. For example, the second GENERAL register becomes general code 2
                // regardless of how many PRINTER registers precede it.
                string caption = current.type == "GENERAL" ? "Последний общий код ошибки " + (++generalErrorCount)
                    : "Последний код ошибки принтера " + (++printerErrorCount);
                add(caption, "EEPROM / " + string.Join(",", current.addresses.Select(a => a.ToString("X4"))), delegate
                {
                    // Codes are looked up by both type and value. Code zero always reads as no
                    // errors, overriding any table text.
                    int code = checked((int)Number(current.addresses, reader.Read));
                    ServiceEngine.ErrorCode match = errors.errors.FirstOrDefault(e => e.type == current.type && e.code == code);
                    string text = match == null ? "Неизвестный код" : match.text;
                    if (code == 0) text = "Ошибки не зарегистрированы";
                    // For the L130 model, this one printer code gets a built-in text that replaces
                    // the table text.
                    if (service.Model == "L130" && current.type == "PRINTER" && code == 0xf1)
                        text = "PF PID: избыточная нагрузка. Возможны неисправность энкодера или мотора PF, перегрузка механизма, отсоединение кабеля/FFC, проскальзывание или неверное натяжение ремня, неисправность привода мотора или основной платы.";
                    // One-byte registers print as two hex digits, longer ones as four.
                    return "0x" + code.ToString(current.addresses.Length == 1 ? "X2" : "X4") + " " + text;
                });
            }
            // Called once, after every row has been attempted.
            reader.Export(report);
            log.Write(context, "report", "complete", new { complete = report.Complete, rows = report.Rows.Count, unavailable = report.Rows.Count(r => !r.Available) });
            return report;
        }

        /// <summary>
        /// Reads bytes big-endian: each position shifts the total left by one byte, so positions
        /// reading 0x12 then 0x34 give 0x1234 = 4660. A ninth position throws before it is read,
        /// since more could overflow a ulong. No positions at all is also an error.
        /// </summary>
        internal static ulong Number(IEnumerable<int> positions, Func<int, byte> read)
        {
            ulong value = 0; int count = 0;
            foreach (int position in positions)
            {
                if (++count > 8) throw new FormatException("Слишком длинное числовое поле");
                value = checked(value * 256ul + read(position));
            }
            if (count == 0) throw new FormatException("Пустое числовое поле");
            return value;
        }

        internal static string InitializationDate(ulong value)
        {
            // Zero and 0xFFFF both mean the date was never set.
            if (value == 0 || value == 0xffff) return "Не задано";
            if (value > 0xffff) throw new FormatException("Дата инициализации не помещается в 16 бит");
            // The year minus 2000 sits in bits 9 and up, the month in bits 5 to 8, the day in bits
            // 0 to 4. So 0x2A4F gives year 2021, month 2, day 15, shown as 15/02/2021. A zero or
            // out-of-range month or day throws from DateTime and is reported as a format error.
            try { return new DateTime(2000 + (int)(value >> 9), (int)((value >> 5) & 0xf), (int)(value & 0x1f)).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture); }
            catch (ArgumentOutOfRangeException) { throw new FormatException("Некорректная дата инициализации"); }
        }

        internal static string Firmware(byte[] data)
        {
            string text = Encoding.ASCII.GetString(data);
            // The vi:00: reply must appear at the very start or right after a CRLF, with six
            // letters or digits before a semicolon. Matching ignores case, and the code is
            // uppercased afterwards.
            Match match = Regex.Match(text, "(?:\\A|\\r\\n)vi:00:([0-9A-Z]{6});",
                RegexOptions.IgnoreCase);
            if (!match.Success) throw new FormatException("Неизвестный формат ответа версии прошивки");
            string firmware = match.Groups[1].Value.ToUpperInvariant();
            // The date comes from the code itself: the character code at position 4 plus 1945 is
            // the year, position 5 is a hex month, and positions 2 to 3 are the decimal day. For
            // XX15N3, 'N' is 78, so the year is 2023, giving XX15N3 15/03/2023. A code that does
            // not form a date is returned alone.
            try { return firmware + " " + new DateTime(firmware[4] + 1945, int.Parse(firmware.Substring(5, 1), NumberStyles.HexNumber), int.Parse(firmware.Substring(2, 2), CultureInfo.InvariantCulture)).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture); }
            catch (Exception) { return firmware; }
        }

        /// <summary>
        /// Single entry point that the counter field readers use to get a parsed cd reply layout.
        /// </summary>
        internal static CounterData ValidateCounterReply(byte[] data)
        {
            return CounterData.Parse(data);
        }

        /// <summary>
        /// Each rule is {address, kind, minimum, maximum}; address 0 means no read, and the maximum
        /// is used as the byte. The byte must lie within the range and is encoded relative to the
        /// minimum: kind 2 as one hex digit, kind 5 as two, and kind 4 as a HeadAlphabet character.
        /// </summary>
        internal static string HeadId(int[][] rules, Func<int, byte> read)
        {
            StringBuilder id = new StringBuilder();
            int check = 0;
            for (int i = 0; i < rules.Length; i++)
            {
                int[] r = rules[i];
                if (r.Length != 4) throw new FormatException("Некорректное описание Head ID");
                int raw = r[0] == 0 ? r[3] : read(r[0]);
                if (raw < r[2] || raw > r[3]) throw new FormatException("Байт Head ID вне диапазона профиля");
                // The check weights the raw byte, not the offset value, by its 1-based rule
                // position.
                check += (i + 1) * raw;
                int value = raw - r[2];
                if (r[1] == 2 && value <= 0x0f) id.Append(value.ToString("X"));
                else if (r[1] == 5 && value <= 0xff) id.Append(value.ToString("X2"));
                else if (r[1] == 4 && value < HeadAlphabet.Length) id.Append(HeadAlphabet[value]);
                else throw new FormatException("Неподдерживаемое поле Head ID");
            }
            // The check character is counted from the end of HeadHash. Raw bytes 3 and 5 give
            // check 1*3 + 2*5 = 13, so the index is 36 - 13 = 23, which is Z.
            id.Append(HeadHash[HeadHash.Length - 1 - check % HeadHash.Length]);
            return id.ToString();
        }
    }

}
