/*
 * Runs each updater mode through the updater's private Main against a fresh install root. The root
 * holds copied build executables and an installed.json at 0.5.12-development. The update server
 * offers 0.5.13, so check, download and apply can be traced from the offer to the installed state.
 * The refusal cases show what each mode leaves untouched. Results are read back from
 * .updates/status.json and installed.json.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using AlleRel.Updates;
using Xunit;

namespace Updater.Tests {
    /// <summary>
    /// Each updater mode through Main against the update server stand-in, which tests/run.sh
    /// starts with version 0.5.13 of the build output.
    /// </summary>
    public class UpdaterModeTests {
        const string Offered = "0.5.13";
        readonly string root = Path.Combine(Path.GetTempPath(), "allerel-install-" + Guid.NewGuid().ToString("N"));

        public UpdaterModeTests() {
            // The build output comes from ALLEREL_REPO when that variable is set, otherwise from
            // the current directory.
            string build = Path.Combine(Environment.GetEnvironmentVariable("ALLEREL_REPO") ?? ".", "build");
            Directory.CreateDirectory(root);
            File.Copy(Path.Combine(build, "AlleRel", "AlleRel.exe"), Path.Combine(root, "AlleRel.exe"));
            File.Copy(Path.Combine(build, "MivolixUpdater", "MivolixUpdater.exe"), Path.Combine(root, "MivolixUpdater.exe"));
            LocalFiles.Write(Path.Combine(root, "installed.json"), new InstalledState { Backend = "0.5.12-development", Web = "0.5.12-development", Launcher = "0.5.12-development" });
        }

        static int Main(params string[] args) {
            // The updater program type sits in the same assembly as LocalFiles, and its Main is
            // private, so both are looked up by name.
            var program = typeof(LocalFiles).Assembly.GetType("AlleRel.Updater.UpdaterProgram");
            return (int)program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }
        UpdateStatus Status() { return LocalFiles.Read<UpdateStatus>(Path.Combine(root, ".updates", "status.json")); }
        /// <summary>
        /// Returns the pid of a process that has already exited, so apply is handed an owner that
        /// is already gone.
        /// </summary>
        static int ExitedProcess() { using (var p = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { p.WaitForExit(); return p.Id; } }

        [Fact]
        public void CheckRecordsTheOfferAndInstallsTheNewerWebInterface() {
            Assert.Equal(0, Main("--check", root));
            Assert.Equal(Offered, Status().BackendVersion);
            Assert.True(Status().BackendAvailable);
            // Check records the offered backend without installing it, but it installs the newer
            // web page at once and updates installed.json.
            Assert.True(File.Exists(LocalFiles.WebPath(root, Offered)));
            Assert.Equal(Offered, LocalFiles.Installed(root).Web);
        }

        [Fact]
        public void CheckRefusesAnOlderSequence() {
            // A stored sequence of long.MaxValue is above anything the server can send, so check
            // treats the manifest as outdated, exits with 1 and leaves the web version as it was.
            LocalFiles.Write(Path.Combine(root, ".updates", "status.json"), new UpdateStatus { Sequence = long.MaxValue });
            Assert.Equal(1, Main("--check", root));
            Assert.Equal("Сервер вернул устаревший манифест", Status().Error);
            Assert.Equal("0.5.12-development", LocalFiles.Installed(root).Web);
        }

        [Fact]
        public void DownloadTakesOnlyTheOfferedVersion() {
            // 9.9.9 is not the offered version, so download refuses and writes no approved
            // manifest.
            Assert.Equal(1, Main("--download-backend", root, "9.9.9"));
            Assert.False(File.Exists(Path.Combine(root, ".updates", "approved-manifest.json")));
            Assert.Equal(0, Main("--download-backend", root, Offered));
            Assert.Equal(Offered, Status().DownloadedBackend);
            Assert.True(File.Exists(Path.Combine(root, ".updates", "approved-manifest.json")));
        }

        [Fact]
        public void ApplyInstallsTheDownloadedBackendWithARollbackCopy() {
            Assert.Equal(0, Main("--download-backend", root, Offered));
            // Clears DISPLAY for this process and for every process it starts afterwards.
            Environment.SetEnvironmentVariable("DISPLAY", null);
            Assert.Equal(0, Main("--apply", root, ExitedProcess().ToString()));
            var installed = LocalFiles.Installed(root);
            Assert.Equal(Offered, installed.Backend);
            Assert.Equal(Offered, installed.Launcher);
            Assert.True(File.Exists(LocalFiles.BackendPath(root, Offered)));
            // Apply keeps exactly one rollback copy and removes the install marker once it is
            // done.
            Assert.Single(Directory.GetDirectories(Path.Combine(root, ".updates", "rollback")));
            Assert.False(File.Exists(Path.Combine(root, ".updates", "installing.json")));
        }

        [Fact]
        public void ApplyOfAPackageThatFailsVerificationChangesNothing() {
            Assert.Equal(0, Main("--download-backend", root, Offered));
            // Appending a byte to every cached file changes its size and hash, so apply must
            // refuse.
            foreach (var cached in Directory.GetFiles(Path.Combine(root, ".updates", "cache"))) File.AppendAllText(cached, "x");
            Environment.SetEnvironmentVariable("DISPLAY", null);
            Assert.Equal(1, Main("--apply", root, ExitedProcess().ToString()));
            // The refused apply leaves the installed backend version unchanged and records an
            // error in the status.
            Assert.Equal("0.5.12-development", LocalFiles.Installed(root).Backend);
            Assert.StartsWith("Обновление не установлено", Status().Error);
        }

        [Fact]
        public void WatchEndsWhenItsOwnerExits() {
            using (var owner = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false })) {
                var clock = Stopwatch.StartNew();
                Assert.Equal(0, Main("--watch", root, owner.Id.ToString()));
                // The owner exits after about 2 s. Watch must return only after that, within 1 to
                // 10 s, and must have run at least one check.
                Assert.InRange(clock.ElapsedMilliseconds, 1000, 10000);
                Assert.NotNull(Status().CheckedAt);
            }
        }
    }
}
