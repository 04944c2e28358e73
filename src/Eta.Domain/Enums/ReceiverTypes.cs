/*
 * Holds the buyer type codes; "P" is what a new ReceiptBuyer's Type starts as.
 */
namespace Eta.Domain.Enums;

public static class ReceiverTypes
{
    public const string Business = "B";
    public const string Person = "P";
    public const string Foreigner = "F";
}
