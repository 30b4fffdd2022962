/*
 * Print sends a document to a queue and reports a created uint through the callback.
 */
using System;
using System.Threading;

namespace AlleRel {
 public interface IColourPrinter{uint Print(string queue,string document,CancellationToken cancellation,Action<uint> created);}
}
