/*
 * Holds one stored receipt record: its Uuid and a PreviousUuid, receipt number and type, seller
 * and buyer identity, three amount totals, status, and optional QR URL, raw JSON and error text.
 */
namespace Eta.Infrastructure.Persistence
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;

    public class StoredReceipt
    {
        public int Id { get; set; }
        public string Uuid { get; set; } = "";
        /// <summary>
        /// Starts as an empty string rather than null, so it holds a value even when none is
        /// assigned.
        /// </summary>
        public string PreviousUuid { get; set; } = "";
        public string ReceiptNumber { get; set; } = "";
        public string ReceiptType { get; set; } = "S";
        public string SellerRin { get; set; } = "";
        public string BuyerId { get; set; } = "";
        public string BuyerName { get; set; } = "";
        public DateTime DateTimeIssued { get; set; }
        public double TotalSales { get; set; }
        public double NetAmount { get; set; }
        public double TotalAmount { get; set; }
        public string? QrCodeUrl { get; set; }
        public string Status { get; set; } = "Submitted";
        public string? RawJson { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Set to the current UTC time when the object is constructed, unless assigned afterwards.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// NotMapped excludes this selection flag from persistence.
        /// </summary>
        [NotMapped]
        public bool IsSelected { get; set; }
    }
}
