/*
 * Wraps a D4Session that runs over a USB transport opened on the stored device path. Start must
 * come before Query or SendData. Complete and Dispose clear the session field first, so a second
 * call does nothing. Identity reads go straight to UsbIdentity and do not use the session.
 */
using System;
using System.Threading;

namespace AlleRel
{
    internal sealed class PrinterExchange : IPrinterExchange
    {
        readonly string path;
        D4Session session;
        public PrinterExchange(string path) { this.path = path; }
        public PrinterIdentity ReadIdentity(UsbPrinterRecord device) { return UsbIdentity.Read(device); }
        public void Start(Action<string, byte[]> trace, CancellationToken token, int totalTimeout)
        {
            session = new D4Session(new UsbTransport(path), trace, token, totalTimeout);
            session.Start();
        }
        public byte[] Query(byte[] command) { return session.Query(command); }
        public void SendData(byte[] command) { session.SendMessage("MIVOLIX-DATA", command); }
        public void Complete()
        {
            if (session == null) return;
            // The field is cleared before Complete runs, so a Complete that throws still disposes
            // the session and a later Dispose finds nothing to release.
            var current = session; session = null;
            try { current.Complete(); } finally { current.Dispose(); }
        }
        public void Dispose()
        {
            if (session != null) { var current = session; session = null; current.Dispose(); }
        }
    }
}
