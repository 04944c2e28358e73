/*
 * Handles the receipt tab of the main window. Lines collect in `_currentReceiptLines`, from an
 * Excel import or elsewhere, and `BtnGenerateReceipt_Click` turns them into a `Receipt` stored in
 * `_lastConstructedReceipt`. That build step also chains the receipt's UUID to the branch's last
 * receipt UUID and renders a QR code. `_lastConstructedReceipt` works as a cache: it is cleared
 * whenever the lines are replaced or appended, and the Save and Print handlers call the generate
 * handler first whenever it is null. If the cache is still null after that call, validation failed
 * or the user cancelled, so those handlers stop. Saving writes a draft row through the EF context
 * `_db`, then can hand off to submission or to resetting the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using QRCoder;
using Eta.Core.Chaining;
using Eta.Desktop.Services.Printing;
using Eta.Infrastructure.Excel;
using Eta.Infrastructure.Persistence;
using System.Text.Json;
using Eta.Core.Serialization;
using Eta.Desktop.UI;
using Eta.Domain.Enums;
using Eta.Domain.Models;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Imported rows are appended to the current lines, not swapped in for them. Any exception
        /// from parsing or reviewing is caught and shown in translated form.
        /// </summary>
        private void BtnImportReceiptExcel_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "ملفات إكسيل (*.xlsx)|*.xlsx",
                Title = "اختر ملف إكسيل لبنود الإيصال"
            };
            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    var result = _excelImportService.ImportReceiptLines(openFileDialog.FileName);
                    // A file with no rows stops here, before the review window opens.
                    if (result.TotalRows == 0)
                    {
                        AppMessageBox.Show("الملف المختار فارغ أو لا يحتوي على أصناف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    var reviewWindow = new ExcelReviewWindow(result) { Owner = this };
                    // Rows are added only when the dialog returns true and the window also reports
                    // `IsConfirmed`; any other way of closing it leaves the lines unchanged.
                    if (reviewWindow.ShowDialog() == true && reviewWindow.IsConfirmed)
                    {
                        int acceptedCount = 0;
                        // Invalid rows and rows without a parsed item are skipped without notice,
                        // so the count covers only added rows. For example, 10 rows with 3 invalid
                        // report 7.
                        foreach (var row in result.Rows.Where(r => r.IsValid && r.ParsedItem != null))
                        {
                            _currentReceiptLines.Add(row.ParsedItem!);
                            acceptedCount++;
                        }
                        // The lines changed, so the previously built receipt and its chained UUID
                        // are stale. Clearing the cache forces Save and Print to rebuild it.
                        _lastConstructedReceipt = null;
                        UpdateReceiptSummary();
                        AppMessageBox.Show($"تم استيراد {acceptedCount} صنف بنجاح إلى الإيصال!", "نجاح الاستيراد", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show("خطأ أثناء قراءة ملف الإكسيل:\n" + Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message), "خطأ في الاستيراد", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Index 1 of the document-type combo means a return. The id is stamped to the second, so
        /// two clicks within the same second produce the same value.
        /// </summary>
        private void BtnRegenerateReceiptInternalId_Click(object sender, RoutedEventArgs e)
        {
            bool isReturn = CmbReceiptDocType?.SelectedIndex == 1;
            if (TxtReceiptInternalId != null)
            {
                TxtReceiptInternalId.Text = isReturn
                    ? $"RET-{DateTime.Now:yyyyMMddHHmmss}"
                    : $"REC-{DateTime.Now:yyyyMMddHHmmss}";
            }
        }

        /// <summary>
        /// Resets the form for a new receipt: empties the lines and the cached receipt, restores
        /// default inputs (quantity 1, tax rate 14), and clears the UUID label, the QR image and
        /// the original-UUID field.
        /// </summary>
        private void BtnNewReceipt_Click(object sender, RoutedEventArgs e)
        {
            _currentReceiptLines.Clear();
            _lastConstructedReceipt = null;
            UpdateReceiptSummary();

            bool isReturn = CmbReceiptDocType?.SelectedIndex == 1;
            if (TxtReceiptInternalId != null)
                TxtReceiptInternalId.Text = isReturn
                    ? $"RET-{DateTime.Now:yyyyMMddHHmmss}"
                    : $"REC-{DateTime.Now:yyyyMMddHHmmss}";
            if (TxtSearchCustomerReceipt != null) TxtSearchCustomerReceipt.Text = "";
            if (CmbReceiptCustomers != null && CmbReceiptCustomers.Items.Count > 0)
                CmbReceiptCustomers.SelectedIndex = 0;
            if (TxtReceiptQty != null) TxtReceiptQty.Text = "1";
            if (TxtReceiptUnitPrice != null) TxtReceiptUnitPrice.Text = "0.00";
            if (TxtReceiptDiscount != null) TxtReceiptDiscount.Text = "0.00";
            if (TxtReceiptExtraDiscount != null) TxtReceiptExtraDiscount.Text = "0.00";
            if (CmbReceiptTaxType != null) CmbReceiptTaxType.SelectedIndex = 0;
            if (TxtReceiptTaxRate != null) TxtReceiptTaxRate.Text = "14";
            if (TxtSearchReceiptProduct != null) TxtSearchReceiptProduct.Text = "";
            if (TxtReceiptChainedUuid != null) TxtReceiptChainedUuid.Text = "UUID: لم يُنشأ بعد";
            if (ImgQrCode != null) ImgQrCode.Source = null;
            if (TxtReceiptOriginalUuid != null) TxtReceiptOriginalUuid.Text = "";

            // Reset issue time to current moment
            if (DpReceiptIssueDate != null) DpReceiptIssueDate.SelectedDate = DateTime.Today;
            if (TxtReceiptIssueTime != null) TxtReceiptIssueTime.Text = DateTime.Now.ToString("HH:mm");

            // Runs after every input has been reset, so the tax preview reflects the default
            // values.
            UpdateLiveReceiptTaxPreview();
        }

        private void BtnSetReceiptTimeToNow_Click(object sender, RoutedEventArgs e)
        {
            if (DpReceiptIssueDate != null) DpReceiptIssueDate.SelectedDate = DateTime.Today;
            if (TxtReceiptIssueTime != null) TxtReceiptIssueTime.Text = DateTime.Now.ToString("HH:mm");
        }

        /// <summary>
        /// Async void event handler. Exceptions after the draft checks are caught below and shown,
        /// so they do not escape to the dispatcher.
        /// </summary>
        private async void BtnSaveReceiptDraft_Click(object sender, RoutedEventArgs e)
        {
            if (!_currentReceiptLines.Any())
            {
                AppMessageBox.Show("يرجى إضافة أصناف للإيصال قبل الحفظ.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Generate and Chain if not already built
            if (_lastConstructedReceipt == null)
            {
                // The generate handler can show a warning and return without building anything, so
                // the cache is checked again before saving.
                BtnGenerateReceipt_Click(sender, e);
                if (_lastConstructedReceipt == null) return;
            }

            try
            {
                var branchInfo = _db.Branches.FirstOrDefault() ?? new Branch();
                var jsonPayload = JsonSerializer.Serialize(_lastConstructedReceipt, EtaJsonOptions.Relaxed);

                // Deduplicates by UUID. When a row with this UUID already exists nothing is added,
                // but `SaveChangesAsync` still runs and the success prompt still appears, so
                // saving twice never stores the receipt twice.
                if (!_db.Receipts.Any(r => r.Uuid == _lastConstructedReceipt.Header.Uuid))
                {
                    // The row is stored with status "Draft" and the full receipt serialized as
                    // JSON. `DateTimeIssued` is parsed from the UTC string ending in Z, which
                    // `DateTime.Parse` converts to local time by default.
                    _db.Receipts.Add(new StoredReceipt
                    {
                        Uuid = _lastConstructedReceipt.Header.Uuid,
                        PreviousUuid = _lastConstructedReceipt.Header.PreviousUuid,
                        ReceiptNumber = _lastConstructedReceipt.Header.ReceiptNumber,
                        DateTimeIssued = DateTime.Parse(_lastConstructedReceipt.Header.DateTimeIssued),
                        SellerRin = _lastConstructedReceipt.Seller.Rin,
                        BuyerName = _lastConstructedReceipt.Buyer.Name,
                        TotalSales = _lastConstructedReceipt.TotalSales,
                        NetAmount = _lastConstructedReceipt.NetAmount,
                        TotalAmount = _lastConstructedReceipt.TotalAmount,
                        Status = "Draft",
                        RawJson = jsonPayload
                    });
                }

                // The grid and dashboard are refreshed only after the save completes, so they
                // include the new draft.
                await _db.SaveChangesAsync();
                RefreshSentReceiptsList();
                UpdateDashboardStats();

                // Answering Yes hands straight off to the submit handler and returns, skipping the
                // new-receipt prompt.
                var submitNow = AppMessageBox.Show(
                    $"✅ تم حفظ مسودة الإيصال بنجاح!\n" +
                    $"الرقم الداخلي: {_lastConstructedReceipt.Header.ReceiptNumber}\n\n" +
                    $"هل ترغب في إرسال هذا الإيصال الآن إلى مصلحة الضرائب المصرية؟",
                    "تم حفظ المسودة بنجاح",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (submitNow == MessageBoxResult.Yes)
                {
                    BtnSubmitReceipt_Click(sender, e);
                    return;
                }

                // Offer to clear the form for a new receipt
                var clearForm = AppMessageBox.Show(
                    "هل ترغب في فتح وتجهيز إيصال جديد الآن؟",
                    "إيصال جديد",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Answering Yes clears the lines and the cache through the same reset used by the
                // New Receipt button.
                if (clearForm == MessageBoxResult.Yes)
                    BtnNewReceipt_Click(sender, e);
            }
            catch (Exception ex)
            {
                // Database and serialization errors are reported through the translator.
                AppMessageBox.Show("تعذر حفظ الإيصال: " + Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The guard stops summary updates while the window is still loading and `_isInitialized`
        /// is false.
        /// </summary>
        private void TxtReceiptExtraDiscount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateReceiptSummary();
        }

        /// <summary>
        /// Sums the line totals and subtracts the extra discount only when it parses and is
        /// positive; the result never goes below zero. For example, lines of 100 and 50 with an
        /// extra 200 show 0.00 with the discount noted, while a negative or non-numeric discount is
        /// ignored.
        /// </summary>
        private void UpdateReceiptSummary()
        {
            double total = _currentReceiptLines.Sum(l => l.Total);
            double extra = 0;
            if (TxtReceiptExtraDiscount != null && double.TryParse(TxtReceiptExtraDiscount.Text, out double rd) && rd > 0) extra = rd;
            double net = Math.Max(0, total - extra);
            TxtReceiptSummaryTotal.Text = extra > 0
                ? $"الإجمالي: {net:F2} EGP (خصم: {extra:F2})"
                : $"الإجمالي: {net:F2} EGP";
        }

        // ── New Receipt Methods ──

        private void CmbReceiptDocType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events can fire before initialization completes or before the combo
            // exists; both cases are ignored.
            if (!_isInitialized) return;
            if (CmbReceiptDocType == null) return;

            // Index 1 is a return, and only returns show the panel for the original UUID and the
            // reason.
            bool isReturn = CmbReceiptDocType.SelectedIndex == 1;
            if (PnlReceiptReturnInfo != null)
                PnlReceiptReturnInfo.Visibility = isReturn ? Visibility.Visible : Visibility.Collapsed;

            // Auto-prefix the internal receipt number based on type
            if (TxtReceiptInternalId != null)
            {
                var current = TxtReceiptInternalId.Text;
                if (current.StartsWith("REC-") || current.StartsWith("RET-") || string.IsNullOrWhiteSpace(current))
                    TxtReceiptInternalId.Text = isReturn
                        ? $"RET-{DateTime.Now:yyyyMMddHHmmss}"
                        : $"REC-{DateTime.Now:yyyyMMddHHmmss}";
            }
        }

        /// <summary>
        /// Validates the input, resolves the buyer, fixes the issue time, builds the `Receipt`,
        /// chains its UUID and shows its QR code. Every validation exit returns before
        /// `_lastConstructedReceipt` is assigned, so a caller that entered with a null cache can
        /// test for null to detect failure.
        /// </summary>
        private void BtnGenerateReceipt_Click(object sender, RoutedEventArgs e)
        {
            if (!_currentReceiptLines.Any())
            {
                AppMessageBox.Show("يرجى إضافة أصناف للإيصال أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Determine document type
            bool isReturn = CmbReceiptDocType?.SelectedIndex == 1;
            // "R" marks a return and "S" a sale; the letter goes into `ReceiptType`.
            string documentType = isReturn ? "R" : "S";   // R=Return, S=Sale

            // For Returns: gather original invoice reference
            string originalUuid = isReturn && TxtReceiptOriginalUuid != null
                ? TxtReceiptOriginalUuid.Text.Trim() : "";
            string returnReason = isReturn && TxtReceiptReturnReason != null
                ? TxtReceiptReturnReason.Text.Trim() : "";

            // A return cannot be built without the original receipt's UUID, so focus moves to that
            // field.
            if (isReturn && string.IsNullOrWhiteSpace(originalUuid))
            {
                AppMessageBox.Show("⚠️ يرجى إدخال معرّف UUID للإيصال الأصلي المراد إرجاعه.",
                    "بيانات المرتجع ناقصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtReceiptOriginalUuid?.Focus();
                return;
            }

            var branchInfo = _db.Branches.FirstOrDefault() ?? new Branch();
            // The previous link in the chain is the branch's `LastReceiptUuid`. It is an empty
            // string when there is none or when no branch row exists, in which case a blank
            // `Branch` is used.
            string prevHash = branchInfo.LastReceiptUuid ?? "";

            // Internal receipt/document number (configurable)
            string receiptNumber = !string.IsNullOrWhiteSpace(TxtReceiptInternalId?.Text)
                ? TxtReceiptInternalId.Text.Trim()
                : (isReturn
                    ? $"RET-{DateTime.Now:yyyyMMddHHmmss}"
                    : $"REC-{DateTime.Now:yyyyMMddHHmmss}");

            // Compute receipt total (after extra header discount)
            double receiptLinesTotal = Math.Round(_currentReceiptLines.Sum(l => l.Total), 2);
            // As in the summary, only a positive, parseable extra discount counts.
            double extraDiscount = 0;
            if (TxtReceiptExtraDiscount != null && double.TryParse(TxtReceiptExtraDiscount.Text, out double parsedED) && parsedED > 0)
                extraDiscount = parsedED;
            // The line sum is rounded first, then the discount is subtracted and the result
            // rounded again and floored at zero. For example, 30,000.004 becomes 30,000.00, and
            // minus 5,100 gives 24,900, which falls under the 25,000 threshold below.
            double receiptTotal = Math.Max(0, Math.Round(receiptLinesTotal - extraDiscount, 2));

            // ── Buyer resolution (سد الثغرة المالية للإيصالات 25,000+ جنيه) ──
            // وفقاً لقانون مصر، إيصالات البيع ذات الإجمالي >= 25,000 جنيه تلزم بتحديد المشتري بالرقم القومي.
            ReceiptBuyer buyer;
            var selectedCustomer = CmbReceiptCustomers?.SelectedItem as Customer;
            // A selected item with `Id` 0 is handled like no selection and falls through to the
            // anonymous final consumer.
            if (selectedCustomer != null && selectedCustomer.Id > 0)
            {
                string cType = string.IsNullOrWhiteSpace(selectedCustomer.CustomerType) ? "P" : selectedCustomer.CustomerType;
                string? idValue = selectedCustomer.RegistrationNumber?.Trim();
                // An ID made only of zeros or whitespace counts as no ID, e.g. "00000000000000"
                // becomes null.
                if (string.IsNullOrWhiteSpace(idValue) || idValue.All(c => c == '0' || char.IsWhiteSpace(c)))
                    idValue = null;

                buyer = new ReceiptBuyer
                {
                    Type = cType,
                    Id = idValue,
                    Name = !string.IsNullOrWhiteSpace(selectedCustomer.Name) ? selectedCustomer.Name : "عميل نقدي",
                    MobileNumber = string.IsNullOrWhiteSpace(selectedCustomer.Phone) ? null : selectedCustomer.Phone.Trim()
                };
            }
            else
            {
                buyer = new ReceiptBuyer
                {
                    Type = "P",
                    Id = null,
                    Name = "مستهلك نهائي"
                };
            }

            // للإيصالات أقل من 25,000 جنيه: لا يشترط الرقم القومي، فنترك Id = null للفرد (P) إن لم يكن رقماً قومياً صحيحاً.
            if (receiptTotal < 25000)
            {
                // Below 25,000 the ID is dropped when it is missing, all zeros, or, for a type "P"
                // buyer, not exactly 14 characters long. Buyers of other types keep any non-zero
                // ID.
                if (buyer.Id == null || (buyer.Type == "P" && buyer.Id.Length != 14) || buyer.Id.All(c => c == '0'))
                {
                    buyer.Id = null;
                }
            }
            else
            {
                // إيصالات بقيمة >= 25,000 جنيه تتطلب رقماً قومياً صحيحاً للمشتري
                if (buyer.Type == "P" && (string.IsNullOrWhiteSpace(buyer.Id) || buyer.Id.Length != 14 || buyer.Id.All(c => c == '0')))
                {
                    // At 25,000 or more, only type "P" buyers are checked. The test counts
                    // characters and does not check that they are digits.
                    AppMessageBox.Show(
                        $"⚠️ تنبيه منظومة الإيصال الإلكتروني:\n" +
                        $"إجمالي الإيصال ({receiptTotal:N2} ج) يبلغ 25,000 جنيه أو أكثر.\n" +
                        $"وفقاً لتعليمات مصلحة الضرائب المصرية، يجب تسجيل الرقم القومي للمشتري (14 رقماً) بالضبط للإيصالات التي تبلغ 25,000 جنيه فأكثر لتفادي رفض الإيصال من المنظومة.\n\n" +
                        $"يرجى تحديد عميل برقم قومي صحيح مكون من 14 رقماً للمتابعة.",
                        "الرقم القومي إلزامي (25,000 ج فأكثر)",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // Leaves the receipt unbuilt, so Save and Print stop as well.
                    return;
                }
            }

            // ── Issue date/time (Egyptian ETA permits a 24-hour transmission window) ──
            var issueDateDraft = DpReceiptIssueDate?.SelectedDate ?? DateTime.Today;
            // The current time is used when the time box is empty or neither parse succeeds.
            var issueTimeOnly = DateTime.Now.TimeOfDay;
            if (TxtReceiptIssueTime != null && !string.IsNullOrWhiteSpace(TxtReceiptIssueTime.Text))
            {
                var text = TxtReceiptIssueTime.Text.Trim();
                if (TimeSpan.TryParse(text, out var tsClock))
                    issueTimeOnly = tsClock;
                else if (DateTime.TryParseExact(text,
                    new[] { "HH:mm", "H:mm", "hh:mm", "h:mm", "HH:mm:ss" },
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dtParsed))
                    issueTimeOnly = dtParsed.TimeOfDay;
            }

            // Date and time are combined and treated as local time when converted. For example,
            // 14:30 on a machine at UTC+2 becomes 12:30Z.
            var issueDateTime = issueDateDraft.Date.Add(issueTimeOnly);
            var utcTime = issueDateTime.ToUniversalTime();
            var minimumAllowed = DateTime.UtcNow.AddHours(-24);
            // For issue times more than 24 hours old, Yes resets the fields and uses `UtcNow`,
            // Cancel aborts, and No keeps the old time.
            if (utcTime < minimumAllowed)
            {
                var messageBoxResult = AppMessageBox.Show(
                    $"⚠️ تنبيه توقيت مصلحة الضرائب المصرية:\n" +
                    $"تاريخ ووقت إصدار الإيصال ({issueDateTime:yyyy-MM-dd HH:mm}) يرجع لأكثر من 24 ساعة مضت.\n" +
                    $"وفقاً لتعليمات منظومة الإيصال الإلكتروني (ETA)، تقبل المنظومة فقط الإيصالات الصادرة خلال آخر 24 ساعة من لحظة الإرسال، وقد ترفض المنظومة هذا الإيصال.\n\n" +
                    $"هل ترغب في تحديث الوقت إلى اللحظة الحالية الآن تلقائياً لتفادي الرفض؟",
                    "تنبيه مهلة الـ 24 ساعة للإيصال",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);

                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    if (DpReceiptIssueDate != null) DpReceiptIssueDate.SelectedDate = DateTime.Today;
                    if (TxtReceiptIssueTime != null) TxtReceiptIssueTime.Text = DateTime.Now.ToString("HH:mm");
                    utcTime = DateTime.UtcNow;
                }
                else if (messageBoxResult == MessageBoxResult.Cancel)
                {
                    return;
                }
                // if No, proceed with historical time anyway
            }
            else if (utcTime > DateTime.UtcNow.AddMinutes(5))
            {
                // Times up to five minutes ahead of now are accepted; anything later stops the
                // build.
                AppMessageBox.Show("⚠️ تاريخ ووقت إصدار الإيصال لا يمكن أن يكون مستقبلياً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The timestamp is kept to the second with a literal Z, e.g. 2024-05-01T12:30:00Z.
            string issuedAt = utcTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

            // For returns both reference fields carry the original UUID; for sales they are null.
            // Seller codes come from the selected POS device when non-blank, otherwise from the
            // branch. `TotalAmount` includes the extra discount, while `NetAmount` is the sum of
            // the line net sales. `TaxTotals` groups line taxes by type: two lines with T1 amounts
            // of 14 and 7 give a single T1 total of 21.
            _lastConstructedReceipt = new Receipt
            {
                Header = new ReceiptHeader
                {
                    ReceiptNumber = receiptNumber,
                    DateTimeIssued = issuedAt,
                    Currency = "EGP",
                    ReferenceOldUuid = isReturn ? originalUuid : null,
                    ReferenceUuid = isReturn ? originalUuid : null,
                    DocumentUseReason = isReturn ? returnReason : null
                },
                DocumentType = new ReceiptDocumentType
                {
                    ReceiptType = documentType,       // "R" for Return, "S" for Sale
                    TypeVersion = branchInfo.DocumentTypeVersionPos
                },
                Seller = new ReceiptSeller
                {
                    BranchCode = !string.IsNullOrWhiteSpace((CmbPosDevicesSelector?.SelectedItem as PosDevice)?.BranchCode) ? ((PosDevice)CmbPosDevicesSelector!.SelectedItem).BranchCode : branchInfo.BranchId,
                    DeviceSerialNumber = !string.IsNullOrWhiteSpace((CmbPosDevicesSelector?.SelectedItem as PosDevice)?.SerialNumber) ? ((PosDevice)CmbPosDevicesSelector!.SelectedItem).SerialNumber : branchInfo.SerialDevice,
                    ActivityCode = !string.IsNullOrWhiteSpace((CmbPosDevicesSelector?.SelectedItem as PosDevice)?.ActivityCode) ? ((PosDevice)CmbPosDevicesSelector!.SelectedItem).ActivityCode : branchInfo.ActivityCode,
                    Rin = branchInfo.RegistrationNumber,
                    CompanyTradeName = branchInfo.Name,
                    BranchAddress = new Address
                    {
                        Country = branchInfo.Country,
                        Governate = branchInfo.Governate,
                        RegionCity = branchInfo.RegionCity,
                        Street = branchInfo.Street,
                        BuildingNumber = branchInfo.BuildingNumber,
                        PostalCode = branchInfo.PostalCode,
                        Floor = branchInfo.Floor,
                        Room = branchInfo.Room,
                        Landmark = branchInfo.Landmark,
                        AdditionalInformation = branchInfo.AdditionalInformation
                    }
                },
                Buyer = buyer,
                ItemData = _currentReceiptLines.ToList(),
                TotalSales = Math.Round(_currentReceiptLines.Sum(l => l.TotalSale), 2),
                TotalCommercialDiscount = Math.Round(_currentReceiptLines.Sum(l => l.CommercialDiscountData?.Sum(d => d.Amount) ?? 0.0), 2),
                ExtraReceiptDiscountData = extraDiscount > 0 ? new List<DiscountData> { new DiscountData { Amount = extraDiscount, Description = "خصم إضافي" } } : null,
                NetAmount = Math.Round(_currentReceiptLines.Sum(l => l.NetSale), 2),
                TotalAmount = receiptTotal,  // Already computed above with extra discount
                TaxTotals = _currentReceiptLines.SelectMany(l => l.TaxableItems ?? Enumerable.Empty<TaxableItem>()).GroupBy(t => t.TaxType).Select(g => new TaxTotal { TaxType = g.Key, Amount = Math.Round(g.Sum(x => x.Amount), 2) }).ToList()
            };

            // Runs only after the receipt is fully populated, because the service takes the built
            // object along with the previous UUID.
            string currentUuid = _chainingService.ComputeAndChainUuid(_lastConstructedReceipt, prevHash);
            TxtReceiptChainedUuid.Text = $"UUID: {currentUuid}";

            // Any `EnvironmentType` other than exactly "Production", null included, selects
            // preproduction.
            var env = (branchInfo.EnvironmentType == "Production") ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
            string qrText = _chainingService.GenerateQrCodeUrl(_lastConstructedReceipt, env);

            // Create real, scannable QR code image inside the UI
            using var qrGenerator = new QRCodeGenerator();
            // Uses error-correction level Q and renders 20 pixels per module to PNG bytes.
            using (QRCodeData qrData = qrGenerator.CreateQrCode(qrText, QRCodeGenerator.ECCLevel.Q))
            using (PngByteQRCode pngQrCode = new PngByteQRCode(qrData))
            {
                byte[] qrImageBytes = pngQrCode.GetGraphic(20);

                var qrBitmap = new BitmapImage();
                using (var memoryStream = new MemoryStream(qrImageBytes))
                {
                    qrBitmap.BeginInit();
                    // `OnLoad` decodes the image during `EndInit`, so disposing the memory stream
                    // right after is fine; without it the bitmap would read from a closed stream.
                    qrBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    qrBitmap.StreamSource = memoryStream;
                    qrBitmap.EndInit();
                }

                ImgQrCode.Source = qrBitmap;
            }
        }

        /// <summary>
        /// Builds the receipt first if the cache is empty. A success message appears only when the
        /// print service returns true; a false result shows nothing.
        /// </summary>
        private void BtnPrintReceipt_Click(object sender, RoutedEventArgs e)
        {
            if (_lastConstructedReceipt == null)
            {
                BtnGenerateReceipt_Click(sender, e);
                if (_lastConstructedReceipt == null) return;
            }

            var branchInfo = _db.Branches.FirstOrDefault() ?? new Branch();
            try
            {
                bool success = _printService.PrintReceipt(_lastConstructedReceipt, branchInfo);
                if (success)
                    AppMessageBox.Show("تم إرسال بون الإيصال 80mm إلى أمر الطباعة بنجاح.", "طباعة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Printer and service errors are caught and shown in translated form, leaving the
                // built receipt in place.
                AppMessageBox.Show("خطأ أثناء طباعة الإيصال:\n" + Eta.Core.Validation.EtaErrorTranslator.Translate(ex.Message), "خطأ طباعة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
