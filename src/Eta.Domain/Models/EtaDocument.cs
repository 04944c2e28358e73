/*
 * Defines the JSON shape of a tax document and its parts. A Document carries issuer, receiver and
 * header fields, optional payment and delivery blocks, invoice lines with unit values, discounts
 * and per-line taxable items, document-level tax totals, and signatures. DocumentSubmissionPackage
 * wraps a list of documents under a "documents" key. Every serialized member has an explicit
 * JsonPropertyName, so renaming a C# property does not change the output. Nested objects such as
 * UnitValue, Discount, Issuer and Receiver are created by default and lists start empty, so a
 * fresh Document can be filled in without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Eta.Domain.Models
{
    public class Payment
    {
        [JsonPropertyName("bankName")]
        public string? BankName { get; set; }

        [JsonPropertyName("bankAddress")]
        public string? BankAddress { get; set; }

        [JsonPropertyName("bankAccountNo")]
        public string? BankAccountNo { get; set; }

        [JsonPropertyName("bankAccountIBAN")]
        public string? BankAccountIban { get; set; }

        [JsonPropertyName("swiftCode")]
        public string? SwiftCode { get; set; }

        [JsonPropertyName("terms")]
        public string? Terms { get; set; }
    }

    public class Delivery
    {
        [JsonPropertyName("approach")]
        public string? Approach { get; set; }

        [JsonPropertyName("packaging")]
        public string? Packaging { get; set; }

        [JsonPropertyName("dateValidity")]
        public string? DateValidity { get; set; }

        [JsonPropertyName("exportPort")]
        public string? ExportPort { get; set; }

        [JsonPropertyName("grossWeight")]
        public double? GrossWeight { get; set; }

        [JsonPropertyName("netWeight")]
        public double? NetWeight { get; set; }

        [JsonPropertyName("terms")]
        public string? Terms { get; set; }
    }

    public class UnitValue
    {
        [JsonPropertyName("currencySold")]
        public string CurrencySold { get; set; } = "EGP";

        [JsonPropertyName("amountEGP")]
        public double AmountEgp { get; set; }

        /// <summary>
        /// AmountSold and CurrencyExchangeRate are nullable while AmountEgp is not, so AmountEgp
        /// always serializes as a number and these two may be null.
        /// </summary>
        [JsonPropertyName("amountSold")]
        public double? AmountSold { get; set; }

        [JsonPropertyName("currencyExchangeRate")]
        public double? CurrencyExchangeRate { get; set; }
    }

    public class Discount
    {
        [JsonPropertyName("rate")]
        public double Rate { get; set; }

        [JsonPropertyName("amount")]
        public double Amount { get; set; }
    }

    public class TaxableItem
    {
        [JsonPropertyName("taxType")]
        public string TaxType { get; set; } = "";

        [JsonPropertyName("subType")]
        public string SubType { get; set; } = "";

        [JsonPropertyName("amount")]
        public double Amount { get; set; }

        [JsonPropertyName("rate")]
        public double Rate { get; set; }
    }

    public class InvoiceLine
    {
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        [JsonPropertyName("itemType")]
        public string ItemType { get; set; } = "EGS";

        [JsonPropertyName("itemCode")]
        public string ItemCode { get; set; } = "";

        [JsonPropertyName("unitType")]
        public string UnitType { get; set; } = "EA";

        [JsonPropertyName("quantity")]
        public double Quantity { get; set; }

        [JsonPropertyName("internalCode")]
        public string InternalCode { get; set; } = "";

        [JsonPropertyName("unitValue")]
        public UnitValue UnitValue { get; set; } = new UnitValue();

        [JsonPropertyName("salesTotal")]
        public double SalesTotal { get; set; }

        [JsonPropertyName("total")]
        public double Total { get; set; }

        [JsonPropertyName("valueDifference")]
        public double ValueDifference { get; set; }

        [JsonPropertyName("totalTaxableFees")]
        public double TotalTaxableFees { get; set; }

        [JsonPropertyName("netTotal")]
        public double NetTotal { get; set; }

        [JsonPropertyName("itemsDiscount")]
        public double ItemsDiscount { get; set; }

        [JsonPropertyName("discount")]
        public Discount Discount { get; set; } = new Discount();

        [JsonPropertyName("taxableItems")]
        public List<TaxableItem> TaxableItems { get; set; } = new();

        /// <summary>
        /// Computed for the application only and excluded from JSON. It returns 0 for a null or
        /// empty list. Otherwise it sums the amounts of items whose TaxType is not "T4"; if that
        /// sum is positive it returns it rounded to 2 decimals, else it returns the rounded sum of
        /// all items. Example: a non-T4 item of 14.456 plus a T4 item of 1.5 gives 14.46. A list
        /// holding only a T4 item of 2.5 makes the first sum 0, so 2.5 is returned.
        /// </summary>
        [JsonIgnore]
        public double TaxAmount => TaxableItems == null || TaxableItems.Count == 0
            ? 0
            : TaxableItems
                .Where(t => t.TaxType != "T4")
                .Sum(t => t.Amount) is double nonWithholdingTotal && nonWithholdingTotal > 0
                ? Math.Round(nonWithholdingTotal, 2)
                : Math.Round(TaxableItems.Sum(t => t.Amount), 2);
    }

    public class TaxTotal
    {
        [JsonPropertyName("taxType")]
        public string TaxType { get; set; } = "";

        [JsonPropertyName("amount")]
        public double Amount { get; set; }
    }

    public class Document
    {
        [JsonPropertyName("issuer")]
        public Issuer Issuer { get; set; } = new Issuer();

        [JsonPropertyName("receiver")]
        public Receiver Receiver { get; set; } = new Receiver();

        [JsonPropertyName("documentType")]
        public string DocumentType { get; set; } = "I";

        [JsonPropertyName("documentTypeVersion")]
        public string DocumentTypeVersion { get; set; } = "1.0";

        /// <summary>
        /// Held as a string, so the date format sent is whatever the caller writes here; this class
        /// does no formatting.
        /// </summary>
        [JsonPropertyName("dateTimeIssued")]
        public string DateTimeIssued { get; set; } = "";

        [JsonPropertyName("taxpayerActivityCode")]
        public string TaxpayerActivityCode { get; set; } = "";

        [JsonPropertyName("internalID")]
        public string InternalId { get; set; } = "";

        /// <summary>
        /// These optional references carry no WhenWritingNull attribute, unlike the Address
        /// optional fields. Whether null values appear in the JSON therefore depends on the
        /// serializer options in use.
        /// </summary>
        [JsonPropertyName("purchaseOrderReference")]
        public string? PurchaseOrderReference { get; set; }

        [JsonPropertyName("purchaseOrderDescription")]
        public string? PurchaseOrderDescription { get; set; }

        [JsonPropertyName("salesOrderReference")]
        public string? SalesOrderReference { get; set; }

        [JsonPropertyName("salesOrderDescription")]
        public string? SalesOrderDescription { get; set; }

        [JsonPropertyName("proformaInvoiceNumber")]
        public string? ProformaInvoiceNumber { get; set; }

        [JsonPropertyName("payment")]
        public Payment? Payment { get; set; }

        [JsonPropertyName("delivery")]
        public Delivery? Delivery { get; set; }

        [JsonPropertyName("invoiceLines")]
        public List<InvoiceLine> InvoiceLines { get; set; } = new();

        [JsonPropertyName("totalDiscountAmount")]
        public double TotalDiscountAmount { get; set; }

        [JsonPropertyName("totalSalesAmount")]
        public double TotalSalesAmount { get; set; }

        [JsonPropertyName("netAmount")]
        public double NetAmount { get; set; }

        [JsonPropertyName("taxTotals")]
        public List<TaxTotal> TaxTotals { get; set; } = new();

        [JsonPropertyName("totalAmount")]
        public double TotalAmount { get; set; }

        [JsonPropertyName("extraDiscountAmount")]
        public double ExtraDiscountAmount { get; set; }

        [JsonPropertyName("totalItemsDiscountAmount")]
        public double TotalItemsDiscountAmount { get; set; }

        [JsonPropertyName("signatures")]
        public List<Signature> Signatures
        {
            // Never returns null or an empty list. When the backing list is missing or empty, the
            // getter builds a single placeholder signature of type "I" with an empty value and
            // stores it, so the first read also changes the object's state.
            get => _signatures is { Count: > 0 } ? _signatures : (_signatures = new List<Signature> { new Signature { SignatureType = "I", Value = "" } });
            // Assigning null or an empty list produces the same one-item placeholder rather than
            // clearing signatures. Assigning a non-empty list keeps that list instance.
            set => _signatures = value?.Count > 0 ? value : new List<Signature> { new Signature { SignatureType = "I", Value = "" } };
        }

        /// <summary>
        /// Backing field for Signatures. It is read and written only through the property, which
        /// keeps at least one entry in it.
        /// </summary>
        private List<Signature>? _signatures;
    }

    public class DocumentSubmissionPackage
    {
        [JsonPropertyName("documents")]
        public List<Document> Documents { get; set; } = new();
    }
}
