/*
 * Reads a queue's jobs, and cancels one job given its id and expected document.
 */
namespace AlleRel {
 public interface IPrintJobs{PrintJobView[] Read(string queue);void CancelTest(string queue,uint id,string expectedDocument);}
}
