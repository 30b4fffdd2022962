/*
 * Holds the shared data types and file helpers used by the launcher, service and updater, plus the
 * update package pipeline. LocalFiles keeps every path inside the application root, reads JSON
 * state leniently and writes it through a temporary file and a replace. UpdatePackages checks a
 * signed manifest with Verify and caches each artifact by hash in Download. ReadZip rechecks and
 * unpacks the artifact, and InstallWeb records the new web version in installed.json.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AlleRel.Updates {
 public sealed class InstalledState { public int Format = 1; public string Backend; public string Web; public string Launcher; public string PreviousBackend; public string PreviousWeb; }
 public sealed class HostSettings {
  public int Port = 8085; public bool Lan = true; public string HostName; public bool StartServer = true;
  /// <summary>
  /// Blank or null falls back to the machine name, while more than 80 characters or any control
  /// character throws.
  /// </summary>
  public static string NormalizeName(string name){ name=(name??"").Trim(); if(name.Length==0) return Environment.MachineName; if(name.Length>80 || name.Any(char.IsControl)) throw new ArgumentException("Имя хоста: до 80 символов, без управляющих знаков."); return name; }
  /// <summary>
  /// Never throws: an invalid stored name shows as the machine name.
  /// </summary>
  public string DisplayName(){ try{ return NormalizeName(HostName);}catch(ArgumentException){ return Environment.MachineName;} }
 }
 /// <summary>
 /// A stamp identifies a process by pid plus start time, so a reused pid does not look alive: the
 /// start times must differ by less than one second. Pid 0 or below, a missing process, or an
 /// unreadable start time all count as not running.
 /// </summary>
 public class ProcessStamp { public int Pid; public long StartedUtcTicks; public static ProcessStamp Current(){ using(var p=Process.GetCurrentProcess())return new ProcessStamp{Pid=p.Id,StartedUtcTicks=p.StartTime.ToUniversalTime().Ticks}; } public bool IsRunning(){ if(Pid<1)return false; try{ using(var p=Process.GetProcessById(Pid))return !p.HasExited&&Math.Abs(p.StartTime.ToUniversalTime().Ticks-StartedUtcTicks)<TimeSpan.TicksPerSecond;}catch(ArgumentException){return false;}catch(Win32Exception){return false;}catch(InvalidOperationException){return false;} } }
 public sealed class BackendStamp:ProcessStamp { public string Pipe; public string Version; public int Port; public bool Lan; }
 public sealed class ApplyRestart { public bool ServiceWasRunning; public string Version; }
 public sealed class UpdateArtifact { public int Api=1; public string Version; public string Path; public string Sha256; public long Size; public string Notes; public string MinimumBackend; }
 public sealed class UpdateManifest { public int Format; public long Sequence; public string PublishedAt; public UpdateArtifact Backend; public UpdateArtifact Web; }
 public sealed class SignedEnvelope { public string Payload; public string Signature; public string KeyId; }
 public sealed class UpdateStatus { public string CheckedAt; public string Error; public string BackendVersion; public string BackendNotes; public string WebVersion; public bool BackendAvailable; public string DownloadedBackend; public string Activity; public long Sequence; }
 public sealed class BackendReply { public bool Ok; public bool Running; public bool Prepared; public int Port; public int ActiveOperations; public string Error; public string Version; }

 public static class LocalFiles {
  /// <summary>
  /// A new serializer on each access, with the length limit raised to 4194304 characters.
  /// </summary>
  public static JavaScriptSerializer Json { get { return new JavaScriptSerializer{MaxJsonLength=4194304}; } }
  /// <summary>
  /// Drops a trailing separator so In can append exactly one.
  /// </summary>
  public static string Root(string root){ return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); }
  /// <summary>
  /// GetFullPath resolves any .. parts first, and the result must then start with the root plus a
  /// separator, ignoring case. For root C:\App, logs gives C:\App\logs, while ../x, or an empty
  /// path that resolves to the root itself, throws.
  /// </summary>
  public static string In(string root,string relative){ var value=Path.GetFullPath(Path.Combine(root,relative)); if(!value.StartsWith(Root(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Путь выходит за папку приложения"); return value; }
  /// <summary>
  /// The sharing flags let other processes write, replace or delete the file meanwhile. A missing
  /// or locked file, invalid JSON or a JSON null all yield a default T, so callers cannot tell
  /// absent from empty.
  /// </summary>
  public static T Read<T>(string path) where T:class,new(){ try{ using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))using(var reader=new StreamReader(stream,Encoding.UTF8))return Json.Deserialize<T>(reader.ReadToEnd())??new T(); }catch(IOException){return new T();}catch(ArgumentException){return new T();} }
  public static void Write(string path,object value){ AtomicText(path,Json.Serialize(value)); }
  /// <summary>
  /// The temporary file sits beside the target under a unique name, so readers see old or new
  /// content. If the replace fails, the finally removes the leftover.
  /// </summary>
  public static void AtomicText(string path,string value){ Directory.CreateDirectory(Path.GetDirectoryName(path)); var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; File.WriteAllText(temp,value,new UTF8Encoding(false)); try{ ReplaceFile(temp,path); }finally{ if(File.Exists(temp))File.Delete(temp); } }
  /// <summary>
  /// Retries every 100 ms for up to 5 s when the low 16 bits of HResult hold a listed Win32 code,
  /// such as 32 or 33 for sharing and lock violations. Other errors, the time limit or a vanished
  /// temporary file rethrow with the target name added. A target that does not yet exist is moved
  /// into place rather than replaced.
  /// </summary>
  public static void ReplaceFile(string temp,string target){ var timer=Stopwatch.StartNew(); while(true){ try{ if(File.Exists(target))File.Replace(temp,target,null); else File.Move(temp,target); return; }catch(IOException error){ int code=error.HResult&0xffff; bool retryable=code==32||code==33||code==1175||code==1176||code==1177; if(!retryable||timer.ElapsedMilliseconds>=5000||!File.Exists(temp))throw new IOException("Не удалось заменить "+Path.GetFileName(target)+": "+error.Message,error); }System.Threading.Thread.Sleep(100); } }
  public static InstalledState Installed(string root){ return Read<InstalledState>(In(root,"installed.json")); }
  /// <summary>
  /// Checking the version first keeps separators and .. out of the path.
  /// </summary>
  public static string BackendPath(string root,string version){ RequireVersion(version); return In(root,"versions/backend/"+version+"/MivolixBackend.exe"); }
  public static string WebPath(string root,string version){ RequireVersion(version); return In(root,"versions/web/"+version+"/Web.html"); }
  public static void RequireVersion(string version){ if(version==null || !Regex.IsMatch(version,@"\A\d{1,5}\.\d{1,5}\.\d{1,5}(?:\.\d{1,5})?(?:-[a-z0-9.]+)?\z"))throw new FormatException("Неверный номер версии"); }
  /// <summary>
  /// Numeric parts are compared first. On a tie a plain release ranks above a suffixed one, and two
  /// suffixed ones compare ordinally. For 1.2.3 against 1.2.3-rc.1 the numbers tie and only the
  /// right has a hyphen, so the result is 1. An empty or null right side counts as older, but the
  /// left must be valid.
  /// </summary>
  public static int Compare(string left,string right){ RequireVersion(left); if(String.IsNullOrEmpty(right))return 1; RequireVersion(right); var current=new Version(left.Split('-')[0]).CompareTo(new Version(right.Split('-')[0])); if(current!=0)return current; if(left.Contains("-")!=right.Contains("-"))return left.Contains("-")?-1:1; return String.CompareOrdinal(left,right); }
  /// <summary>
  /// Lowercase hex without separators, the same form as manifest Sha256 values.
  /// </summary>
  public static string Hash(byte[] bytes){ using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
  public static string HashFile(string path){ using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// The root is normalized and upper-cased before hashing, so paths differing only in case or a
  /// trailing separator share one mutex. The Local prefix scopes the name to the current session.
  /// </summary>
  public static string MutexName(string root){ return "Local\\MivolixUpdates-"+Hash(Encoding.UTF8.GetBytes(Root(root).ToUpperInvariant())).Substring(0,24); }
  /// <summary>
  /// One file per day, source and process, so separate processes never write to the same file. The
  /// lock only orders threads of this process, and any error is dropped so logging never fails the
  /// caller.
  /// </summary>
  public static void Audit(string root,string source,string action,string stage,object details){ try{ var directory=In(root,"logs"); Directory.CreateDirectory(directory); var path=Path.Combine(directory,"events-"+DateTime.Now.ToString("yyyy-MM-dd")+"-"+source+"-"+Process.GetCurrentProcess().Id+".jsonl"); var line=Json.Serialize(new{time=DateTimeOffset.Now.ToString("o"),version=ReleaseInfo.Version,operationId=Guid.NewGuid().ToString("N"),ip="127.0.0.1",source,action,stage,details}); lock(typeof(LocalFiles))File.AppendAllText(path,line+Environment.NewLine,new UTF8Encoding(false)); }catch(Exception){} }
 }

 public static class UpdatePackages {
  /// <summary>
  /// Uses the public key embedded in the executing assembly.
  /// </summary>
  public static UpdateManifest Verify(string envelope){ return Verify(envelope,PublicKey()); }
  /// <summary>
  /// Checks go cheapest first: the envelope length, payload and signature presence, the decoded
  /// payload size, then the RSA SHA-256 signature over the raw payload bytes. The payload is
  /// decoded as strict UTF-8, so invalid bytes throw. Only then is it parsed, and it must be format
  /// 1 with a positive sequence and two artifacts that each pass Validate. PersistKeyInCsp is off,
  /// so the key is not kept in a key container.
  /// </summary>
  public static UpdateManifest Verify(string envelope,string publicXml){ if(envelope.Length>262144)throw new FormatException("Слишком большой манифест"); var signed=LocalFiles.Json.Deserialize<SignedEnvelope>(envelope); if(signed==null||signed.Payload==null||signed.Signature==null)throw new FormatException("Нет подписи обновления"); var payload=Convert.FromBase64String(signed.Payload); var signature=Convert.FromBase64String(signed.Signature); if(payload.Length>131072)throw new FormatException("Слишком большой манифест"); using(var rsa=new RSACryptoServiceProvider()){ rsa.PersistKeyInCsp=false; rsa.FromXmlString(publicXml); if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new CryptographicException("Подпись обновления не прошла проверку"); } var manifest=LocalFiles.Json.Deserialize<UpdateManifest>(new UTF8Encoding(false,true).GetString(payload)); if(manifest==null||manifest.Format!=1||manifest.Sequence<1||manifest.Backend==null||manifest.Web==null)throw new FormatException("Неподдерживаемый манифест"); Validate(manifest.Backend); Validate(manifest.Web); return manifest; }
  public static string PublicKey(){ using(var stream=new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePublicKey.xml")))return stream.ReadToEnd(); }
  /// <summary>
  /// MinimumBackend is required on the web artifact too, because RequireVersion throws on null.
  /// Size must be 1 to 33554432 bytes, the hash 64 lowercase hex characters, and the path a zip
  /// under /updates/artifacts/ with no .. in it.
  /// </summary>
  static void Validate(UpdateArtifact artifact){ LocalFiles.RequireVersion(artifact.Version); LocalFiles.RequireVersion(artifact.MinimumBackend); if(artifact.Api<1||artifact.Api>1000||artifact.Size<1||artifact.Size>33554432||artifact.Sha256==null||!Regex.IsMatch(artifact.Sha256,@"\A[0-9a-f]{64}\z")||artifact.Path==null||!Regex.IsMatch(artifact.Path,@"\A/updates/artifacts/[a-z0-9./_-]+\.zip\z")||artifact.Path.Contains(".."))throw new FormatException("Неверное описание пакета"); if((artifact.Notes??"").Length>16000)throw new FormatException("Слишком длинное описание обновления"); }

  /// <summary>
  /// TLS 1.2 is set for the whole process. Up to three redirects are followed, but the final
  /// address must keep the request's scheme, host and port. A declared length over the limit fails
  /// early. An absent one reports -1 and passes, so the read loop enforces the limit on the bytes
  /// received.
  /// </summary>
  public static byte[] Fetch(Uri url,int maximum,int timeout){ if(url.Scheme!="https")throw new IOException("Сервер обновлений должен использовать HTTPS"); ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; var request=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(url); request.Timeout=timeout; request.ReadWriteTimeout=timeout; request.UserAgent="AlleRelUpdater/"+ReleaseInfo.Version; request.MaximumAutomaticRedirections=3; using(var response=(System.Net.HttpWebResponse)request.GetResponse()){ if(response.ResponseUri.Scheme!=url.Scheme||response.ResponseUri.Authority!=url.Authority||response.ContentLength>maximum)throw new IOException("Неверный адрес или размер ответа обновления"); using(var stream=response.GetResponseStream())using(var memory=new MemoryStream()){ var buffer=new byte[32768]; int read; while((read=stream.Read(buffer,0,buffer.Length))!=0){ if(memory.Length+read>maximum)throw new IOException("Превышен размер пакета"); memory.Write(buffer,0,read); } return memory.ToArray(); } } }
  /// <summary>
  /// The cache file is named by the expected hash and reused only when size and hash both match.
  /// Because artifact.Path starts with a slash, it replaces the feed's path and keeps its host. The
  /// bytes are verified, written to a .part file and then moved over the target. The checked cast
  /// throws instead of wrapping if Size exceeds the int range.
  /// </summary>
  public static string Download(string root,UpdateArtifact artifact){ var target=LocalFiles.In(root,".updates/cache/"+artifact.Sha256+".zip"); if(File.Exists(target)&&new FileInfo(target).Length==artifact.Size&&LocalFiles.HashFile(target)==artifact.Sha256)return target; var bytes=Fetch(new Uri(new Uri(ReleaseInfo.Feed),artifact.Path),checked((int)artifact.Size),45000); if(bytes.LongLength!=artifact.Size||LocalFiles.Hash(bytes)!=artifact.Sha256)throw new CryptographicException("Размер или SHA256 пакета не совпадает"); Directory.CreateDirectory(Path.GetDirectoryName(target)); var temporary=target+".part"; File.WriteAllBytes(temporary,bytes); if(File.Exists(target))File.Delete(target); File.Move(temporary,target); return target; }

  /// <summary>
  /// Rechecks size and hash just before opening the file. Names must match the expected list
  /// exactly, and a repeated name, an empty entry or a running total above 67108864 bytes fails.
  /// Each decompressed length must equal the declared length, and every expected name must be
  /// present. A backend exe needs an MZ header, an in-bounds PE offset at 0x3C, the PE signature
  /// there and machine type 0x8664, the x64 value.
  /// </summary>
  public static Dictionary<string,byte[]> ReadZip(string path,UpdateArtifact artifact,bool backend){ if(new FileInfo(path).Length!=artifact.Size||LocalFiles.HashFile(path)!=artifact.Sha256)throw new CryptographicException("Повторная проверка пакета не пройдена"); var expected=backend?new[]{"AlleRel.exe","MivolixUpdater.exe","MivolixBackend.exe","Web.html"}:new[]{"Web.html"}; var result=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase); long total=0; using(var archive=ZipFile.OpenRead(path))foreach(var entry in archive.Entries){ if(!expected.Contains(entry.FullName,StringComparer.Ordinal)||result.ContainsKey(entry.FullName)||entry.Length<1||(total+=entry.Length)>67108864)throw new FormatException("Неожиданный файл или размер в обновлении"); using(var source=entry.Open())using(var memory=new MemoryStream()){ source.CopyTo(memory); if(memory.Length!=entry.Length)throw new IOException("Пакет оборван"); result.Add(entry.FullName,memory.ToArray()); } } if(result.Count!=expected.Length)throw new FormatException("В обновлении отсутствуют файлы"); if(backend)foreach(var name in expected.Where(n=>n.EndsWith(".exe"))){ var bytes=result[name]; if(bytes.Length<128||bytes[0]!=0x4d||bytes[1]!=0x5a)throw new FormatException("Неверный EXE в пакете"); var offset=BitConverter.ToInt32(bytes,0x3c); if(offset<64||offset>bytes.Length-6||BitConverter.ToUInt32(bytes,offset)!=0x00004550||BitConverter.ToUInt16(bytes,offset+4)!=0x8664)throw new FormatException("Обновление должно быть x64"); } return result; }
  /// <summary>
  /// A version folder is never overwritten. An existing identical Web.html is reused, and different
  /// content for the same version is refused. installed.json is read strictly, so a missing or
  /// malformed file throws instead of a blank state being written back. The old Web value is kept in
  /// PreviousWeb, unless it is the version being installed.
  /// </summary>
  public static void InstallWeb(string root,UpdateArtifact artifact,Dictionary<string,byte[]> files){ var path=LocalFiles.WebPath(root,artifact.Version); if(!File.Exists(path)){ Directory.CreateDirectory(Path.GetDirectoryName(path)); var temporary=path+"."+Guid.NewGuid().ToString("N")+".new"; File.WriteAllBytes(temporary,files["Web.html"]); File.Move(temporary,path); } else if(LocalFiles.HashFile(path)!=LocalFiles.Hash(files["Web.html"]))throw new IOException("Версия веб-интерфейса уже существует с другими данными"); var state=LocalFiles.Json.Deserialize<InstalledState>(File.ReadAllText(LocalFiles.In(root,"installed.json"))); if(state.Web!=artifact.Version)state.PreviousWeb=state.Web; state.Web=artifact.Version; LocalFiles.Write(LocalFiles.In(root,"installed.json"),state); }
 }
}
