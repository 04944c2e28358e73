/*
 * Checks an invoice Document before submission. Every failed rule becomes an Arabic message in one
 * ValidationResult, instead of stopping at the first failure. Header, issuer and receiver rules
 * run first, then each line in order. The check is not read-only: for individual receivers under
 * the threshold it may blank Receiver.Id. It also reads doc.TotalAmount as already set, for
 * example by TaxCascadeCalculator.CalculateDocumentTotals.
 */
using System;
using System.Linq;
using Eta.Domain.Models;

namespace Eta.Core.Validation
{
    public class DocumentValidator
    {
        public ValidationResult ValidateInvoice(Document doc)
        {
            var result = new ValidationResult();

            // 1. Validate Header
            if (string.IsNullOrWhiteSpace(doc.InternalId))
            {
                result.AddError("رقم الفاتورة الداخلي (Internal ID) مطلوب ولا يمكن أن يكون فارغاً.");
            }

            // 2. Validate Issuer Tax Registration (RIN)
            if (string.IsNullOrWhiteSpace(doc.Issuer.Id) || doc.Issuer.Id.Length != 9)
            {
                // Only the length is checked here, so any nine characters pass, digits or not.
                result.AddError("رقم التسجيل الضريبي للشركة المصدرة يجب أن يتكون من 9 أرقام.");
            }

            // Export invoices are recognised by either type code, in any letter case. They skip
            // the B2B receiver check and get the exchange-rate check on each line.
            bool isExportInvoice = string.Equals(doc.DocumentType, "ei", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(doc.DocumentType, "EX-Invoice", StringComparison.OrdinalIgnoreCase);

            // 3. Validate Receiver Tax Registration (Business / RIN) - ONLY for B2B
            if (doc.Receiver.Type == "B" && !isExportInvoice)
            {
                if (string.IsNullOrWhiteSpace(doc.Receiver.Id) || doc.Receiver.Id.Length != 9)
                {
                    result.AddError("رقم التسجيل الضريبي لعميل الشركات (B2B) مطلوب ويجب أن يتكون من 9 أرقام.");
                }
            }

            // 3.1 Smart National ID (NID) Validation for Individuals (Mandatory >= 25,000 EGP, Optional < 25,000 EGP)
            if (doc.Receiver.Type == "P") // Individual
            {
                // The bound is inclusive: a total of 25000 needs a 14-character ID, while 24999.99
                // takes the optional branch.
                if (doc.TotalAmount >= 25000)
                {
                    if (string.IsNullOrWhiteSpace(doc.Receiver.Id) || doc.Receiver.Id.Length != 14)
                    {
                        result.AddError("الرقم القومي للمشتري (14 رقماً) إلزامي للفواتير التي تبلغ 25,000 جنيه فأكثر وفقاً لتعليمات مصلحة الضرائب المصرية.");
                    }
                }
                else
                {
                    // For invoices under 25,000 EGP, NID is optional.
                    // An empty, all-zero or malformed ID is cleared.
                    if (string.IsNullOrWhiteSpace(doc.Receiver.Id) || doc.Receiver.Id.All(c => c == '0' || char.IsWhiteSpace(c)) || doc.Receiver.Id.Length != 14)
                    {
                        // A short, long, blank or all-zero ID such as fourteen zeros is dropped
                        // silently, so no error is raised below the threshold.
                        doc.Receiver.Id = "";
                    }
                }
            }

            // 4. Validate Invoice Lines
            if (doc.InvoiceLines.Count == 0)
            {
                result.AddError("يجب أن تحتوي الفاتورة على بند واحد على الأقل.");
            }

            // The index counts from 1 so that messages match the line numbers users see.
            foreach (var (line, index) in doc.InvoiceLines.Select((l, i) => (l, i + 1)))
            {
                if (string.IsNullOrWhiteSpace(line.ItemCode))
                {
                    result.AddError($"البند رقم {index}: كود الصنف مطلوب (EGS أو GS1).");
                }

                // Zero and negative quantities are rejected alike, and the unit value follows the
                // same rule.
                if (line.Quantity <= 0)
                {
                    result.AddError($"البند رقم {index}: الكمية يجب أن تكون أكبر من صفر.");
                }

                if (line.UnitValue.AmountEgp <= 0)
                {
                    result.AddError($"البند رقم {index}: سعر الوحدة يجب أن يكون أكبر من صفر.");
                }

                // Strict Export Invoice validation for Foreign Currency
                if (isExportInvoice)
                {
                    // A null CurrencySold does not equal EGP, so it also demands a positive
                    // exchange rate.
                    if (!string.Equals(line.UnitValue.CurrencySold, "EGP", StringComparison.OrdinalIgnoreCase) &&
                        (line.UnitValue.CurrencyExchangeRate == null || line.UnitValue.CurrencyExchangeRate <= 0))
                    {
                        result.AddError($"البند رقم {index}: سعر الصرف (Exchange Rate) مطلوب للعملات الأجنبية في فاتورة التصدير.");
                    }
                }
            }

            return result;
        }
    }
}
