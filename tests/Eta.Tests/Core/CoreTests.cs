/*
 * xUnit tests for the core routines: tax cascading, canonical form, receipt chaining, document
 * validation, error text and password hashing. Each test builds a small in-memory model and checks
 * exact outputs. The expected figures are worked by hand in comments beside them, so a change to
 * calculation order or rounding shows up as a specific numeric mismatch.
 */
using System.Security.Cryptography;
using System.Text;
using Eta.Core.Calculators;
using Eta.Core.Canonicalization;
using Eta.Core.Chaining;
using Eta.Core.Security;
using Eta.Core.Validation;
using Eta.Domain.Enums;
using Eta.Domain.Models;
using Xunit;

namespace Eta.Tests.Core;

/// <summary>
/// Covers the order in which line taxes build on one another, and how document totals round and
/// subtract the extra discount.
/// </summary>
public class TaxCascadeCalculatorTests
{
    [Fact]
    public void Line_taxes_cascade_and_document_totals_sum_them()
    {
        // Two units at 100 with a 10% discount give sales 200, discount 20 and net 180. Each of
        // the four tax types then uses a different base, as the assertions trace.
        var line = new InvoiceLine
        {
            Quantity = 2,
            UnitValue = new UnitValue { AmountEgp = 100 },
            Discount = new Discount { Rate = 10 },
            TaxableItems =
            {
                new TaxableItem { TaxType = "T1", SubType = "V009", Rate = 14 },
                new TaxableItem { TaxType = "T2", SubType = "Tbl01", Rate = 10 },
                new TaxableItem { TaxType = "T5", SubType = "ST03", Rate = 1 },
                new TaxableItem { TaxType = "T4", SubType = "W010", Rate = 1 },
            }
        };
        // The extra discount is subtracted only at document level: 226.1772 − 6.1772 = 220.
        var doc = new Document { InvoiceLines = { line }, ExtraDiscountAmount = 6.1772 };

        var result = new TaxCascadeCalculator().CalculateDocumentTotals(doc);

        Assert.Equal(200, line.SalesTotal);
        Assert.Equal(20, line.Discount.Amount);
        Assert.Equal(180, line.NetTotal);
        Assert.Equal(1.8, line.TaxableItems[2].Amount, 5);   // T5 on net
        Assert.Equal(18.18, line.TaxableItems[1].Amount, 5); // T2 on net + T5
        // T1's base is 180 + 18.18 + 1.8 = 199.98, and 14% of that is 27.9972.
        Assert.Equal(27.9972, line.TaxableItems[0].Amount, 5); // T1 on net + T2 + T5
        Assert.Equal(1.8, line.TaxableItems[3].Amount, 5);   // T4 withheld on net
        // Net 180 plus T1, T2 and T5, with the withheld T4 taken back off: 180 + 27.9972 + 18.18 +
        // 1.8 − 1.8.
        Assert.Equal(226.1772, line.Total, 5);
        Assert.Equal(220, result.TotalAmount);
        // The document-level T1 total is rounded, so 27.9972 becomes 28. The rounded figure feeds
        // the tax total: 28 + 18.18 + 1.8 = 47.98.
        Assert.Equal(28, doc.TaxTotals.Single(t => t.TaxType == "T1").Amount);
        Assert.Equal(47.98, result.TotalTaxAmount, 5);      // T1 + T2 + T5
        Assert.Equal(1.8, result.TotalWithholdingAmount, 5); // T4
    }

    [Fact]
    public void Fixed_amounts_are_kept_when_no_rate_is_given()
    {
        // Sales 50 less the 5 discount gives net 45. T3 and T6 carry fixed amounts with no rate,
        // and T1's 10% is taken on 45 + 2 + 3 = 50, which is 5.
        var line = new InvoiceLine
        {
            Quantity = 1,
            UnitValue = new UnitValue { AmountEgp = 50 },
            Discount = new Discount { Rate = 10, Amount = 5 },
            TaxableItems =
            {
                new TaxableItem { TaxType = "T3", Amount = 2 },
                new TaxableItem { TaxType = "T6", Amount = 3 },
                new TaxableItem { TaxType = "T1", Rate = 10 },
            }
        };

        new TaxCascadeCalculator().CalculateLineTaxes(line);

        Assert.Equal(45, line.NetTotal); // an explicit discount amount wins over the rate
        Assert.Equal(5, line.TaxableItems[2].Amount, 5); // 10% of 45 + 2 + 3
        // 45 net + 2 + 3 + 5 = 55.
        Assert.Equal(55, line.Total, 5);
    }
}

