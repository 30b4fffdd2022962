/*
 * Holds the JSON state types kept under the application root, together with the file helpers
 * around them. LocalFiles confines paths to the root and reads JSON leniently, so a missing or bad
 * file yields a fresh object. It writes through a temp file plus replace, retrying while the
 * target is briefly locked. It also checks and orders version strings and computes SHA-256 hex
 * hashes. UpdatePackages verifies a signed manifest against an embedded RSA public key, downloads
 * an artifact over HTTPS into a hash-named cache, re-checks and unpacks the zip in memory against
 * a fixed file list, and installs the web page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AlleRel.Updates {
    /// <summary>
    /// The Previous fields keep the version that was active before the last switch. InstallWeb
    /// fills PreviousWeb this way.
    /// </summary>
    public sealed class InstalledState { public int Format=1; public string Backend; public string Web; public string Launcher; public string PreviousBackend; public string PreviousWeb; }
    /// <summary>
    /// Read returns these defaults when the settings file is missing or unreadable.
    /// </summary>
    public sealed class HostSettings { public string HostName; public int Port=8085; public bool Lan=true; public bool StartServer=true;
        /// <summary>
        /// A null or blank name falls back to the machine name, and surrounding spaces are trimmed,
        /// so "  lab-pc  " becomes "lab-pc". A name over 80 characters, or one with any control
        /// character, throws.
        /// </summary>
        public static string NormalizeName(string name) { name=(name??"").Trim(); if(name.Length==0) return Environment.MachineName; if(name.Length>80 || name.Any(char.IsControl)) throw new ArgumentException("Имя хоста: до 80 символов, без управляющих знаков."); return name; }
        /// <summary>
        /// Never throws: an invalid stored name shows the machine name instead.
        /// </summary>
        public string DisplayName() { try { return NormalizeName(HostName); } catch(ArgumentException) { return Environment.MachineName; } }
    }
    public class ProcessStamp { public int Pid; public long StartedUtcTicks;
        public static ProcessStamp Current(){ using(var p=System.Diagnostics.Process.GetCurrentProcess()) return new ProcessStamp{Pid=p.Id,StartedUtcTicks=p.StartTime.ToUniversalTime().Ticks}; }
        /// <summary>
        /// Counts as running only if the pid exists, has not exited, and started within one second
        /// of the recorded ticks, which rejects a recycled pid. A pid below 1, or any lookup or
        /// access failure, counts as not running.
        /// </summary>
        public bool IsRunning(){ if(Pid<1) return false; try { using(var p=System.Diagnostics.Process.GetProcessById(Pid)) return !p.HasExited && Math.Abs(p.StartTime.ToUniversalTime().Ticks-StartedUtcTicks)<TimeSpan.TicksPerSecond; } catch(ArgumentException) { return false; } catch(System.ComponentModel.Win32Exception) { return false; } catch(InvalidOperationException) { return false; } }
    }
    public sealed class BackendStamp : ProcessStamp { public string Pipe; public string Version; public int Port; public bool Lan; }
    public sealed class ApplyRestart { public bool ServiceWasRunning; public string Version; }
    public sealed class UpdateArtifact { public int Api=1; public string Version; public string Path; public string Sha256; public long Size; public string Notes; public string MinimumBackend; }
    public sealed class UpdateManifest { public int Format; public long Sequence; public string PublishedAt; public UpdateArtifact Backend; public UpdateArtifact Web; }
    public sealed class SignedEnvelope { public string Payload; public string Signature; public string KeyId; }
    public sealed class UpdateStatus { public string CheckedAt; public string Error; public bool BackendAvailable; public string BackendVersion; public string BackendNotes; public string WebVersion; public long Sequence; public string DownloadedBackend; public string Activity; }
    public sealed class BackendReply { public bool Ok; public bool Running; public bool Prepared; public int Port; public int ActiveOperations; public string Error; public string Version; }

    public static class LocalFiles {
        /// <summary>
        /// Each access builds a new serializer with a 4194304-character limit.
        /// </summary>
        public static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = 4194304 }; } }
        /// <summary>
        /// Strips the trailing separator so "C:\app\" and "C:\app" give the same root for In and
        /// MutexName.
        /// </summary>
        public static string Root(string root) { return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); }
        /// <summary>
        /// Resolves the combined path, then requires it to start with the root plus a separator,
        /// compared case-insensitively. With root C:\app, "logs" gives C:\app\logs, while "..\x"
        /// throws IOException, and so does a result equal to the root itself.
        /// </summary>
        public static string In(string root, string relative) { var full=Path.GetFullPath(Path.Combine(root, relative)); if(!full.StartsWith(Root(root)+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Путь выходит за папку приложения"); return full; }
        public static T Read<T>(string path) where T:class,new() {
            // A missing, locked or malformed file, or JSON null, yields new T(), so callers cannot
            // tell an absent file from defaults. The share flags let writers replace or delete the
            // file meanwhile.
            try { using(var s=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite|FileShare.Delete)) using(var reader=new StreamReader(s, Encoding.UTF8)) return Json.Deserialize<T>(reader.ReadToEnd()) ?? new T(); }
            catch(IOException) { return new T(); } catch(ArgumentException) { return new T(); }
        }
        public static void Write(string path, object value) { AtomicText(path, Json.Serialize(value)); }
        public static void AtomicText(string path, string value) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temp file sits beside the target with a unique name, so replace stays on one
            // volume. The finally block deletes it if replacing failed.
            string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            File.WriteAllText(temp, value, new UTF8Encoding(false));
            try { ReplaceFile(temp, path); } finally { if(File.Exists(temp)) File.Delete(temp); }
        }
        public static void ReplaceFile(string temp, string target) {
            // Существующий экземпляр приложения может держать JSON только на время
            // копирования данных. Кратковременная блокировка не является конечным
            // отказом установки, но молчаливый пропуск состояния недопустим.
            var wait=System.Diagnostics.Stopwatch.StartNew();
            // Retries every 100 ms, but only for the listed codes and only for up to 5 seconds.
            // Any other error, a timeout, or a vanished temp file throws an IOException that names
            // the target.
            while(true) {
                try {
                    // File.Replace needs an existing target, so a first write moves the temp file
                    // instead.
                    if(File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
                    return;
                } catch(IOException exception) {
                    // The low 16 bits of HResult hold the Win32 error code.
                    int code=exception.HResult & 65535;
                    bool transient=code==32 || code==33 || code==1175 || code==1176 || code==1177;
                    if(!transient || wait.ElapsedMilliseconds>=5000 || !File.Exists(temp)) throw new IOException("Не удалось заменить "+Path.GetFileName(target)+": "+exception.Message, exception);
                }
                System.Threading.Thread.Sleep(100);
            }
        }
        /// <summary>
        /// A missing installed.json yields a blank state here.
        /// </summary>
        public static InstalledState Installed(string root) { return Read<InstalledState>(In(root, "installed.json")); }
        /// <summary>
        /// The version is checked first, so it cannot carry separators or ".." into the path.
        /// </summary>
        public static string BackendPath(string root, string version) { RequireVersion(version); return In(root, "versions/backend/"+version+"/MivolixBackend.exe"); }
        public static string WebPath(string root, string version) { RequireVersion(version); return In(root, "versions/web/"+version+"/Web.html"); }
        public static void RequireVersion(string version) { if(version==null || !Regex.IsMatch(version, @"\A\d{1,5}\.\d{1,5}\.\d{1,5}(?:\.\d{1,5})?(?:-[a-z0-9.]+)?\z")) throw new FormatException("Неверный номер версии"); }
        /// <summary>
        /// Orders by the numeric part, then puts a plain release above a suffixed one, then
        /// compares ordinally. "1.10.0" against "1.9.0" is positive, and "1.2.0" against "1.2.0-rc"
        /// returns 1. A null or empty right returns 1, but left must be valid.
        /// </summary>
        public static int Compare(string left, string right) {
            RequireVersion(left);
            if(string.IsNullOrEmpty(right)) return 1;
            RequireVersion(right);
            int numeric=new Version(left.Split('-')[0]).CompareTo(new Version(right.Split('-')[0])); if(numeric!=0) return numeric;
            if(left.Contains("-") != right.Contains("-")) return left.Contains("-") ? -1 : 1;
            return string.CompareOrdinal(left, right);
        }
        /// <summary>
        /// Yields 64 lowercase hex characters with no separators, the same form as manifest hashes.
        /// </summary>
        public static string Hash(byte[] bytes) { using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        public static string HashFile(string path) { using(var file=File.OpenRead(path)) using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Uses the first 24 hex characters of the hash of the upper-cased root, so spellings of
        /// one root that differ only in case share a mutex. The Local\ prefix limits the name to
        /// the session.
        /// </summary>
        public static string MutexName(string root) { return @"Local\MivolixUpdates-"+Hash(Encoding.UTF8.GetBytes(Root(root).ToUpperInvariant())).Substring(0,24); }
        public static void Audit(string root, string source, string action, string stage, object details) {
            // Best effort: any failure is swallowed. Each line goes to a file keyed by day, source
            // and process id, and gets a fresh operationId.
            try { var folder=In(root, "logs"); Directory.CreateDirectory(folder); var file="events-"+DateTime.Now.ToString("yyyy-MM-dd")+"-"+source+"-"+System.Diagnostics.Process.GetCurrentProcess().Id+".jsonl";
                var line=Json.Serialize(new { time=DateTimeOffset.Now.ToString("o"), version=ReleaseInfo.Version, operationId=Guid.NewGuid().ToString("N"), ip="127.0.0.1", source=source, action=action, stage=stage, details=details });
                // The lock serializes appends within this process only.
                lock(typeof(LocalFiles)) File.AppendAllText(Path.Combine(folder, file), line+Environment.NewLine, new UTF8Encoding(false));
            } catch(Exception) { }
        }
    }

    public static class UpdatePackages {
        /// <summary>
        /// Checks run in this order: envelope size, parse, base64 decode, payload size, RSA SHA-256
        /// signature over the raw payload bytes, strict UTF-8 decode, then field checks. Only the
        /// signed bytes are ever parsed as the manifest.
        /// </summary>
        public static UpdateManifest Verify(string envelope, string publicXml) {
            if(envelope.Length>262144) throw new FormatException("Слишком большой манифест");
            var signed=LocalFiles.Json.Deserialize<SignedEnvelope>(envelope);
            if(signed==null || signed.Payload==null || signed.Signature==null) throw new FormatException("Нет подписи обновления");
            var payload=Convert.FromBase64String(signed.Payload); var signature=Convert.FromBase64String(signed.Signature);
            if(payload.Length>131072) throw new FormatException("Слишком большой манифест");
            // PersistKeyInCsp=false keeps the imported key out of the key container after
            // disposal.
            using(var rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(publicXml); if(!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Подпись обновления не прошла проверку"); }
            var manifest=LocalFiles.Json.Deserialize<UpdateManifest>(new UTF8Encoding(false, true).GetString(payload));
            // Format must be 1, Sequence must be at least 1, and both artifacts must be present.
            if(manifest==null || manifest.Format!=1 || manifest.Sequence<1 || manifest.Backend==null || manifest.Web==null) throw new FormatException("Неподдерживаемый манифест");
            Validate(manifest.Backend); Validate(manifest.Web); return manifest;
        }
        public static string PublicKey() { using(var stream=new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePublicKey.xml"))) return stream.ReadToEnd(); }
        public static UpdateManifest Verify(string envelope) { return Verify(envelope, PublicKey()); }
        private static void Validate(UpdateArtifact artifact) {
            LocalFiles.RequireVersion(artifact.Version); LocalFiles.RequireVersion(artifact.MinimumBackend);
            // Api must be within 1..1000 and size within 1..33554432 bytes. The hash must be 64
            // lowercase hex characters, and the path must sit under /updates/artifacts/, end in
            // .zip and contain no "..".
            if(artifact.Api<1 || artifact.Api>1000 || artifact.Size<1 || artifact.Size>33554432 || artifact.Sha256==null || !Regex.IsMatch(artifact.Sha256, "\\A[0-9a-f]{64}\\z") || artifact.Path==null || !Regex.IsMatch(artifact.Path, @"\A/updates/artifacts/[a-z0-9./_-]+\.zip\z") || artifact.Path.Contains("..")) throw new FormatException("Неверное описание пакета");
            if((artifact.Notes ?? "").Length>16000) throw new FormatException("Слишком длинное описание обновления");
        }
        /// <summary>
        /// Only https is accepted, and TLS 1.2 is set process-wide. Up to 3 redirects are allowed,
        /// but the final URI must keep the same scheme and host:port. The body is counted while
        /// reading, since ContentLength can be -1.
        /// </summary>
        public static byte[] Fetch(Uri url, int maximum, int timeout) {
            if(url.Scheme != "https") throw new IOException("Сервер обновлений должен использовать HTTPS");
            System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
            var request=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(url); request.Timeout=timeout; request.ReadWriteTimeout=timeout; request.UserAgent="AlleRelUpdater/"+ReleaseInfo.Version; request.MaximumAutomaticRedirections=3;
            using(var response=(System.Net.HttpWebResponse)request.GetResponse()) {
                if(response.ResponseUri.Scheme != url.Scheme || response.ResponseUri.Authority != url.Authority || response.ContentLength>maximum) throw new IOException("Неверный адрес или размер ответа обновления");
                using(var input=response.GetResponseStream()) using(var output=new MemoryStream()) { var buffer=new byte[32768]; int read; while((read=input.Read(buffer,0,buffer.Length))!=0) { if(output.Length+read>maximum) throw new IOException("Превышен размер пакета"); output.Write(buffer,0,read); } return output.ToArray(); }
            }
        }
        public static string Download(string root, UpdateArtifact artifact) {
            // The cache is keyed by hash and reused only when both size and hash match.
            string cache=LocalFiles.In(root, ".updates/cache/"+artifact.Sha256+".zip");
            if(File.Exists(cache) && new FileInfo(cache).Length==artifact.Size && LocalFiles.HashFile(cache)==artifact.Sha256) return cache;
            // Длина и SHA256 сначала защищают память и диск.
            byte[] bytes=Fetch(new Uri(new Uri("https://update-server.example/updates/stable/manifest.json"), artifact.Path), checked((int)artifact.Size), 45000);
            // The download must match both the declared size and the declared hash.
            if(bytes.LongLength!=artifact.Size || LocalFiles.Hash(bytes)!=artifact.Sha256) throw new CryptographicException("Размер или SHA256 пакета не совпадает");
            // Bytes land in a .part file and are then moved, so a partial write never carries the
            // cache name.
            Directory.CreateDirectory(Path.GetDirectoryName(cache)); string temp=cache+".part"; File.WriteAllBytes(temp, bytes); if(File.Exists(cache)) File.Delete(cache); File.Move(temp, cache); return cache;
        }
        public static Dictionary<string,byte[]> ReadZip(string path, UpdateArtifact artifact, bool backend) {
            // Re-hashing catches a file that changed after Download.
            if(new FileInfo(path).Length!=artifact.Size || LocalFiles.HashFile(path)!=artifact.Sha256) throw new CryptographicException("Повторная проверка пакета не пройдена");
            // A backend package must hold exactly these four names, and a web package only
            // Web.html.
            string[] expected=backend ? new[] { "AlleRel.exe","MivolixUpdater.exe","MivolixBackend.exe","Web.html" } : new[] { "Web.html" };
            var result=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase); long total=0;
            using(var archive=System.IO.Compression.ZipFile.OpenRead(path)) {
                foreach(var entry in archive.Entries) {
                    // Rejects an unlisted name (FullName must match exactly, so no folders), a
                    // duplicate, an empty entry, or a declared uncompressed total above 64 MiB.
                    if(!expected.Contains(entry.FullName) || result.ContainsKey(entry.FullName) || entry.Length<1 || (total+=entry.Length)>64L*1024*1024) throw new FormatException("Неожиданный файл или размер в обновлении");
                    // The bytes actually read must equal the declared length.
                    using(var input=entry.Open()) using(var output=new MemoryStream()) { input.CopyTo(output); if(output.Length!=entry.Length) throw new IOException("Пакет оборван"); result.Add(entry.FullName, output.ToArray()); }
                }
            }
            // Since unknown and duplicate names were already rejected, an equal count means every
            // expected file is present.
            if(result.Count!=expected.Length) throw new FormatException("В обновлении отсутствуют файлы");
            // For each exe, checks the DOS signature, reads the PE header offset at byte 60, and
            // requires the PE signature and the x64 machine type at that offset.
            if(backend) foreach(string name in expected.Where(n=>n.EndsWith(".exe"))) { var bytes=result[name]; if(bytes.Length<128 || bytes[0]!=0x4d || bytes[1]!=0x5a) throw new FormatException("Неверный EXE в пакете"); int header=BitConverter.ToInt32(bytes,60); if(header<64 || header>bytes.Length-6 || BitConverter.ToUInt32(bytes,header)!=0x00004550 || BitConverter.ToUInt16(bytes,header+4)!=0x8664) throw new FormatException("Обновление должно быть x64"); }
            return result;
        }
        /// <summary>
        /// The page is written under a temp name and then moved, so no partial file ever bears the
        /// target name. An existing version is accepted only if its hash matches the new bytes.
        /// </summary>
        public static void InstallWeb(string root, UpdateArtifact artifact, Dictionary<string,byte[]> files) {
            string target=LocalFiles.WebPath(root, artifact.Version);
            if(!File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); string next=target+"."+Guid.NewGuid().ToString("N")+".new"; File.WriteAllBytes(next, files["Web.html"]); File.Move(next, target); }
            else if(LocalFiles.HashFile(target)!=LocalFiles.Hash(files["Web.html"])) throw new IOException("Версия веб-интерфейса уже существует с другими данными");
            // installed.json is read strictly, so a missing or malformed file throws instead of a
            // blank state being written back. PreviousWeb keeps the version that was active before,
            // for rollback; installing the active version again leaves it as it is.
            var state=LocalFiles.Json.Deserialize<InstalledState>(File.ReadAllText(LocalFiles.In(root, "installed.json"))); if(state.Web!=artifact.Version) state.PreviousWeb=state.Web; state.Web=artifact.Version; LocalFiles.Write(LocalFiles.In(root, "installed.json"), state);
        }
    }
}
