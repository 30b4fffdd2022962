using System;
using System.Threading;

namespace AlleRel {
 public interface IColourPrinter{uint Print(string queue,string document,CancellationToken cancellation,Action<uint> created);}
 public interface IPrintJobs{PrintJobView[] Read(string queue);void CancelTest(string queue,uint id,string expectedDocument);}
}
