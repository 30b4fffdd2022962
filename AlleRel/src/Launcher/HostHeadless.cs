/*
 * Runs the backend as a Windows service, and the service class forwards start, stop and shutdown
 * to HeadlessRuntime. Start launches the backend from host-settings.json and writes the service
 * stamp that BackendProcess.Stop waits on. It then starts an update watcher and leaves a
 * supervisor task that checks both every 3 s. Stop cancels and awaits the supervisor first, so no
 * backend start can race the backend stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using AlleRel.Updates;

namespace AlleRel.Launcher {
 sealed class HostWindowsService:ServiceBase{
  readonly HeadlessRuntime runtime;
  internal HostWindowsService(string root){runtime=new HeadlessRuntime(root);ServiceName=HostStartup.Name(root);CanStop=true;CanShutdown=true;AutoLog=false;}
  protected override void OnStart(string[] args){runtime.Start();}
  /// <summary>
  /// Asks the service manager for 35 s more, since the stop waits on the supervisor and then on the
  /// backend.
  /// </summary>
  protected override void OnStop(){RequestAdditionalTime(35000);runtime.Stop();}
  protected override void OnShutdown(){runtime.Stop();}
 }
 sealed class HeadlessRuntime{
  readonly string root; readonly BackendProcess backend; Process watcher; Task supervisor; readonly CancellationTokenSource stop=new CancellationTokenSource();
  internal HeadlessRuntime(string root){this.root=root;backend=new BackendProcess(root);}
  internal void Start(){
   // The service refuses to start while an installing stamp is live, so no backend starts
   // mid-update.
   if(LocalFiles.Read<ProcessStamp>(LocalFiles.In(root,".updates/installing.json")).IsRunning())throw new IOException("Идёт установка обновления");
   // Watcher errors are only audited because the supervisor retries them. A backend failure
   // aborts, and the catch kills the watcher and stops any backend before rethrowing.
   try{StartBackend();LocalFiles.Write(LocalFiles.In(root,".updates/service-process.json"),ProcessStamp.Current());try{EnsureWatcher();}catch(Exception error){LocalFiles.Audit(root,"service","update.watch","error",new{error=error.Message});}supervisor=Task.Run(()=>{while(!stop.Token.WaitHandle.WaitOne(3000)){try{if(!backend.Running)StartBackend();EnsureWatcher();}catch(Exception error){LocalFiles.Audit(root,"service","service.supervise","error",new{error=error.Message});}}});LocalFiles.Audit(root,"service","service.start","success",new{account="LocalSystem",session=Process.GetCurrentProcess().SessionId});}
   catch{StopWatcher();try{backend.StopDirect();}catch{}throw;}
  }
  /// <summary>
  /// Ports outside 1024 to 65535 are rejected before any process starts.
  /// </summary>
  void StartBackend(){var settings=LocalFiles.Read<HostSettings>(LocalFiles.In(root,"host-settings.json"));if(settings.Port<1024||settings.Port>65535)throw new IOException("Неверный порт в host-settings.json");backend.StartDirect(settings.Port,settings.Lan);}
  /// <summary>
  /// A live watcher is left alone, and an exited one is disposed and replaced.
  /// </summary>
  void EnsureWatcher(){if(watcher!=null&&!watcher.HasExited)return;if(watcher!=null)watcher.Dispose();watcher=Process.Start(new ProcessStartInfo(LocalFiles.In(root,"MivolixUpdater.exe"),"--watch "+LauncherProgram.Quote(root)+" "+Process.GetCurrentProcess().Id){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=root});}
  void StopWatcher(){if(watcher==null)return;try{if(!watcher.HasExited){watcher.Kill();watcher.WaitForExit(5000);}}
   catch(InvalidOperationException){}watcher.Dispose();watcher=null;}
  internal void Stop(){
  // The cancellation flag makes a second call return at once. If the supervisor is still running
  // after 18 s, the call throws before touching the backend.
  if(stop.IsCancellationRequested)return;stop.Cancel();if(supervisor!=null&&!supervisor.Wait(18000))throw new System.TimeoutException("Служба ещё завершает запуск сервера");StopWatcher();backend.StopDirect();backend.Dispose();var stamp=LocalFiles.In(root,".updates/service-process.json");if(File.Exists(stamp))File.Delete(stamp);LocalFiles.Audit(root,"service","service.stop","success",null);
  }
 }
}
