/*
 * Installs, configures, starts and stops the per-folder Windows service by running sc.exe and
 * reading its text output. Sc builds the command line and returns the Win32 code, which is taken
 * from a printed "FAILED n:" line when there is one. Require turns a non-zero code into a
 * Win32Exception, and DescribeError turns such errors into user messages. Start and Stop send the
 * command, then WaitFor polls the query output until STATE shows the wanted value or 30 seconds
 * pass.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlleRel.Updates {
    /// <summary>
    /// The Windows service behind autostart and "AlleRel.exe --service". It is driven through
    /// sc.exe, whose printed output is read back; sc.exe exits with the Win32 error code.
    /// </summary>
    public static class HostStartup {
        /// <summary>
        /// Win32 error codes that callers treat as expected outcomes rather than failures.
        /// </summary>
        const int ServiceMissing = 1060, AlreadyRunning = 1056, NotActive = 1062, AccessDenied = 5;

        /// <summary>
        /// Hashed like LocalFiles.MutexName, so two install folders never share a service.
        /// </summary>
        public static string Name(string root) { return "MivolixHost-" + LocalFiles.Hash(Encoding.UTF8.GetBytes(LocalFiles.Root(root).ToUpperInvariant())).Substring(0, 24); }
        /// <summary>
        /// The program path is quoted so an install folder containing spaces still forms one
        /// binPath.
        /// </summary>
        public static string Command(string root) { return "\"" + LocalFiles.Root(root) + "\\AlleRel.exe\" --service"; }

        /// <summary>An absent service reads as all false, not as an error.</summary>
        public static StartupState Read(string root) {
            string output;
            // The query output gives the running state, and qc is needed separately for the start
            // type.
            int code = Sc(out output, "query", Name(root));
            if (code == ServiceMissing) return new StartupState();
            Require(code, output);
            // STATE 4 is read as running; if the line is missing, Field gives null and the service
            // reads as not running.
            var state = new StartupState { Installed = true, Active = Field(output, "STATE") == "4" };
            code = Sc(out output, "qc", Name(root));
            Require(code, output);
            // START_TYPE 2 is read as automatic start; any other value reads as not automatic.
            state.Automatic = Field(output, "START_TYPE") == "2";
            return state;
        }

        public static void SetAutomatic(string root, bool automatic) {
            // Administrator rights are checked before any sc.exe call, so an unprivileged caller
            // gets an IOException and changes nothing.
            RequireAdministrator();
            string output;
            string start = automatic ? "auto" : "demand";
            int code = Sc(out output, "config", Name(root), "start=", start);
            // A missing service is created only when automatic start is wanted. It runs as
            // LocalSystem with the command from Command.
            if (code == ServiceMissing && automatic)
                code = Sc(out output, "create", Name(root), "binPath=", Command(root), "start=", start, "obj=", "LocalSystem", "DisplayName=", "AlleRel " + Name(root));
            // Switching a missing service to demand start leaves it missing and returns without
            // error.
            if (code != ServiceMissing) Require(code, output);
        }

        public static void Start(string root) {
            string output;
            int code = Sc(out output, "start", Name(root));
            // An already running service is not an error, but the wait for STATE 4 still runs.
            if (code != AlreadyRunning) Require(code, output);
            WaitFor(root, "4", "Служба не запустилась за 30 секунд");
        }

        public static void Stop(string root) {
            string output;
            int code = Sc(out output, "stop", Name(root));
            // A service that is not active is accepted, and the wait for STATE 1 still runs.
            if (code != NotActive) Require(code, output);
            WaitFor(root, "1", "Служба не остановилась за 30 секунд");
        }

        public static string DescribeError(Exception error) {
            var win32 = error as Win32Exception;
            // Access denied is recognised both as UnauthorizedAccessException and as Win32 code 5.
            // The IOException from RequireAdministrator falls through to the generic message.
            if (error is UnauthorizedAccessException || (win32 != null && win32.NativeErrorCode == AccessDenied))
                return "Недостаточно прав: настройка службы Windows требует запуска AlleRel от имени администратора.";
            if (win32 != null && win32.NativeErrorCode == ServiceMissing) return "Служба AlleRel не установлена.";
            if (error is TimeoutException) return "Служба Windows не ответила вовремя: " + error.Message;
            return "Не удалось настроить службу Windows: " + error.Message;
        }

        public static bool IsAdministrator() {
            using (var identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static void RequireAdministrator() {
            if (!IsAdministrator()) throw new IOException("Нужны права администратора. Запустите AlleRel от имени администратора.");
        }

        static void WaitFor(string root, string state, string timeout) {
            var clock = Stopwatch.StartNew();
            // Polls every 250 ms for up to 30 seconds. A failing query, such as a service removed
            // meanwhile, throws at once instead of waiting.
            while (clock.ElapsedMilliseconds < 30000) {
                string output;
                int code = Sc(out output, "query", Name(root));
                Require(code, output);
                if (Field(output, "STATE") == state) return;
                Thread.Sleep(250);
            }
            throw new TimeoutException(timeout);
        }

        /// <summary>Reads the number of a line such as "STATE : 4  RUNNING".</summary>
        static string Field(string output, string name) {
            // Multiline mode lets ^ match at each output line, so the field is found wherever
            // sc.exe prints it.
            var match = Regex.Match(output, @"^\s*" + name + @"\s*:\s*(\d+)", RegexOptions.Multiline);
            return match.Success ? match.Groups[1].Value : null;
        }

        static void Require(int code, string output) {
            // The message is sc.exe's output with whitespace collapsed, or the system text for the
            // code when the output is blank.
            if (code != 0) throw new Win32Exception(code, output.Trim().Length > 0 ? Regex.Replace(output.Trim(), @"\s+", " ") : new Win32Exception(code).Message);
        }

        static int Sc(out string output, params string[] args) {
            var arguments = new StringBuilder();
            // Arguments with a space or quote are wrapped in quotes and inner quotes escaped.
            // "start=" stays bare, while "AlleRel MivolixHost-…" becomes one quoted argument.
            foreach (var arg in args) arguments.Append(arguments.Length > 0 ? " " : "").Append(arg.IndexOfAny(new[] { ' ', '"' }) >= 0 ? "\"" + arg.Replace("\"", "\\\"") + "\"" : arg);
            var info = new ProcessStartInfo("sc.exe", arguments.ToString()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var process = Process.Start(info)) {
                // Output is read to the end first, so the 30-second wait begins after sc.exe
                // closes its output.
                output = process.StandardOutput.ReadToEnd();
                // A process that has already exited makes Kill throw InvalidOperationException,
                // which is ignored before the timeout is raised.
                if (!process.WaitForExit(30000)) { try { process.Kill(); } catch (InvalidOperationException) { } throw new TimeoutException("sc.exe не ответил"); }
                // The printed "FAILED <code>:" carries the Win32 error, also where an exit code is cut to 8 bits.
                var failed = Regex.Match(output, @"FAILED (\d+):");
                return failed.Success ? int.Parse(failed.Groups[1].Value) : process.ExitCode;
            }
        }
    }
}
