namespace Eta.Infrastructure.Persistence
{
    using System;

    /// <summary>
    /// One row per call to an ETA endpoint. The string fields default to empty and are never null.
    /// The payloads and the error stay null when absent.
    /// </summary>
    public class EtaTransmissionLog
    {
        public int Id { get; set; }
        public string DocumentType { get; set; } = "";
        public string InternalId { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string SubmissionId { get; set; } = "";
        public string Endpoint { get; set; } = "";
        public string Method { get; set; } = "";
        public string Environment { get; set; } = "";
        public int StatusCode { get; set; }
        public bool IsSuccess { get; set; }
        public string? RequestPayloadJson { get; set; }
        public string? ResponsePayloadJson { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Set in UTC when the object is constructed. A row loaded from the database carries its
        /// stored value instead.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
}
