/*
 * Holds the string codes for document kinds, plus a separate display label for export invoices.
 */
namespace Eta.Domain.Enums;

public static class DocumentTypes
{
    public const string Invoice = "I";
    public const string CreditNote = "C";
    public const string DebitNote = "D";
    public const string ExportInvoice = "ei";

    public const string ExportInvoiceDisplay = "EX-Invoice";
}
