/*
 * Tests the updater's pieces one at a time. It covers argument handling and audit through the
 * private Main, RSA signature checks on manifests and version ordering. It also covers package
 * archives, web page install, and service startup through an sc command whose state lives in a
 * JSON file. Sign and Manifest build signed envelopes in memory, and Zip writes real archives with
 * matching size and hash. Each negative case can therefore change one thing about an input that
 * would otherwise be accepted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using AlleRel.Updates;
using Xunit;

namespace Updater.Tests {
    public class UpdaterTests {
        readonly string root = Path.Combine(Path.GetTempPath(), "allerel-updater-" + Guid.NewGuid().ToString("N"));
        public UpdaterTests() { Directory.CreateDirectory(root); }

        static int Main(params string[] args) {
            var program = typeof(LocalFiles).Assembly.GetType("AlleRel.Updater.UpdaterProgram");
            return (int)program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void BadArgumentsReturn64() {
            // Each of these argument lists is rejected with exit code 64, which is kept apart from
            // the error exit 1 tested below.
            Assert.Equal(64, Main());
            Assert.Equal(64, Main("--check"));
            Assert.Equal(64, Main("--repair", root));
            Assert.Equal(64, Main("--watch", root));
            Assert.Equal(64, Main("--apply", root, "1", "2"));
        }

        [Fact]
        public void AnEscapingErrorReturns1AndIsAudited() {
            // A pid that cannot be parsed gives 1 and an audit line with stage error in the first
            // log file.
            Assert.Equal(1, Main("--watch", root, "not-a-pid"));
            Assert.Contains("\"stage\":\"error\"", File.ReadAllText(Directory.GetFiles(Path.Combine(root, "logs"))[0]));
        }

        /// <summary>
        /// Signs the UTF-8 payload bytes with RSA over SHA-256 and wraps both payload and signature
        /// in base64 inside a SignedEnvelope.
        /// </summary>
        static string Sign(RSACryptoServiceProvider key, string payload) {
            var bytes = Encoding.UTF8.GetBytes(payload);
            return LocalFiles.Json.Serialize(new SignedEnvelope { Payload = Convert.ToBase64String(bytes), Signature = Convert.ToBase64String(key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))) });
        }
        /// <summary>
        /// Both artifacts share one record with a fixed hash and a size of 10; only the sequence
        /// and the path vary between calls.
        /// </summary>
        static string Manifest(long sequence, string path = "/updates/artifacts/web-0.5.13.zip") {
            string artifact = "{\"Version\":\"0.5.13\",\"Path\":\"" + path + "\",\"Sha256\":\"" + new string('a', 64) + "\",\"Size\":10,\"MinimumBackend\":\"0.5.12-development\",\"Api\":1}";
            return "{\"Format\":1,\"Sequence\":" + sequence + ",\"Backend\":" + artifact + ",\"Web\":" + artifact + "}";
        }

        [Fact]
        public void VerifyAcceptsOnlyTheSignedPayload() {
            using (var key = new RSACryptoServiceProvider(2048)) {
                string publicXml = key.ToXmlString(false);
                Assert.Equal(5, UpdatePackages.Verify(Sign(key, Manifest(5)), publicXml).Sequence);
                var tampered = LocalFiles.Json.Deserialize<SignedEnvelope>(Sign(key, Manifest(5)));
                // The payload now carries sequence 6 while the signature still covers sequence 5,
                // so Verify throws.
                tampered.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Manifest(6)));
                Assert.Throws<CryptographicException>(() => UpdatePackages.Verify(LocalFiles.Json.Serialize(tampered), publicXml));
                // An envelope with no signature is a format error rather than a signature failure.
                Assert.Throws<FormatException>(() => UpdatePackages.Verify("{\"Payload\":\"e30=\"}", publicXml));
                // A correctly signed manifest is still refused when its artifact path points to
                // another host.
                Assert.Throws<FormatException>(() => UpdatePackages.Verify(Sign(key, Manifest(5, "https://elsewhere/x.zip")), publicXml));
                // Without the public key argument, a signature made with this test key is not
                // accepted.
                Assert.Throws<CryptographicException>(() => UpdatePackages.Verify(Sign(key, Manifest(5))));
            }
        }

        [Fact]
        public void CompareOrdersReleasesAfterPreReleases() {
            Assert.True(LocalFiles.Compare("0.5.13", "0.5.12-development") > 0);
            // A pre-release sorts below its own release, any version is above null, and a two-part
            // version is refused.
            Assert.True(LocalFiles.Compare("0.5.12-development", "0.5.12") < 0);
            Assert.True(LocalFiles.Compare("0.5.12", null) > 0);
            Assert.Throws<FormatException>(() => LocalFiles.Compare("0.5", "0.5.12"));
        }

        /// <summary>
        /// Writes the given entries into a new archive under root and describes it with its real
        /// size and hash, so ReadZip accepts it until a test changes a field.
        /// </summary>
        UpdateArtifact Zip(string name, Dictionary<string, byte[]> files) {
            string path = Path.Combine(root, name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var file in files) using (var stream = zip.CreateEntry(file.Key).Open()) stream.Write(file.Value, 0, file.Value.Length);
            return new UpdateArtifact { Version = "0.5.13", Path = path, Size = new FileInfo(path).Length, Sha256 = LocalFiles.HashFile(path) };
        }

        [Fact]
        public void ReadZipTakesExactlyTheExpectedX64Files() {
            var web = Zip("web.zip", new Dictionary<string, byte[]> { { "Web.html", Encoding.UTF8.GetBytes("<html>") } });
            Assert.Single(UpdatePackages.ReadZip(web.Path, web, false));
            var extra = Zip("extra.zip", new Dictionary<string, byte[]> { { "Web.html", new byte[] { 1 } }, { "run.bat", new byte[] { 1 } } });
            // An entry beyond the expected set makes the whole package invalid.
            Assert.Throws<FormatException>(() => UpdatePackages.ReadZip(extra.Path, extra, false));
            byte[] x86 = new byte[128];
            // 128 bytes with the MZ and PE signatures and the value at offset 60 pointing to
            // offset 64; ReadZip rejects these as not x64.
            x86[0] = (byte)'M'; x86[1] = (byte)'Z'; x86[60] = 64; x86[64] = (byte)'P'; x86[65] = (byte)'E'; x86[68] = 0x4c; x86[69] = 0x01;
            var backend = Zip("backend.zip", new Dictionary<string, byte[]> { { "AlleRel.exe", x86 }, { "MivolixUpdater.exe", x86 }, { "MivolixBackend.exe", x86 }, { "Web.html", new byte[] { 1 } } });
            Assert.Equal("Обновление должно быть x64", Assert.Throws<FormatException>(() => UpdatePackages.ReadZip(backend.Path, backend, true)).Message);
            // Changing only the expected size makes ReadZip reject the archive as a cryptographic
            // mismatch.
            web.Size++;
            Assert.Throws<CryptographicException>(() => UpdatePackages.ReadZip(web.Path, web, false));
        }

        [Fact]
        public void InstallWebWritesPageThenState() {
            LocalFiles.Write(Path.Combine(root, "installed.json"), new InstalledState { Backend = "0.5.12-development", Web = "0.5.12-development", Launcher = "0.5.12-development" });
            var artifact = new UpdateArtifact { Version = "0.5.13" };
            UpdatePackages.InstallWeb(root, artifact, new Dictionary<string, byte[]> { { "Web.html", Encoding.UTF8.GetBytes("new") } });
            Assert.Equal("new", File.ReadAllText(LocalFiles.WebPath(root, "0.5.13")));
            Assert.Equal("0.5.13", LocalFiles.Installed(root).Web);
            // The state keeps the replaced web version as PreviousWeb.
            Assert.Equal("0.5.12-development", LocalFiles.Installed(root).PreviousWeb);
            // Installing the same version again with different content throws IOException.
            Assert.Throws<IOException>(() => UpdatePackages.InstallWeb(root, artifact, new Dictionary<string, byte[]> { { "Web.html", Encoding.UTF8.GetBytes("other") } }));
            // installed.json with a stray closing brace cannot be parsed, so InstallWeb throws and
            // leaves the file byte for byte as it was.
            File.WriteAllText(Path.Combine(root, "installed.json"), "{\"Backend\":\"0.5.12-development\"}}");
            Assert.Throws<ArgumentException>(() => UpdatePackages.InstallWeb(root, artifact, new Dictionary<string, byte[]> { { "Web.html", Encoding.UTF8.GetBytes("new") } }));
            Assert.Equal("{\"Backend\":\"0.5.12-development\"}}", File.ReadAllText(Path.Combine(root, "installed.json")));
        }

        [Fact]
        public void HostStartupReadsTheServiceFromScOutput() {
            // SC_STATE points the sc command at a JSON file under this test's root, so the service
            // state starts empty.
            Environment.SetEnvironmentVariable("SC_STATE", Path.Combine(root, "services.json"));
            var absent = HostStartup.Read(root);
            Assert.False(absent.Installed || absent.Automatic || absent.Active);
            HostStartup.SetAutomatic(root, true);
            var state = HostStartup.Read(root);
            // SetAutomatic installs the service with automatic start but does not start it.
            Assert.True(state.Installed && state.Automatic && !state.Active);
            HostStartup.SetAutomatic(root, false);
            Assert.False(HostStartup.Read(root).Automatic);
            // Win32 error 5, access denied, is described with a message that mentions
            // administrator rights.
            Assert.Contains("администратора", HostStartup.DescribeError(new System.ComponentModel.Win32Exception(5)));
            // The service name depends on the root, so two install roots get different names.
            Assert.NotEqual(HostStartup.Name(root), HostStartup.Name(root + "2"));
        }
    }
}
