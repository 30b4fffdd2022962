/*
 * Serves the browser interface and JSON API over a small hand-written HTTP/1.1 server on a
 * TcpListener. Start binds to loopback or all interfaces and starts the Accept loop, which hands
 * each connection to Handle on the thread pool. Handle reads one request, checks the Host header,
 * routes it to the ServiceEngine, DiagnosticLog or WebAssets, and writes one reply before closing.
 * The sync lock guards the listener and the set of open clients, which Stop closes before waiting
 * for running operations to end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlleRel 
{
 public sealed class WebServer:IDisposable{readonly ServiceEngine engine;readonly DiagnosticLog log;System.Net.Sockets.TcpListener listener;CancellationTokenSource stop;Task loop;readonly string hostRoot;public int Port{get;private set;}public bool Running{get{lock(sync)return listener!=null;}}public WebServer(ServiceEngine engine):this(engine,null){}readonly object sync=new object();
 /// <summary>
 /// Open connections, so Stop can close them and Accept can cap them at eight.
 /// </summary>
 readonly HashSet<System.Net.Sockets.TcpClient> clients=new HashSet<System.Net.Sockets.TcpClient>();
 public WebServer(ServiceEngine engine,string hostRoot){this.engine=engine;log=engine.Log;this.hostRoot=hostRoot;}
 public string[] Addresses(){var set=new List<string>{"127.0.0.1"};
  if(Running&&((System.Net.IPEndPoint)listener.LocalEndpoint).Address.Equals(System.Net.IPAddress.Any))
   set.AddRange(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
    .Where(n=>n.OperationalStatus==System.Net.NetworkInformation.OperationalStatus.Up)
    .SelectMany(n=>n.GetIPProperties().UnicastAddresses)
    .Where(a=>a.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&!System.Net.IPAddress.IsLoopback(a.Address))
    .Select(a=>a.Address.ToString())
    .Distinct());
  return set.Select(h=>"http://"+h+":"+Port+"/").ToArray();}
 /// <summary>
 /// Ports below 1024 are refused before any state changes.
 /// </summary>
 public void Start(int port,bool lan){if(port<1024||port>65535)throw new ArgumentOutOfRangeException("port","Порт должен быть от 1024 до 65535");
  lock(sync){if(listener!=null)throw new InvalidOperationException("Сервер уже запущен");
   // The lan flag chooses between all interfaces and loopback only.
   var start=new ActionContext();log.Write(start,"server.start","start",new{port=port,lan=lan});var l=new System.Net.Sockets.TcpListener(lan?System.Net.IPAddress.Any:System.Net.IPAddress.Loopback,port);
   // On a failed bind the listener is stopped and the error rethrown while listener is still null,
   // so Start can be called again. The backlog is 16 pending connections.
   l.Server.ExclusiveAddressUse=true;try{l.Start(16);}catch(Exception ex){l.Stop();log.Write(start,"server.start","error",new{error=ex.Message});throw;}
   // Addresses takes the lock again here, which works because the lock is re-entrant. Running only
   // becomes true once the listener is assigned.
   Port=port;stop=new CancellationTokenSource();listener=l;loop=Accept(l,stop.Token);log.Write(start,"server.start","success",new{port=port,urls=Addresses(),lan=lan});}}
 /// <summary>
 /// Cancelling first stops the accept loop from taking new clients. Closing current clients ends
 /// their reads and writes.
 /// </summary>
 public void Stop(){System.Net.Sockets.TcpClient[] current;Stopwatch wait;lock(sync){if(listener==null)return;stop.Cancel();listener.Stop();listener=null;current=clients.ToArray();foreach(var client in current)client.Close();log.Write(new ActionContext(),"server.stop","success",new{port=Port});}
  // After the lock is released, this polls every 20 ms for up to 6.5 seconds for engine operations
  // to end, then returns either way.
  wait=Stopwatch.StartNew();while(engine.ActiveOperations!=0&&wait.ElapsedMilliseconds<6500)Thread.Sleep(20);}
  /// <summary>
  /// Stopping the listener surfaces here as ObjectDisposedException and ends the loop. Other socket
  /// errors are retried unless cancellation was requested.
  /// </summary>
  async Task Accept(System.Net.Sockets.TcpListener current,CancellationToken token){while(!token.IsCancellationRequested){System.Net.Sockets.TcpClient client;try{client=await current.AcceptTcpClientAsync().ConfigureAwait(false);}catch(ObjectDisposedException){return;}catch(System.Net.Sockets.SocketException){if(token.IsCancellationRequested)return;continue;}
   // A ninth concurrent connection, or one arriving during shutdown, is closed without any reply.
   bool accepted;lock(sync){accepted=clients.Count<8&&!token.IsCancellationRequested;if(accepted)clients.Add(client);}if(!accepted)client.Close();else Task.Run(()=>Handle(client,token));}}
 /// <summary>
 /// Reads byte by byte until the blank line, so no body byte is consumed with the head. A head of
 /// 16384 bytes or more is refused.
 /// </summary>
 static Request Read(System.Net.Sockets.NetworkStream stream){stream.ReadTimeout=5000;stream.WriteTimeout=5000;var buffer=new List<byte>();while(buffer.Count<16384){
   int value=stream.ReadByte();if(value<0)throw new IOException("Оборванный HTTP-заголовок");buffer.Add((byte)value);int n=buffer.Count;if(n>=4&&buffer[n-4]==13&&buffer[n-3]==10&&buffer[n-2]==13&&buffer[n-1]==10)break;}if(buffer.Count>=16384)throw new ArgumentException("Слишком большой HTTP-заголовок");
   // The request line must be exactly three parts on HTTP/1.1, with a path that starts with "/"
   // and has no query or fragment.
   var head=Encoding.ASCII.GetString(buffer.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.None);var first=head[0].Split(' ');if(first.Length!=3||first[2]!="HTTP/1.1"||!first[1].StartsWith("/")||first[1].Contains("#")||first[1].Contains("?"))throw new ArgumentException("Некорректный HTTP-запрос");var request=new Request{Method=first[0],Path=first[1]};
   // A header line that starts with whitespace is refused, so folded headers fail. A repeated name
   // is refused without regard to case.
   foreach(var line in head.Skip(1).Where(s=>s.Length!=0)){int colon=line.IndexOf(':');if(colon<1||char.IsWhiteSpace(line[0]))throw new ArgumentException("Некорректный заголовок");string name=line.Substring(0,colon);if(request.Headers.ContainsKey(name))throw new ArgumentException("Повторный заголовок");request.Headers.Add(name,line.Substring(colon+1).Trim());}
   // Requests without Host or with Transfer-Encoding are refused. A missing Content-Length means
   // an empty body, and a length above 65536 is refused.
   if(!request.Headers.ContainsKey("Host")||request.Headers.ContainsKey("Transfer-Encoding"))throw new ArgumentException("Не поддерживается формат HTTP-запроса");string length;int size=0;if(request.Headers.TryGetValue("Content-Length",out length)&&(!int.TryParse(length,out size)||size<0||size>65536))throw new ArgumentException("Некорректная длина тела запроса");
   // Strict UTF-8 decoding throws on invalid bytes, which the caller maps to status 400.
   var body=new byte[size];for(int offset=0;offset<body.Length;){int read=stream.Read(body,offset,body.Length-offset);if(read==0)throw new IOException("Оборванное тело HTTP-запроса");offset+=read;}request.Body=new UTF8Encoding(false,true).GetString(body);return request;}
 static void Reply(System.Net.Sockets.NetworkStream stream,int code,string type,string body,bool download){var data=Encoding.UTF8.GetBytes(body);
  // The status text is "OK" only for 200. Connection: close limits each connection to one request.
  var head="HTTP/1.1 "+code+" "+(code==200?"OK":"Error")+"\r\nContent-Type: "+type+"; charset=utf-8\r\nContent-Length: "+data.Length+"\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nX-Frame-Options: DENY\r\nContent-Security-Policy: default-src 'self'; script-src 'self' 'unsafe-inline'; style-src 'self' 'unsafe-inline'; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'\r\n"+(download?"Content-Disposition: attachment; filename=allerel-debug.log\r\n":"")+"\r\n";
  var headBytes=Encoding.ASCII.GetBytes(head);stream.Write(headBytes,0,headBytes.Length);stream.Write(data,0,data.Length);}
 /// <summary>
 /// The endpoint stays "http.invalid" in the log until the request line has been read.
 /// </summary>
 void Handle(System.Net.Sockets.TcpClient client,CancellationToken token){var action=new ActionContext{Source="web",Ip=((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString()};string endpoint="http.invalid";
  // Inside this try, ArgumentException maps to 400 and InvalidOperationException to 409; anything
  // else maps to 500. The error body carries the action id and the engine's progress, or else a
  // MaintenanceException's own progress. Failures while logging or replying are swallowed, because
  // the client may already be gone.
  try{using(client)using(var stream=client.GetStream()){try{var request=Read(stream);endpoint="http."+request.Method+" "+request.Path;
    string host=request.Headers["Host"];Uri hostUri;if(!Uri.TryCreate("http://"+host,UriKind.Absolute,out hostUri)||hostUri.Port!=Port||hostUri.UserInfo.Length!=0||hostUri.AbsolutePath!="/"||hostUri.HostNameType!=UriHostNameType.IPv4&&hostUri.HostNameType!=UriHostNameType.IPv6&&!hostUri.IsLoopback&&!hostUri.Host.Equals(Environment.MachineName,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Неверный Host");
    // The page is served without a log entry.
    if(request.Method=="GET"&&request.Path=="/"){var html=WebAssets.Read(hostRoot);Reply(stream,200,"text/html",html,false);return;}
    object response;
    if(request.Method=="GET"&&request.Path=="/api/update-status")response=WebAssets.Status(hostRoot);
     else if(request.Method=="GET"&&request.Path=="/api/inventory")response=engine.Inventory(action);
     else if(request.Method=="POST"&&request.Path=="/api/operation"){RequireJson(request);var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();var act=serializer.Deserialize<ActionRequest>(request.Body);response=engine.Operation(act);}
     else if(request.Method=="GET"&&request.Path=="/api/log")response=new{text=log.Read(256*1024)};
     else if(request.Method=="POST"&&request.Path=="/api/journal"){RequireJson(request);var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();var journal=serializer.Deserialize<JournalRequest>(request.Body);response=Journal.Read(log.DirectoryPath,journal);}
     else if(request.Method=="GET"&&request.Path=="/api/debug"){log.Write(action,"debug.download","success",null);Reply(stream,200,"text/plain",log.DebugBundle(),true);return;}
     else if(request.Method=="POST"&&request.Path=="/api/action")
     {
      RequireJson(request);
      var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();
      var act=serializer.Deserialize<ActionRequest>(request.Body);
      response=engine.Execute(act,action,token);
     }else if(request.Method=="POST"&&request.Path=="/api/event"){RequireJson(request);
     var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();
     // Only listed interface events are accepted; a body of null is also refused.
     var ev=serializer.Deserialize<Dictionary<string,string>>(request.Body);if(ev==null||!ev.ContainsKey("action")||new[]{"select","tab","filter","debug.copy","report.copy","result.download","confirm.cancel"}.Contains(ev["action"])==false)throw new ArgumentException("Неизвестное событие интерфейса");
     // select, tab and filter are acknowledged but not logged. Other events are logged with a
     // device only when it is 32 hex digits, and the printer name is cut to 256 characters.
     if(ev["action"]!="select"&&ev["action"]!="tab"&&ev["action"]!="filter"){action.Category="interface";string device;if(ev.TryGetValue("device",out device)&&System.Text.RegularExpressions.Regex.IsMatch(device??"",@"\A[0-9A-Fa-f]{32}\z")){action.Device=device;string name;if(ev.TryGetValue("printerName",out name))action.PrinterName=(name??"").Substring(0,Math.Min(256,(name??"").Length));}
     string value;ev.TryGetValue("value",out value);value=value??"";log.Write(action,"ui."+ev["action"],"success",new{value=value.Substring(0,Math.Min(256,value.Length))});}
     response=new{ok=true};
     }else{log.Write(action,endpoint,"error",new{error="not-found"});Reply(stream,404,"application/json","{\"error\":\"Неизвестный запрос\"}",false);return;}
    // The 4 MiB length limit covers large responses such as the log text.
    var javascript=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=1024*1024*4};
    // For actions, the result is round-tripped into a dictionary so the engine's current progress
    // can be added under "Operation".
    if(request.Path=="/api/action"){var dict=javascript.Deserialize<Dictionary<string,object>>(javascript.Serialize(response));dict["Operation"]=engine.ProgressFor(action);response=dict;}
    Reply(stream,200,"application/json",javascript.Serialize(response),false);
   }catch(Exception e){try{log.Write(action,endpoint,"error",new{error=e.Message,type=e.GetType().Name});}catch{}try{Reply(stream,e is ArgumentException?400:e is InvalidOperationException?409:500,"application/json",new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{error=e.Message,operationId=action.Id,operation=engine.ProgressFor(action)??(e is MaintenanceException?((MaintenanceException)e).Progress:null)}),false);}catch{}
   }}}catch(Exception ex){try{log.Write(action,endpoint,"disconnected",new{error=ex.Message});}catch{}
   }finally{lock(sync)clients.Remove(client);client.Close();}}
 /// <summary>
 /// Only the media type before ";" is compared, so "application/json; charset=utf-8" passes and
 /// "text/plain" is refused with 400.
 /// </summary>
 static void RequireJson(Request request){string type;if(!request.Headers.TryGetValue("Content-Type",out type)||!type.Split(';')[0].Trim().Equals("application/json",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Требуется application/json");}
 /// <summary>
 /// Header lookups ignore case. Dispose stops the server, including its wait for running
 /// operations.
 /// </summary>
 sealed class Request{public string Method,Path,Body;public Dictionary<string,string> Headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);}public void Dispose(){Stop();}
 }
}
