using System;
using System.Collections.Generic;
using System.Linq;
using Eta.Domain.Models;

namespace Eta.Core.Calculators
{
    /// <summary>
    /// Aggregate amounts returned by CalculateDocumentTotals. Every value here is rounded to 2
    /// decimals, while the line amounts behind it keep 5.
    /// </summary>
    public class TaxCalculationResult
    {
        public double TotalSalesAmount { get; set; }
        public double TotalDiscountAmount { get; set; }
        public double NetAmount { get; set; }
        public double TotalTaxAmount { get; set; }
        public double TotalWithholdingAmount { get; set; }
        public double TotalAmount { get; set; }
        public List<TaxTotal> TaxTotals { get; set; } = new();
    }

    public class TaxCascadeCalculator
    {
        /// <summary>
        /// Calculates cascaded line taxes per ETA rules.
        /// T5-T20 (Fees, Stamps, Tourism) are calculated on NetTotal.
        /// T2 (Table Tax) is calculated on NetTotal + T5-T20 sum.
        /// T3 (Resource) is added manual.
        /// T1 (VAT) is calculated on NetTotal + T2 + T3 + T5-T20 sum.
        /// T4 (Withholding) is calculated on NetTotal.
        /// </summary>
        public void CalculateLineTaxes(InvoiceLine line)
        {
            // 1. Calculate basic totals
            line.SalesTotal = Math.Round(line.UnitValue.AmountEgp * line.Quantity, 5);

            // An explicit discount amount takes precedence; the rate is applied only when no
            // amount was given. Example: SalesTotal 200 with Rate 10 gives Amount 20.
            if (line.Discount.Rate > 0 && line.Discount.Amount == 0)
            {
                line.Discount.Amount = Math.Round((line.SalesTotal * line.Discount.Rate) / 100.0, 5);
            }

            line.NetTotal = Math.Round(line.SalesTotal - line.Discount.Amount, 5);

            // 2. Cascading taxes
            double totalCascadedFees = 0;
            double totalWithholding = 0;
            double stampDutyAmount = 0;

            // First, calculate fees and stamp duties (T5-T20)
            foreach (var taxItem in line.TaxableItems)
            {
                // Fees and stamp duties (T5 to T20) are summed first because both the T2 base and
                // the T1 base include that sum.
                if (taxItem.TaxType is "T5" or "T6" or "T7" or "T8" or "T9" or "T10" or "T20" or
                    "T11" or "T12" or "T13" or "T14" or "T15" or "T16" or "T17" or "T18" or "T19")
                {
                    // A zero rate keeps any fixed amount already on the item, and that amount
                    // still feeds both sums below.
                    if (taxItem.Rate > 0)
                    {
                        taxItem.Amount = Math.Round((taxItem.Rate * line.NetTotal) / 100.0, 5);
                    }
                    stampDutyAmount += taxItem.Amount;
                    totalCascadedFees += taxItem.Amount;
                }
            }

            // Then calculate Table Tax (T2) and Resource Tax (T3)
            double t2t3Total = 0;
            foreach (var taxItem in line.TaxableItems)
            {
                if (taxItem.TaxType == "T2")
                {
                    // Example: NetTotal 1000 with T5 fees of 20 and a T2 rate of 10 gives a T2
                    // amount of 102.
                    double baseForT2 = line.NetTotal + stampDutyAmount;
                    taxItem.Amount = Math.Round((taxItem.Rate * baseForT2) / 100.0, 5);
                    t2t3Total += taxItem.Amount;
                    totalCascadedFees += taxItem.Amount;
                }
                else if (taxItem.TaxType == "T3")
                {
                    // Resource tax is typically a fixed amount given by the user
                    t2t3Total += taxItem.Amount;
                    totalCascadedFees += taxItem.Amount;
                }
            }

            // Calculate VAT (T1) in a second pass so it is cascaded on (NetTotal + T2/T3 + T5-T20)
            foreach (var taxItem in line.TaxableItems)
            {
                if (taxItem.TaxType == "T1")
                {
                    // Continuing the example with no T3: T1 at 14 on 1000 + 102 + 20 = 1122 gives
                    // 157.08.
                    double baseForT1 = line.NetTotal + t2t3Total + stampDutyAmount;
                    taxItem.Amount = Math.Round((taxItem.Rate * baseForT1) / 100.0, 5);
                    totalCascadedFees += taxItem.Amount;
                }
            }

            // Calculate Withholding Tax (T4) [Subtracted from line total]
            foreach (var taxItem in line.TaxableItems)
            {
                if (taxItem.TaxType == "T4")
                {
                    // Withholding uses the plain NetTotal, not the cascaded base, and is
                    // subtracted from the line total.
                    taxItem.Amount = Math.Round((taxItem.Rate * line.NetTotal) / 100.0, 5);
                    totalWithholding += taxItem.Amount;
                }
            }

            // Calculate final line total including all cascaded taxes and fees and subtracting Withholding
            line.Total = Math.Round(line.NetTotal + totalCascadedFees - totalWithholding, 5);
        }

        /// <summary>
        /// Recomputes every line in place, which overwrites its totals and tax amounts, before
        /// summing. Lines stay at 5 decimals and only the document sums are rounded to 2.
        /// </summary>
        public TaxCalculationResult CalculateDocumentTotals(Document doc)
        {
            double totalSales = 0;
            double totalDiscount = 0;
            double totalNet = 0;
            double totalGrandTotal = 0;

            var cumulativeTaxes = new Dictionary<string, double>();

            foreach (var line in doc.InvoiceLines)
            {
                // Recalculate each line to ensure perfect cascading
                CalculateLineTaxes(line);

                totalSales += line.SalesTotal;
                totalDiscount += line.Discount.Amount;
                totalNet += line.NetTotal;
                totalGrandTotal += line.Total;

                // Aggregate tax types
                foreach (var tax in line.TaxableItems)
                {
                    // Amounts are grouped by the exact TaxType string, so types that differ only
                    // in case or spacing form separate totals.
                    if (!cumulativeTaxes.ContainsKey(tax.TaxType))
                    {
                        cumulativeTaxes[tax.TaxType] = 0;
                    }
                    cumulativeTaxes[tax.TaxType] += tax.Amount;
                }
            }

            // Document level extra discount (if any)
            doc.TotalSalesAmount = Math.Round(totalSales, 2);
            doc.TotalDiscountAmount = Math.Round(totalDiscount, 2);
            doc.NetAmount = Math.Round(totalNet, 2);
            // The extra discount is taken off after the line totals are summed. It lowers
            // TotalAmount but leaves NetAmount and every tax unchanged.
            doc.TotalAmount = Math.Round(totalGrandTotal - doc.ExtraDiscountAmount, 2);

            doc.TaxTotals = cumulativeTaxes
                .Select(kv => new TaxTotal { TaxType = kv.Key, Amount = Math.Round(kv.Value, 2) })
                .ToList();

            // TotalTaxAmount covers every type except T4, which is reported on its own. Both
            // figures sum per-type totals that are already rounded.
            return new TaxCalculationResult
            {
                TotalSalesAmount = doc.TotalSalesAmount,
                TotalDiscountAmount = doc.TotalDiscountAmount,
                NetAmount = doc.NetAmount,
                TotalTaxAmount = Math.Round(doc.TaxTotals.Where(t => t.TaxType != "T4").Sum(t => t.Amount), 2),
                TotalWithholdingAmount = Math.Round(doc.TaxTotals.Where(t => t.TaxType == "T4").Sum(t => t.Amount), 2),
                TotalAmount = doc.TotalAmount,
                TaxTotals = doc.TaxTotals
            };
        }
    }
}
