/*
 * Drives the backend through ServiceEngine.Execute the way a caller would and checks the results
 * by property name. It also exercises the lower layers directly: D4Session over a scripted
 * FakeTransport, write-acknowledgement parsing, report assembly and the waste reset over a
 * FakeExchange. The action tests pick each device from InventorySnapshot by model. Every result
 * goes through a JavaScriptSerializer round trip, so assertions do not depend on result types.
 * Each test instance has its own temporary DiagnosticLog directory, so the file assertions see
 * only that test's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using AlleRel;
using AlleRel.Protocol;
using Xunit;

namespace Backend.Tests {
    /// <summary>The printer actions through the program's own exchange, on the Windows host stand-in.</summary>
    public class PrinterActionTests {
        /// <summary>
        /// xUnit builds a new instance for each test, so this log and the engine below are never
        /// shared between tests.
        /// </summary>
        readonly DiagnosticLog log = new DiagnosticLog(Snapshots.TempDirectory());
        readonly ServiceEngine engine;
        public PrinterActionTests() {
            engine = new ServiceEngine(log);
            // The monitor reads its clock from this local counter, and its wait function only adds
            // the requested milliseconds. A 500 ms wait moves the clock from 0 to 500 at once, so
            // maintenance polling finishes with no real delay.
            long clock = 0;
            engine.Monitoring = new MaintenanceMonitor(() => clock, (ms, token) => clock += ms);
        }
        /// <summary>
        /// Maps a model name to its device id in the inventory snapshot; Single throws if that
        /// model appears zero times or more than once.
        /// </summary>
        string Device(string model) { return ServiceEngine.Views(InventorySnapshot.Read()).Single(p => p.Model == model).Id; }
        dynamic Run(string model, string action, string mode = null, int count = 0, uint job = 0, string document = null) {
            // Both confirmation flags are set so that actions which ask for confirmation run
            // straight through; mode, count, job and document stay at their defaults for actions
            // that ignore them.
            var result = engine.Execute(new ActionRequest { Device = Device(model), Action = action, Mode = mode, Count = count, JobId = job, Document = document, Confirmed = true, MaintenanceConfirmed = true }, new ActionContext { Source = "test" }, CancellationToken.None);
            // The default length limit is lifted so large results such as the EEPROM dump survive
            // the round trip, which turns any result type into dictionaries and arrays indexed by
            // name.
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return json.Deserialize<dynamic>(json.Serialize(result));
        }

        [Fact]
        public void ReadActionsAnswerFromThePrinter() {
            Assert.Contains("MDL:L130", (string)Run("L130", "id")["id"]);
            Assert.True((bool)Run("L805", "status")["Ready"]);
            // The serial read from identity is expected to be exactly ten characters.
            Assert.Equal(10, ((string)Run("L130", "identity")["serial"]).Length);
            Assert.True((bool)Run("L130", "report")["Complete"]);
            Assert.Equal(2, Run("L805", "errors")["history"].Count);
            var dump = Run("L130", "eeprom");
            Assert.Equal(512, (int)dump["bytes"]);
            // The dump is also saved to the log directory, and exactly one file per test is
            // expected, named after the model.
            Assert.Single(Directory.GetFiles(log.DirectoryPath, "eeprom-L130-*.json"));
        }

        /// <summary>
        /// Each row is one maintenance action; count is set only for the paper actions, 20 passes
        /// and 2 feeds.
        /// </summary>
        [Theory]
        [InlineData("L130", "nozzle", null, 0)]
        [InlineData("L130", "clean", "gentle", 0)]
        [InlineData("L130", "charge", null, 0)]
        [InlineData("L805", "paper-pass", null, 20)]
        [InlineData("L805", "paper-feed", null, 2)]
        public void MaintenanceRunsFromBusyToCompleted(string model, string action, string mode, int count) {
            var progress = Run(model, action, mode, count);
            Assert.Equal("completed", (string)progress["Phase"]);
            // The progress must show the printer busy on the way to completed, so an action that
            // reports completed without ever being busy fails.
            Assert.True((bool)progress["BusyObserved"]);
        }

        [Fact]
        public void ColourTestGoesDirectOnL130AndThroughTheQueueOtherwise() {
            // On L130 the colour test reports progress directly; on L805 it is queued over the
            // windows transport and returns a job id and a document name.
            var direct = Run("L130", "colour");
            Assert.Equal("completed", (string)direct["Progress"]["Phase"]);
            var queued = Run("L805", "colour");
            Assert.Equal("windows", (string)queued["transport"]);
            string document = queued["document"];
            // The document name ties the queued result to the first job in the L805 queue, and
            // both are passed back to cancel that job.
            Assert.Equal(document, (string)Run("L805", "queue")["jobs"][0]["Document"]);
            Run("L805", "cancel-test", job: (uint)queued["jobId"], document: document);
            // Cancellation takes effect asynchronously, so the queue is polled for up to 5000 ms
            // until it is empty.
            Assert.True(SpinWait.SpinUntil(() => Run("L805", "queue")["jobs"].Count == 0, 5000));
        }

        [Fact]
        public void WasteResetClearsTheCounters() {
            Assert.True((int)Run("L805", "waste")["counters"][0]["value"] > 0);
            var reset = Run("L805", "waste-reset");
            Assert.True((bool)reset["verified"]);
            // The engine keeps printer state across calls within a test, so this read after the
            // reset sees the cleared counter.
            Assert.Equal(0, (int)Run("L805", "waste")["counters"][0]["value"]);
        }
    }

    /// <summary>The rules under the actions: session refusals, write acknowledgement, report rows, reset backup.</summary>
    public class ProtocolRuleTests {
        /// <summary>
        /// Builds a session with a null second argument and a 2000 ms timeout by default; the
        /// silent case passes a shorter timeout.
        /// </summary>
        static D4Session Session(FakeTransport transport, int timeout = 2000) { return new D4Session(transport, null, CancellationToken.None, timeout); }

        [Fact]
        public void SessionRefusesBadFrameCreditTimeoutAndCloseFailure() {
            // Misbehave replaces the reply to a packet, and null leaves the normal answer. Here
            // only packets whose first byte is 0x00 get a malformed reply, so Start throws
            // FormatException.
            var bad = new FakeTransport { Misbehave = p => p[0] == 0x00 ? new byte[] { 0, 0, 0, 3, 0, 0 } : null };
            Assert.Throws<FormatException>(() => Session(bad).Start());
            // Two packet kinds get crafted replies that echo request bytes 1 and 2. Start
            // succeeds, but the session is left with no credit, so SendMessage throws IOException.
            var noCredit = new FakeTransport { Misbehave = p => p[0] == 0x04 ? FakeTransport.Frame(new byte[] { 0x84, 0, p[1], p[2], 0, 0 }) : p[0] == 0x01 ? FakeTransport.Frame(new byte[] { 0x81, 0, p[1], p[2], 2, 0, 2, 0, 0, 8, 0, 0 }) : null };
            var session = Session(noCredit); session.Start();
            Assert.Throws<IOException>(() => session.SendMessage("MIVOLIX-DATA", new byte[10]));
            var silent = new FakeTransport { Misbehave = p => new byte[0] };
            // An empty reply to every packet, combined with a 100 ms timeout, makes Start time out
            // quickly.
            Assert.Throws<TimeoutException>(() => Session(silent, 100).Start());
            var closing = new FakeTransport { Misbehave = p => p[0] == 0x02 ? FakeTransport.Frame(new byte[] { 0x82, 0x05, p[1], p[2] }) : null };
            // Only the reply to packets starting with 0x02 is altered, so Start succeeds and the
            // failure surfaces at Complete.
            session = Session(closing); session.Start();
            Assert.Throws<IOException>(() => session.Complete());
            // Dispose still closes the transport after the failed Complete.
            session.Dispose();
            Assert.True(closing.Disposed);
        }

        [Fact]
        public void WriteNeedsThePrintersAcknowledgement() {
            // Only the OK reply passes; NA and EE replies throw FormatException.
            MaintenancePackets.RequireWriteAck(Encoding.ASCII.GetBytes("@BDC PS\r\nOK;\x0c"));
            Assert.Throws<FormatException>(() => MaintenancePackets.RequireWriteAck(Encoding.ASCII.GetBytes("@BDC PS\r\nNA;\x0c")));
            Assert.Throws<FormatException>(() => MaintenancePackets.RequireWriteAck(Encoding.ASCII.GetBytes("@BDC PS\r\nEE:001000;\x0c")));
        }

        [Fact]
        public void ReportRowFailsWhileTheOthersStand() {
            // Firmware text that cannot be parsed breaks one report row. The serial copied to
            // memory offset 192 is what ReadIdentity returns.
            var exchange = new FakeExchange { Firmware = "garbage" };
            Encoding.ASCII.GetBytes("MV13A00417").CopyTo(exchange.Memory, 192);
            var identity = exchange.ReadIdentity(null);
            var report = PrinterReports.Read(exchange, ServiceProfile.Find("L130"), "L130", identity, Snapshots.Device("L130", "USB001", "A"), new ActionContext(), new DiagnosticLog(Snapshots.TempDirectory()), CancellationToken.None);
            // One failed row marks the report incomplete, while the serial and page-count rows
            // keep their values.
            Assert.False(report.Complete);
            Assert.False(report.Rows.Single(r => r.Source == "vi 00").Available);
            Assert.Equal("MV13A00417", report.Rows.Single(r => r.Name == "Серийный номер").Value);
            Assert.Equal("300", report.Rows.Single(r => r.Name == "Всего напечатано страниц").Value);
        }

        [Fact]
        public void WasteResetKeepsBackupAndMarksIncomplete() {
            // The fake acknowledges only one write, so the reset stops at the first unacknowledged
            // write.
            var exchange = new FakeExchange { AcknowledgedWrites = 1 };
            // Offset 24 is 0x18, so the backup records this byte under key 0018 with the hex value
            // 10.
            exchange.Memory[24] = 0x10;
            var log = new DiagnosticLog(Snapshots.TempDirectory());
            var error = Assert.Throws<InvalidOperationException>(() => WasteReset.Execute(exchange, ServiceProfile.Find("L130"), new ActionContext { Device = "D" }, log, CancellationToken.None));
            // The message counts one acknowledged write out of three. The backup records two
            // attempts: the acknowledged write and the one that failed.
            Assert.Contains("подтверждено записей 1 из 3", error.Message);
            // The backup file is written even though the reset throws, and its state marks the
            // reset incomplete.
            var backup = new JavaScriptSerializer().Deserialize<WasteResetBackup>(File.ReadAllText(Directory.GetFiles(log.DirectoryPath, "waste-reset-L130-*.json").Single()));
            Assert.Equal("incomplete", backup.State);
            Assert.Equal("10", backup.Before["0018"]);
            Assert.Equal(2, backup.AttemptedWrites);
        }
    }
}
