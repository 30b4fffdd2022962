/*
 * Starts, watches and stops the backend server for one application root, either as a direct child
 * process or through the installed host startup. The backend's stamp file is the shared state:
 * each check rereads it, and a running stamp also refreshes Port and Lan. Commands go over the
 * named pipe recorded in that stamp. A direct start holds a file lease and the child handle until
 * StopDirect or Dispose releases them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AlleRel.Updates;

namespace AlleRel.Launcher {
 sealed class BackendProcess:IDisposable{
  readonly string root; Process process; FileStream lease; internal int Port=8085; internal bool Lan=true;
  internal BackendProcess(string root){this.root=root;}
  /// <summary>
  /// A missing or unreadable file yields an empty stamp with Pid 0, which never counts as running,
  /// so Port and Lan keep their last values.
  /// </summary>
  BackendStamp Stamp(){ var value=LocalFiles.Read<BackendStamp>(LocalFiles.In(root,".updates/backend-process.json")); if(value.IsRunning()){Port=value.Port;Lan=value.Lan;} return value; }
  internal bool Running{get{return Stamp().IsRunning();}}
  internal bool OwnsProcess{get{ var active=process; try{return active!=null&&!active.HasExited;}catch(InvalidOperationException){return false;} }}
  /// <summary>
  /// With host startup installed it is started instead, and WaitForServer gets null, so only the
  /// stamp and the pipe reply decide success.
  /// </summary>
  internal void Start(int port,bool lan){ if(Running)return; if(HostStartup.Read(root).Installed){HostStartup.Start(root);WaitForServer(null);return;} StartDirect(port,lan); }
  /// <summary>
  /// The child gets the root, port, lan or local, a fresh pipe name and this process's id. On
  /// failure the lease is released only if no child is alive, so a child still starting keeps it.
  /// </summary>
  internal void StartDirect(int port,bool lan){ if(Running)throw new IOException("Сервер уже запущен другим процессом"); if(process!=null&&!process.HasExited)throw new IOException("Предыдущий процесс сервера ещё запускается"); Release(); lease=FileLease.Acquire(root,"host",2000); try{ var pipe="mivolix-"+Guid.NewGuid().ToString("N"); Port=port;Lan=lan; var state=LocalFiles.Installed(root); var info=new ProcessStartInfo(LocalFiles.BackendPath(root,state.Backend),"--serve "+LauncherProgram.Quote(root)+" "+port+" "+(lan?"lan":"local")+" "+pipe+" "+Process.GetCurrentProcess().Id){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=root}; info.EnvironmentVariables["ALLEREL_ROOT"]=root; process=Process.Start(info); WaitForServer(process); }catch{if(process==null||process.HasExited)Release();throw;} }
  /// <summary>
  /// Polls every 100 ms for up to 15 s. A child exit fails at once, and success needs a running
  /// stamp plus a status reply with Ok and Running. Pipe timeouts and IO errors count as not yet
  /// ready.
  /// </summary>
  void WaitForServer(Process child){ var timer=Stopwatch.StartNew(); while(timer.ElapsedMilliseconds<15000){ if(child!=null&&child.HasExited)throw new IOException("Сервер не запустился. Проверьте порт и журнал в папке logs."); var stamp=Stamp(); if(stamp.IsRunning()){ try{var reply=BackendControl.Send(stamp.Pipe,"status",250);if(reply.Ok&&reply.Running)return;}catch(TimeoutException){}catch(IOException){} } Thread.Sleep(100); } throw new TimeoutException("Сервер не подтвердил запуск. Его состояние записано в logs."); }

  internal BackendReply Prepare(){return BackendControl.Send(Stamp().Pipe,"prepare-update",5000);}
  internal void Resume(){if(Running)BackendControl.Send(Stamp().Pipe,"resume",2000);}
  /// <summary>
  /// The service stamp is read before the host startup is stopped. The direct stop runs only after
  /// that process has exited, waiting up to 10 s.
  /// </summary>
  internal void Stop(){ var service=LocalFiles.Read<ProcessStamp>(LocalFiles.In(root,".updates/service-process.json")); if(HostStartup.Read(root).Active)HostStartup.Stop(root); var serviceWait=Stopwatch.StartNew(); while(service.IsRunning()&&serviceWait.ElapsedMilliseconds<10000)Thread.Sleep(100); if(service.IsRunning())throw new TimeoutException("Процесс службы ещё завершается. Обновление не начато."); StopDirect(); }
  /// <summary>
  /// IsRunning rechecks the pid on each pass, so one stamp object serves as the 15 s wait
  /// condition. A live child without a running stamp is still starting, and it is refused rather
  /// than released.
  /// </summary>
  internal void StopDirect(){ var stamp=Stamp(); if(stamp.IsRunning()){BackendControl.Send(stamp.Pipe,"stop",5000);var wait=Stopwatch.StartNew();while(stamp.IsRunning()&&wait.ElapsedMilliseconds<15000)Thread.Sleep(100);if(stamp.IsRunning())throw new TimeoutException("Сервер ещё завершает работу. Обновление не начато.");}else if(process!=null&&!process.HasExited){throw new IOException("Сервер ещё запускается. Повторите остановку позже.");} Release(); }
  void Release(){if(process!=null){process.Dispose();process=null;}if(lease!=null){lease.Dispose();lease=null;}}
  public void Dispose(){Release();}
 }
}
