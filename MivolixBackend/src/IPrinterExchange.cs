/*
 * Declares a disposable printer exchange: identity lookup, a start taking a trace callback, token
 * and timeout, byte-array queries, sends and completion.
 */
using System;
using System.Threading;

namespace AlleRel
{
 public interface IPrinterExchange:IDisposable
 {
  PrinterIdentity ReadIdentity(UsbPrinterRecord device);
  void Start(Action<string,byte[]> trace,CancellationToken token,int totalTimeout);
  byte[] Query(byte[] command);
  void SendData(byte[] command);
  void Complete();
 }
}