/// <summary>
/// The canonical form quotes each key in upper case and each value as written, repeats an array's
/// name before every element, and drops the signatures member.
/// </summary>
public class EtaCanonicalizerTests
{
    [Fact]
    public void Canonical_string_uppercases_keys_repeats_array_names_and_drops_signatures()
    {
        const string json = "{\"issuer\":{\"name\":\"شركة\",\"id\":\"123\"},\"invoiceLines\":[{\"quantity\":1},{\"quantity\":2.5}],\"flag\":true,\"signatures\":[{\"value\":\"x\"}]}";

        var canonical = new EtaCanonicalizer().Canonicalize(json);

        // Objects inside an array appear as the upper-cased array name followed by their own
        // key/value pairs, and the boolean true is written as the text true.
        Assert.Equal("\"ISSUER\"\"NAME\"\"شركة\"\"ID\"\"123\"\"INVOICELINES\"\"INVOICELINES\"\"QUANTITY\"\"1\"\"INVOICELINES\"\"QUANTITY\"\"2.5\"\"FLAG\"\"true\"", canonical);
    }

    [Fact]
    public void Array_of_plain_values_keeps_each_value_after_the_repeated_name()
    {
        var canonical = new EtaCanonicalizer().Canonicalize("{\"tags\":[\"a\",7]}");

        Assert.Equal("\"TAGS\"\"TAGS\"\"a\"\"TAGS\"\"7\"", canonical);
    }

    [Fact]
    public void Document_is_serialized_without_nulls_and_signatures()
    {
        // Only two fields are set, so the check is that unset members such as payment data never
        // appear.
        var doc = new Document { InternalId = "INV-1", Issuer = new Issuer { Id = "123456789" } };

        var canonical = new EtaCanonicalizer().Canonicalize(doc);

        Assert.Contains("\"INTERNALID\"\"INV-1\"", canonical);
        Assert.DoesNotContain("SIGNATURES", canonical);
        Assert.DoesNotContain("PAYMENT", canonical);
    }
}

public class ReceiptChainingServiceTests
{
    /// <summary>
    /// Starts with a stale Uuid to show that the chaining call overwrites it.
    /// </summary>
    private static Receipt NewReceipt() => new()
    {
        Header = new ReceiptHeader { DateTimeIssued = "2026-01-05T10:00:00Z", ReceiptNumber = "R-1", Uuid = "old" },
        Seller = new ReceiptSeller { Rin = "123456789" },
        TotalAmount = 114
    };

    [Fact]
    public void Uuid_is_the_sha256_of_the_canonical_receipt_chained_to_the_previous_one()
    {
        var receipt = NewReceipt();
        var service = new ReceiptChainingService();

        // The previous UUID is written into the header before hashing, so it becomes part of the
        // hashed content.
        var uuid = service.ComputeAndChainUuid(receipt, "prev-uuid");

        Assert.Equal("prev-uuid", receipt.Header.PreviousUuid);
        Assert.Equal(uuid, receipt.Header.Uuid);
        // Blanking Uuid before recomputing matches what the service hashes: the digest covers the
        // receipt with an empty Uuid, written as lower-case hex.
        receipt.Header.Uuid = "";
        var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(new EtaCanonicalizer().Canonicalize(receipt)))).ToLowerInvariant();
        Assert.Equal(expected, uuid);
        // A different previous UUID alone changes the result, which is what ties each receipt to
        // its predecessor.
        Assert.NotEqual(uuid, service.ComputeAndChainUuid(NewReceipt(), "other-prev"));
    }

    [Theory]
    [InlineData(EtaEnvironment.Production, "http://invoicing.eta.gov.eg/receipts/search/")]
    [InlineData(EtaEnvironment.Preproduction, "http://preprod.invoicing.eta.gov.eg/receipts/search/")]
    public void Qr_link_points_at_the_environment_share_page(EtaEnvironment env, string prefix)
    {
        var receipt = NewReceipt();
        receipt.Header.Uuid = "abc";

        var url = new ReceiptChainingService().GenerateQrCodeUrl(receipt, env);

        // The link is the environment prefix, the UUID, /share/ and the issue time, then a
        // fragment with the total to five decimals and the seller's Rin.
        Assert.Equal(prefix + "abc/share/2026-01-05T10:00:00Z#Total:114.00000,IssuerRIN:123456789", url);
    }
}

public class DocumentValidatorTests
{
    /// <summary>
    /// A business receiver with a nine-digit Id and one priced line is the baseline that each rule
    /// test departs from.
    /// </summary>
    private static Document ValidInvoice() => new()
    {
        InternalId = "INV-1",
        Issuer = new Issuer { Id = "123456789" },
        Receiver = new Receiver { Type = "B", Id = "987654321" },
        InvoiceLines = { new InvoiceLine { ItemCode = "EG-1-1", Quantity = 1, UnitValue = new UnitValue { AmountEgp = 10 } } }
    };

