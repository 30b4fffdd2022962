/*
 * Launcher entry point: the arguments select a backend inventory or USB probe, a Windows service
 * run, or the tray window. The window path exits when an update install is running and takes a
 * per-root named mutex, so a second launcher only signals the first. WindowsStartupRegistration
 * delegates startup, logon and LAN settings to HostStartup, GuiLogonTask and LanAccess.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using AlleRel.Updates;
using Web = System.Web.Script.Serialization;

namespace AlleRel.Launcher
{
    internal static class LauncherProgram
    {
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern uint RegisterWindowMessage(string name);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        [STAThread]
        private static int Main(string[] args)
        {
            var root = LocalFiles.Root(AppDomain.CurrentDomain.BaseDirectory);
            // Both probe modes need exactly one path, passed to the backend as the mode plus the
            // quoted full path, with ALLEREL_ROOT pointing it at this install; any failure,
            // including a backend still running after 20 seconds, yields exit code 1.
            if (args.Length==2 && (args[0]=="--inventory" || args[0]=="--probe-usb")) {
                try {
                    var install=LocalFiles.Installed(root);
                    var backend=LocalFiles.BackendPath(root,install.Backend);
                    var info=new ProcessStartInfo(backend,args[0]+" "+Quote(Path.GetFullPath(args[1]))) { UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden, WorkingDirectory=root };
                    info.EnvironmentVariables["ALLEREL_ROOT"]=root;
                    using (var process=Process.Start(info)) return process.WaitForExit(20000)?process.ExitCode:1;
                } catch { return 1; }
            }
            if (args.Length==1 && args[0]=="--service") {
                try { ServiceBase.Run(new HostWindowsService(root)); return 0; } catch(Exception ex) { LocalFiles.Audit(root,"service","service.start","error",new { error=ex.ToString() }); return 1; }
            }
            // Only "--tray" or no argument reaches the window path, anything else exits with 64; a
            // logon start exits with 0 when the service is not set to start automatically.
            bool launchedAtLogon=args.Length==1 && args[0]=="--tray";
            if (args.Length!=0 && !launchedAtLogon) return 64;
            if (launchedAtLogon) {
                try { if(!HostStartup.Read(root).Automatic) return 0; }
                catch(Exception ex){ LocalFiles.Audit(root,"launcher","startup.tray","error",new { error=ex.ToString() }); return 1; }
            }
            // While the stamp written for an update install names a running process, the launcher
            // exits quietly.
            var installingProbe=LocalFiles.Read<ProcessStamp>(LocalFiles.In(root,".updates/installing.json"));
            if (installingProbe.IsRunning()) return 0;
            using (var mutex=new Mutex(false,LocalFiles.MutexName(root)+"-launcher")) {
                bool owned;
                // An abandoned mutex means the previous owner ended without releasing it, so this
                // instance takes ownership.
                try { owned=mutex.WaitOne(0); } catch(AbandonedMutexException) { owned=true; }
                // The running instance is asked to show itself by posting the registered message
                // to all top-level windows (0xffff is HWND_BROADCAST); a logon start stays silent.
                if (!owned) { if(!launchedAtLogon) PostMessage(new IntPtr(0xffff),ShowMessage(root),IntPtr.Zero,IntPtr.Zero); return 0; }
                try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new LauncherForm(root,launchedAtLogon)); return 0; }
                catch(Exception ex) { MessageBox.Show("Не удалось запустить приложение. Распакуйте весь архив в папку с доступом на запись.\n\n"+ex.Message,"AlleRel"); return 1; }
                finally { mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// RegisterWindowMessage returns the same id in every process for one name, so all
        /// launchers of a root share this message.
        /// </summary>
        internal static uint ShowMessage(string root){ return RegisterWindowMessage(LocalFiles.MutexName(root)+"-show"); }
        /// <summary>
        /// A quote inside the path would break the quoted argument, so such paths are rejected.
        /// Trailing backslashes are doubled, so that a path such as "C:\" does not escape the
        /// closing quote.
        /// </summary>
        internal static string Quote(string text){ if(text.Contains("\"")) throw new ArgumentException("Недопустимый путь"); return "\""+text+new string('\\',text.Length-text.TrimEnd('\\').Length)+"\""; }
    }
    internal interface IStartupRegistration
    {
        StartupState Read();
        StartupState Configure(bool automatic);
        void EnsureTrayAtLogon(bool enabled);
        string EnsureLanAccess(int port,bool enabled);
    }
    internal sealed class WindowsStartupRegistration : IStartupRegistration
    {
        private readonly string root;
        internal WindowsStartupRegistration(string root){ this.root=root; }
        public StartupState Read(){ return HostStartup.Read(root); }
        public StartupState Configure(bool automatic)
        {
            HostStartup.SetAutomatic(root,automatic);
            var state=Read();
            // The state is read back after being set; a mode Windows did not confirm, or automatic
            // start without an installed service, throws before the tray logon task is changed.
            if(state.Automatic!=automatic || (automatic && !state.Installed)) throw new IOException("Windows не подтвердила настройку автозапуска службы "+HostStartup.Name(root));
            EnsureTrayAtLogon(automatic);
            return state;
        }
        public void EnsureTrayAtLogon(bool enabled) { GuiLogonTask.Ensure(root,enabled); }
        public string EnsureLanAccess(int port,bool enabled) { return LanAccess.Ensure(root,port,enabled,false); }
    }
}
