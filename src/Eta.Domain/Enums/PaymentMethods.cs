/*
 * Collects the payment-method code strings; Cash's "C" matches the default PaymentMethod that a
 * new Receipt carries.
 */
namespace Eta.Domain.Enums;

public static class PaymentMethods
{
    public const string Cash = "C";
    public const string Visa = "V";
    public const string CreditCard = "CC";
    public const string BankCheck = "VC";
    public const string Voucher = "VO";
    public const string Promotion = "PR";
    public const string GiftCard = "GC";
    public const string Points = "P";
    public const string Others = "O";
}
