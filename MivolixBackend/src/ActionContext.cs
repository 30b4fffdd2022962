using System;

namespace AlleRel {
    /// <summary>
    /// Who asked for what, carried into every log line of one request or operation. Id is a new
    /// operation id of 32 lowercase hex characters.
    /// </summary>
    public sealed class ActionContext {
        public string Id { get; set; }
        public string Source { get; set; }
        public string Ip { get; set; }
        public string Category { get; set; }
        public string Device { get; set; }
        public string Operation { get; set; }
        public string ActionName { get; set; }
        public string PrinterName { get; set; }
        public string Port { get; set; }
        public string Model { get; set; }
        public ActionContext() { Id = Guid.NewGuid().ToString("N"); }
    }
}