    [Fact]
    public void A_valid_invoice_passes_and_a_zero_quantity_is_reported_by_line()
    {
        Assert.True(new DocumentValidator().ValidateInvoice(ValidInvoice()).IsValid);

        var doc = ValidInvoice();
        doc.InvoiceLines[0].Quantity = 0;
        var result = new DocumentValidator().ValidateInvoice(doc);

        Assert.False(result.IsValid);
        // Exactly one error is raised, and it names the line by its one-based position.
        Assert.Contains("البند رقم 1", Assert.Single(result.Errors));
    }

    [Fact]
    public void Header_receiver_and_export_rules()
    {
        var validator = new DocumentValidator();

        var noHeader = ValidInvoice();
        noHeader.InternalId = "";
        noHeader.Issuer.Id = "12";
        noHeader.Receiver.Id = "";
        noHeader.InvoiceLines.Clear();
        // An empty internal id, a two-digit issuer id, a business receiver without Id and no lines
        // each add one error, four in all.
        Assert.Equal(4, validator.ValidateInvoice(noHeader).Errors.Count);

        var bigPerson = ValidInvoice();
        bigPerson.Receiver = new Receiver { Type = "P", Id = "" };
        bigPerson.TotalAmount = 25000;
        // A person receiver without an Id is refused once the total reaches 25000; below that, a
        // blank Id passes.
        Assert.Single(validator.ValidateInvoice(bigPerson).Errors);

        var smallPerson = ValidInvoice();
        smallPerson.Receiver = new Receiver { Type = "P", Id = "0000" };
        Assert.True(validator.ValidateInvoice(smallPerson).IsValid);
        // A placeholder Id of zeros on a person receiver is cleared to empty by validation rather
        // than rejected.
        Assert.Equal("", smallPerson.Receiver.Id);

        var export = ValidInvoice();
        export.DocumentType = "ei";
        export.Receiver = new Receiver { Type = "B", Id = "" };
        export.InvoiceLines[0].UnitValue.CurrencySold = "USD";
        // On an export document (type ei), the missing business receiver Id raises no error, but a
        // foreign-currency line without an exchange rate does.
        Assert.Contains("سعر الصرف", Assert.Single(validator.ValidateInvoice(export).Errors));
    }
}

public class EtaErrorTranslatorTests
{
    [Fact]
    public void Known_codes_are_translated_with_their_code()
    {
        // The CFPS code is found inside surrounding text and kept in parentheses after the Arabic
        // explanation.
        var text = EtaErrorTranslator.Translate("Error CFPS-00010: duplicate internal id");

        Assert.StartsWith("رقم الفاتورة الداخلي", text);
        Assert.EndsWith("(CFPS-00010)", text);
    }

    [Fact]
    public void Rejections_steps_and_plain_messages_are_extracted()
    {
        var rejected = EtaErrorTranslator.ExtractEtaErrorMessage(
            "خطأ: {\"rejectedDocuments\":[{\"internalId\":\"INV-9\",\"error\":{\"code\":\"CFPS-00047\",\"message\":\"bad\",\"details\":[{\"message\":\"code\",\"target\":\"itemCode\"}]}}]}");
        // For a rejected document, the message is prefixed with its internal id and then describes
        // the item-code problem.
        Assert.StartsWith("الفاتورة (INV-9): كود الصنف", rejected);

        var steps = EtaErrorTranslator.ExtractEtaErrorMessage(
            "{\"validationResults\":{\"validationSteps\":[{\"name\":\"Sig\",\"status\":\"Valid\"},{\"name\":\"Signature\",\"status\":\"Invalid\",\"error\":{\"code\":\"DS4001\",\"message\":\"x\"}}]}}");
        // Only the step with status Invalid is reported; the valid step before it is skipped.
        Assert.EndsWith("(DS4001)", steps);

        // A plain string under error comes back untranslated.
        Assert.Equal("something else", EtaErrorTranslator.ExtractEtaErrorMessage("{\"error\":\"something else\"}"));
        Assert.Contains("وقتاً أطول", EtaErrorTranslator.ExtractEtaErrorMessage("The request timed out"));
        // Null input yields the generic unspecified-error message.
        Assert.Equal("حدث خطأ غير محدد أثناء العملية. يرجى المحاولة لاحقاً.", EtaErrorTranslator.Translate(null));
    }
}

public class PasswordHasherTests
{
    [Fact]
    public void Hash_verifies_only_the_same_password()
    {
        // Comparison is case-sensitive, a salt that is not Base64 yields false instead of
        // throwing, and each hash draws a new salt.
        var (hash, salt) = PasswordHasher.HashPassword("Admin@2026");

        Assert.True(PasswordHasher.VerifyPassword("Admin@2026", hash, salt));
        Assert.False(PasswordHasher.VerifyPassword("admin@2026", hash, salt));
        Assert.False(PasswordHasher.VerifyPassword("Admin@2026", hash, "not base64!"));
        Assert.NotEqual(hash, PasswordHasher.HashPassword("Admin@2026").Hash);
    }
}
