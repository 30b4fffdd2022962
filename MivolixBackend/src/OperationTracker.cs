/*
 * Names printer actions, counts what passes through a printer exchange, and publishes an
 * operation's progress. OperationTracker publishes a running snapshot from its constructor. Each
 * later state is a copy of the last snapshot with new fields, and every publish stamps the shared
 * reply and byte counters and the elapsed time. TrackedPrinterExchange feeds those counters while
 * forwarding calls unchanged.
 */
using System;
using System.Threading;

namespace AlleRel {
    public static class OperationNames {
        /// <summary>
        /// Codes are exact and case-sensitive. Printer checks membership in this list, and For maps
        /// the same codes to log names.
        /// </summary>
        static readonly string[] PrinterActions = { "id", "status", "report", "waste", "errors", "eeprom", "identity", "nozzle", "clean", "charge", "colour", "paper-pass", "paper-feed", "waste-reset", "queue", "cancel-test" };

        /// <summary>True for the actions ServiceEngine.ExecuteCore handles.</summary>
        public static bool Printer(string action) { return Array.IndexOf(PrinterActions, action) >= 0; }

        /// <summary>The operation's name as the log shows it.</summary>
        public static string For(string action, string mode, int count) {
            switch (action) {
                case "id": return "Чтение USB ID";
                case "status": return "Статус принтера";
                case "report": return "Отчёт о принтере";
                case "waste": return "Счётчики отработки";
                case "errors": return "История ошибок";
                case "eeprom": return "Дамп EEPROM";
                case "identity": return "Серийный номер";
                case "nozzle": return "Тест дюз";
                // The mode is appended in parentheses only when it is given.
                case "clean": return "Прочистка ПГ" + (string.IsNullOrEmpty(mode) ? "" : " (" + mode + ")");
                case "charge": return "Прокачка чернил";
                case "colour": return "Цветовой тест";
                case "paper-pass": return "Протяжка листа: " + count + " строк";
                case "paper-feed": return "Тест подачи бумаги: " + count + " листов";
                case "waste-reset": return "Сброс счётчиков отработки";
                case "queue": return "Очередь Windows";
                case "cancel-test": return "Отмена цветового теста";
                // Any other code still gets a name.
                default: return "Неизвестная операция";
            }
        }
    }

    public sealed class DirectColourResult {
        public string model, transport, pattern, sha256;
        public bool accepted;
        public int bytes;
        public MaintenanceProgress Progress;
    }

    /// <summary>
    /// Publishes the progress of one operation. A queued colour test stays "queued" when the
    /// action returns, because only queued entries are followed in the Windows queue.
    /// </summary>
    public sealed class OperationTracker {
        readonly Action<MaintenanceProgress> publish;
        readonly ActionContext context;
        readonly DateTimeOffset started = DateTimeOffset.Now;
        /// <summary>
        /// Updated with Interlocked by Replied and Sent, and copied into each snapshot by Publish.
        /// </summary>
        int replies, sent;
        public MaintenanceProgress Snapshot { get; private set; }

        public OperationTracker(ActionRequest request, ActionContext context, Action<MaintenanceProgress> publish) {
            this.context = context; this.publish = publish;
            // Publishing here sets Snapshot, which Complete, Fail and QueueJob copy, so they need
            // no null check.
            Publish(new MaintenanceProgress {
                OperationId = context.Id, Device = context.Device, Action = request.Action, Mode = request.Mode, Count = request.Count,
                StartedAt = started.ToString("o"), Phase = "running", InProgress = true, Message = context.ActionName + ": выполняется."
            });
        }

        internal void Replied() { Interlocked.Increment(ref replies); }
        internal void Sent(int bytes) { Interlocked.Add(ref sent, bytes); }

        public void Observe(MaintenanceProgress progress) { Publish(progress); }

        /// <summary>Closes an action that no monitor followed; a queued job is left to the queue.</summary>
        public void Complete(object result) {
            // Returns without publishing, so a queued snapshot is never turned into a completed
            // one.
            if (Snapshot.Phase == "queued") return;
            var done = Snapshot.Copy();
            done.Phase = "completed"; done.InProgress = false; done.Completed = true; done.Accepted = true; done.Confirmation = "response";
            done.Message = context.ActionName + ": выполнено.";
            Publish(done);
        }

        public void Fail(Exception error) {
            var failed = Snapshot.Copy();
            // Accepted is left as it was, so a queued job that later fails keeps its acceptance.
            failed.Phase = "failed"; failed.InProgress = false; failed.Completed = false; failed.Message = error.Message;
            Publish(failed);
        }

        public void QueueJob(string queue, uint id, string document) {
            var queued = Snapshot.Copy();
            queued.Phase = "queued"; queued.InProgress = false; queued.Accepted = true; queued.Queue = queue; queued.JobId = id; queued.Document = document;
            queued.Message = "Цветовой тест передан в очередь «" + queue + "», задание №" + id + ". Ожидается печать.";
            Publish(queued);
        }

        void Publish(MaintenanceProgress progress) {
            progress.RepliesReceived = replies; progress.BytesSent = sent;
            // Elapsed never drops below a value the caller already set; a supplied 9000 with 4000
            // measured stays 9000.
            progress.ElapsedMs = Math.Max(progress.ElapsedMs, (long)(DateTimeOffset.Now - started).TotalMilliseconds);
            Snapshot = progress;
            publish(progress);
        }
    }

    /// <summary>Forwards to the real exchange and counts what passes for the tracker.</summary>
    public sealed class TrackedPrinterExchange : IPrinterExchange {
        readonly IPrinterExchange inner;
        readonly OperationTracker tracker;
        public TrackedPrinterExchange(IPrinterExchange inner, OperationTracker tracker) { this.inner = inner; this.tracker = tracker; }
        public PrinterIdentity ReadIdentity(UsbPrinterRecord device) { return inner.ReadIdentity(device); }
        public void Start(Action<string, byte[]> trace, CancellationToken token, int totalTimeout) { inner.Start(trace, token, totalTimeout); }
        public byte[] Query(byte[] command) {
            // Bytes are counted before the call and the reply only after it returns, so a failed
            // query adds bytes but no reply.
            tracker.Sent(command.Length);
            var reply = inner.Query(command);
            tracker.Replied();
            return reply;
        }
        /// <summary>
        /// Data bytes are counted only after the send returns.
        /// </summary>
        public void SendData(byte[] command) { inner.SendData(command); tracker.Sent(command.Length); }
        public void Complete() { inner.Complete(); }
        public void Dispose() { inner.Dispose(); }
    }
}
