/*
 * Runs service operations on printers attached over USB and tracks the progress of each one.
 * Execute refuses new work while an update is being prepared and counts each call as active.
 * ExecuteCore then validates the request, finds the device in a fresh inventory snapshot by its
 * hashed key and takes a per-device semaphore. It either handles a Windows queue action or opens a
 * tracked USB/D4 session, checks the identity the device reports and dispatches on the action
 * name. The latest progress per device lives in a dictionary guarded by activitySync: the tracker
 * publishes into it, Operation reads it, and a colour test waiting in a Windows queue gets a
 * throttled background refresh that can advance its phase. PrepareUpdate and ResumeOperations
 * bracket an update by blocking new operations once none are running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlleRel.Protocol;

namespace AlleRel {
    /// <summary>
    /// Progress, refresh bookkeeping, the operation counter and the update flag are guarded by
    /// activitySync, while gates has its own lock.
    /// </summary>
    public sealed class ServiceEngine {
        public readonly DiagnosticLog Log;
        /// <summary>
        /// Called on every Inventory and Execute call to take a fresh snapshot, so nothing from an
        /// earlier call is reused.
        /// </summary>
        private readonly Func<InventorySnapshot> inventory;
        /// <summary>
        /// Builds the raw exchange from a device path, and ExecuteCore wraps the result in
        /// TrackedPrinterExchange.
        /// </summary>
        private readonly Func<string, IPrinterExchange> factory;
        private readonly IPrintJobs printJobs;
        private readonly IColourPrinter colourPrinter;
        /// <summary>
        /// Holds one single-slot semaphore per device key, created on first use and kept
        /// afterwards. Because the code waits with Wait(0), a second concurrent operation on the
        /// same printer fails at once instead of queuing.
        /// </summary>
        private readonly Dictionary<string, SemaphoreSlim> gates = new Dictionary<string, SemaphoreSlim>();
        /// <summary>
        /// Runs the charge, nozzle, clean, colour-pattern and paper command sessions, reporting
        /// progress through a callback.
        /// </summary>
        internal MaintenanceMonitor Monitoring = new MaintenanceMonitor();
        /// <summary>
        /// Holds one entry per device key, so a new operation on the same printer overwrites the
        /// state left by the previous one.
        /// </summary>
        private readonly Dictionary<string, MaintenanceProgress> maintenanceProgress =
            new Dictionary<string, MaintenanceProgress>();
        private readonly object activitySync = new object();
        /// <summary>
        /// Lists the devices whose background queue read is still running, so that at most one
        /// refresh task runs per device.
        /// </summary>
        private readonly HashSet<string> queueRefreshing =
            new HashSet<string>();
        /// <summary>
        /// Records when the last refresh started for each device; it is compared with
        /// QueuePollInterval to throttle repeated polls.
        /// </summary>
        private readonly Dictionary<string, DateTime> queueRefreshed =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Sets the minimum gap in milliseconds between refresh starts for one device. With 1500,
        /// polls at 0, 1000 and 1600 ms start refreshes only at 0 and 1600, provided the first one
        /// has finished.
        /// </summary>
        internal int QueuePollInterval = 1500;
        /// <summary>
        /// Counts Execute calls between entry and exit, and PrepareUpdate succeeds only when it is
        /// zero.
        /// </summary>
        private int activeOperations;
        /// <summary>
        /// Set by PrepareUpdate and cleared by ResumeOperations; while it is set, Execute rejects
        /// every new call.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Bit masks tested against PrintJobView.RawStatus. Several bits can be set at once, so the
        /// order of the tests in RefreshQueueProgress decides which state wins.
        /// </summary>
        private static class JobStatusBit {
            internal const uint Paused = 0x1;
            internal const uint Error = 0x2;
            internal const uint Deleting = 0x4;
            internal const uint Offline = 0x20;
            internal const uint PaperOut = 0x40;
            internal const uint Printed = 0x80;
            internal const uint Deleted = 0x100;
            internal const uint BlockedDevQueue = 0x200;
            internal const uint UserIntervention = 0x400;
            internal const uint Complete = 0x1000;
        }
        /// <summary>
        /// Read under the same lock that PrepareUpdate and Execute use, so the value agrees with
        /// their checks.
        /// </summary>
        public int ActiveOperations {
            get { lock (activitySync) { return activeOperations; } }
        }
        /// <summary>
        /// Returns the progress of the device's latest operation wrapped in an anonymous object, or
        /// operation = null when nothing is recorded. The key must be exactly 32 hex characters,
        /// which matches the length of DeviceKey's output. For a queued job with an id, this call
        /// only starts a refresh, and the refreshed state appears on a later call.
        /// </summary>
        public object Operation(ActionRequest request) {
            if (request == null || !Regex.IsMatch(request.Device ?? "",
                "\\A[0-9A-Fa-f]{32}\\z"))
                throw new ArgumentException("Неверный идентификатор принтера");
            MaintenanceProgress progress;
            // The stored reference is taken under the lock and returned as is, without a copy.
            lock (activitySync)
                maintenanceProgress.TryGetValue(request.Device, out progress);
            if (progress != null && progress.Phase == "queued" &&
                progress.JobId != 0)
                RefreshQueueProgress(progress);
            return new {
                operation = progress
            };
        }
        /// <summary>
        /// Reads the Windows queue on a thread-pool task and replaces the device's progress with an
        /// updated copy. It returns at once if a refresh for the device is already running or the
        /// last one started less than QueuePollInterval ago. The timestamp is taken at the start,
        /// so a slow read still counts toward the throttle.
        /// </summary>
        private void RefreshQueueProgress(MaintenanceProgress original) {
            lock (activitySync) {
                DateTime previous;
                if (queueRefreshing.Contains(original.Device) ||
                    (queueRefreshed.TryGetValue(original.Device, out previous) &&
                    (DateTime.UtcNow - previous).TotalMilliseconds <
                    QueuePollInterval)) return;
                // The device is marked in flight and stamped inside the same lock as the check, so
                // two concurrent callers cannot both start a refresh.
                queueRefreshing.Add(original.Device);
                queueRefreshed[original.Device] = DateTime.UtcNow;
            }
            Task.Run(delegate() {
                // The copy is edited instead of the stored object, so readers of the stored
                // progress never see it half-updated.
                MaintenanceProgress next = original.Copy();
                try {
                    // The job is matched by both id and document name, so a reused job id that
                    // belongs to another document counts as missing.
                    PrintJobView job = printJobs.Read(original.Queue)
                        .FirstOrDefault(j => j.Id == original.JobId &&
                            j.Document == original.Document);
                    next.JobStatus = job == null ? "Задание отсутствует" :
                        job.Status;
                    // Removal is tested first, so a job with both Deleting and Printed set is
                    // reported as removed, not completed.
                    if (job == null || (job.RawStatus & (JobStatusBit.Deleting |
                        JobStatusBit.Deleted)) != 0) {
                        next.Phase = "queue-removed";
                        next.Message = "Задание Windows исчезло или удаляется. По этому событию нельзя подтвердить физическую печать; автоматического повтора нет.";
                    } else if ((job.RawStatus & (JobStatusBit.Error |
                        JobStatusBit.Offline | JobStatusBit.UserIntervention |
                        JobStatusBit.PaperOut | JobStatusBit.Paused |
                        JobStatusBit.BlockedDevQueue)) != 0) {
                        // Error, offline, paper-out, paused, blocked and intervention bits leave
                        // Phase as queued, so polling continues and only the message changes.
                        next.Message = "Цветовой тест, задание №" + job.Id +
                            ". Windows: " + job.Status +
                            ". Выполнение ещё не подтверждено.";
                    } else if ((job.RawStatus & JobStatusBit.Printed) != 0) {
                        // Printed is the only state here that sets Completed. It is tested before
                        // Complete, so a job with both bits ends as completed.
                        next.Phase = "completed";
                        next.Completed = true;
                        next.Message = "Задание №" + job.Id +
                            " напечатано по данным Windows. Подтверждение получено от очереди, физический выход листа отдельно не проверялся.";
                    } else if ((job.RawStatus & JobStatusBit.Complete) != 0) {
                        // Complete without Printed moves the entry to submitted. Operation
                        // refreshes only queued entries, so this ends further polling.
                        next.Phase = "submitted";
                        next.Message = "Windows передала задание №" + job.Id +
                            " принтеру. Физический выход листа не подтверждён.";
                    } else {
                        // Any other bit pattern, including none, stays queued with a waiting
                        // message.
                        next.Message = "Цветовой тест, задание №" + job.Id +
                            ". Windows: " + job.Status +
                            ". Ожидается завершение.";
                    }
                } catch (Exception ex) {
                    // A failed queue read keeps the phase queued, so a later poll retries.
                    next.JobStatus = "Очередь недоступна";
                    next.Message = "Не удалось обновить состояние задания Windows: " +
                        ex.Message + ". Завершение печати не подтверждено.";
                } finally {
                    // Placed in finally so that elapsed time and the 30-minute cap are applied
                    // whether or not the read succeeded.
                    DateTimeOffset started;
                    // Math.Max keeps ElapsedMs from ever decreasing. A start 31 minutes ago gives
                    // about 1,860,000 ms, which is past the 1,800,000 cap.
                    if (DateTimeOffset.TryParse(next.StartedAt, out started))
                        next.ElapsedMs = Math.Max(next.ElapsedMs,
                            (long)(DateTimeOffset.Now - started).TotalMilliseconds);
                    // The cap applies only to entries still queued after the checks above, so
                    // completed, submitted and removed results keep their own messages.
                    if (next.Phase == "queued" &&
                        next.ElapsedMs >= 30L * 60L * 1000L) {
                        next.Phase = "queue-unconfirmed";
                        next.Message = "Наблюдение очереди ограничено 30 минутами. Завершение печати не подтверждено. Проверьте очередь Windows.";
                    }
                    var changed = false;
                    // The new state is written back only if the stored entry is still this
                    // operation and still queued. A newer operation, or a phase already changed by
                    // another path, is left in place.
                    lock (activitySync) {
                        queueRefreshing.Remove(original.Device);
                        MaintenanceProgress current;
                        if (maintenanceProgress.TryGetValue(original.Device,
                            out current) && current.OperationId ==
                                original.OperationId && current.Phase == "queued") {
                            maintenanceProgress[original.Device] = next;
                            // The comparison is made against the replaced entry, so a log line is
                            // written only when something visible changed, not on every poll.
                            changed = current.Phase != next.Phase ||
                                current.JobStatus != next.JobStatus ||
                                current.Message != next.Message;
                        }
                    }
                    // Logging happens outside the lock, and an IOException from the log is
                    // swallowed inside the task.
                    if (changed)
                        try {
                            Log.Write(new ActionContext {
                                Id = next.OperationId, Device = next.Device,
                                Category = "debug", Source = "queue-monitor"
                            }, "colour", "queue.monitor", next);
                        } catch (IOException) { }
                }
            });
        }
        /// <summary>
        /// Returns a copy of the device's progress only when it belongs to the given operation id.
        /// After a newer operation has overwritten the entry, the result is null.
        /// </summary>
        internal MaintenanceProgress ProgressFor(ActionContext context) {
            MaintenanceProgress progress;
            lock (activitySync)
                return context.Device != null &&
                    maintenanceProgress.TryGetValue(context.Device, out progress) &&
                    progress.OperationId == context.Id ? progress.Copy() : null;
        }
        /// <summary>
        /// Makes the progress the device's current entry under the lock, then logs it after the
        /// lock is released.
        /// </summary>
        private void PublishProgress(ActionContext context,
            MaintenanceProgress progress) {
            lock (activitySync) maintenanceProgress[context.Device] = progress;
            Log.Write(context, context.Operation, "monitor", progress);
        }
        /// <summary>
        /// Succeeds only when no Execute call is active. It sets updating in the same lock, so no
        /// call can start between the check and the flag.
        /// </summary>
        public bool PrepareUpdate(out string reason) {
            lock (activitySync) {
                if (activeOperations != 0) {
                    reason = "Сервисная операция ещё выполняется. Дождитесь её завершения.";
                    return false;
                }
                updating = true;
                reason = null;
                return true;
            }
        }
        /// <summary>
        /// Clears the flag set by PrepareUpdate, after which Execute accepts calls again.
        /// </summary>
        public void ResumeOperations() {
            lock (activitySync) updating = false;
        }
        /// <summary>
        /// Default wiring that reads the live inventory and opens a PrinterExchange for each device
        /// path.
        /// </summary>
        public ServiceEngine(DiagnosticLog log) : this(log, InventorySnapshot.Read,
            device => new PrinterExchange(device)) { }
        /// <summary>
        /// Replaces the inventory and exchange sources but keeps the default job reader and colour
        /// printer.
        /// </summary>
        public ServiceEngine(DiagnosticLog log, Func<InventorySnapshot> inventory,
            Func<string, IPrinterExchange> factory)
            : this(log, inventory, factory, new PrintJobs(), new NativeColourPrinter()) { }
        public ServiceEngine(DiagnosticLog log, Func<InventorySnapshot> inventory,
            Func<string, IPrinterExchange> factory,
            IPrintJobs jobs, IColourPrinter colour) {
            Log = log; this.inventory = inventory; this.factory = factory;
            printJobs = jobs; colourPrinter = colour;
        }
        /// <summary>
        /// Builds a stable 32-character uppercase hex key from the device path. The path is
        /// upper-cased before hashing so that letter case does not change the key. Of the 64 hex
        /// characters of the SHA-256 digest, only the first 32 (16 bytes) are kept.
        /// </summary>
        public static string DeviceKey(UsbPrinterRecord device) {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(device.DevicePath.ToUpperInvariant()))).Replace("-", "").Substring(0, 32);
        }
        /// <summary>
        /// Takes one snapshot and builds both the response and the log entry from it. Only non-null
        /// queue and USB errors are listed, so errors is empty when both reads succeeded.
        /// </summary>
        public object Inventory(ActionContext context) {
            var snapshot = inventory();
            var response = new {
                version = Program.Version, capturedAt = snapshot.CapturedAt,
                printers = Views(snapshot),
                queues = snapshot.Queues.Select(q => new { q.Name, q.Driver, q.Port, q.QueueStatus, q.Jobs }),
                errors = new[] { snapshot.QueueError, snapshot.UsbError }.Where(s => s != null).ToArray()
            };
            Log.Write(context, "inventory", "success", new { usb = Views(snapshot), queues = snapshot.Queues.Select(q => new { q.Name, q.Driver, q.Port, q.QueueStatus, q.Jobs }).ToArray() });
            return response;
        }
        /// <summary>
        /// Produces one view per USB device whose path contains vid_04b8, compared
        /// case-insensitively. The model comes from the first mapped queue that has a non-empty
        /// model, otherwise from ModelCatalog.Detect on the USB name. The capability flags follow
        /// from whether that model has a service, waste-reset or colour-pattern profile.
        /// </summary>
        public static PrinterView[] Views(InventorySnapshot snapshot) {
            return snapshot.UsbDevices.Where(d => d.DevicePath.IndexOf("vid_04b8", StringComparison.OrdinalIgnoreCase) >= 0).Select(d => {
                var mapped = snapshot.Queues.Where(q => PrinterMapping.Matches(q, d)).ToArray();
                var model = mapped.Select(q => q.Model).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? ModelCatalog.Detect(d.Name, "");
                var profile = ServiceProfile.Find(model);
                return new PrinterView {
                    Id = DeviceKey(d), Name = string.IsNullOrEmpty(d.WindowsNames) ? d.Name : d.WindowsNames,
                    Port = d.Port, Queues = mapped.Select(q => q.Name).ToArray(), Model = model,
                    ServiceSupported = profile != null, CleaningModes = profile == null ? new string[0] : profile.Cleaning.Keys.ToArray(),
                    WasteSupported = profile != null && profile.CounterAddresses.Length > 0,
                    WasteResetSupported = WasteResetProfile.Find(model) != null,
                    PaperSupported = profile != null,
                    ColourTransport = ColourPattern.Supported(model) ? "usb-d4" : "windows",
                    ChargingSupported = profile != null && profile.Charging.HasValue
                };
            }).ToArray();
        }
        /// <summary>
        /// Counts the call as active for its whole run, including when it fails, and refuses to
        /// start while an update is being prepared. The decrement sits in finally so
        /// PrepareUpdate's zero check stays accurate even when ExecuteCore throws.
        /// </summary>
        public object Execute(ActionRequest request, ActionContext context, CancellationToken cancellation) {
            lock (activitySync) {
                if (updating) throw new InvalidOperationException("Сервер готовится к обновлению. Повторите действие после перезапуска.");
                activeOperations++;
            }
            try { return ExecuteCore(request, context, cancellation); }
            finally { lock (activitySync) activeOperations--; }
        }
        /// <summary>
        /// Validates the request, resolves the USB device from a fresh snapshot and holds the
        /// device gate. It then runs either a queue action or a tracked USB/D4 session. Requests
        /// that fail validation are rejected before the gate is taken, and any error after tracking
        /// starts is recorded in the tracker before being rethrown.
        /// </summary>
        private object ExecuteCore(ActionRequest request, ActionContext context, CancellationToken cancellation) {
            if (request == null) throw new ArgumentException("Не задана операция");
            // The context is filled in before the try so that the error log below can name the
            // action and the device.
            context.Category = "printer"; context.Device = request.Device;
            context.Operation = request.Action ?? "invalid";
            context.ActionName = OperationNames.For(request.Action, request.Mode, request.Count);
            SemaphoreSlim gate = null; bool locked = false;
            OperationTracker tracking = null;
            try {
                if (!OperationNames.Printer(request.Action)) throw new ArgumentException("Неизвестная сервисная операция");
                // Because && binds tighter than ||, each range applies only to its own action:
                // paper-pass accepts 1 to 1000 and paper-feed 1 to 100. Other actions are not
                // range-checked here.
                if (request.Action == "paper-pass" && (request.Count < 1 || request.Count > 1000) || request.Action == "paper-feed" && (request.Count < 1 || request.Count > 100)) throw new ArgumentException("Допустимо 1–1000 строк или 1–100 листов");
                // waste-reset requires both the general confirmation and the separate maintenance
                // confirmation.
                if (request.Action == "waste-reset" && (!request.Confirmed || !request.MaintenanceConfirmed)) throw new ArgumentException("Для сброса подтвердите обслуживание отработки и необходимость перезапуска принтера");
                cancellation.ThrowIfCancellationRequested();
                var snapshot = inventory();
                // SingleOrDefault throws if two listed devices produce the same key. A key whose
                // path lacks vid_04b8 is treated as a disconnected printer.
                var device = snapshot.UsbDevices.SingleOrDefault(d => DeviceKey(d) == request.Device && d.DevicePath.IndexOf("vid_04b8", StringComparison.OrdinalIgnoreCase) >= 0);
                if (device == null) throw new InvalidOperationException("USB-принтер отключён или список устарел. Обновите список.");
                context.PrinterName = string.IsNullOrEmpty(device.WindowsNames) ? device.Name : device.WindowsNames;
                context.Port = device.Port;
                Log.Write(context, request.Action, "start", new { device = request.Device, mode = request.Mode, count = request.Count, confirmed = request.Confirmed });
                Log.Write(context, request.Action, "target", new { device = request.Device, name = device.Name, windowsNames = device.WindowsNames, port = device.Port });
                // Gate creation is done under lock(gates) because Dictionary is not safe for
                // concurrent writers; the wait itself happens outside that lock.
                lock (gates) { if (!gates.TryGetValue(request.Device, out gate)) gates.Add(request.Device, gate = new SemaphoreSlim(1, 1)); }
                // A busy device fails immediately here. The locked flag records that the slot was
                // actually taken, so the finally block releases it once and only in that case.
                if (!gate.Wait(0)) throw new InvalidOperationException("Принтер занят другой сервисной операцией");
                locked = true;
                // From this point, every tracker update becomes the device's current progress and
                // is logged through PublishProgress.
                tracking = new OperationTracker(request, context, delegate(
                    MaintenanceProgress progress) {
                        PublishProgress(context, progress);
                    });
                // Listing the queue and cancelling a test use only the Windows queue, so they
                // never open USB and skip the pending-job check.
                if (request.Action == "queue" || request.Action == "cancel-test") {
                    var q = MappedQueue(snapshot, device, request.Queue);
                    if (request.Action == "cancel-test") {
                        // Cancelling requires confirmation, a non-zero job id and a document name
                        // that PrintJobs.IsServiceTest recognises.
                        if (!request.Confirmed || request.JobId == 0 ||
                            !PrintJobs.IsServiceTest(request.Document))
                            throw new ArgumentException("Подтвердите отмену выбранного цветового теста AlleRel");
                        printJobs.CancelTest(q.Name, request.JobId, request.Document);
                    }
                    var queueResult = new {
                        queue = q.Name, jobs = printJobs.Read(q.Name),
                        message = request.Action == "cancel-test" ?
                            "Отмена теста отправлена Windows. Дождитесь исчезновения задания из очереди." :
                            "Задания очереди Windows"
                    };
                    tracking.Complete(queueResult);
                    Log.Write(context, request.Action, "success",
                        new { queue = q.Name, jobId = request.JobId, document = request.Document,
                            result = (object)queueResult, operation = tracking.Snapshot });
                    return queueResult;
                }
                // Every action except id refuses to open USB while the snapshot has a queue error
                // or shows pending jobs on any queue mapped to this printer.
                if (request.Action != "id") {
                    if (snapshot.QueueError != null) throw new InvalidOperationException("Прямой USB/D4-обмен не запущен: не удалось проверить очередь Windows. " + snapshot.QueueError);
                    var active = snapshot.Queues.Where(q => PrinterMapping.Matches(q, device) && q.Jobs > 0).ToArray();
                    if (active.Length > 0) throw new InvalidOperationException("Прямой USB/D4-обмен не запущен: в очереди Windows есть задания (" + string.Join("; ", active.Select(q => q.Name + " — " + q.Jobs)) + "). Дождитесь завершения обычной печати. Подробности доступны по кнопке «Очередь Windows».");
                }
                // The tracked wrapper lets the tracker observe the exchange, and using disposes it
                // on every exit path.
                using (IPrinterExchange exchange = new TrackedPrinterExchange(factory(device.DevicePath), tracking)) {
                    PrinterIdentity identity;
                    try {
                        identity = exchange.ReadIdentity(device);
                    } finally {
                        // The identity diagnostic is logged in finally so that a failed read still
                        // leaves a record.
                        Log.Write(context, request.Action, "usb.identity", new {
                            device = request.Device, diagnostic = device.IdentityRead, id = device.DeviceId
                        });
                    }
                    string manufacturer, modelText;
                    // Manufacturer and model are taken from either the short or the long field
                    // key. A missing manufacturer stays null, which fails the case-insensitive
                    // comparison that follows.
                    if (!identity.Fields.TryGetValue("MFG", out manufacturer)) identity.Fields.TryGetValue("MANUFACTURER", out manufacturer);
                    if (!string.Equals(manufacturer, "MIVOLIX", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("USB ID не подтверждает производителя Mivolix");
                    if (!identity.Fields.TryGetValue("MDL", out modelText)) identity.Fields.TryGetValue("MODEL", out modelText);
                    var model = ModelCatalog.Detect(modelText, "");
                    context.Model = model;
                    var profile = ServiceProfile.Find(model);
                    object result;
                    // The id action returns the raw identity without needing a service profile.
                    if (request.Action == "id") result = new { model, id = identity.Raw, diagnostic = device.IdentityRead };
                    else {
                        if (profile == null) throw new InvalidOperationException("Сервисный профиль отсутствует для модели из USB ID: " + modelText);
                        // These actions change the printer, so they need confirmation and a second
                        // check for an empty queue.
                        var changesPrinter = request.Action == "nozzle" || request.Action == "clean" ||
                            request.Action == "charge" || request.Action == "colour" ||
                            request.Action == "paper-pass" || request.Action == "paper-feed" ||
                            request.Action == "waste-reset";
                        if (changesPrinter && !request.Confirmed) throw new ArgumentException("Нужно подтвердить выбранную операцию");
                        if (changesPrinter && snapshot.QueueError != null) throw new InvalidOperationException("Не удалось проверить очередь Windows: " + snapshot.QueueError);
                        if (changesPrinter) {
                            var jobs = snapshot.Queues.Where(q => PrinterMapping.Matches(q, device) && q.Jobs > 0).ToArray();
                            if (jobs.Length > 0) throw new InvalidOperationException("В очереди есть задания: " + string.Join("; ", jobs.Select(q => q.Name + " — " + q.Jobs)) + ". Откройте «Очередь Windows», чтобы увидеть документы и их состояние.");
                        }
                        // Logs each raw exchange stage as hex; stages whose name starts with d4.
                        // are also decoded as UTF-8 text.
                        Action<string, byte[]> trace = (stage, bytes) => Log.Write(context, request.Action, stage, new { device = request.Device, hex = BitConverter.ToString(bytes), text = stage.StartsWith("d4.") ? Encoding.UTF8.GetString(bytes) : null });
                        if (request.Action == "charge" && !profile.Charging.HasValue)
                            throw new InvalidOperationException("Для этой модели команда прокачки в профиле PrintHelp отсутствует");
                        if (request.Action == "waste-reset" &&
                            WasteResetProfile.Find(model) == null)
                            throw new InvalidOperationException("Для этой модели профиль сброса отработки не восстановлен");
                        // For a model without a direct colour pattern, the USB exchange is
                        // released and the test is printed through the Windows queue instead.
                        if (request.Action == "colour" && !ColourPattern.Supported(model)) {
                            exchange.Dispose();
                            result = PrintColourQueue(snapshot, device, request, context, cancellation, model, tracking);
                        } else {
                            // The last argument is chosen per action. Maintenance and paper
                            // actions get MaintenanceMonitor.SessionTimeout,
                            // eeprom/report/waste-reset/colour get 180000, and all others get 30000.
                            exchange.Start(trace, cancellation, request.Action == "charge" ||
                                request.Action == "nozzle" || request.Action == "clean" ||
                                request.Action == "paper-pass" || request.Action == "paper-feed" ?
                                MaintenanceMonitor.SessionTimeout : request.Action == "eeprom" ||
                                request.Action == "report" || request.Action == "waste-reset" ||
                                request.Action == "colour" ? 180000 : 30000);
                            // Status, report, waste, errors, eeprom and identity only read from
                            // the printer, so they run without the readiness check that the
                            // command actions get.
                            if (request.Action == "status") result = MivolixStatus.Parse(exchange.Query(MivolixPackets.StatusQuery()));
                            else if (request.Action == "report") result = PrinterReports.Read(exchange,
                                profile, modelText, identity, device, context, Log, cancellation);
                            else if (request.Action == "waste") {
                                if (profile.CounterAddresses.Length == 0) throw new InvalidOperationException("Для L8050 профиль чтения отработки пока не восстановлен");
                                var map = ReadMemory(exchange, profile, profile.CounterAddresses, cancellation);
                                result = new { model, counters = profile.Counters(map), raw = HexMap(map) };
                            } else if (request.Action == "errors") result = ReadErrors(exchange, profile, cancellation);
                            else if (request.Action == "eeprom") {
                                var memory = ReadMemory(exchange, profile, Enumerable.Range(0, profile.MemorySize), cancellation);
                                var bytes = Enumerable.Range(0, profile.MemorySize).Select(a => memory[a]).ToArray();
                                // The file name combines the model, local time to the second and
                                // the operation id, so each operation's dump gets its own name.
                                var path = Path.Combine(Log.DirectoryPath, "eeprom-" + model + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + context.Id + ".json");
                                result = new { model, bytes = bytes.Length, hex = BitConverter.ToString(bytes), sha256 = Hash(bytes), capturedAt = DateTimeOffset.Now.ToString("o"), device = request.Device };
                                File.WriteAllText(path, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result), new UTF8Encoding(false));
                            } else if (request.Action == "identity") {
                                // The 10-byte serial starts at address 192 for L130, 216 for L8050
                                // and 206 for every other model, so for example L130 reads
                                // addresses 192 to 201.
                                int offset = model == "L130" ? 192 : model == "L8050" ? 216 : 206;
                                var memory = ReadMemory(exchange, profile, Enumerable.Range(offset, 10), cancellation);
                                // The bytes are decoded as ASCII and trimmed of NUL and space
                                // padding at both ends.
                                result = new { model, deviceId = identity.Raw, serial = Encoding.ASCII.GetString(Enumerable.Range(offset, 10).Select(a => memory[a]).ToArray()).Trim('\0', ' '), raw = HexMap(memory) };
                            } else {
                                // Every remaining action sends a command, and it starts only when
                                // the status reports Ready.
                                var status = MivolixStatus.Parse(exchange.Query(MivolixPackets.StatusQuery()));
                                // waste-reset is also allowed when State is 0 and Error is 0x10 or
                                // 0x41.
                                var zeroWasteError = request.Action == "waste-reset" &&
                                    status.State == 0 && (status.Error == 0x10 ||
                                        status.Error == 0x41);
                                if (!status.Ready && !zeroWasteError) throw new InvalidOperationException("Операция не запущена: статус принтера не подтверждает готовность. " + status.StateName);
                                if (request.Action == "waste-reset")
                                    result = WasteReset.Execute(exchange, profile, context,
                                        Log, cancellation);
                                else {
                                    // Wraps tracker updates so that a progress no longer in
                                    // progress is shown as closing, not finished. The USB session
                                    // stays open until exchange.Complete runs below.
                                    Action<MaintenanceProgress> observe = progress => {
                                        if (!progress.InProgress) {
                                            progress = progress.Copy();
                                            progress.Completed = false;
                                            progress.InProgress = true;
                                            progress.Phase = "closing";
                                            progress.Message = "Завершается обмен и освобождается порт для обычной печати.";
                                        }
                                        tracking.Observe(progress);
                                    };
                                    // Charge, nozzle and clean go through the maintenance run
                                    // together with the requested mode.
                                    if (request.Action == "charge" || request.Action == "nozzle" || request.Action == "clean") {
                                        result = Monitoring.Run(exchange, profile, context, status, cancellation, observe, request.Mode);
                                    } else if (request.Action == "colour") {
                                        var pattern = ColourPattern.Build(model, context.PrinterName,
                                            context.Port, DateTimeOffset.Now, context.Id);
                                        Log.Write(context, "colour", "pattern", new {
                                            transport = "usb-d4",
                                            pattern = ColourPattern.PatternName,
                                            bytes = pattern.Length,
                                            sha256 = Hash(pattern),
                                            account = System.Security.Principal.WindowsIdentity.GetCurrent().Name,
                                            session = Process.GetCurrentProcess().SessionId
                                        });
                                        // The pattern is sent as a raw command with a final
                                        // argument of 0, while the paper commands pass the
                                        // requested count.
                                        var progress = Monitoring.RunCommand(exchange, context,
                                            status, cancellation, observe, pattern, null, 0);
                                        result = new DirectColourResult { model = model,
                                            accepted = true, transport = "usb-d4",
                                            pattern = ColourPattern.PatternName, bytes = pattern.Length,
                                            sha256 = Hash(pattern), Progress = progress };
                                    } else if (request.Action == "paper-pass" || request.Action == "paper-feed") {
                                        var command = request.Action == "paper-pass" ?
                                            MaintenancePackets.PaperPass(request.Count) :
                                            MaintenancePackets.PaperFeed(request.Count);
                                        result = Monitoring.RunCommand(exchange, context, status,
                                            cancellation, observe, command, null, request.Count);
                                    } else throw new ArgumentException("Обработчик операции не реализован");
                                }
                            }
                        }
                    }
                    // Finished progress comes from the colour result or from a result that is
                    // itself a MaintenanceProgress. Status, report and similar results have none.
                    var colourResult = result as DirectColourResult;
                    var finishedProgress = colourResult == null ?
                        result as MaintenanceProgress : colourResult.Progress;
                    // The time spent closing is measured separately and later added to the
                    // reported elapsed time.
                    var closeClock = Stopwatch.StartNew();
                    try { exchange.Complete(); }
                    catch (Exception ex) {
                        // Without progress, the close error propagates unchanged. With progress,
                        // the error is recorded as close-unconfirmed and thrown as a
                        // MaintenanceException that carries that state.
                        if (finishedProgress == null) throw;
                        var closedWithError = finishedProgress.Copy();
                        closedWithError.Completed = false; closedWithError.InProgress = false;
                        closedWithError.Phase = "close-unconfirmed";
                        closedWithError.Confirmation = null;
                        closedWithError.ElapsedMs += closeClock.ElapsedMilliseconds;
                        closedWithError.Message = "Принтер сообщил о завершении операции, но возврат к обычной печати не подтверждён: " + ex.Message + ". Команда не повторяется.";
                        tracking.Observe(closedWithError);
                        throw new MaintenanceException(closedWithError, ex);
                    }
                    // On a clean close, the final progress gets the close time and a closing note.
                    // The tracker's snapshot then replaces the returned progress, so the caller
                    // sees the stored version.
                    if (finishedProgress != null) {
                        finishedProgress.ElapsedMs += closeClock.ElapsedMilliseconds;
                        finishedProgress.Message += " Сеанс USB/D4 закрыт.";
                        tracking.Observe(finishedProgress);
                        if (colourResult != null) colourResult.Progress = tracking.Snapshot;
                        else result = tracking.Snapshot;
                    } else tracking.Complete(result);
                    // Full results are logged only for waste, waste-reset, colour, charge, nozzle
                    // and clean; every other action logs null in that place.
                    Log.Write(context, request.Action, "success", new { device = request.Device, model, mode = request.Mode, count = request.Count, operation = tracking.Snapshot, result = request.Action == "waste-reset" || request.Action == "waste" || request.Action == "colour" || request.Action == "charge" || request.Action == "nozzle" || request.Action == "clean" ? result : null });
                    return result;
                }
            } catch (Exception ex) {
                // A MaintenanceException already carries its final progress, so that progress is
                // observed instead of being recorded as a generic failure.
                if (tracking != null) {
                    var maintenance = ex as MaintenanceException;
                    if (maintenance != null) tracking.Observe(maintenance.Progress);
                    else tracking.Fail(ex);
                }
                // ProgressFor returns this operation's published state, or null when tracking
                // never stored anything under this operation id.
                Log.Write(context, request.Action ?? "invalid", "error",
                    new { device = request.Device, error = ex.Message, type = ex.GetType().Name,
                        operation = ProgressFor(context) });
                throw;
            } finally { if (locked) gate.Release(); }
        }
        /// <summary>
        /// Returns lowercase hex of the full SHA-256 digest, unlike DeviceKey's uppercase,
        /// truncated form.
        /// </summary>
        private static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Keys become four-digit and values two-digit uppercase hex, so address 206 holding 65
        /// becomes "00CE": "41".
        /// </summary>
        private static Dictionary<string, string> HexMap(Dictionary<int, byte> memory) {
            return memory.ToDictionary(p => p.Key.ToString("X4"), p => p.Value.ToString("X2"));
        }
        /// <summary>
        /// Sends one query per distinct address, so duplicate addresses cost nothing and a range of
        /// 10 addresses makes 10 queries. Each address is checked against MemorySize, and
        /// cancellation is checked before each query. If anything fails, the bytes already read are
        /// lost with the exception.
        /// </summary>
        internal static Dictionary<int, byte> ReadMemory(IPrinterExchange exchange, ServiceProfile profile, IEnumerable<int> addresses, CancellationToken token) {
            var result = new Dictionary<int, byte>();
            foreach (int a in addresses.Distinct()) {
                token.ThrowIfCancellationRequested();
                if (a < 0 || a >= profile.MemorySize) throw new ArgumentOutOfRangeException("address");
                var reply = Encoding.ASCII.GetString(exchange.Query(MivolixPackets.EepromByteRead(profile.FactoryA, profile.FactoryB, (ushort)a)));
                result[a] = MivolixPackets.ParseEepromByteRead(reply, (ushort)a);
            }
            return result;
        }
        /// <summary>
        /// These classes give the shape of the embedded error-code JSON; the lowercase property
        /// names match the JSON keys that JavaScriptSerializer binds to.
        /// </summary>
        public sealed class ErrorField { public string name { get; set; } public string type { get; set; } public int[] addresses { get; set; } }
        public sealed class ErrorCode { public int code { get; set; } public string type { get; set; } public string text { get; set; } }
        public sealed class ErrorProfile { public ErrorField[] fatalRegisters { get; set; } public ErrorCode[] errors { get; set; } }
        /// <summary>
        /// Parses the whole embedded resource on every call and picks the model's entry. The
        /// dictionary indexer throws KeyNotFoundException when the model is absent.
        /// </summary>
        internal static ErrorProfile LoadErrorProfile(string model) {
            using (var reader = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ErrorCodes.json"))) return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, ErrorProfile>>(reader.ReadToEnd())[model];
        }
        private static object ReadErrors(IPrinterExchange exchange, ServiceProfile profile, CancellationToken token) {
            var map = LoadErrorProfile(profile.Model);
            var memory = ReadMemory(exchange, profile, map.fatalRegisters.SelectMany(f => f.addresses), token);
            return new {
                model = profile.Model,
                history = map.fatalRegisters.Select(f => {
                    // Register bytes are combined big-endian in address order, so addresses
                    // holding 0x12 and then 0x34 give 0x1234. The code is formatted as X2 for one
                    // address and X4 otherwise.
                    int code = 0; foreach (int a in f.addresses) code = (code << 8) | memory[a];
                    // A description is found only when both the register type and the code match;
                    // otherwise the unknown-code text is used.
                    var known = map.errors.FirstOrDefault(c => c.type == f.type && c.code == code);
                    return new { name = f.name, kind = f.type, code = "0x" + code.ToString(f.addresses.Length == 1 ? "X2" : "X4"), description = known == null ? "Неизвестный код" : known.text };
                }).ToArray(), raw = HexMap(memory)
            };
        }
        /// <summary>
        /// Prints the colour test through the Windows queue mapped to the device. The callback
        /// passes the spooler job id, queue and document name to the tracker and logs the created
        /// job. If reading the queue after printing fails, the error is returned as queueError
        /// instead of failing the submitted test.
        /// </summary>
        private object PrintColourQueue(InventorySnapshot snapshot, UsbPrinterRecord device,
            ActionRequest request, ActionContext context, CancellationToken cancellation,
            string model, OperationTracker tracking) {
            var queue = MappedQueue(snapshot, device, request.Queue);
            // The document name is derived from the operation id; cancel-test later accepts only
            // names that PrintJobs.IsServiceTest recognises.
            string document = PrintJobs.TestName(context.Id);
            uint jobId = colourPrinter.Print(queue.Name, document, cancellation, id => {
                tracking.QueueJob(queue.Name, id, document);
                Log.Write(context, "colour", "spool.created", new {
                    queue = queue.Name, jobId = id, document, requestedDatatype = "RAW",
                    devmode = "global", renderer = "native-gdi"
                });
            });
            PrintJobView[] jobs = null;
            string note = null;
            try { jobs = printJobs.Read(queue.Name); } catch (Exception ex) { note = ex.Message; }
            return new {
                model, accepted = true, transport = "windows", queue = queue.Name,
                jobId, document, jobs, queueError = note,
                message = "Цветовой тест передан в очередь «" + queue.Name + "», задание №" + jobId + ". Выход листа ещё не подтверждён. Состояние доступно по кнопке «Очередь Windows»."
            };
        }
        /// <summary>
        /// Returns the first queue mapped to the device, limited to the given name when one is
        /// supplied. A null or empty name accepts any mapped queue, and no match throws.
        /// </summary>
        private static PrinterRecord MappedQueue(InventorySnapshot snapshot, UsbPrinterRecord device, string name) {
            if (snapshot.QueueError != null) throw new InvalidOperationException("Очередь Windows недоступна: " + snapshot.QueueError);
            var queue = snapshot.Queues.FirstOrDefault(q => PrinterMapping.Matches(q, device) && (String.IsNullOrEmpty(name) || q.Name == name));
            if (queue == null) throw new InvalidOperationException("Для операции нужна сопоставленная очередь Windows выбранного принтера");
            return queue;
        }
    }
}
