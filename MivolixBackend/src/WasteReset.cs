/*
 * Resets a model's waste counters by writing the EEPROM bytes listed in its reset profile, keeping
 * a JSON backup on disk throughout. Execute first reads every target address and saves the backup.
 * For each write it records the attempt, sends the write, checks the acknowledgement and records
 * the success, saving the file after each change. It then re-reads the addresses and compares them
 * with the plan; a mismatch is reported but not treated as failure. Any exception inside the write
 * phase marks the backup incomplete and is rethrown with the write counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using AlleRel.Protocol;
using AlleRel.Updates;
namespace AlleRel {
    /// <summary>
    /// Before, Planned and After map four-digit hex addresses to two-digit hex bytes. State moves
    /// from backup to writing to restart-required, or to incomplete.
    /// </summary>
    [Serializable]
    public sealed class WasteResetBackup {
        public string Schema = "allerel/waste-reset-backup/v1";
        public string CapturedAt, Model, Device, PrinterName, Port, OperationId, State, Error;
        public Dictionary<string, string> Before = new Dictionary<string, string>(StringComparer.Ordinal),
            Planned = new Dictionary<string, string>(StringComparer.Ordinal),
            After = new Dictionary<string, string>(StringComparer.Ordinal);
        public int AttemptedWrites, CompletedWrites;
    }
    public static class WasteReset {
        /// <summary>
        /// Rewrites the whole file with the current backup state.
        /// </summary>
        static void Save(string path, WasteResetBackup backup) {
            LocalFiles.AtomicText(path, new JavaScriptSerializer().Serialize(backup));
        }
        /// <summary>
        /// Example: address 0x2A holding 5 becomes "002A" → "05".
        /// </summary>
        static Dictionary<string, string> Map(Dictionary<int, byte> memory) {
            return memory.ToDictionary(x => x.Key.ToString("X4"), x => x.Value.ToString("X2"));
        }
        public static object Execute(IPrinterExchange exchange, ServiceProfile profile, ActionContext context, DiagnosticLog log, System.Threading.CancellationToken token) {
            var reset = WasteResetProfile.Find(profile.Model);
            if (reset == null) throw new InvalidOperationException("Для этой модели профиль сброса отработки не восстановлен");
            // The Before read and the first save are outside the try, so a failure there is thrown
            // as-is and no incomplete state is recorded.
            var backup = new WasteResetBackup {
                Model = profile.Model, Device = context.Device, PrinterName = context.PrinterName, Port = context.Port,
                OperationId = context.Id, CapturedAt = DateTimeOffset.Now.ToString("o"), State = "backup",
                Before = Map(Read(exchange, profile, reset.Writes.Select(x => x.Key), token)),
                Planned = reset.Writes.ToDictionary(x => x.Key.ToString("X4"), x => x.Value.ToString("X2"))
            };
            // snapshot-first: a JSON backup is written before EEPROM changes
            string backupName = "waste-reset-" + profile.Model + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") +
                                "-" + context.Id + ".json", backupPath = System.IO.Path.Combine(log.DirectoryPath, backupName);
            Save(backupPath, backup);
            log.Write(context, "waste-reset", "backup", new { file = backupName, before = backup.Before, planned = backup.Planned });
            try {
                backup.State = "writing"; Save(backupPath, backup);
                foreach (var write in reset.Writes) {
                    token.ThrowIfCancellationRequested();
                    // The attempt is saved before sending, so after a crash AttemptedWrites above
                    // CompletedWrites marks a write whose outcome is unknown.
                    backup.AttemptedWrites++;
                    Save(backupPath, backup);
                    byte[] response = exchange.Query(MaintenancePackets.WriteByte(profile, reset, write.Key, write.Value));
                    MaintenancePackets.RequireWriteAck(response);
                    backup.CompletedWrites++;
                    Save(backupPath, backup);
                    log.Write(context, "waste-reset", "write.ack", new { address = write.Key.ToString("X4"), value = write.Value.ToString("X2"), reply = BitConverter.ToString(response), confirmed = backup.CompletedWrites });
                }
                backup.State = "restart-required"; backup.After = Map(Read(exchange, profile, reset.Writes.Select(x => x.Key), token));
                Save(backupPath, backup);
                // After has every planned key because both come from the same addresses in the
                // same X4 format.
                bool exactVerification = backup.Planned.All(x => backup.After[x.Key] == x.Value);
                return new {
                    model = profile.Model, accepted = true, rebootRequired = true, verified = exactVerification, backupFile = backupName, before = backup.Before, after = backup.After,
                    written = backup.CompletedWrites,
                    message = (exactVerification
                        ? "Запись счётчиков подтверждена."
                        : "Команды записи приняты; текущие значения ещё не совпадают с заданными.") +
                        " Выключите принтер кнопкой питания и включите снова. После перезапуска прочитайте счётчики отработки."
                };
            } catch (Exception e) {
                backup.State = "incomplete"; backup.Error = e.Message;
                // An IOException here is ignored so that the original error is the one reported.
                try { Save(backupPath, backup); } catch (System.IO.IOException) { }
                throw new InvalidOperationException("Сброс не завершён: подтверждено записей " + backup.CompletedWrites + " из " + reset.Writes.Length + "; попыток записи: " + backup.AttemptedWrites + ". Команда без подтверждения могла быть выполнена принтером. Резервная копия: " + backupName + ". Не повторяйте сброс автоматически. " + e.Message, e);
            }
        }
        static Dictionary<int, byte> Read(IPrinterExchange exchange, ServiceProfile profile, IEnumerable<int> addresses, System.Threading.CancellationToken token) {
            var result = new Dictionary<int, byte>();
            // Distinct reads each address once even if the write list repeats it; each reply is
            // decoded as ASCII before it is parsed for that address.
            foreach (int address in addresses.Distinct()) {
                token.ThrowIfCancellationRequested();
                result[address] = MivolixPackets.ParseEepromByteRead(System.Text.Encoding.ASCII.GetString(exchange.Query(MivolixPackets.EepromByteRead(profile.FactoryA, profile.FactoryB, (ushort)address))), (ushort)address);
            }
            return result;
        }
    }
}
