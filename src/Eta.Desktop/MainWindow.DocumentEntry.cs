/*
 * Event handlers for the main window's invoice-entry and receipt-entry tabs. BuildCurrentDocument
 * turns the on-screen invoice into _lastConstructedDoc and then runs the tax calculator on it.
 * That invoice state is _currentInvoiceLines, the document-type combo, the selected customer and
 * the first branch row. The print and sign handlers call BuildCurrentDocument first, then pass
 * that shared field to the print service or to the canonicalizer and signer. Receipt handlers
 * filter the customer and product combos and keep a live per-line tax preview in step with the
 * inputs. They append each computed ReceiptItemData to _currentReceiptLines, after which
 * UpdateReceiptSummary refreshes the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Eta.Infrastructure.Persistence;
using Eta.Infrastructure.Excel;
using Eta.Infrastructure.HardwareToken;
using Eta.Domain.Models;
using Eta.Core.Calculators;
using Eta.Core.Canonicalization;
using System.Collections.ObjectModel;
using Eta.Desktop.UI;

using Eta.Core.Validation;
using System.Net.Http;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Prints the invoice currently on screen. It refuses an empty line list, rebuilds
        /// _lastConstructedDoc from the form, and hands it with the first branch row to the print
        /// service.
        /// </summary>
        private void BtnPrintInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (!_currentInvoiceLines.Any())
            {
                AppMessageBox.Show("يرجى إضافة بنود للفاتورة أولاً لمعاينتها وطباعتها، أو اختيار فاتورة مسجلة من سجل المعاملات.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // إعادة بناء نسخة مؤقتة من الفاتورة الحالية لطباعتها
            BuildCurrentDocument();
            // The first branch row supplies the company details. With no branch row an empty
            // Branch is passed, so printing still goes ahead.
            Branch companyBranch = _db.Branches.FirstOrDefault() ?? new Branch();

            try
            {
                // The null-forgiving operator relies on BuildCurrentDocument having just assigned
                // the field. Only a true result shows the success message; a false result shows
                // nothing.
                bool success = _printService.PrintInvoice(_lastConstructedDoc!, companyBranch);
                if (success)
                {
                    AppMessageBox.Show("تم إرسال الفاتورة الضريبية إلى أمر الطباعة بنجاح.", "طباعة", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // The exception message is passed through EtaErrorTranslator before display, the
                // same pattern the other handlers here use.
                AppMessageBox.Show("خطأ أثناء إعداد الطباعة:\n" + EtaErrorTranslator.Translate(ex.Message), "خطأ طباعة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: license state, non-empty lines, then branch PIN. Only after
        /// all three pass is the document built, canonicalized and signed.
        /// </summary>
        private void BtnSignToken_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckAndApplyLicenseState(false))
            {
                AppMessageBox.Show("لا يمكن التوقيع الإلكتروني: ترخيص المنظومة موقوف أو غير مفعّل على هذا الجهاز.", "تنبيه أمني", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!_currentInvoiceLines.Any())
            {
                AppMessageBox.Show("يرجى إضافة بنود للفاتورة أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The token PIN comes from the first branch row. A missing row and a blank PIN both
            // produce the same prompt to fill in settings.
            var branch = _db.Branches.FirstOrDefault();
            if (branch == null || string.IsNullOrWhiteSpace(branch.TokenPin))
            {
                AppMessageBox.Show("يرجى إدخال الرقم السري للتوكن (PIN) في شاشة الإعدادات أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Building sits inside the try, so failures in construction, canonicalization or
                // signing all end in the same error box.
                BuildCurrentDocument();
                // The signed bytes are the UTF-8 encoding of the canonical JSON of the document as
                // built here. A later BuildCurrentDocument call creates a new Document whose
                // Signatures list is not the one set below.
                string canonicalJson = _canonicalizer.Canonicalize(_lastConstructedDoc!);
                byte[] canonicalBytes = Encoding.UTF8.GetBytes(canonicalJson);
                _signedInvoiceBase64 = _signer.Sign(canonicalBytes, branch.TokenPin);
                
                // Any earlier signatures are replaced by exactly one, of type "I", holding the
                // same base64 value kept in _signedInvoiceBase64.
                _lastConstructedDoc!.Signatures = new List<Signature>(){ new Signature {
                    SignatureType = "I",
                    Value = _signedInvoiceBase64
                }};
                
                AppMessageBox.Show("تم التوقيع الإلكتروني بنجاح عبر الفلاشة (USB Token)!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("خطأ أثناء التوقيع:\n" + EtaErrorTranslator.Translate(ex.Message), "خطأ في التوقيع", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows or hides the reference and export panels according to the document-type index,
        /// then recalculates totals. The guard returns until initialization is done and while any
        /// of the named controls is still null, because SelectionChanged can fire during loading.
        /// </summary>
        private void CmbDocType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized || CmbDocType == null || PnlDocReferenceInfo == null || LblOriginalInvoiceRef == null) return;

            // 0: فاتورة بيع (I)
            // 1: إشعار دائن (C)
            // 2: إشعار مدين (D)
            // 3: فاتورة تصدير (ei)
            if (CmbDocType.SelectedIndex == 1) // إشعار دائن (C)
            {
                PnlDocReferenceInfo.Visibility = Visibility.Visible;
                if (PnlExportInvoiceInfo != null) PnlExportInvoiceInfo.Visibility = Visibility.Collapsed;
                LblOriginalInvoiceRef.Text = "معرّف الفاتورة الأصلية المراد إرجاعها (UUID / Internal ID) (*):";
                // The default reason is written only into an empty box, so user text survives.
                // Switching from C to D keeps the C default text, because the box is no longer
                // empty.
                if (string.IsNullOrWhiteSpace(TxtReturnReason?.Text) && TxtReturnReason != null)
                    TxtReturnReason.Text = "مردودات مبيعات بضاعة";
                RecalculateInvoiceTotals();
            }
            else if (CmbDocType.SelectedIndex == 2) // إشعار مدين (D)
            {
                PnlDocReferenceInfo.Visibility = Visibility.Visible;
                if (PnlExportInvoiceInfo != null) PnlExportInvoiceInfo.Visibility = Visibility.Collapsed;
                LblOriginalInvoiceRef.Text = "معرّف الفاتورة الأصلية المراد تسويتها (UUID / Internal ID) (*):";
                if (string.IsNullOrWhiteSpace(TxtReturnReason?.Text) && TxtReturnReason != null)
                    TxtReturnReason.Text = "تسوية إضافة فروق أسعار";
                RecalculateInvoiceTotals();
            }
            else if (CmbDocType.SelectedIndex == 3) // فاتورة تصدير (ei)
            {
                PnlDocReferenceInfo.Visibility = Visibility.Collapsed;
                if (PnlExportInvoiceInfo != null) PnlExportInvoiceInfo.Visibility = Visibility.Visible;
                // Selecting export also forces the invoice tax-type combo to index 3 before totals
                // are recalculated.
                if (CmbInvoiceTaxType != null)
                    CmbInvoiceTaxType.SelectedIndex = 3;
                RecalculateInvoiceTotals();
            }
            else
            {
                // Index 0 lands here, and so does any other index, such as -1 when nothing is
                // selected. Both panels are hidden.
                PnlDocReferenceInfo.Visibility = Visibility.Collapsed;
                if (PnlExportInvoiceInfo != null) PnlExportInvoiceInfo.Visibility = Visibility.Collapsed;
                RecalculateInvoiceTotals();
            }
        }

        /// <summary>
        /// Currency changes only matter for totals once the window is initialized.
        /// </summary>
        private void CmbExportCurrency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            RecalculateInvoiceTotals();
        }

        /// <summary>
        /// Every keystroke in the exchange rate triggers a full recalculation once initialized.
        /// </summary>
        private void TxtExportExchangeRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            RecalculateInvoiceTotals();
        }

        /// <summary>
        /// Suggests the next customer code by stripping "CUST-" from each RowCode, parsing the rest
        /// (non-numeric or null gives 0) and taking the maximum. For example, CUST-007, CUST-012
        /// and ABC give 12, so CUST-013. An empty table gives 0 through DefaultIfEmpty, so
        /// CUST-001. AsEnumerable moves the parsing into memory after only RowCode is selected.
        /// </summary>
        private void BtnQuickAddCustomerReceipt_Click(object sender, RoutedEventArgs e)
        {
            var lastNo = _db.Customers.Select(c => c.RowCode).AsEnumerable().Select(code => int.TryParse(code?.Replace("CUST-", ""), out var n) ? n : 0).DefaultIfEmpty().Max();
            // D3 pads to at least three digits; 1000 and above simply print more digits.
            string suggestedCode = $"CUST-{lastNo + 1:D3}";
            var dlg = new CustomerDialog(null, suggestedCode);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true && dlg.CustomerResult != null)
            {
                var newCust = dlg.CustomerResult;
                _db.Customers.Add(newCust);
                // The customer is saved before RefreshCustomersList runs, and the receipt combo is
                // then selected by newCust.Id.
                _db.SaveChanges();

                RefreshCustomersList(newCust);

                if (CmbReceiptCustomers != null)
                {
                    CmbReceiptCustomers.SelectedValue = newCust.Id;
                }
                AppMessageBox.Show($"تمت إضافة العميل ({newCust.Name}) وتحديده تلقائياً للإيصال الحالي.", "تمت الإضافة والتحديد", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Assembles the document from the form. Type comes from the combo index, issuer from the
        /// first branch row (or an empty Branch), receiver from the selected customer, and lines
        /// from a copy of _currentInvoiceLines. Totals are computed last.
        /// </summary>
        private void BuildCurrentDocument()
        {
            var branch = _db.Branches.FirstOrDefault() ?? new Branch();
            // With no customer selected, a person-type cash customer with an empty registration
            // number is used.
            Customer customer = CmbCustomers.SelectedItem as Customer ?? new Customer { Name = "عميل نقدي", CustomerType = "P", RegistrationNumber = "" };

            // هل الفاتورة الحالية هي فاتورة استرجاع أو تسوية مبيعات (تتطلب مرجع فاتورة أصلية)؟
            bool isReturnOrDebit = CmbDocType.SelectedIndex == 1 || CmbDocType.SelectedIndex == 2; // 1: فاتورة مرتجع (C)، 2: فاتورة تسوية (D)
            bool isExport = CmbDocType.SelectedIndex == 3; // 3: فاتورة تصدير (ei)

            // The original reference and reason apply only to C and D documents. For other types,
            // or blank text, they stay null.
            string? originalRef = isReturnOrDebit && !string.IsNullOrWhiteSpace(TxtOriginalInvoiceRef.Text) ? TxtOriginalInvoiceRef.Text.Trim() : null;
            string? returnReason = isReturnOrDebit && !string.IsNullOrWhiteSpace(TxtReturnReason.Text) ? TxtReturnReason.Text.Trim() : null;

            // Export documents always use receiver type "F", whatever the customer's own type.
            string receiverType = isExport ? "F" : customer.CustomerType;
            string receiverId = customer.RegistrationNumber?.Trim() ?? "";
            // An all-zero or all-whitespace registration number is cleared; an empty one also
            // passes All and stays empty. A person-type receiver keeps its ID only when it is
            // exactly 14 characters, so "123" becomes "".
            if (receiverId.All(c => c == '0' || char.IsWhiteSpace(c))) receiverId = "";
            if (receiverType == "P" && receiverId.Length != 14) receiverId = "";

            _lastConstructedDoc = new Document
            {
                // الرقم الداخلي الفريد يمثل رقم الفاتورة أو المرجع
                InternalId = TxtInvoiceInternalId.Text.Trim(),
                DocumentType = CmbDocType.SelectedIndex == 1 ? "C" : CmbDocType.SelectedIndex == 2 ? "D" : CmbDocType.SelectedIndex == 3 ? "ei" : "I",
                DocumentTypeVersion = branch.DocumentTypeVersion,
                DateTimeIssued = (DpInvoiceDate.SelectedDate ?? DateTime.Now).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                TaxpayerActivityCode = branch.ActivityCode,
                
                // ربط مراجع الأوامر و العقود مع هوية الفاتورة لسهولة ربط وتتبع العمليات
                PurchaseOrderReference = originalRef,
                PurchaseOrderDescription = returnReason,
                SalesOrderReference = originalRef,
                SalesOrderDescription = returnReason,
                ProformaInvoiceNumber = originalRef,

                Issuer = new Issuer
                {
                    Id = branch.RegistrationNumber,
                    Name = branch.Name,
                    Type = "B",
                    Address = new Address
                    {
                        BranchId = !string.IsNullOrWhiteSpace(branch.BranchId) ? branch.BranchId : "0",
                        Country = branch.Country,
                        Governate = branch.Governate,
                        RegionCity = branch.RegionCity,
                        Street = branch.Street,
                        BuildingNumber = branch.BuildingNumber
                    }
                },
                Receiver = new Receiver
                {
                    Id = receiverId,
                    Name = !string.IsNullOrWhiteSpace(customer.Name) ? customer.Name : "عميل نقدي",
                    Type = receiverType,
                    Address = new Address
                    {
                        BranchId = null,
                        Country = isExport ? (string.IsNullOrWhiteSpace(customer.Country) || customer.Country == "EG" ? "US" : customer.Country) : (string.IsNullOrWhiteSpace(customer.Country) ? "EG" : customer.Country),
                        Governate = !string.IsNullOrWhiteSpace(customer.Governate) ? customer.Governate : (isExport ? "Export State" : ""),
                        RegionCity = !string.IsNullOrWhiteSpace(customer.RegionCity) ? customer.RegionCity : (isExport ? "Export City" : ""),
                        Street = !string.IsNullOrWhiteSpace(customer.Street) ? customer.Street : (isExport ? "Export Street" : ""),
                        BuildingNumber = !string.IsNullOrWhiteSpace(customer.BuildingNumber) ? customer.BuildingNumber : (isExport ? "1" : "")
                    }
                },
                // خصم إضافي على الفاتورة
                ExtraDiscountAmount = (TxtInvoiceExtraDiscount != null && double.TryParse(TxtInvoiceExtraDiscount.Text, out double ext) && ext > 0) ? ext : 0,
                InvoiceLines = _currentInvoiceLines.ToList()
            };

            // تسجيل بيانات شحن المنفذ الجمركي لفواتير التصدير
            if (isExport && TxtExportPort != null && !string.IsNullOrWhiteSpace(TxtExportPort.Text))
            {
                // Delivery is set only for export documents with a non-blank port; otherwise it is
                // left unassigned.
                _lastConstructedDoc.Delivery = new Delivery
                {
                    ExportPort = TxtExportPort.Text.Trim(),
                    Approach = "International Export",
                    Packaging = "Export Standard Packaging"
                };
            }

            // Totals run after every field, line and discount is in place, because the calculator
            // reads them from the finished document.
            _taxCalc.CalculateDocumentTotals(_lastConstructedDoc);
        }

        #region Receipt Tab Events & Calculators

        /// <summary>
        /// Rebuilds the receipt customer list on each keystroke. A guest entry with Id 0 always
        /// comes first, followed by all customers or those whose name, registration number, row
        /// code or phone contains the query, compared case-insensitively. Selecting index 0 resets
        /// the choice to the guest after every change.
        /// </summary>
        private void TxtSearchCustomerReceipt_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized || _db == null) return;
            try
            {
                string q = TxtSearchCustomerReceipt?.Text?.Trim().ToLowerInvariant() ?? "";
                var guestCustomer = new Customer { Id = 0, Name = "مستهلك نهائي (نقدي B2C)", CustomerType = "P", RegistrationNumber = "" };
                var allCust = _db.Customers.OrderBy(c => c.Name).ToList();
                var filteredList = new List<Customer> { guestCustomer };

                if (string.IsNullOrWhiteSpace(q))
                {
                    filteredList.AddRange(allCust);
                }
                else
                {
                    var matched = allCust.Where(c =>
                        (c.Name ?? "").ToLowerInvariant().Contains(q) ||
                        (c.RegistrationNumber ?? "").ToLowerInvariant().Contains(q) ||
                        (c.RowCode ?? "").ToLowerInvariant().Contains(q) ||
                        (c.Phone ?? "").ToLowerInvariant().Contains(q)
                    ).ToList();
                    filteredList.AddRange(matched);
                }

                if (CmbReceiptCustomers != null)
                {
                    CmbReceiptCustomers.ItemsSource = filteredList;
                    if (filteredList.Any()) CmbReceiptCustomers.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reloads all products sorted by Arabic description and filters in memory on four text
        /// fields. An empty query keeps the current selection, a match selects the first result,
        /// and no match leaves an empty list.
        /// </summary>
        private void TxtSearchReceiptProduct_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized || _db == null) return;
            try
            {
                string q = TxtSearchReceiptProduct?.Text?.Trim().ToLowerInvariant() ?? "";
                var allProd = _db.Products.OrderBy(p => p.DescriptionArabic).ToList();

                if (string.IsNullOrWhiteSpace(q))
                {
                    CmbReceiptProducts.ItemsSource = allProd;
                }
                else
                {
                    var matched = allProd.Where(p =>
                        (p.DescriptionArabic ?? "").ToLowerInvariant().Contains(q) ||
                        (p.DescriptionEnglish ?? "").ToLowerInvariant().Contains(q) ||
                        (p.ItemCode ?? "").ToLowerInvariant().Contains(q) ||
                        (p.RowCode ?? "").ToLowerInvariant().Contains(q)
                    ).ToList();
                    CmbReceiptProducts.ItemsSource = matched;
                    if (matched.Any()) CmbReceiptProducts.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills the price and tax inputs from the chosen product. The price is written only when
        /// positive, so a zero-priced product keeps the typed price.
        /// </summary>
        private void CmbReceiptProducts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized || CmbReceiptProducts == null || TxtReceiptUnitPrice == null || TxtReceiptTaxRate == null) return;
            var prod = CmbReceiptProducts.SelectedItem as Product;
            if (prod == null) return;

            if (prod.Price > 0)
            {
                TxtReceiptUnitPrice.Text = prod.Price.ToString("F2");
            }

            // تلقائياً تحديد نوع الضريبة ونسبتها بناءً على خصائص المنتج المسجل في قاعدة البيانات
            if (CmbReceiptTaxType != null)
            {
                // Setting SelectedIndex raises CmbReceiptTaxType_SelectionChanged, which writes
                // its default rate. The rate line below must run afterwards to overwrite that
                // default with the product's own rate.
                if (prod.TaxType == "T2") // ضريبة جدول
                {
                    CmbReceiptTaxType.SelectedIndex = 1;
                }
                else if (prod.TaxType == "T1" && prod.TaxRate == 0) // ضريبة قيمة مضافة معفاة
                {
                    CmbReceiptTaxType.SelectedIndex = 2;
                }
                else // ضريبة القيمة المضافة بنسبة
                {
                    CmbReceiptTaxType.SelectedIndex = 0;
                }
            }

            // A positive product rate wins. A T1 product at zero rate gives "0", and anything else
            // gives "14". A T2 product with rate 0 therefore selects index 1 but shows 14.
            TxtReceiptTaxRate.Text = prod.TaxRate > 0 ? prod.TaxRate.ToString("0.##") : (prod.TaxType == "T1" && prod.TaxRate == 0 ? "0" : "14");
            UpdateLiveReceiptTaxPreview();
        }

        private void CmbReceiptTaxType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized || TxtReceiptTaxRate == null || CmbReceiptTaxType == null) return;
            // Each index writes its default rate. Any other index, such as -1, leaves the text as
            // it is.
            switch (CmbReceiptTaxType.SelectedIndex)
            {
                case 0: TxtReceiptTaxRate.Text = "14"; break;    // ض.ق.م بنسبة
                case 1: TxtReceiptTaxRate.Text = "5"; break;     // ضريبة جدول 5%
                case 2: TxtReceiptTaxRate.Text = "0"; break;     // ض.ق.م معفاة 0%
            }
            UpdateLiveReceiptTaxPreview();
        }

        private void TxtReceiptInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLiveReceiptTaxPreview();
        }

        /// <summary>
        /// Computes a display-only estimate for the line being typed. Quantity defaults to 1, and a
        /// missing or non-positive price falls back to the selected product's price. Negative
        /// discount and rate are treated as 0. For quantity 2, price 50, discount 10 and rate 14:
        /// sale 100, net 90, tax 12.60, total 102.60.
        /// </summary>
        private void UpdateLiveReceiptTaxPreview()
        {
            if (TxtReceiptLineLivePreview == null || TxtReceiptQty == null || TxtReceiptUnitPrice == null || TxtReceiptDiscount == null || TxtReceiptTaxRate == null || CmbReceiptTaxType == null) return;

            double.TryParse(TxtReceiptQty.Text, out double qty);
            if (qty <= 0) qty = 1;

            double unitPrice = 0;
            if (!double.TryParse(TxtReceiptUnitPrice.Text, out unitPrice) || unitPrice <= 0)
            {
                var prod = CmbReceiptProducts?.SelectedItem as Product;
                if (prod != null) unitPrice = prod.Price;
            }
            if (unitPrice < 0) unitPrice = 0;

            double.TryParse(TxtReceiptDiscount.Text, out double discount);
            if (discount < 0) discount = 0;

            double.TryParse(TxtReceiptTaxRate.Text, out double taxRate);
            if (taxRate < 0) taxRate = 0;

            // The preview rounds the sale before subtracting and floors net at 0. It applies the
            // rate text for every tax type, including index 2.
            double totalSale = Math.Round(qty * unitPrice, 2);
            double netSale = Math.Max(0, totalSale - discount);
            double taxAmt = Math.Round(netSale * taxRate / 100, 2);
            double total = Math.Round(netSale + taxAmt, 2);

            string taxTypeLbl = CmbReceiptTaxType.SelectedIndex == 1 ? "ضريبة جدول" : CmbReceiptTaxType.SelectedIndex == 2 ? "معفى" : "ضريبة ق.م";
            TxtReceiptLineLivePreview.Text = $"💡 الصافي: {netSale:N2} EGP | {taxTypeLbl}: {taxAmt:N2} EGP ({taxRate:0.##}%) | الإجمالي: {total:N2} EGP";
        }

        /// <summary>
        /// Turns the selected product and inputs into a ReceiptItemData and appends it. Nothing is
        /// added when no product is selected.
        /// </summary>
        private void BtnAddReceiptLine_Click(object sender, RoutedEventArgs e)
        {
            var prod = CmbReceiptProducts.SelectedItem as Product;
            if (prod == null) return;

            double.TryParse(TxtReceiptQty.Text, out double qty);
            if (qty <= 0) qty = 1;

            // The typed price replaces the product price only when it parses and is positive.
            double unitPrice = prod.Price;
            if (double.TryParse(TxtReceiptUnitPrice.Text, out double userPrice) && userPrice > 0)
            {
                unitPrice = userPrice;
            }

            double.TryParse(TxtReceiptDiscount.Text, out double discount);
            if (discount < 0) discount = 0;

            // قراءة إعدادات نوع الضريبة من الواجهة
            string taxType = "T1";
            string subType = "V009";
            double rate = 14;
            if (CmbReceiptTaxType != null)
            {
                if (CmbReceiptTaxType.SelectedIndex == 1) // ضريبة جدول
                {
                    taxType = "T2";
                    subType = "Tbl01";
                    // TryParse leaves rate at 0 on failure, so the explicit fallback to 5 is
                    // needed for unparseable or negative text. A valid 0 is kept.
                    if (!double.TryParse(TxtReceiptTaxRate.Text, out rate) || rate < 0) rate = 5;
                }
                else if (CmbReceiptTaxType.SelectedIndex == 2) // معفاة
                {
                    taxType = "T1";
                    subType = "V006";
                    // Exempt lines always get rate 0, whatever the rate box says.
                    rate = 0;
                }
                else // ض.ق.م بنسبة
                {
                    taxType = "T1";
                    subType = "V009";
                    if (!double.TryParse(TxtReceiptTaxRate.Text, out rate) || rate < 0) rate = 14;
                }
            }
            else
            {
                if (!double.TryParse(TxtReceiptTaxRate.Text, out rate) || rate < 0)
                {
                    rate = 14;
                }
            }

            double totalSale = unitPrice * qty;
            // Capping the discount keeps net at or above 0. A discount of 150 on a sale of 100
            // becomes 100, giving net 0 and tax 0.
            if (discount > totalSale) discount = totalSale;

            double netSale = totalSale - discount;
            // Tax is computed on the unrounded net; NetSale and TotalSale are rounded only when
            // stored.
            double taxAmt = Math.Round(netSale * (rate / 100.0), 2);
            double total = Math.Round(netSale + taxAmt, 2);

            var newLine = new ReceiptItemData
            {
                InternalCode = !string.IsNullOrWhiteSpace(prod.RowCode) ? prod.RowCode : (!string.IsNullOrWhiteSpace(prod.ItemCode) ? prod.ItemCode : $"ITM-{(_currentReceiptLines.Count + 1):D2}"),
                ItemCode = prod.ItemCode,
                ItemType = prod.ItemCodeType,
                Description = prod.DescriptionArabic,
                UnitType = prod.UnitCode,
                Quantity = qty,
                UnitPrice = unitPrice,
                NetSale = Math.Round(netSale, 2),
                TotalSale = Math.Round(totalSale, 2),
                Total = total,
                CommercialDiscountData = discount > 0 ? new List<DiscountData> { new DiscountData { Amount = discount, Description = "خصم تجاري" } } : null,
                TaxableItems = new List<TaxableItem>
                {
                    new TaxableItem { TaxType = taxType, SubType = subType, Rate = rate, Amount = taxAmt }
                }
            };

            // UpdateReceiptSummary runs after each add so the totals include the new line.
            _currentReceiptLines.Add(newLine);
            UpdateReceiptSummary();
        }

        private void BtnClearReceiptLines_Click(object sender, RoutedEventArgs e)
        {
            // Clearing is followed by a summary refresh so the totals drop back with the empty
            // list.
            _currentReceiptLines.Clear();
            UpdateReceiptSummary();
        }

        private void BtnDownloadReceiptTemplate_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "نموذج_استيراد_الإيصالات_Aspect.xlsx",
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                Title = "حفظ نموذج إكسيل لاستيراد الإيصالات"
            };
            // Cancelling the dialog does nothing. Only a confirmed path is written, and the
            // template service's errors are shown translated.
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    _excelTemplateService.GenerateReceiptTemplate(sfd.FileName);
                    AppMessageBox.Show($"تم تنزيل النموذج المعتمد للإيصالات في:\n{sfd.FileName}\n\nيمكنك ملء البنود ثم استخدام زر 'استيراد أصناف من إكسيل'.", "تم التنزيل", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show($"تعذر حفظ النموذج: {EtaErrorTranslator.Translate(ex.Message)}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion
    }
}
