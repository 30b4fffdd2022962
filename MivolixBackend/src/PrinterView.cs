/*
 * Holds one printer's identity, name, port, model, queue names and cleaning mode names, a colour
 * transport string, and flags saying which service and maintenance features it supports.
 */
namespace AlleRel {
    public sealed class PrinterView {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Port { get; set; }
        public string Model { get; set; }
        public string[] Queues { get; set; }
        public string[] CleaningModes { get; set; }
        public bool ServiceSupported { get; set; }
        public bool WasteSupported { get; set; }
        public bool WasteResetSupported { get; set; }
        public bool PaperSupported { get; set; }
        public string ColourTransport { get; set; }
        public bool ChargingSupported { get; set; }
    }
}
