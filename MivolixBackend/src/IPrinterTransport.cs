/*
 * Declares a disposable byte transport with timed, cancellable writes and reads.
 */
using System;
using System.Threading;
using AlleRel.Updates;

namespace AlleRel
{
 public interface IPrinterTransport:IDisposable{void Write(byte[] bytes,int timeout,CancellationToken token);byte[] Read(int timeout,CancellationToken token);}
}
