/*
 * Runs one printer maintenance command and watches printer status until completion is confirmed,
 * the printer reports a problem, or a time limit passes. Run turns the three head operations into
 * a packet and hands it to RunCommand. RunCommand sends the packet once and then polls status; a
 * Ready reply counts as completion only after at least one Busy reply has been seen. Each step is
 * published as a new MaintenanceProgress snapshot through the caller's callback. Each unsuccessful
 * end publishes a final snapshot and throws a MaintenanceException that carries it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using AlleRel.Protocol;

namespace AlleRel {
    /// <summary>
    /// Snapshot of one run as handed to the caller; RunCommand builds a new instance for every
    /// publish.
    /// </summary>
    public sealed class MaintenanceProgress {
        public string OperationId, Device, StartedAt, Phase, Message, Action, Mode, Confirmation, Queue, Document, JobStatus;
        public uint JobId;
        public int Count, RepliesReceived, BytesSent, BytesTotal;
        public bool InProgress, Accepted, BusyObserved, Completed;
        public long ElapsedMs;
        public MivolixStatus LastStatus;
        /// <summary>
        /// Shallow copy: reference fields such as LastStatus still point at the same objects as the
        /// source.
        /// </summary>
        internal MaintenanceProgress Copy() {
            return (MaintenanceProgress)MemberwiseClone();
        }
    }
    // progress is preserved on this exception for unsuccessful maintenance
    internal sealed class MaintenanceException : InvalidOperationException {
        internal readonly MaintenanceProgress Progress;
        /// <summary>
        /// The message is the snapshot's Message, so the exception text matches the last published
        /// step.
        /// </summary>
        internal MaintenanceException(MaintenanceProgress progress) : base(progress.Message) {
            Progress = progress;
        }
        internal MaintenanceException(MaintenanceProgress progress, Exception cause) : base(progress.Message, cause) {
            Progress = progress;
        }
    }
    internal sealed class MaintenanceMonitor {
        /// <summary>
        /// StartTimeout is 262144 ms (about 4.4 minutes) for busy to appear after sending;
        /// FinishTimeout is one hour for busy to turn into ready; status is polled at least every
        /// 2.5 seconds.
        /// </summary>
        internal const int StartTimeout = 256 * 1024, FinishTimeout = 60 * 60 * 1000, PollInterval = 2500;
        /// <summary>
        /// 3892144 ms in total: both phase limits plus 30 seconds of margin.
        /// </summary>
        internal const int SessionTimeout = StartTimeout + FinishTimeout + 30000;
        readonly Func<long> now;
        readonly Action<int, CancellationToken> wait;
        /// <summary>
        /// The default clock is a stopwatch started here. The default wait blocks on the token's
        /// wait handle, so cancellation ends the wait early and throws instead of sleeping out the
        /// interval.
        /// </summary>
        internal MaintenanceMonitor() {
            var clock = Stopwatch.StartNew();
            now = () => clock.ElapsedMilliseconds;
            wait = (int milliseconds, CancellationToken token) => {
                if (token.WaitHandle.WaitOne(milliseconds)) token.ThrowIfCancellationRequested();
            };
        }
        /// <summary>
        /// The caller supplies the millisecond clock and the wait that RunCommand uses for every
        /// timeout and poll delay.
        /// </summary>
        internal MaintenanceMonitor(Func<long> now, Action<int, CancellationToken> wait) {
            this.now = now;
            this.wait = wait;
        }
        /// <summary>
        /// Only nozzle, clean and charge are accepted. The cleaning packet depends on mode, and the
        /// count passed on is 0.
        /// </summary>
        internal MaintenanceProgress Run(IPrinterExchange exchange, ServiceProfile profile, ActionContext context,
                MivolixStatus initial, CancellationToken token, Action<MaintenanceProgress> publish, string mode = null) {
            string operation = context.Operation;
            if (operation != "nozzle" && operation != "clean" && operation != "charge")
                throw new ArgumentException("Неизвестная операция наблюдения");
            byte[] command = operation == "nozzle" ? MivolixPackets.NozzleTest() :
                operation == "clean" ? profile.CleaningPacket(mode) : profile.ChargingPacket();
            return RunCommand(exchange, context, initial, token, publish, command, mode, 0);
        }
        internal MaintenanceProgress RunCommand(IPrinterExchange exchange, ActionContext context,
                MivolixStatus initial, CancellationToken token, Action<MaintenanceProgress> publish,
                byte[] command, string mode, int count) {
            // lastStatusMs is set once, right after sending, so the start limit counts from the
            // send; busySinceMs is set on the first Busy reply, and the finish limit counts from
            // there.
            long started = now(), lastStatusMs = -1, busySinceMs = -1;
            bool accepted = false, observedBusy = false;
            string operation = context.Operation;
            var operations = new[] { "nozzle", "clean", "charge", "colour", "paper-pass", "paper-feed" };
            if (Array.IndexOf(operations, operation) < 0) throw new ArgumentException("Неизвестная операция наблюдения");
            if (command == null || command.Length == 0) throw new ArgumentException("Не задана команда операции");
            // These labels are masculine nouns; the others take the feminine verb ending.
            bool masculine = operation == "nozzle" || operation == "colour" || operation == "paper-feed";
            bool cleaning = operation == "clean";
            bool paperFeed = operation == "paper-pass" || operation == "paper-feed";
            // Paper operations allow only 10 seconds for busy to appear.
            int startTimeout = paperFeed ? 10000 : StartTimeout;
            string label = operation == "nozzle" ? "Тест дюз" : cleaning ? "Прочистка ПГ" :
                operation == "charge" ? "Прокачка" : operation == "colour" ? "Цветовой тест" :
                operation == "paper-pass" ? "Протяжка листа" : "Тест подачи бумаги";
            // last starts as the caller's initial status, so Describe still has a value if no
            // status query succeeds.
            string action = operation == "nozzle" ? "теста дюз" : cleaning ? "прочистки ПГ" :
                operation == "charge" ? "прокачки" : operation == "colour" ? "цветового теста" :
                operation == "paper-pass" ? "протяжки листа" : "теста подачи бумаги"; MivolixStatus last = initial;
            string phase = "sending", startedAt = DateTimeOffset.Now.ToString("o");
            // Reads accepted, observedBusy and last at call time, so each snapshot holds their
            // current values.
            Func<string, bool, string, MaintenanceProgress> snapshot = (stage, running, message) => new MaintenanceProgress {
                OperationId = context.Id, Device = context.Device, StartedAt = startedAt, Phase = stage, Message = message, Action = operation,
                Mode = cleaning ? mode : null, Count = count, Confirmation = stage == "completed" ? "printer-status" : stage == "submitted" ? "command" : null,
                InProgress = running, Accepted = accepted, BusyObserved = observedBusy, Completed = stage == "completed",
                ElapsedMs = now() - started, LastStatus = last };
            // Publishes a final snapshot that is no longer running, with the no-retry note
            // appended, then returns the exception for the caller to throw.
            Func<string, string, MaintenanceException> failure = (stage, message) => {
                var progress = snapshot(stage, false, message + " Автоматического повтора нет.");
                publish(progress);
                return new MaintenanceException(progress);
            };
            try {
                token.ThrowIfCancellationRequested();
                publish(snapshot(phase, true, "Передаётся команда " + action + "."));
                exchange.SendData(command);
                // accepted is set only after SendData returns; the last catch uses it to tell a
                // lost connection from a send whose outcome is unknown.
                accepted = true; lastStatusMs = now(); phase = "starting";
                publish(snapshot(phase, true, "Команда передана. Ожидается начало " + action + "; завершение ещё не подтверждено."));
                // Head operations pause 255 ms before the first status query; colour and paper
                // operations query at once.
                wait(operation == "colour" || paperFeed ? 0 : 255, token);
                while (true) {
                    token.ThrowIfCancellationRequested();
                    // Example: a paper feed that has seen only Ready for 10 s reaches this branch
                    // without busy and returns a submitted snapshot instead of throwing. Every
                    // other operation throws start-unconfirmed here, or timeout if busy was seen.
                    if ((!observedBusy && now() - lastStatusMs >= startTimeout) ||
                            (observedBusy && now() - busySinceMs >= FinishTimeout)) {
                        if (paperFeed && !observedBusy) {
                            var paperConfirmation = snapshot("submitted", false, label + ": команда передана, но занятость не наблюдалась. Физическое выполнение не подтверждено. " + Describe(last));
                            publish(paperConfirmation);
                            return paperConfirmation;
                        }
                        throw failure(observedBusy ? "timeout" : "start-unconfirmed", observedBusy ? "Завершение " + action + " не подтверждено за отведённое время. " + Describe(last) : "Начало " + action + " не подтверждено: состояние занятости не наблюдалось. " + Describe(last));
                    }
                    last = MivolixStatus.Parse(exchange.Query(MivolixPackets.StatusQuery()));
                    // Errors are checked before Busy and Ready, so an error reported together with
                    // busy still ends the run.
                    if (last.HasError)
                        throw failure("interrupted", label + (masculine ? " прерван" : " прервана") + ": принтер сообщил об ошибке. " + Describe(last));
                    if (last.Busy) {
                        if (!observedBusy) { observedBusy = true; busySinceMs = now(); }
                        phase = "running"; publish(snapshot(phase, true, label + " выполняется. " + Describe(last)));
                    } else if (last.Ready) {
                        if (observedBusy) {
                            var confirmation = snapshot("completed", false, label + (masculine ? " завершён" : " завершена") + " по статусу принтера: занятость сменилась готовностью. " + Describe(last));
                            publish(confirmation);
                            return confirmation;
                        }
                        publish(snapshot(phase, true, "Ожидается начало " + action + ". Готовность до наблюдения занятости не подтверждает завершение. " + Describe(last)));
                    } else {
                        throw failure("unknown", "Наблюдение за выполнением " + action + " прервано: состояние принтера не определено. Физическое завершение не подтверждено. " + Describe(last));
                    }
                    // The time left in the current phase caps the next wait. With 900 ms left the
                    // wait is 900 ms; once the limit has passed it is 1 ms, and the next pass
                    // takes the timeout branch.
                    long remaining = observedBusy ? FinishTimeout - (now() - busySinceMs) : startTimeout - (now() - lastStatusMs);
                    wait((int)Math.Max(1, Math.Min(PollInterval, remaining)), token);
                }
            } catch (MaintenanceException) {
                throw;
            } catch (OperationCanceledException) {
                throw failure("cancelled", "Наблюдение за выполнением " + action + " отменено; это не команда остановки принтера. Физическое завершение не подтверждено. " + Describe(last));
            } catch (FormatException e) {
                throw failure("invalid-status", "Наблюдение за выполнением " + action + " прервано: ответ статуса не распознан. Физическое завершение не подтверждено. " + e.Message + ". Последний распознанный ответ: " + Describe(last));
            } catch (Exception e) {
                throw failure(accepted ? "connection-lost" : "send-uncertain", (accepted ? "Наблюдение за выполнением " + action + " прервано; физическое завершение не подтверждено. " : "Передача команды " + action + " прервана; команда могла быть принята принтером. ") + e.Message + ". Последний ответ: " + Describe(last));
            }
        }
        /// <summary>
        /// Example: State 0x04 with no Error gives the state name, then "ST=0x04; ER=нет."; a null
        /// status gives the no-reply text.
        /// </summary>
        internal static string Describe(MivolixStatus state) {
            return state == null ? "Ответ ещё не получен." : state.StateName + "; ST=" + (state.State.HasValue ? "0x" + state.State.Value.ToString("X2") : "нет") + "; ER=" + (state.Error.HasValue ? "0x" + state.Error.Value.ToString("X2") : "нет") + ".";
        }
    }
}
