/*
 * Builds the launcher window and its static entry points directly, each against its own temporary
 * root, and checks what they write and refuse. NoStartup replaces startup registration so that no
 * system settings change. Private fields and the private Main are reached by reflection. The
 * backend and headless tests seed process stamps under the root's .updates directory so the code
 * sees a server or an install already running.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AlleRel.Launcher;
using AlleRel.Updates;
using Xunit;

namespace Launcher.Tests {
    /// <summary>The launcher as LauncherProgram builds it; the window needs a display (Xvfb in tests/run.sh).</summary>
    public class LauncherTests {
        readonly string root = Path.Combine(Path.GetTempPath(), "allerel-launcher-" + Guid.NewGuid().ToString("N"));
        public LauncherTests() { Directory.CreateDirectory(root); }

        /// <summary>
        /// Read returns a default state and EnsureLanAccess returns null. Configure always throws,
        /// so any attempt to change startup from the window fails.
        /// </summary>
        sealed class NoStartup : IStartupRegistration {
            public StartupState Read() { return new StartupState(); }
            public StartupState Configure(bool automatic) { throw new IOException("not here"); }
            public void EnsureTrayAtLogon(bool enabled) { }
            public string EnsureLanAccess(int port, bool enabled) { return null; }
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// call throw.
        /// </summary>
        static T Field<T>(object form, string name) { return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
        /// <summary>
        /// Invokes the private static Main; an exception raised inside it arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        static int Main(params string[] args) { return (int)typeof(LauncherProgram).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }

        [Fact]
        public void WindowSavesHostNameAndRefusesABadOne() {
            using (var form = new LauncherForm(root, new NoStartup(), message => { })) {
                form.Show();
                Assert.Contains("0.5.12-development", form.Text);
                var hostName = Field<TextBox>(form, "hostName");
                var save = Field<Button>(form, "saveName");
                // A blank name is saved as the machine name.
                hostName.Text = "  ";
                save.PerformClick();
                Assert.Equal(Environment.MachineName, LocalFiles.Read<HostSettings>(Path.Combine(root, "host-settings.json")).HostName);
                hostName.Text = "printer\u0007room";
                // The name now holds a control character; events are pumped for up to 10 s until
                // the save button is enabled, so the click is not lost.
                SpinWait.SpinUntil(() => { Application.DoEvents(); return save.Enabled; }, 10000);
                save.PerformClick();
                // The refusal appears only in the first launcher log under logs, and the saved
                // name stays the machine name.
                Assert.Contains("до 80 символов", File.ReadAllText(Directory.GetFiles(Path.Combine(root, "logs"), "*-launcher-*.jsonl")[0]));
                Assert.Equal(Environment.MachineName, LocalFiles.Read<HostSettings>(Path.Combine(root, "host-settings.json")).HostName);
            }
        }

        [Fact]
        public void ProgramArgumentRules() {
            // An unknown switch and --inventory both exit with 64; --tray exits with 0.
            Assert.Equal(64, Main("--bogus"));
            Assert.Equal(64, Main("--inventory"));
            Assert.Equal(0, Main("--tray"));
        }

        [Fact]
        public void QuotedPathKeepsItsTrailingBackslash() {
            // The space separates printf's format from the quoted argument, and %s prints the
            // argument with no newline. The output equals C:\ only if the quoting keeps the
            // trailing backslash from escaping the closing quote.
            using (var echo = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("printf", "%s " + LauncherProgram.Quote(@"C:\")) { UseShellExecute = false, RedirectStandardOutput = true }))
                Assert.Equal(@"C:\", echo.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void BackendProcessRefusesASecondServerAndStopsNothingQuietly() {
            var current = ProcessStamp.Current();
            using (var backend = new BackendProcess(root)) {
                // Stopping when no server is running must return without throwing.
                backend.StopDirect();
                // The stamp names this test process, which is alive, so the backend counts as
                // running and takes port 9090 from the stamp.
                LocalFiles.Write(Path.Combine(root, ".updates", "backend-process.json"), new BackendStamp { Pid = current.Pid, StartedUtcTicks = current.StartedUtcTicks, Port = 9090, Pipe = "mivolix-x" });
                Assert.True(backend.Running);
                Assert.Equal(9090, backend.Port);
                Assert.Equal("Сервер уже запущен другим процессом", Assert.Throws<IOException>(() => backend.StartDirect(8085, false)).Message);
            }
        }

        [Fact]
        public void HeadlessRuntimeRefusesWhileAnInstallRuns() {
            // The install stamp names the live test process, so HeadlessRuntime.Start refuses with
            // the message for an update in progress.
            LocalFiles.Write(Path.Combine(root, ".updates", "installing.json"), ProcessStamp.Current());
            Assert.Equal("Идёт установка обновления", Assert.Throws<IOException>(() => new HeadlessRuntime(root).Start()).Message);
        }
    }
}
