/*
 * Holds one synced incoming document: identifiers, issue and optional receipt times, both parties,
 * and a fuller amount breakdown with discount, VAT and WHT alongside sales, net and total.
 * SyncedAt is stamped at construction. IsSelected is a NotMapped flag kept out of storage.
 */
namespace Eta.Infrastructure.Persistence
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// Represents an incoming invoice/document where WE are the recipient.
    /// </summary>
    public class StoredReceivedDocument
    {
        public int Id { get; set; }
        public string Uuid { get; set; } = "";
        public string InternalId { get; set; } = "";
        public string DocumentType { get; set; } = "I";
        public DateTime DateTimeIssued { get; set; }
        /// <summary>
        /// Nullable, unlike DateTimeIssued, so a record can exist without a receipt time.
        /// </summary>
        public DateTime? DateTimeReceived { get; set; }
        public string IssuerId { get; set; } = "";
        public string IssuerName { get; set; } = "";
        public string ReceiverId { get; set; } = "";
        public string ReceiverName { get; set; } = "";
        public double TotalSales { get; set; }
        public double TotalDiscount { get; set; }
        public double NetAmount { get; set; }
        public double VatAmount { get; set; }
        public double WhtAmount { get; set; }
        public double TotalAmount { get; set; }
        /// <summary>
        /// Defaults to "Valid", whereas the outgoing records default to "Submitted".
        /// </summary>
        public string Status { get; set; } = "Valid";
        public string? RawJson { get; set; }
        /// <summary>
        /// Defaults to the UTC construction time unless overwritten.
        /// </summary>
        public DateTime SyncedAt { get; set; } = DateTime.UtcNow;

        [NotMapped]
        public bool IsSelected { get; set; }
    }
}
