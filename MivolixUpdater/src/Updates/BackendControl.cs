/*
 * Sends one newline-terminated UTF-8 command over a local named pipe and parses the single JSON
 * reply into a BackendReply.
 */
using System;
using System.IO.Pipes;
using System.Text;

namespace AlleRel.Updates {
    public static class BackendControl {
        public static BackendReply Send(string pipe, string command, int timeout) {
            using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous)) {
                client.Connect(timeout);
                var bytes = Encoding.UTF8.GetBytes(command + "\n");
                client.Write(bytes, 0, bytes.Length);
                client.Flush();
                var buffer = new byte[8192];
                var read = client.ReadAsync(buffer, 0, buffer.Length);
                // The same timeout bounds both Connect and this wait. Only this one read, up to
                // 8192 bytes, is decoded and parsed.
                if (!read.Wait(timeout)) throw new TimeoutException("Сервер не ответил на локальную команду");
                return LocalFiles.Json.Deserialize<BackendReply>(Encoding.UTF8.GetString(buffer, 0, read.Result));
            }
        }
    }
}
