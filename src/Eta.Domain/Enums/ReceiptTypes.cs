/*
 * Holds the receipt kind codes; "S" is the default ReceiptType of a new ReceiptDocumentType.
 */
namespace Eta.Domain.Enums;

public static class ReceiptTypes
{
    public const string Sale = "S";
    public const string Return = "R";
    public const string ReturnWithReference = "RWR";
}
