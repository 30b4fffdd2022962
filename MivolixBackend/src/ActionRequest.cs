/*
 * Carries one requested printer action: target device, action, mode, queue, two confirmation
 * flags, a count, a job id and a document.
 */
namespace AlleRel {
    public sealed class ActionRequest {
        public string Device { get; set; }
        public string Action { get; set; }
        public string Mode { get; set; }
        public string Queue { get; set; }
        public bool Confirmed { get; set; }
        public bool MaintenanceConfirmed { get; set; }
        public int Count { get; set; }
        public uint JobId { get; set; }
        public string Document { get; set; }
    }
}
