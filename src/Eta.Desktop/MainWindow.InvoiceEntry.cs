/*
 * Runs the invoice entry tab: picking a product, previewing one line's tax live, building invoice
 * lines, and keeping the running totals under the grid up to date. The search box narrows the
 * product combo, and choosing a product fills in its price, tax type and rate, which feed the live
 * preview. Add, Excel import, clear and new-invoice all change the shared `_currentInvoiceLines`
 * list, and each then calls RecalculateInvoiceTotals so the totals match the list. Saving a draft
 * serialises the document left in `_lastConstructedDoc` after BuildCurrentDocument runs, stores it
 * with status "Draft" and resets the form for the next invoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Eta.Core.Calculators;
using Eta.Core.Validation;
using Eta.Domain.Models;
using Eta.Infrastructure.Excel;
using Eta.Infrastructure.Persistence;
using Eta.Desktop.UI;
using QRCoder;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reloads every product from the database on each keystroke, sorted by Arabic description,
        /// then matches the lower-cased query as a substring of the Arabic or English description,
        /// item code or row code.
        /// </summary>
        private void TxtSearchInvoiceProduct_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text can change while the window is still being built, before `_isInitialized` is
            // set or `_db` exists, so filtering is skipped then.
            if (!_isInitialized || _db == null) return;
            try
            {
                var query = TxtSearchInvoiceProduct?.Text?.Trim().ToLowerInvariant() ?? "";
                var allProducts = _db.Products.OrderBy(p => p.DescriptionArabic).ToList();

                // An empty or blank query puts back the full list and leaves the current selection
                // as it is.
                if (string.IsNullOrWhiteSpace(query))
                {
                    CmbInvoiceProducts.ItemsSource = allProducts;
                }
                else
                {
                    var filtered = allProducts.Where(p =>
                        (p.DescriptionArabic ?? "").ToLowerInvariant().Contains(query) ||
                        (p.DescriptionEnglish ?? "").ToLowerInvariant().Contains(query) ||
                        (p.ItemCode ?? "").ToLowerInvariant().Contains(query) ||
                        (p.RowCode ?? "").ToLowerInvariant().Contains(query)
                    ).ToList();
                    CmbInvoiceProducts.ItemsSource = filtered;

                    // Selecting the first match raises CmbInvoiceProducts_SelectionChanged, which
                    // fills in that product's price and tax fields. No match leaves the combo
                    // empty and changes nothing.
                    if (filtered.Any())
                    {
                        CmbInvoiceProducts.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"خطأ أثناء البحث في قائمة الأصناف: {EtaErrorTranslator.Translate(ex.Message)}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the chosen product's defaults into the entry fields and then refreshes the
        /// preview.
        /// </summary>
        private void CmbInvoiceProducts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized || CmbInvoiceProducts == null) return;
            if (CmbInvoiceProducts.SelectedItem is Product selectedProd)
            {
                // جلب السعر الافتراضي من الصنف
                if (TxtInvoiceUnitPrice != null && selectedProd.Price > 0)
                {
                    // The price is only copied when it is positive, so a product priced at zero
                    // keeps whatever price is already typed.
                    TxtInvoiceUnitPrice.Text = selectedProd.Price.ToString("F2");
                }

                // تحديث نوع الضريبة والنسبة في القائمة المنسدلة لتطابق الصنف
                if (CmbInvoiceTaxType != null)
                {
                    // Setting SelectedIndex raises CmbInvoiceTaxType_SelectionChanged, which
                    // writes that type's default rate. This must happen before the rate is set
                    // below, or the default would overwrite the product's own rate.
                    if (selectedProd.TaxType == "T2")
                        CmbInvoiceTaxType.SelectedIndex = 1; // جدول (Tbl01)
                    else if (selectedProd.TaxType == "T4")
                        CmbInvoiceTaxType.SelectedIndex = 2; // ملاهي (W001)
                    else if (selectedProd.TaxType == "T1" && selectedProd.TaxRate == 0)
                        CmbInvoiceTaxType.SelectedIndex = 3; // معفى (V001)
                    else
                        CmbInvoiceTaxType.SelectedIndex = 0; // ضريبة ق.م (V009)
                }

                if (TxtInvoiceTaxRate != null)
                {
                    // A positive product rate wins, shown without trailing zeros (14.00 becomes
                    // "14"). A T1 product with rate 0 gets "0". Any other product without a
                    // positive rate gets "14".
                    TxtInvoiceTaxRate.Text = selectedProd.TaxRate > 0 ? selectedProd.TaxRate.ToString("0.##") : (selectedProd.TaxType == "T1" && selectedProd.TaxRate == 0 ? "0" : "14");
                }

                UpdateLiveInvoiceTaxPreview();
            }
        }

        /// <summary>
        /// Puts in the default rate for the chosen tax type. The user can still type a different
        /// rate afterwards, and BtnAddInvoiceLine_Click reads that typed rate except for the exempt
        /// type.
        /// </summary>
        private void CmbInvoiceTaxType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized || TxtInvoiceTaxRate == null || CmbInvoiceTaxType == null) return;

            switch (CmbInvoiceTaxType.SelectedIndex)
            {
                case 0: // ضريبة ق.م
                    TxtInvoiceTaxRate.Text = "14";
                    break;
                case 1: // ضريبة جدول
                    TxtInvoiceTaxRate.Text = "5";
                    break;
                case 2: // أ.ت.ص (Withholding)
                    TxtInvoiceTaxRate.Text = "1";
                    break;
                case 3: // معفى
                    TxtInvoiceTaxRate.Text = "0";
                    break;
            }
            UpdateLiveInvoiceTaxPreview();
        }

        /// <summary>
        /// Has no `_isInitialized` check; the null checks inside UpdateLiveInvoiceTaxPreview are
        /// what guard it.
        /// </summary>
        private void TxtInvoiceInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLiveInvoiceTaxPreview();
        }

        /// <summary>
        /// Shows a one-line summary of the line being typed. It never changes
        /// `_currentInvoiceLines` or the totals.
        /// </summary>
        private void UpdateLiveInvoiceTaxPreview()
        {
            if (TxtInvoiceLineLivePreview == null || TxtInvoiceQty == null || TxtInvoiceUnitPrice == null || TxtInvoiceDiscount == null || TxtInvoiceTaxRate == null || CmbInvoiceTaxType == null)
                return;

            // Bad or out-of-range input falls back instead of raising an error: quantity to 1, and
            // price, discount and rate to 0.
            if (!double.TryParse(TxtInvoiceQty.Text, out double qty) || qty <= 0) qty = 1.0;
            if (!double.TryParse(TxtInvoiceUnitPrice.Text, out double unitPrice) || unitPrice < 0) unitPrice = 0.0;
            if (!double.TryParse(TxtInvoiceDiscount.Text, out double itemDiscount) || itemDiscount < 0) itemDiscount = 0.0;
            if (!double.TryParse(TxtInvoiceTaxRate.Text, out double taxRate) || taxRate < 0) taxRate = 0.0;

            // الحساب المباشر الحي
            double totalPrice = Math.Round(qty * unitPrice, 2);
            // The discount is a fixed amount, not a percentage, and the net amount is clamped at
            // zero. Example: qty 2 × 50.005 rounds to 100.01; minus a discount of 10 gives 90.01.
            double netAmount = Math.Max(0.0, totalPrice - itemDiscount);

            if (CmbInvoiceTaxType.SelectedIndex == 2) // أ.ت.ص (Withholding)
            {
                // Withholding is subtracted, not added. Example: 1% of 90.01 is 0.9001, which
                // rounds to 0.90, so the final total is 89.11.
                double withholdingTax = Math.Round(taxRate * netAmount / 100.0, 2);
                double total = Math.Round(netAmount - withholdingTax, 2);
                TxtInvoiceLineLivePreview.Text = $"💡 الصافي: {netAmount:N2} EGP | خصم أ.ت.ص: -{withholdingTax:N2} EGP ({taxRate:0.##}%) | الإجمالي النهائي: {total:N2} EGP";
            }
            else if (CmbInvoiceTaxType.SelectedIndex == 3) // معفى
            {
                TxtInvoiceLineLivePreview.Text = $"💡 الصافي: {netAmount:N2} EGP | ضريبة القيمة المضافة: 0.00 EGP (معفى 0%) | الإجمالي النهائي: {netAmount:N2} EGP";
            }
            else // ضريبة ق.م أو ضريبة جدول
            {
                // Example: 14% of 90.01 is 12.6014, which rounds to 12.60, so the final total is
                // 102.61. The same formula is used for the table tax.
                double taxVat = Math.Round(taxRate * netAmount / 100.0, 2);
                double total = Math.Round(netAmount + taxVat, 2);
                string taxName = CmbInvoiceTaxType.SelectedIndex == 1 ? "ضريبة جدول" : "ضريبة ق.م";
                TxtInvoiceLineLivePreview.Text = $"💡 الصافي: {netAmount:N2} EGP | {taxName}: {taxVat:N2} EGP ({taxRate:0.##}%) | الإجمالي النهائي: {total:N2} EGP";
            }
        }

        /// <summary>
        /// Turns the entry fields into an InvoiceLine, lets `_taxCalc` compute its taxes, appends
        /// it to `_currentInvoiceLines` and refreshes the totals.
        /// </summary>
        private void BtnAddInvoiceLine_Click(object sender, RoutedEventArgs e)
        {
            var selectedProd = CmbInvoiceProducts.SelectedItem as Product;
            if (selectedProd == null)
            {
                AppMessageBox.Show("يرجى اختيار صنف أولاً من القائمة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!double.TryParse(TxtInvoiceQty.Text, out double qty) || qty <= 0) qty = 1.0;
            // This differs from the preview: a missing, zero or negative unit price falls back to
            // the product's stored price rather than 0.
            if (!double.TryParse(TxtInvoiceUnitPrice.Text, out double unitPrice) || unitPrice <= 0) unitPrice = selectedProd.Price;
            if (!double.TryParse(TxtInvoiceDiscount.Text, out double discount) || discount < 0) discount = 0.0;

            // تحديد نوع ومعدل الضريبة على مستوى البند
            string taxType = "T1", subType = "V009";
            // The combo's indexes map to tax types as follows: 0 is T1/V009 at default 14, 1 is
            // T2/Tbl01 at 5, 2 is T4/W001 at 1, and 3 is T1/V001 forced to 0. Any other index
            // falls to the else branch, which uses the T1/V009 defaults.
            double taxRate = 14.0;

            if (CmbInvoiceTaxType.SelectedIndex == 1)
            {
                taxType = "T2"; subType = "Tbl01";
                if (!double.TryParse(TxtInvoiceTaxRate.Text, out taxRate) || taxRate < 0) taxRate = 5.0;
            }
            else if (CmbInvoiceTaxType.SelectedIndex == 2)
            {
                taxType = "T4"; subType = "W001";
                if (!double.TryParse(TxtInvoiceTaxRate.Text, out taxRate) || taxRate < 0) taxRate = 1.0;
            }
            else if (CmbInvoiceTaxType.SelectedIndex == 3)
            {
                taxType = "T1"; subType = "V001";
                taxRate = 0.0;
            }
            else
            {
                taxType = "T1"; subType = "V009";
                if (!double.TryParse(TxtInvoiceTaxRate.Text, out taxRate) || taxRate < 0) taxRate = 14.0;
            }

            // منطق العملة الأجنبية (مطابق لبند الاستلام بالضبط)
            bool isExportInv = CmbDocType?.SelectedIndex == 3;
            string currency = "EGP";
            double exRateInv = 1.0;
            double amountEgp = unitPrice;

            if (isExportInv)
            {
                // The currency code is the first space-separated word of the selected combo item's
                // text, so an item reading "USD Dollar" gives "USD". If nothing is selected, "USD"
                // is used.
                currency = (CmbExportCurrency?.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Split(' ')[0] ?? "USD";
                // A missing or non-positive exchange rate leaves the rate at 1.0.
                if (double.TryParse(TxtExportExchangeRate?.Text, out double ex) && ex > 0) exRateInv = ex;
                // Example: a unit price of 10 in the sold currency at a rate of 48.5 gives an EGP
                // amount of 485.00000, rounded to five places.
                amountEgp = Math.Round(unitPrice * exRateInv, 5);
            }

            // The discount check below compares amounts in the sold currency, before any
            // conversion to EGP.
            double totalPriceLine = qty * unitPrice;
            if (discount > totalPriceLine)
            {
                AppMessageBox.Show("قيمة الخصم لا يمكن أن تتجاوز إجمالي سعر البند.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // بناء البند بالهيكل المعتمد والموحد
            var newLine = new InvoiceLine
            {
                ItemCode = selectedProd.ItemCode,
                ItemType = selectedProd.ItemCodeType,
                Description = selectedProd.DescriptionArabic,
                UnitType = selectedProd.UnitCode,
                Quantity = qty,
                UnitValue = new UnitValue
                {
                    AmountEgp = amountEgp,
                    AmountSold = isExportInv ? unitPrice : null,
                    CurrencyExchangeRate = isExportInv ? exRateInv : null,
                    CurrencySold = currency
                },
                Discount = new Discount
                {
                    Amount = isExportInv ? Math.Round(discount * exRateInv, 5) : discount,
                    Rate = (totalPriceLine > 0) ? Math.Round(discount / totalPriceLine * 100.0, 2) : 0.0
                },
                TaxableItems = new List<TaxableItem>
                {
                    new TaxableItem { TaxType = taxType, SubType = subType, Rate = taxRate }
                }
            };

            // The line must be passed through `_taxCalc` before it is added, because
            // RecalculateInvoiceTotals only sums lines as they are stored in the list.
            _taxCalc.CalculateLineTaxes(newLine);
            _currentInvoiceLines.Add(newLine);

            RecalculateInvoiceTotals();
        }

        /// <summary>
        /// Removes every line but leaves the entry fields, the extra discount and the invoice id
        /// unchanged.
        /// </summary>
        private void BtnClearInvoiceLines_Click(object sender, RoutedEventArgs e)
        {
            _currentInvoiceLines.Clear();
            RecalculateInvoiceTotals();
        }

        private void TxtInvoiceExtraDiscount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            RecalculateInvoiceTotals();
        }

        // تحديث حي موحد لإجماليات الفاتورة تحت الجدول
        private void RecalculateInvoiceTotals()
        {
            // Quietly does nothing until the window is ready, so early TextChanged events cannot
            // touch controls or services that are not yet set.
            if (!_isInitialized || _taxCalc == null || _currentInvoiceLines == null) return;
            if (TxtInvNetTotal == null || TxtInvDiscountTotal == null || TxtInvVatTotal == null || TxtInvGrandTotal == null) return;

            double extraDisc = 0.0;
            // Only a positive, parseable extra discount is used; anything else counts as zero.
            if (TxtInvoiceExtraDiscount != null && double.TryParse(TxtInvoiceExtraDiscount.Text, out double d) && d > 0)
            {
                extraDisc = d;
            }

            // A temporary Document holding a copy of the lines is built only so `_taxCalc` can
            // compute totals. It is never stored.
            var previewDoc = new Document
            {
                InvoiceLines = _currentInvoiceLines.ToList(),
                ExtraDiscountAmount = extraDisc
            };

            var totals = _taxCalc.CalculateDocumentTotals(previewDoc);

            // عرض المجاميع مع التحويل الحي إلى العملة الأجنبية إذا كان نشطاً
            bool isExport = CmbDocType?.SelectedIndex == 3;
            string currency = (CmbExportCurrency?.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Split(' ')[0] ?? "USD";
            // A missing, unparseable or non-positive exchange rate becomes 1.0. With rate 1.0, the
            // figures in brackets equal the EGP figures.
            double rate = double.TryParse(TxtExportExchangeRate?.Text, out double parsedRate) && parsedRate > 0 ? parsedRate : 1.0;

            if (isExport && rate > 0)
            {
                // The EGP totals are converted back by dividing by the rate. Example: a net of 970
                // EGP at a rate of 48.5 shows as 20.00 in the foreign currency.
                double netInCurr = totals.NetAmount / rate;
                double grandInCurr = totals.TotalAmount / rate;
                TxtInvNetTotal.Text = $"{totals.NetAmount:F2} EGP ({netInCurr:F2} {currency})";
                TxtInvDiscountTotal.Text = $"{totals.TotalDiscountAmount:F2} EGP";
                // The VAT box shows only the first T1 entry in the tax totals. Table and
                // withholding totals are not shown in any field here.
                var vatTaxT = totals.TaxTotals?.FirstOrDefault(t => t.TaxType == "T1");
                double vatTaxTotal = vatTaxT?.Amount ?? 0.0;
                TxtInvVatTotal.Text = $"{vatTaxTotal:F2} EGP";
                TxtInvGrandTotal.Text = $"{totals.TotalAmount:F2} EGP ({grandInCurr:F2} {currency})";
            }
            else
            {
                TxtInvNetTotal.Text = $"{totals.NetAmount:F2} EGP";
                TxtInvDiscountTotal.Text = $"{totals.TotalDiscountAmount:F2} EGP";
                var vatTaxT = totals.TaxTotals?.FirstOrDefault(t => t.TaxType == "T1");
                double vatTaxTotal = vatTaxT?.Amount ?? 0.0;
                TxtInvVatTotal.Text = $"{vatTaxTotal:F2} EGP";
                TxtInvGrandTotal.Text = $"{totals.TotalAmount:F2} EGP";
            }
        }

        // --- فاتورة جديدة ---
        private void BtnNewInvoice_Click(object sender, RoutedEventArgs e)
        {
            _currentInvoiceLines.Clear();
            _lastConstructedDoc = null;

            if (TxtInvoiceInternalId != null)
                TxtInvoiceInternalId.Text = $"INV-{DateTime.Now:yyyyMMddHHmmss}";
            if (DpInvoiceDate != null)
                DpInvoiceDate.SelectedDate = DateTime.Today;
            if (CmbCustomers != null && CmbCustomers.Items.Count > 0)
                CmbCustomers.SelectedIndex = 0;
            if (TxtInvoiceQty != null)
                TxtInvoiceQty.Text = "1";
            if (TxtInvoiceUnitPrice != null)
                TxtInvoiceUnitPrice.Text = "0.00";
            if (TxtInvoiceDiscount != null)
                TxtInvoiceDiscount.Text = "0.00";
            // Changing this text also triggers TxtInvoiceExtraDiscount_TextChanged. The explicit
            // recalculation below still covers the case where the text was already "0.00" and no
            // event fires.
            if (TxtInvoiceExtraDiscount != null)
                TxtInvoiceExtraDiscount.Text = "0.00";
            if (TxtSearchInvoiceProduct != null)
                TxtSearchInvoiceProduct.Text = "";

            RecalculateInvoiceTotals();
        }

        // --- تنزيل نموذج الإكسيل واستيراده ---
        private void BtnDownloadInvoiceTemplate_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new SaveFileDialog
            {
                FileName = "نموذج_استيراد_الفواتير_Aspect.xlsx",
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                Title = "حفظ نموذج إكسيل لاستيراد الفواتير"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The template is written to whatever path the user picked; any failure is
                    // translated and shown instead of being thrown.
                    _excelTemplateService.GenerateInvoiceTemplate(saveFileDialog.FileName);
                    AppMessageBox.Show($"تم تنزيل النموذج المعتمد بنجاح في:\n{saveFileDialog.FileName}\n\nيمكنك ملء البنود ثم استخدام زر 'استيراد بنود من إكسيل'.", "تم التنزيل", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show($"تعذر حفظ النموذج: {EtaErrorTranslator.Translate(ex.Message)}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Reads invoice lines from a workbook and shows them in ExcelReviewWindow. Only after the
        /// user confirms are the valid rows added to the current invoice.
        /// </summary>
        private void BtnImportInvoiceExcel_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                Title = "اختر ملف إكسيل لبنود الفاتورة"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    var importResult = _excelImportService.ImportInvoiceLines(openFileDialog.FileName);
                    // A file with no rows stops here without opening the review window.
                    if (importResult.TotalRows == 0)
                    {
                        AppMessageBox.Show("الملف المختار فارغ أو لا يحتوي على بنود في الجدول.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    var reviewWindow = new ExcelReviewWindow(importResult) { Owner = this };
                    // The window must both close with a true result and report IsConfirmed;
                    // cancelling adds nothing.
                    if (reviewWindow.ShowDialog() == true && reviewWindow.IsConfirmed)
                    {
                        int importedCount = 0;
                        // Rows that are invalid or have no parsed item are skipped. Imported lines
                        // are added after the existing lines and do not replace them.
                        foreach (var row in importResult.Rows.Where(r => r.IsValid && r.ParsedItem != null))
                        {
                            _currentInvoiceLines.Add(row.ParsedItem!);
                            importedCount++;
                        }
                        RecalculateInvoiceTotals();
                        AppMessageBox.Show($"تم استيراد {importedCount} بند بنجاح وإضافتها للفاتورة الحالية!", "نجاح الاستيراد", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show($"خطأ أثناء قراءة ملف الإكسيل:\n{EtaErrorTranslator.Translate(ex.Message)}", "خطأ في الاستيراد", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // --- حفظ المسودة المحلية ---
        private async void BtnSaveInvoiceDraft_Click(object sender, RoutedEventArgs e)
        {
            if (!_currentInvoiceLines.Any())
            {
                AppMessageBox.Show("يرجى إضافة بنود للفاتورة قبل الحفظ كمسودة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // BuildCurrentDocument runs outside the try block. Everything after it reads the
            // document left in `_lastConstructedDoc`.
            BuildCurrentDocument();

            // حفظ النسخة المعتمدة فقط في الأرشيف المحلي
            try
            {
                string jsonStr = JsonSerializer.Serialize(_lastConstructedDoc);
                // Uuid and SubmissionId are empty because the document has not been submitted yet.
                // Status "Draft" marks it as waiting to be sent.
                var dbDoc = new StoredDocument
                {
                    Uuid = "",
                    SubmissionId = "",
                    InternalId = _lastConstructedDoc.InternalId,
                    DocumentType = _lastConstructedDoc.DocumentType,
                    DateTimeIssued = DateTime.Parse(_lastConstructedDoc.DateTimeIssued),
                    IssuerId = _lastConstructedDoc.Issuer.Id,
                    IssuerName = _lastConstructedDoc.Issuer.Name,
                    ReceiverId = _lastConstructedDoc.Receiver.Id,
                    ReceiverName = _lastConstructedDoc.Receiver.Name,
                    TotalSales = _lastConstructedDoc.TotalSalesAmount,
                    NetAmount = _lastConstructedDoc.NetAmount,
                    TotalAmount = _lastConstructedDoc.TotalAmount,
                    Status = "Draft",
                    RawJson = jsonStr
                };

                _db.Documents.Add(dbDoc);
                await _db.SaveChangesAsync();

                AppMessageBox.Show($"تم حفظ الفاتورة ({_lastConstructedDoc.InternalId}) كمسودة معلقة بنجاح!\nيمكنك إرسالها لاحقاً بشكل فردي أو جماعي (Bulk Send).", "تم الحفظ كمسودة", MessageBoxButton.OK, MessageBoxImage.Information);

                // The form is only reset after a successful save. Both the invoice and the receipt
                // ids are given new timestamp values, and the lists and dashboard are refreshed to
                // show the new draft.
                _currentInvoiceLines.Clear();
                TxtInvoiceInternalId.Text = $"INV-{DateTime.Now:yyyyMMddHHmmss}";
                TxtReceiptInternalId.Text = $"REC-{DateTime.Now:yyyyMMddHHmmss}";
                RecalculateInvoiceTotals();
                RefreshSentInvoicesList();
                UpdateDashboardStats();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"تعذر حفظ المسودة: {EtaErrorTranslator.Translate(ex.Message)}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
