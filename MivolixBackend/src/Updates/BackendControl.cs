/*
 * Sends one newline-terminated UTF-8 command over a local named pipe and parses the reply as JSON
 * into a BackendReply.
 */
using System.Text;

namespace AlleRel.Updates {
public static class BackendControl {
 public static BackendReply Send(string pipe, string command, int timeout){
  using(var client=new System.IO.Pipes.NamedPipeClientStream(".",pipe,System.IO.Pipes.PipeDirection.InOut,System.IO.Pipes.PipeOptions.Asynchronous)){
   client.Connect(timeout);var payload=Encoding.UTF8.GetBytes(command+"\n");client.Write(payload,0,payload.Length);client.Flush();
   // The timeout bounds connecting and waiting separately; the reply comes from a single read of
   // at most 8192 bytes.
   var buffer=new byte[8192];var read=client.ReadAsync(buffer,0,buffer.Length);if(!read.Wait(timeout))throw new System.TimeoutException("Сервер не ответил на локальную команду");
   return LocalFiles.Json.Deserialize<BackendReply>(Encoding.UTF8.GetString(buffer,0,read.Result));
  }
 }
}
}
