/*
 * Keeps the updater's local state, and verifies and installs update packages under one application
 * folder. LocalFiles resolves every path through In so it stays inside that folder, reads JSON
 * leniently, writes JSON through a temp file and a retried replace, and compares the dotted
 * version strings used in folder names. UpdatePackages takes a signed manifest envelope and checks
 * its RSA signature before reading any field. It then downloads each described zip over HTTPS into
 * a cache keyed by its SHA-256 and checks the archive again before its contents are used.
 * InstallWeb is the last step for a web package: it writes Web.html under its version folder and
 * records that version in installed.json. The smaller classes are plain field containers;
 * InstalledState and UpdateManifest are filled from JSON here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace AlleRel.Updates {
    /// <summary>
    /// Contents of installed.json: the active backend, web and launcher versions plus the versions
    /// they replaced; InstallWeb moves Web into PreviousWeb before setting a new one.
    /// </summary>
    public sealed class InstalledState {
        public string Backend;
        public string Web;
        public string Launcher;
        public string PreviousBackend;
        public string PreviousWeb;
        /// <summary>
        /// Starts at 1, so the fresh state Read creates for a missing or unreadable installed.json
        /// also carries format 1.
        /// </summary>
        public int Format = 1;
    }

    public sealed class HostSettings {
        public string HostName;

        /// <summary>Нормализованное имя хоста.</summary>
        public static string NormalizeName(string name) {
            // Null and whitespace-only names both reduce to empty here and fall back to the
            // machine name; an 81-character name, or one containing a tab, throws instead.
            name = (name ?? "").Trim();
            if (name.Length == 0) return Environment.MachineName;
            if (name.Length > 80 || name.Any(char.IsControl))
                throw new ArgumentException("Имя хоста: до 80 символов, без управляющих знаков.");
            return name;
        }
        public string DisplayName() {
            // Never throws: a stored name that breaks the rules is shown as the machine name
            // instead of stopping the caller.
            try { return NormalizeName(HostName); } catch (ArgumentException) { return Environment.MachineName; }
        }
        public int Port = 8085;
        public bool Lan = true;
        public bool StartServer = true;
    }

    public class ProcessStamp {
        public int Pid;
        public long StartedUtcTicks;

        /// <summary>
        /// Captures this process's pid and start time in UTC ticks, the pair that IsRunning later
        /// checks against the live process.
        /// </summary>
        public static ProcessStamp Current() {
            using (Process proc = Process.GetCurrentProcess()) {
                return new ProcessStamp { Pid = proc.Id, StartedUtcTicks = proc.StartTime.ToUniversalTime().Ticks };
            }
        }
        /// <summary>True while the same process (same pid + creation time) is running.</summary>
        public bool IsRunning() {
            // A zero or negative pid, including that of a default-constructed stamp, counts as not
            // running without querying the system.
            if (Pid < 1) return false;
            // A pid with no live process makes GetProcessById throw ArgumentException; each of the
            // three caught exceptions is read as not running.
            try {
                using (Process proc = Process.GetProcessById(Pid)) {
                    // Comparing start times keeps a reused pid from counting as the recorded
                    // process. Mono reads a start time with a few milliseconds of jitter, so
                    // times within a second count as the same.
                    return !proc.HasExited && Math.Abs(proc.StartTime.ToUniversalTime().Ticks - StartedUtcTicks) < TimeSpan.TicksPerSecond;
                }
            } catch (ArgumentException) { return false; } catch (System.ComponentModel.Win32Exception) { return false; } catch (InvalidOperationException) { return false; }
        }
    }
    public sealed class BackendStamp : ProcessStamp {
        public string Pipe;
        public string Version;
        public int Port;
        public bool Lan;
    }
    public sealed class ApplyRestart {
        public bool ServiceWasRunning;
        public string Version;
    }
    public sealed class UpdateArtifact {
        public string Version;
        public string Path;
        public string Sha256;
        public string Notes;
        public string MinimumBackend;
        public long Size;
        public int Api = 1;
    }
    public sealed class UpdateManifest {
        public int Format;
        public long Sequence;
        public string PublishedAt;
        public UpdateArtifact Backend;
        public UpdateArtifact Web;
    }
    public sealed class SignedEnvelope { public string Payload, Signature, KeyId; }
    public sealed class UpdateStatus {
        public string CheckedAt;
        public string Error;
        public string BackendVersion;
        public string BackendNotes;
        public string WebVersion;
        public string DownloadedBackend;
        public string Activity;
        public bool BackendAvailable;
        public long Sequence;
    }
    public sealed class BackendReply {
        public bool Ok;
        public bool Running;
        public bool Prepared;
        public int Port;
        public int ActiveOperations;
        public string Error;
        public string Version;
    }

    public static class LocalFiles {
        /// <summary>
        /// Creates a new serializer on every access, so callers share no serializer state;
        /// MaxJsonLength raises the limit to 4194304 characters (4 MiB).
        /// </summary>
        public static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = 4194304 }; } }
        /// <summary>
        /// Full path with any trailing separator removed, so C:\app and C:\app\ give the same root
        /// to In and MutexName.
        /// </summary>
        public static string Root(string root) { return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); }
        /// <summary>
        /// Accepts only paths strictly inside root. The prefix carries a trailing separator, so a
        /// sibling such as C:\app2 fails against root C:\app, and an empty relative path that
        /// resolves to the root itself also fails. GetFullPath resolves '..' segments before the
        /// check, so logs/../../x is rejected. Case is ignored in the comparison.
        /// </summary>
        public static string In(string root, string relative) {
            string full = Path.GetFullPath(Path.Combine(root, relative));
            string prefix = Root(root) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("Путь выходит за папку приложения");
            return full;
        }
        /// <summary>
        /// Lenient reader: a missing or locked file (IOException), malformed JSON
        /// (ArgumentException) or a literal null document all yield a new T. The share flags let
        /// another process write, replace or delete the file while it is open.
        /// </summary>
        public static T Read<T>(string path) where T : class, new() {
            try {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                    return Json.Deserialize<T>(reader.ReadToEnd()) ?? new T();
                }
            } catch (IOException) { return new T(); } catch (ArgumentException) { return new T(); }
        }
        public static void Write(string path, object value) { AtomicText(path, Json.Serialize(value)); }
        /// <summary>
        /// The temp file sits next to the target so the replace stays within one directory. The
        /// random Guid name keeps concurrent writers from sharing a temp file, and the finally
        /// removes it when ReplaceFile throws.
        /// </summary>
        public static void AtomicText(string path, string value) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, value, new UTF8Encoding(false));
            try { ReplaceFile(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // Replacing a file can be denied for a moment by sharing or transaction conflicts.
        // Retry briefly and keep the old file if the replacement never succeeds.
        public static void ReplaceFile(string temp, string target) {
            // Retries every 100 ms for about 5 seconds. Only the error codes listed below, taken
            // from the low 16 bits of HResult, are retried. Any other IOException, the timeout or
            // a vanished temp file rethrows with the target's file name.
            Stopwatch wait = Stopwatch.StartNew();
            while (true) {
                try {
                    // File.Replace needs an existing target, so a first write falls back to a
                    // plain move.
                    if (File.Exists(target)) File.Replace(temp, target, null);
                    else File.Move(temp, target);
                    return;
                } catch (IOException exception) {
                    int code = exception.HResult & 0xffff;
                    if ((code != 32 && code != 33 && code != 1175 && code != 1176 && code != 1177) ||
                        wait.ElapsedMilliseconds >= 5000 || !File.Exists(temp))
                        throw new IOException("Не удалось заменить " + Path.GetFileName(target) + ": " + exception.Message, exception);
                }
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// A missing or unreadable installed.json gives a fresh InstalledState with every version
        /// null.
        /// </summary>
        public static InstalledState Installed(string root) { return Read<InstalledState>(In(root, "installed.json")); }
        /// <summary>
        /// The version is validated before joining, so it cannot contain path separators; In then
        /// confirms that the result stays under root.
        /// </summary>
        public static string BackendPath(string root, string version) {
            RequireVersion(version);
            return In(root, "versions/backend/" + version + "/MivolixBackend.exe");
        }
        public static string WebPath(string root, string version) {
            RequireVersion(version);
            return In(root, "versions/web/" + version + "/Web.html");
        }
        public static void RequireVersion(string version) {
            if (version == null || !Regex.IsMatch(version, @"\A\d{1,5}\.\d{1,5}\.\d{1,5}(?:\.\d{1,5})?(?:-[a-z0-9.]+)?\z")) throw new FormatException("Неверный номер версии");
        }
        /// <summary>
        /// Orders versions by their numeric part first, then ranks a suffixed version below the
        /// plain one, then compares the whole strings ordinally. Example: 1.10.0 against 1.9.0
        /// compares 10 with 9 and returns positive; 2.0.0-beta against 2.0.0 ties numerically and
        /// returns -1. A null or empty right side counts as older, so any valid left returns 1;
        /// left must always be valid.
        /// </summary>
        public static int Compare(string left, string right) {
            RequireVersion(left);
            if (string.IsNullOrEmpty(right)) return 1;
            RequireVersion(right);
            int numeric = new Version(left.Split('-')[0]).CompareTo(new Version(right.Split('-')[0]));
            if (numeric != 0) return numeric;
            if (left.Contains("-") != right.Contains("-")) return left.Contains("-") ? -1 : 1;
            return string.CompareOrdinal(left, right);
        }
        /// <summary>
        /// Returns lowercase hex without dashes, the form Validate requires of Sha256, so results
        /// compare directly with manifest strings.
        /// </summary>
        public static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Streams the file, so large packages are hashed without being loaded whole.
        /// </summary>
        public static string HashFile(string path) { using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Uppercasing the full root before hashing maps paths that differ only in case to one
        /// name; the first 24 hex characters of the SHA-256 identify the folder within the Local\
        /// namespace.
        /// </summary>
        public static string MutexName(string root) { return "Local\\MivolixUpdates-" + Hash(Encoding.UTF8.GetBytes(Root(root).ToUpperInvariant())).Substring(0, 24); }
        /// <summary>
        /// Appends one JSON line per call to a per-day file named by source and process id, so two
        /// processes never share a file, while the lock serializes writers inside one process.
        /// Every exception, including a logs path escaping root, is swallowed, so logging never
        /// interrupts the caller. The ip field is fixed, and each line gets a new operationId.
        /// </summary>
        public static void Audit(string root, string source, string action, string stage, object details) {
            try {
                string logs = In(root, "logs");
                Directory.CreateDirectory(logs);
                string name = "events-" + DateTime.Now.ToString("yyyy-MM-dd") + "-" + source + "-" + Process.GetCurrentProcess().Id + ".jsonl";
                string line = Json.Serialize(new { time = DateTimeOffset.Now.ToString("o"), version = ReleaseInfo.Version, operationId = Guid.NewGuid().ToString("N"), ip = "127.0.0.1", source, action, stage, details });
                lock (typeof(LocalFiles)) File.AppendAllText(Path.Combine(logs, name), line + Environment.NewLine, new UTF8Encoding(false));
            } catch (Exception) { }
        }
    }

    public static class UpdatePackages {
        // Any malformed or altered envelope/signature must fail before one JSON field is trusted.
        public static UpdateManifest Verify(string envelope, string publicXml) {
            // Checks run cheapest first: the 262144-character envelope cap, then base64 decoding
            // (FormatException on bad input), then the 131072-byte payload cap, and only then the
            // RSA check.
            if (envelope.Length > 262144) throw new FormatException("Слишком большой манифест");
            SignedEnvelope signed = LocalFiles.Json.Deserialize<SignedEnvelope>(envelope);
            if (signed == null || signed.Payload == null || signed.Signature == null) throw new FormatException("Нет подписи обновления");
            byte[] payload = Convert.FromBase64String(signed.Payload);
            byte[] signature = Convert.FromBase64String(signed.Signature);
            if (payload.Length > 131072) throw new FormatException("Слишком большой манифест");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                // Keeps the imported public key out of the persistent key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicXml);
                // PKCS#1 v1.5 verification of the raw payload bytes with SHA-256.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new CryptographicException("Подпись обновления не прошла проверку");
            }
            // The decoder throws on invalid UTF-8 instead of substituting characters, so the
            // parsed text matches the signed bytes exactly.
            UpdateManifest manifest = LocalFiles.Json.Deserialize<UpdateManifest>(new UTF8Encoding(false, true).GetString(payload));
            // Format must be exactly 1 and Sequence positive, and both artifacts must be present.
            if (manifest == null || manifest.Format != 1 || manifest.Sequence < 1 || manifest.Backend == null || manifest.Web == null) throw new FormatException("Неподдерживаемый манифест");
            Validate(manifest.Backend); Validate(manifest.Web);
            return manifest;
        }
        /// <summary>
        /// Reads the RSA key XML from the UpdatePublicKey.xml resource embedded in this assembly.
        /// </summary>
        public static string PublicKey() { using (StreamReader r = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePublicKey.xml"))) return r.ReadToEnd(); }
        // Convenience overload that uses the embedded update key.
        public static UpdateManifest Verify(string envelope) { return Verify(envelope, PublicKey()); }
        // Public URLs must be normalized site paths, not arbitrary download locations.
        private static void Validate(UpdateArtifact artifact) {
            LocalFiles.RequireVersion(artifact.Version);
            // MinimumBackend is mandatory too, so an artifact without it fails Verify.
            LocalFiles.RequireVersion(artifact.MinimumBackend);
            // Example: a Size of 0 or of 33554433 (one byte over 32 MiB) fails, as does an
            // uppercase hash. The separate '..' test is needed because the path pattern itself
            // allows dots.
            if (artifact.Api < 1 || artifact.Api > 1000 || artifact.Size < 1 || artifact.Size > 33554432 ||
                artifact.Sha256 == null || !Regex.IsMatch(artifact.Sha256, @"\A[0-9a-f]{64}\z") ||
                artifact.Path == null || !Regex.IsMatch(artifact.Path, @"\A/updates/artifacts/[a-z0-9./_-]+\.zip\z") ||
                artifact.Path.Contains("..")) throw new FormatException("Неверное описание пакета");
            if ((artifact.Notes ?? "").Length > 16000) throw new FormatException("Слишком длинное описание обновления");
        }
        // Only HTTPS responses with the expected origin and size are accepted as update data.
        public static byte[] Fetch(Uri url, int maximum, int timeout) {
            if (url.Scheme != "https") throw new IOException("Сервер обновлений должен использовать HTTPS");
            // Sets the protocol for the whole process, not just for this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Timeout = timeout; request.ReadWriteTimeout = timeout;
            request.UserAgent = "AlleRelUpdater/" + ReleaseInfo.Version; request.MaximumAutomaticRedirections = 3;
            using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse()) {
                // After up to three automatic redirects, the final address must keep the scheme
                // and host:port of the request. A missing Content-Length reads as -1 and passes
                // here, so the read loop below enforces the limit.
                if (response.ResponseUri.Scheme != url.Scheme || response.ResponseUri.Authority != url.Authority || response.ContentLength > maximum)
                    throw new IOException("Неверный адрес или размер ответа обновления");
                using (Stream body = response.GetResponseStream())
                using (MemoryStream output = new MemoryStream()) {
                    byte[] buffer = new byte[32768]; int read;
                    // Example: with a maximum of 50000, if two reads return 32768 bytes each, the
                    // second read reaches 65536 and throws before it is written.
                    while ((read = body.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + read > maximum) throw new IOException("Превышен размер пакета"); output.Write(buffer, 0, read); }
                    return output.ToArray();
                }
            }
        }
        public static string Download(string root, UpdateArtifact artifact) {
            // The cache file is named by the expected hash, which Validate has already limited to
            // hex, so the name is known before downloading.
            string cached = LocalFiles.In(root, ".updates/cache/" + artifact.Sha256 + ".zip");
            // A cached copy is reused only while both its size and its hash still match; otherwise
            // the package is fetched again and the copy overwritten.
            if (File.Exists(cached) && new FileInfo(cached).Length == artifact.Size && LocalFiles.HashFile(cached) == artifact.Sha256) return cached;
            // Path starts with '/', so it replaces any path in the feed URL and keeps only the
            // feed's scheme and host.
            Uri url = new Uri(new Uri(ReleaseInfo.Feed), artifact.Path);
            // Validate caps Size at 32 MiB, so the checked cast always fits; exactly Size bytes
            // are allowed.
            byte[] data = Fetch(url, checked((int)artifact.Size), 45000);
            if (data.LongLength != artifact.Size || LocalFiles.Hash(data) != artifact.Sha256) throw new CryptographicException("Размер или SHA256 пакета не совпадает");
            Directory.CreateDirectory(Path.GetDirectoryName(cached));
            // Writing to .part first means a failed write leaves no partial file under the cached
            // name.
            string part = cached + ".part"; File.WriteAllBytes(part, data);
            if (File.Exists(cached)) File.Delete(cached);
            File.Move(part, cached);
            return cached;
        }
        // Validates package contents without extracting to arbitrary paths: exactly the expected
        // files, no duplicates, bounded sizes and x64 executables.
        public static Dictionary<string, byte[]> ReadZip(string path, UpdateArtifact artifact, bool backend) {
            // Hashed again because the cached file may have changed since Download returned it.
            if (new FileInfo(path).Length != artifact.Size || LocalFiles.HashFile(path) != artifact.Sha256)
                throw new CryptographicException("Повторная проверка пакета не пройдена");
            // Backend packages hold four files, including Web.html; web packages hold Web.html
            // only.
            string[] expected = backend ? new[] { "AlleRel.exe", "MivolixUpdater.exe", "MivolixBackend.exe", "Web.html" } : new[] { "Web.html" };
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(path)) {
                foreach (System.IO.Compression.ZipArchiveEntry entry in zip.Entries) {
                    // Names must match exactly and case-sensitively, so folder paths or web.html
                    // are rejected, and a repeated name fails. Empty entries also fail, and the
                    // declared lengths may total at most 64 MiB.
                    if (!Array.Exists(expected, name => name == entry.FullName) || files.ContainsKey(entry.FullName) || entry.Length < 1 || (total += entry.Length) > 67108864)
                        throw new FormatException("Неожиданный файл или размер в обновлении");
                    // The decompressed byte count must equal the declared length, which catches a
                    // truncated or inconsistent entry.
                    using (Stream input = entry.Open())
                    using (MemoryStream output = new MemoryStream()) { input.CopyTo(output); if (output.Length != entry.Length) throw new IOException("Пакет оборван"); files.Add(entry.FullName, output.ToArray()); }
                }
            }
            // Together with the per-entry checks, equal counts mean each expected file appears
            // exactly once.
            if (files.Count != expected.Length) throw new FormatException("В обновлении отсутствуют файлы");
            if (backend) foreach (string name in Array.FindAll(expected, n => n.EndsWith(".exe"))) {
                byte[] data = files[name];
                // Each executable needs the MZ header and at least 128 bytes, so the offset read
                // at byte 60 is in range.
                if (data.Length < 128 || data[0] != (byte)'M' || data[1] != (byte)'Z') throw new FormatException("Неверный EXE в пакете");
                // Offset of the PE header, stored at byte 60 of the DOS header.
                int offset = BitConverter.ToInt32(data, 60);
                // The PE signature must sit at that offset, and the machine field right after it
                // must mark x64; the bounds keep both reads inside the array.
                if (offset < 64 || offset > data.Length - 6 || BitConverter.ToUInt32(data, offset) != 0x00004550 || BitConverter.ToUInt16(data, offset + 4) != 0x8664) throw new FormatException("Обновление должно быть x64");
            }
            return files;
        }
        public static void InstallWeb(string root, UpdateArtifact artifact, Dictionary<string, byte[]> files) {
            // WebPath revalidates the version. An existing Web.html for that version is left in
            // place when its bytes match and rejected with IOException when they differ, so a
            // version's file never changes once written.
            string path = LocalFiles.WebPath(root, artifact.Version);
            // Writing to a unique temp name and then moving means Web.html appears complete or
            // not at all.
            if (!File.Exists(path)) { Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp = path + "." + Guid.NewGuid().ToString("N") + ".new"; File.WriteAllBytes(temp, files["Web.html"]); File.Move(temp, path); }
            else if (LocalFiles.HashFile(path) != LocalFiles.Hash(files["Web.html"])) throw new IOException("Версия веб-интерфейса уже существует с другими данными");
            // installed.json is read strictly, so a missing or malformed file throws instead of a
            // blank state being written back. Installing the active version again keeps PreviousWeb.
            InstalledState state = LocalFiles.Json.Deserialize<InstalledState>(File.ReadAllText(LocalFiles.In(root, "installed.json")));
            if (state.Web != artifact.Version) state.PreviousWeb = state.Web;
            state.Web = artifact.Version;
            // installed.json is replaced through a temp file rather than rewritten in place.
            LocalFiles.Write(LocalFiles.In(root, "installed.json"), state);
        }
    }
}
