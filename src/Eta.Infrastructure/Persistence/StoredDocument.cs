/*
 * Holds one stored document record: identifiers, issuer and receiver names and IDs, three amount
 * totals, a status string, and optional raw JSON, public URL and error text. Two extra properties
 * are marked NotMapped, so they are kept out of the persisted schema. They exist only for display
 * and selection.
 */
namespace Eta.Infrastructure.Persistence
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;

    public class StoredDocument
    {
        public int Id { get; set; }
        public string Uuid { get; set; } = "";
        public string SubmissionId { get; set; } = "";
        public string InternalId { get; set; } = "";
        public string DocumentType { get; set; } = "I";
        public DateTime DateTimeIssued { get; set; }
        public string IssuerId { get; set; } = "";
        public string IssuerName { get; set; } = "";
        public string ReceiverId { get; set; } = "";
        public string ReceiverName { get; set; } = "";
        public double TotalSales { get; set; }
        public double NetAmount { get; set; }
        public double TotalAmount { get; set; }
        public string Status { get; set; } = "Submitted";
        public string? RawJson { get; set; }
        public string? PublicUrl { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// A transient selection flag; NotMapped keeps it out of the persisted schema, so it is
        /// never saved.
        /// </summary>
        [NotMapped]
        public bool IsSelected { get; set; }

        /// <summary>
        /// Pairs a known type code with an Arabic label; "C" yields "C (إشعار دائن)", and both "ei"
        /// and "EX-Invoice" map to "EX (تصدير)". Any other code, e.g. "X", is returned unchanged.
        /// </summary>
        [NotMapped]
        public string DocumentTypeDisplay => DocumentType switch
        {
            "I" => "I (فاتورة)",
            "C" => "C (إشعار دائن)",
            "D" => "D (إشعار مدين)",
            "ei" or "EX-Invoice" => "EX (تصدير)",
            _ => DocumentType
        };
    }
}
