/*
 * Tests the engine's refusals, busy handling, colour-test queue following and test-job cancelling
 * through ServiceEngine.Execute. They also test the WebServer's request checks over a real
 * loopback socket and a malformed installed.json. Each test builds an engine over a fixed snapshot
 * with a FakeExchange printer and FakeJobs queue, so later changes to the snapshot's objects are
 * seen by the engine.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlleRel;
using Xunit;

namespace Backend.Tests {
    /// <summary>The web API's rules, through ServiceEngine and WebServer as BackendHost joins them.</summary>
    public class EngineTests {
        /// <summary>
        /// Each test instance logs to its own temporary folder.
        /// </summary>
        readonly DiagnosticLog log = new DiagnosticLog(Snapshots.TempDirectory());
        readonly FakeJobs jobs = new FakeJobs();
        readonly FakeExchange printer = new FakeExchange();
        readonly UsbPrinterRecord l130 = Snapshots.Device("MIVOLIX L130 Series", "USB001", "A1");
        /// <summary>
        /// Shares port USB001 with the l130 device.
        /// </summary>
        readonly PrinterRecord queue = new PrinterRecord { Name = "L130 queue", Port = "USB001", Model = "L130", Driver = "MIVOLIX L130 Series" };

        /// <summary>
        /// The snapshot lambda returns the same objects each time, and every device path opens the
        /// same fake printer. FakeJobs serves as both the job reader and the colour printer.
        /// </summary>
        ServiceEngine Engine(InventorySnapshot snapshot) { return new ServiceEngine(log, () => snapshot, path => printer, jobs, jobs); }
        object Run(ServiceEngine engine, ActionRequest request) { return engine.Execute(request, new ActionContext { Source = "test" }, CancellationToken.None); }

        [Fact]
        public void InventoryShowsMappedQueueAndUnmappedDevice() {
            var other = Snapshots.Device("MIVOLIX L8050 Series", "USB009", "B2");
            // Four items give two views: the queue maps onto l130, and the device with another
            // vendor id is not counted.
            var views = ServiceEngine.Views(Snapshots.Of(queue, l130, other, new UsbPrinterRecord { Name = "Other", Port = "USB003", DevicePath = @"\\?\usb#vid_1234&pid_1#c#{x}" }));
            Assert.Equal(2, views.Length);
            Assert.Equal(new[] { "L130 queue" }, views[0].Queues);
            Assert.Equal("usb-d4", views[0].ColourTransport);
            Assert.True(views[0].WasteResetSupported);
            Assert.Empty(views[1].Queues);
            Assert.Equal("L8050", views[1].Model);
            // L8050 has no mapped queue, and neither waste feature is offered for it.
            Assert.False(views[1].WasteSupported || views[1].WasteResetSupported);
        }

        [Fact]
        public void ModelCatalogReadsL8050AsItself() {
            Assert.Equal("L8050", ModelCatalog.Detect("MIVOLIX L8050 Series", ""));
            // A name is read as L8050 rather than its prefix L805. An unknown name such as "L80"
            // returns the fallback given.
            Assert.Equal("L805", ModelCatalog.Detect("L805 Series", ""));
            Assert.Equal("none", ModelCatalog.Detect("L80", "none"));
        }

        [Fact]
        public void RefusalsOfTheActionEndpoint() {
            var engine = Engine(Snapshots.Of(queue, l130));
            string device = ServiceEngine.DeviceKey(l130);
            // Each refusal below keeps the state set by earlier lines, so their order matters.
            Assert.Throws<ArgumentException>(() => Run(engine, new ActionRequest { Device = device, Action = "format" }));
            Assert.Throws<ArgumentException>(() => Run(engine, new ActionRequest { Device = device, Action = "nozzle" }));
            Assert.Throws<ArgumentException>(() => Run(engine, new ActionRequest { Device = device, Action = "waste-reset", Confirmed = true }));
            // A paper-feed count of 101 is refused even when confirmed.
            Assert.Throws<ArgumentException>(() => Run(engine, new ActionRequest { Device = device, Action = "paper-feed", Count = 101, Confirmed = true }));
            printer.Model = "L999";
            // A model without a profile is refused with InvalidOperationException whose message
            // contains "профиль".
            Assert.Contains("профиль", Assert.Throws<InvalidOperationException>(() => Run(engine, new ActionRequest { Device = device, Action = "status" })).Message);
            queue.Jobs = 1;
            // With the model still L999, a queued Windows job gives the queue message, so that
            // check is met before the profile one.
            Assert.Contains("в очереди Windows есть задания", Assert.Throws<InvalidOperationException>(() => Run(engine, new ActionRequest { Device = device, Action = "status" })).Message);
            string reason;
            // After PrepareUpdate succeeds, even the identity action is refused.
            Assert.True(engine.PrepareUpdate(out reason));
            Assert.Throws<InvalidOperationException>(() => Run(engine, new ActionRequest { Device = device, Action = "id" }));
        }

        [Fact]
        public void BusyPrinterRefusesSecondAction() {
            var engine = Engine(Snapshots.Of(queue, l130));
            string device = ServiceEngine.DeviceKey(l130);
            // Hold makes ReadIdentity block, keeping the first action inside the engine.
            printer.Hold = new ManualResetEventSlim(false);
            var first = Task.Run(() => Run(engine, new ActionRequest { Device = device, Action = "id" }));
            SpinWait.SpinUntil(() => engine.ActiveOperations == 1, 5000);
            // The extra pause lets the first action reach the printer before the second is sent.
            Thread.Sleep(200);
            Assert.Contains("занят", Assert.Throws<InvalidOperationException>(() => Run(engine, new ActionRequest { Device = device, Action = "id" })).Message);
            // Releasing the hold lets the first action finish, so the test leaves no running
            // operation.
            printer.Hold.Set();
            first.Wait();
        }

        [Fact]
        public void QueuedColourTestStaysQueuedAndIsFollowed() {
            var l805 = Snapshots.Device("MIVOLIX L805 Series", "USB002", "C3");
            var engine = Engine(Snapshots.Of(new PrinterRecord { Name = "L805 queue", Port = "USB002", Model = "L805" }, l805));
            // A zero poll interval lets each Operation call re-read the queue at once.
            engine.QueuePollInterval = 0;
            printer.Model = "L805";
            var context = new ActionContext();
            engine.Execute(new ActionRequest { Device = ServiceEngine.DeviceKey(l805), Action = "colour", Confirmed = true }, context, CancellationToken.None);
            var progress = engine.ProgressFor(context);
            Assert.Equal("queued", progress.Phase);
            // Job 7 is the fixed id from FakeJobs.Print.
            Assert.Equal(7u, progress.JobId);
            // Changing the fake job's status bits is what moves the followed operation on.
            jobs.Jobs[0].RawStatus = 0x80 | 0x1000;
            var request = new ActionRequest { Device = ServiceEngine.DeviceKey(l805) };
            // Each Operation call polls the queue, and the test waits up to 5 seconds for the
            // phase "completed".
            Assert.True(SpinWait.SpinUntil(() => { engine.Operation(request); return engine.ProgressFor(context).Phase == "completed"; }, 5000));
        }

        [Fact]
        public void ProgramsOwnColourTestCanBeCancelled() {
            var engine = Engine(Snapshots.Of(queue, l130));
            // Uses the engine's own test-document name, which the cancel check accepts.
            string document = PrintJobs.TestName(new ActionContext().Id);
            jobs.Jobs.Add(new PrintJobView { Id = 3, Document = document });
            Run(engine, new ActionRequest { Device = ServiceEngine.DeviceKey(l130), Action = "cancel-test", JobId = 3, Document = document, Confirmed = true });
            Assert.Empty(jobs.Jobs);
            // A job whose document is not a program test name is refused.
            Assert.Throws<ArgumentException>(() => Run(engine, new ActionRequest { Device = ServiceEngine.DeviceKey(l130), Action = "cancel-test", JobId = 4, Document = "Report.pdf", Confirmed = true }));
        }

        [Fact]
        public void WebServerRefusesBadHostAndNonJsonBody() {
            using (var server = new WebServer(Engine(Snapshots.Of(queue, l130)), Snapshots.TempDirectory())) {
                // A random port in 20000..39999 lowers the chance of colliding with another
                // listener.
                int port = 20000 + new Random().Next(20000);
                server.Start(port, false);
                // A foreign Host is refused without a port and with the right port alike.
                Assert.StartsWith("HTTP/1.1 400", Send(port, "GET /api/inventory HTTP/1.1\r\nHost: evil.example\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 400", Send(port, "GET /api/inventory HTTP/1.1\r\nHost: evil.example:" + port + "\r\n\r\n"));
                // Correct Host but a text/plain body on a JSON endpoint gives 400.
                Assert.StartsWith("HTTP/1.1 400", Send(port, "POST /api/action HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nContent-Type: text/plain\r\nContent-Length: 2\r\n\r\n{}"));
                Assert.Contains("\"printers\"", Send(port, "GET /api/inventory HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n\r\n"));
            }
        }

        [Fact]
        public void InstallWebLeavesAMalformedInstalledStateAlone() {
            string root = Snapshots.TempDirectory();
            // The trailing extra brace makes the JSON malformed.
            File.WriteAllText(Path.Combine(root, "installed.json"), "{\"Backend\":\"0.5.12-development\"}}");
            Assert.Throws<ArgumentException>(() => AlleRel.Updates.UpdatePackages.InstallWeb(root, new AlleRel.Updates.UpdateArtifact { Version = "0.5.13" }, new System.Collections.Generic.Dictionary<string, byte[]> { { "Web.html", new byte[] { 1 } } }));
            // The refused install must leave the file byte for byte as it was.
            Assert.Equal("{\"Backend\":\"0.5.12-development\"}}", File.ReadAllText(Path.Combine(root, "installed.json")));
        }

        static string Send(int port, string request) {
            using (var client = new TcpClient("127.0.0.1", port))
            using (var stream = client.GetStream()) {
                var bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // Reading to the end works because the server closes each connection after one
                // reply.
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }
    }
}
