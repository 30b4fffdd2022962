/*
 * Runs the backend process: it starts the web server, writes a process stamp under .updates, and
 * then blocks until a shared cancellation source fires. Two background tasks can fire that source.
 * One is a named-pipe control loop that answers one short command per connection. The other is a
 * watcher that polls the parent process every second. After cancellation the server is stopped,
 * the stamp file is deleted and a stop event is logged. Pipe access is granted only to the current
 * user, LocalSystem and Administrators.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlleRel.Updates;

namespace AlleRel {
    internal static class BackendHost {
        /// <summary>
        /// Returns 0 after a normal stop. If the parent process id does not exist when first
        /// polled, the backend shuts down about a second after starting.
        /// </summary>
        internal static int Run(string root, int port, bool lan, string pipe, int parent) {
            root=LocalFiles.Root(root);
            var log=new DiagnosticLog(LocalFiles.In(root, "logs"));
            var engine=new ServiceEngine(log);
            using(var stop=new CancellationTokenSource())
            using(var server=new WebServer(engine, root)) {
                server.Start(port, lan);
                // The stamp holds the pid together with the UTC start ticks, so
                // ProcessStamp.IsRunning can tell this process apart from a later one that reuses
                // the same pid.
                var stamp=ProcessStamp.Current(); var stampPath=LocalFiles.In(root, ".updates/backend-process.json");
                LocalFiles.Write(stampPath, new BackendStamp { Pid=stamp.Pid, StartedUtcTicks=stamp.StartedUtcTicks, Pipe=pipe, Port=port, Lan=lan, Version=Program.Version });
                // This task is not awaited. It ends when stop is requested or after it handles a
                // "stop" command.
                Task.Run(() => Control(pipe, port, server, engine, stop, log));
                // GetProcessById throws ArgumentException when no such process exists, and that is
                // treated like the parent exiting. The loop also ends when another path cancels
                // first, and Cancel on an already-cancelled source does nothing.
                Task.Run(() => { while(!stop.Token.WaitHandle.WaitOne(1000)) { try { using(Process watched=Process.GetProcessById(parent)) { if(watched.HasExited) break; } } catch(ArgumentException) { break; } } stop.Cancel(); });
                log.Write(new ActionContext { Source="backend" }, "backend.start", "success", new { version=Program.Version, port=port });
                // The server is stopped before the stamp is removed.
                stop.Token.WaitHandle.WaitOne(); server.Stop();
                if(File.Exists(stampPath)) File.Delete(stampPath);
                log.Write(new ActionContext { Source="backend" }, "backend.stop", "success", null);
                return 0;
            }
        }
        /// <summary>
        /// Serves one client at a time. Each pass creates a single-instance pipe and checks for
        /// cancellation every 250 ms while waiting for a connection. It then reads one command of
        /// up to 128 bytes, writes a JSON BackendReply and disposes the pipe. An exception is
        /// logged unless stopping, and the loop goes on.
        /// </summary>
        private static void Control(string name, int port, WebServer server, ServiceEngine engine, CancellationTokenSource stop, DiagnosticLog log) {
            var security=ControlSecurity();
            while(!stop.IsCancellationRequested) {
                try {
                    using(var pipe=new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security)) {
                        var connection=Task.Factory.FromAsync(pipe.BeginWaitForConnection, pipe.EndWaitForConnection, null);
                        // Returning disposes the pipe, which ends the pending connection wait.
                        while(!connection.Wait(250)) { if(stop.IsCancellationRequested) return; }
                        var buffer=new byte[128]; var read=pipe.ReadAsync(buffer, 0, buffer.Length);
                        // A client that sends nothing within 3 seconds gets no reply. Continue
                        // disposes this pipe and waits for a new client.
                        if(!read.Wait(3000)) continue;
                        // Only the bytes from a single read form the command. Trimming removes
                        // surrounding whitespace such as a trailing newline.
                        string command=Encoding.UTF8.GetString(buffer,0,read.Result).Trim();
                        // The reply starts as success with the current state, so "status" and
                        // "stop" return it unchanged.
                        var reply=new BackendReply { Ok=true, Running=server.Running, Port=port, Version=Program.Version, ActiveOperations=engine.ActiveOperations };
                        // For prepare-update, Ok follows the engine's result and Error carries its
                        // reason. A "resume" always replies Ok, and any other unknown text replies
                        // Ok=false.
                        if(command=="prepare-update") { string why; reply.Prepared=engine.PrepareUpdate(out why); reply.Ok=reply.Prepared; reply.Error=why; }
                        else if(command=="resume") engine.ResumeOperations();
                        else if(command!="status" && command!="stop") { reply.Ok=false; reply.Error="Неизвестная локальная команда"; }
                        // The reply is flushed before stop is acted on, so a "stop" client still
                        // receives the final state.
                        byte[] response=Encoding.UTF8.GetBytes(LocalFiles.Json.Serialize(reply)); pipe.Write(response,0,response.Length); pipe.Flush();
                        // Status polls are left out of the log. Every other command is logged with
                        // its outcome.
                        if(command!="status") log.Write(new ActionContext { Source="launcher" }, "backend.control", reply.Ok ? "success" : "error", new { command=command, error=reply.Error });
                        if(command=="stop") { stop.Cancel(); break; }
                    }
                } catch(Exception exception) { if(!stop.IsCancellationRequested) log.Write(new ActionContext { Source="backend" }, "backend.control", "error", new { error=exception.Message }); }
            }
        }

        /// <summary>
        /// Three rules, each with FullControl. No other account gets an entry.
        /// </summary>
        internal static PipeSecurity ControlSecurity() {
            var result=new PipeSecurity();
            result.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            result.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            result.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            return result;
        }
    }
}
