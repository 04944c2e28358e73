/*
 * Holds the shapes used when receipts are imported in bulk and exported as flat rows. Each parsed
 * receipt becomes an item that carries its own validity flag and error list. The import result
 * gathers those items, the receipts that passed, and totals the caller fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Eta.Domain.Models;

namespace Eta.Infrastructure.Excel
{
    public class BulkReceiptItem
    {
        public int StartRow { get; set; }
        public string ReceiptNumber { get; set; } = "";
        public string BuyerName { get; set; } = "";
        public string BuyerType { get; set; } = "P";
        public string BuyerId { get; set; } = "";
        /// <summary>
        /// Defaults to false, so an item that is never explicitly marked valid is counted by
        /// InvalidReceiptsCount.
        /// </summary>
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        /// <summary>
        /// Starts as a fresh Receipt, so it is not null unless a caller assigns null.
        /// </summary>
        public Receipt Receipt { get; set; } = new Receipt();
    }

    public class BulkReceiptExportRecord
    {
        public string ReceiptNumber { get; set; } = "";
        public string ReceiptType { get; set; } = "S";
        public string IssueDateTime { get; set; } = "";
        public string BuyerName { get; set; } = "";
        public string BuyerType { get; set; } = "P";
        public string BuyerId { get; set; } = "";
        public string PaymentMethod { get; set; } = "C";
        public int LinesCount { get; set; }
        public double NetAmount { get; set; }
        public double TaxAmount { get; set; }
        public double ExtraDiscount { get; set; }
        public double TotalAmount { get; set; }
        public string Status { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string PreviousUuid { get; set; } = "";
        public string SubmissionId { get; set; } = "";
        public string ErrorOrNotes { get; set; } = "";
    }

    public class BulkReceiptImportResult
    {
        /// <summary>
        /// Set by the caller rather than derived, so it need not equal ValidReceiptsCount plus
        /// InvalidReceiptsCount.
        /// </summary>
        public int TotalReceiptsCount { get; set; }
        /// <summary>
        /// Counts ValidReceipts rather than IsValid flags. With 5 items, 3 flagged valid but only 2
        /// receipts added, this gives 2 and InvalidReceiptsCount also gives 2.
        /// </summary>
        public int ValidReceiptsCount => ValidReceipts.Count;
        public int InvalidReceiptsCount => AllItems.Count(x => !x.IsValid);
        public int TotalLinesCount { get; set; }
        public double TotalSalesAmount { get; set; }
        public double TotalDiscountAmount { get; set; }
        public double TotalNetAmount { get; set; }
        public double TotalTaxAmount { get; set; }
        public double TotalReceiptAmount { get; set; }

        public List<Receipt> ValidReceipts { get; set; } = new List<Receipt>();
        public List<BulkReceiptItem> AllItems { get; set; } = new List<BulkReceiptItem>();
        public List<string> GlobalWarnings { get; set; } = new List<string>();
    }
}
