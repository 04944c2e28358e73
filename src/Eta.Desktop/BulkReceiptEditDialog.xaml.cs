/*
 * A WPF dialog that loads one Receipt into form controls and lets the user edit header fields,
 * buyer data and a grid of line items. On save it writes the result back onto that same Receipt
 * object. The constructor fills the form, paints the validation banner from any errors passed in,
 * and computes the display totals. Editing a grid cell, adding or deleting a line, or leaving the
 * extra-discount box re-runs those totals. Saving recomputes every line amount from quantity,
 * price, discount and rate, collects validation messages, then overwrites the Receipt's header,
 * buyer, items and totals. Callers read Receipt, IsValid and ValidationErrors after the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Eta.Domain.Models;

namespace Eta.Desktop
{
    public partial class BulkReceiptEditDialog : Window
    {
        /// <summary>
        /// The same reference passed to the constructor; saving mutates it in place rather than
        /// building a new Receipt.
        /// </summary>
        public Receipt Receipt { get; private set; }
        /// <summary>
        /// Set true only when a save finds no errors; it is false after cancelling or after saving
        /// with errors.
        /// </summary>
        public bool IsValid { get; private set; }
        /// <summary>
        /// Replaced by the constructor with the caller's list (or an empty one), and again on each
        /// save attempt with a freshly built list.
        /// </summary>
        public List<string> ValidationErrors { get; private set; } = new List<string>();

        /// <summary>
        /// Grid source for the line items; being observable, Add and Remove show up in the grid
        /// without resetting ItemsSource.
        /// </summary>
        private readonly ObservableCollection<EditableInvoiceLineViewModel> _lines
            = new ObservableCollection<EditableInvoiceLineViewModel>();

        /// <summary>
        /// InitializeComponent must come first because every following call touches named controls;
        /// totals are computed last so they see the lines LoadReceiptToForm created.
        /// </summary>
        public BulkReceiptEditDialog(Receipt receipt, List<string>? initialErrors = null)
        {
            InitializeComponent();

            Receipt = receipt;
            ValidationErrors = initialErrors ?? new List<string>();

            LoadReceiptToForm();
            UpdateValidationBanner();
            RecalculateTotals();
        }

        /// <summary>
        /// Copies the receipt into the controls, using empty strings when Header or Buyer is null;
        /// a combo box keeps its XAML default when no item's Tag matches.
        /// </summary>
        private void LoadReceiptToForm()
        {
            // 1. Header fields
            TxtHeaderReceiptNo.Text = Receipt.Header?.ReceiptNumber ?? "";
            // Both the header label and the editable box get the number, but only TxtReceiptNumber
            // is read back on save.
            TxtReceiptNumber.Text = Receipt.Header?.ReceiptNumber ?? "";

            // Receipt Type ComboBox selection
            foreach (ComboBoxItem item in CmbReceiptType.Items)
            {
                // Case-insensitive Tag match; the break keeps the first matching item selected.
                if (string.Equals(item.Tag?.ToString(), Receipt.DocumentType?.ReceiptType, StringComparison.OrdinalIgnoreCase))
                {
                    item.IsSelected = true;
                    break;
                }
            }

            // Date Time format: yyyy-MM-dd HH:mm
            if (DateTime.TryParse(Receipt.Header?.DateTimeIssued, out var parsedDate))
            {
                // Shown in local time without seconds, so the value written back on save always
                // has zero seconds.
                TxtDateTimeIssued.Text = parsedDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            else
            {
                // A missing or unparseable issue time becomes the current time, which keeps the
                // 24-hour check on save from firing unless the user edits it.
                TxtDateTimeIssued.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            }

            // Payment Method ComboBox
            foreach (ComboBoxItem item in CmbPaymentMethod.Items)
            {
                if (string.Equals(item.Tag?.ToString(), Receipt.PaymentMethod, StringComparison.OrdinalIgnoreCase))
                {
                    item.IsSelected = true;
                    break;
                }
            }

            // Extra Discount
            var extraDiscount = Receipt.ExtraReceiptDiscountData?.Sum(d => d.Amount) ?? 0;
            // All extra-discount entries are summed into one box; saving writes back a single
            // entry, so several entries collapse into one.
            TxtExtraDiscount.Text = extraDiscount.ToString("F2");

            // Buyer Type ComboBox
            var buyerType = (Receipt.Buyer?.Type ?? "P").ToUpperInvariant();
            foreach (ComboBoxItem item in CmbBuyerType.Items)
            {
                if (string.Equals(item.Tag?.ToString(), buyerType, StringComparison.OrdinalIgnoreCase))
                {
                    item.IsSelected = true;
                    break;
                }
            }

            UpdateBuyerLabel(buyerType);
            TxtBuyerId.Text = Receipt.Buyer?.Id ?? "";
            TxtBuyerName.Text = Receipt.Buyer?.Name ?? "";
            TxtMobile.Text = Receipt.Buyer?.MobileNumber ?? "";
            TxtRefUuid.Text = Receipt.Header?.ReferenceUuid ?? "";

            // 2. Line items
            _lines.Clear();
            if (Receipt.ItemData != null)
            {
                foreach (var idata in Receipt.ItemData)
                {
                    // Only the first taxable item of each line is loaded, and saving builds
                    // exactly one per line, so any further tax entries are dropped.
                    var tax = idata.TaxableItems?.FirstOrDefault();
                    // Missing fields take the same defaults as a new line; the discount box holds
                    // the sum of all commercial discount entries.
                    var vm = new EditableInvoiceLineViewModel
                    {
                        ItemCode = idata.ItemCode ?? "",
                        ItemType = idata.ItemType ?? "EGS",
                        Description = idata.Description ?? "",
                        UnitType = idata.UnitType ?? "EA",
                        Quantity = idata.Quantity,
                        UnitPrice = idata.UnitPrice,
                        DiscountAmount = idata.CommercialDiscountData?.Sum(d => d.Amount) ?? 0,
                        TaxType = tax?.TaxType ?? "T1",
                        TaxSubType = tax?.SubType ?? "V009",
                        TaxRate = tax?.Rate ?? 14
                    };
                    // Called before adding so the NetTotal and TaxAmount values read by
                    // RecalculateTotals are current.
                    vm.Recalculate();
                    _lines.Add(vm);
                }
            }

            // Bound after the collection is filled; later changes arrive through the collection's
            // change notifications.
            DgReceiptLines.ItemsSource = _lines;
            TxtLinesCountBadge.Text = $"({_lines.Count} بنود)";
        }

        // ────────────────────────────────────────────────
        // Dynamic 9-Digit Vs 14-Digit Label Update
        // ────────────────────────────────────────────────
        private void UpdateBuyerLabel(string type)
        {
            // The selection handler can run while InitializeComponent applies XAML selections,
            // before this label exists.
            if (LblBuyerId == null) return;

            // Case-sensitive: B asks for a 9-digit tax registration number, F for a passport or
            // foreign ID, and every other value, P included, for the national ID.
            if (type == "B")
            {
                LblBuyerId.Text = "رقم التسجيل الضريبي للشركة (9 أرقام) (*):";
            }
            else if (type == "F")
            {
                LblBuyerId.Text = "رقم جواز السفر / الهوية الأجنبية:";
            }
            else
            {
                LblBuyerId.Text = "الرقم القومي (14 رقم عند 25,000 فأكثر):";
            }
        }

        private void CmbBuyerType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null-conditional because the event can fire during initialisation; a missing Tag
            // falls back to the P label.
            if (CmbBuyerType?.SelectedItem is ComboBoxItem item)
            {
                UpdateBuyerLabel(item.Tag?.ToString() ?? "P");
            }
        }

        // ────────────────────────────────────────────────
        // Date and Line Items Events
        // ────────────────────────────────────────────────
        private void BtnSetNowTime_Click(object sender, RoutedEventArgs e)
        {
            // Resets to local now, which clears the 24-hour error on the next save.
            TxtDateTimeIssued.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        }

        private void BtnAddLine_Click(object sender, RoutedEventArgs e)
        {
            // Save-time math for these defaults: 1 × 100.00 = 100.00 net, 14% tax = 14.00, line
            // total 114.00.
            var vm = new EditableInvoiceLineViewModel
            {
                ItemCode = "EG-",
                ItemType = "EGS",
                Description = "صنف جديد",
                UnitType = "EA",
                Quantity = 1,
                UnitPrice = 100.0,
                DiscountAmount = 0,
                TaxType = "T1",
                TaxSubType = "V009",
                TaxRate = 14
            };
            vm.Recalculate();
            _lines.Add(vm);
            TxtLinesCountBadge.Text = $"({_lines.Count} بنود)";
            RecalculateTotals();
        }

        private void BtnDeleteLine_Click(object sender, RoutedEventArgs e)
        {
            // Only the single selected row is removed; with nothing selected the user gets a
            // notice instead.
            if (DgReceiptLines.SelectedItem is EditableInvoiceLineViewModel selected)
            {
                _lines.Remove(selected);
                TxtLinesCountBadge.Text = $"({_lines.Count} بنود)";
                RecalculateTotals();
            }
            else
            {
                MessageBox.Show("يرجى تحديد البند المراد حذفه من الجدول أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void DgReceiptLines_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is committed to the view model; posting
            // at Background priority lets the binding commit first, so Recalculate sees the new
            // value.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Row.Item is EditableInvoiceLineViewModel vm)
                {
                    vm.Recalculate();
                }
                RecalculateTotals();
            }), DispatcherPriority.Background);
        }

        private void TxtExtraDiscount_LostFocus(object sender, RoutedEventArgs e)
        {
            // Typing in the discount box does not refresh totals; only leaving it does.
            RecalculateTotals();
        }

        /// <summary>
        /// Display-only totals from the view models' own figures; an unparseable or negative
        /// discount counts as 0, so net 100 + tax 14 − discount 20 shows 94.00.
        /// </summary>
        private void RecalculateTotals()
        {
            double totalNet = _lines.Sum(l => l.NetTotal);
            double totalTax = _lines.Sum(l => l.TaxAmount);

            double extraDiscount = 0;
            if (double.TryParse(TxtExtraDiscount.Text.Trim(), out var d))
            {
                extraDiscount = Math.Max(0, d);
            }

            // Rounded, then clamped so a discount larger than net plus tax shows 0.00 instead of a
            // negative total.
            double grandTotal = Math.Max(0, Math.Round(totalNet + totalTax - extraDiscount, 2));

            LblNetTotal.Text = $"{totalNet:N2} EGP";
            LblTaxTotal.Text = $"{totalTax:N2} EGP";
            LblExtraDiscount.Text = $"{extraDiscount:N2} EGP";
            LblFinalTotal.Text = $"{grandTotal:N2} EGP";
        }

        // ────────────────────────────────────────────────
        // Validation Banner Updates
        // ────────────────────────────────────────────────
        private void UpdateValidationBanner()
        {
            if (ValidationErrors.Any())
            {
                PnlValidationAlert.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)); // Light Red
                PnlValidationAlert.BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165)); // Red Border
                TxtValidationHeader.Text = "⚠️ تم اكتشاف أخطاء في الإيصال تحتاج إلى تصحيح:";
                TxtValidationHeader.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)); // Red Text
                TxtValidationErrors.Text = string.Join("\n• ", ValidationErrors.Select(err => err.Trim()));
                TxtValidationErrors.Visibility = Visibility.Visible;
            }
            else
            {
                PnlValidationAlert.Background = new SolidColorBrush(Color.FromRgb(240, 253, 244)); // Light Green
                PnlValidationAlert.BorderBrush = new SolidColorBrush(Color.FromRgb(134, 239, 172)); // Green Border
                TxtValidationHeader.Text = "✅ الإيصال مطابق ومستوفي لكافة اشتراطات مصلحة الضرائب المصرية";
                TxtValidationHeader.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74)); // Green Text
                TxtValidationErrors.Visibility = Visibility.Collapsed;
            }
        }

        // ────────────────────────────────────────────────
        // Save & Validate Compliance Button
        // ────────────────────────────────────────────────
        private void BtnSaveAndValidate_Click(object sender, RoutedEventArgs e)
        {
            // 1. Gather UI Controls values
            string receiptNo = TxtReceiptNumber.Text.Trim();
            // These two checks stop the save before the Receipt is touched and keep the dialog
            // open.
            if (string.IsNullOrWhiteSpace(receiptNo))
            {
                MessageBox.Show("رقم الإيصال إلزامي.", "خطأ في الإدخال", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!_lines.Any())
            {
                MessageBox.Show("يجب إضافة بند واحد على الأقل في الإيصال.", "خطأ في الإدخال", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Validation lists
            var errors = new List<string>();

            // Document Type
            string receiptType = (CmbReceiptType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "S";
            // With nothing selected, receipt type falls back to S, payment to C and buyer type to
            // P.
            string paymentMethod = (CmbPaymentMethod.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "C";
            string buyerType = (CmbBuyerType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "P";

            // Buyer Info
            string buyerId = TxtBuyerId.Text.Trim();
            string buyerName = TxtBuyerName.Text.Trim();
            // Only a P buyer gets a default name; a blank B name stays blank and fails the B check
            // below.
            if (string.IsNullOrWhiteSpace(buyerName) && buyerType == "P")
            {
                buyerName = "مستهلك نهائي";
            }
            string mobile = TxtMobile.Text.Trim();
            string refUuid = TxtRefUuid.Text.Trim();

            // Parse Date & Fix Expiry (< 24h)
            if (!DateTime.TryParse(TxtDateTimeIssued.Text.Trim(), out DateTime issuedDt))
            {
                // An unparseable entry silently becomes now and so passes the date window.
                issuedDt = DateTime.Now; // fallback
            }

            // Convert local time input to UTC for storage
            DateTime issuedUtc = issuedDt.Kind == DateTimeKind.Utc ? issuedDt : issuedDt.ToUniversalTime();

            // Validate date expiry (less than 24h)
            if (issuedUtc < DateTime.UtcNow.AddHours(-24))
            {
                // The accepted window runs from 24 hours before now to 5 minutes after it,
                // compared in UTC.
                errors.Add($"تاريخ الإيصال ({issuedDt:yyyy-MM-dd HH:mm}) أقدم من 24 ساعة؛ يرجى الضغط على زر (🕒 الآن) لتحديث التوقيت.");
            }
            else if (issuedUtc > DateTime.UtcNow.AddMinutes(5))
            {
                errors.Add("تاريخ الإيصال لا يمكن أن يكون مستقبلياً.");
            }

            // Reference UUID requirement for R-type
            if (receiptType == "R" && string.IsNullOrWhiteSpace(refUuid))
            {
                // Only type R requires the reference here, although RWR also copies it into the
                // header below.
                errors.Add("إيصال المرتجع (R) يتطلب إدخال معرّف الإيصال الأصلي (Reference UUID).");
            }

            // Extra Discount
            double extraDiscountVal = 0;
            // A failed parse leaves 0 and negatives are clamped to 0, matching RecalculateTotals.
            double.TryParse(TxtExtraDiscount.Text.Trim(), out extraDiscountVal);
            extraDiscountVal = Math.Max(0, extraDiscountVal);

            // Line Items Processing
            var itemDatas = new List<ReceiptItemData>();

            // idx is 1-based so the messages number lines as the user sees them.
            foreach (var (vm, idx) in _lines.Select((x, i) => (x, i + 1)))
            {
                // Line errors are only collected; the line is still converted and written to the
                // Receipt.
                if (string.IsNullOrWhiteSpace(vm.ItemCode))
                {
                    errors.Add($"البند {idx}: كود الصنف مطلوب.");
                }
                if (string.IsNullOrWhiteSpace(vm.Description))
                {
                    errors.Add($"البند {idx}: وصف الصنف مطلوب.");
                }
                if (vm.Quantity <= 0)
                {
                    errors.Add($"البند {idx}: الكمية يجب أن تكون أكبر من صفر.");
                }
                if (vm.UnitPrice < 0)
                {
                    errors.Add($"البند {idx}: السعر غير صالح.");
                }

                // Compute values
                double totalSale = Math.Round(vm.Quantity * vm.UnitPrice, 2);
                double netSale = Math.Round(Math.Max(0, totalSale - vm.DiscountAmount), 2);
                double taxAmt = Math.Round(netSale * (vm.TaxRate / 100.0), 2);
                double lineTotal = Math.Round(netSale + taxAmt, 2);

                // The same trimmed item code fills both InternalCode and ItemCode.
                itemDatas.Add(new ReceiptItemData
                {
                    InternalCode = vm.ItemCode.Trim(),
                    Description = vm.Description.Trim(),
                    ItemType = vm.ItemType.Trim(),
                    ItemCode = vm.ItemCode.Trim(),
                    UnitType = vm.UnitType.Trim(),
                    Quantity = vm.Quantity,
                    UnitPrice = vm.UnitPrice,
                    NetSale = netSale,
                    TotalSale = totalSale,
                    Total = lineTotal,
                    CommercialDiscountData = vm.DiscountAmount > 0 ? new List<DiscountData>
                    {
                        new DiscountData { Amount = vm.DiscountAmount, Description = "خصم تجاري" }
                    } : null,
                    TaxableItems = new List<TaxableItem>
                    {
                        new TaxableItem
                        {
                            // Exactly one tax entry per line, carrying the amount computed above
                            // rather than the view model's TaxAmount.
                            TaxType = vm.TaxType.Trim(),
                            SubType = vm.TaxSubType.Trim(),
                            Rate = vm.TaxRate,
                            Amount = taxAmt
                        }
                    }
                });
            }

            // Sum calculations
            double totalSales = Math.Round(itemDatas.Sum(i => i.TotalSale), 2);
            // Lines without a discount list count as 0.
            double totalCommDiscount = Math.Round(itemDatas.Sum(i => i.CommercialDiscountData?.Sum(d => d.Amount) ?? 0), 2);
            double totalNet = Math.Round(itemDatas.Sum(i => i.NetSale), 2);

            // Grouped by tax type only, so different subtypes under the same type merge into one
            // rounded total.
            var groupedTaxes = itemDatas.SelectMany(i => i.TaxableItems ?? Enumerable.Empty<TaxableItem>())
                .GroupBy(t => t.TaxType)
                .Select(g => new TaxTotal
                {
                    TaxType = g.Key,
                    Amount = Math.Round(g.Sum(x => x.Amount), 2)
                }).ToList();

            // Sum of rounded line totals minus the extra discount, clamped at 0; 319.20 − 20 gives
            // 299.20.
            double grandTotal = Math.Max(0, Math.Round(itemDatas.Sum(i => i.Total) - extraDiscountVal, 2));

            // Threshold 25k Validation
            if (buyerType == "B")
            {
                // A B buyer needs a non-blank name and an ID of exactly nine characters.
                if (string.IsNullOrWhiteSpace(buyerName))
                {
                    errors.Add("اسم الشركة المشترية مطلوب.");
                }
                if (string.IsNullOrWhiteSpace(buyerId) || buyerId.Length != 9)
                {
                    errors.Add("رقم التسجيل الضريبي للشركات (B) يجب أن يتكون من 9 أرقام.");
                }
            }
            else if (buyerType == "P")
            {
                // The threshold uses the total after the extra discount, so 25,100 minus a 200
                // discount gives 24,900 and needs no ID; F buyers get no ID checks.
                if (grandTotal >= 25000)
                {
                    if (string.IsNullOrWhiteSpace(buyerId) || buyerId.Length != 14 || !buyerId.All(c => c >= '0' && c <= '9'))
                    {
                        errors.Add($"إجمالي الإيصال ({grandTotal:N2} ج) يبلغ 25,000 ج فأكثر، لذا يجب إدخال الرقم القومي (14 رقماً).");
                    }
                }
                else
                {
                    // Below the threshold only a 14-digit numeric ID is dropped, leaving Buyer.Id
                    // null; any other ID is kept.
                    if (!string.IsNullOrWhiteSpace(buyerId) && buyerId.Length == 14 && buyerId.All(c => c >= '0' && c <= '9'))
                    {
                        buyerId = ""; // clear if pasted mistakenly for < 25k
                    }
                }
            }

            // ────────────────────────────────────────────────
            // 2. Apply to Receipt object
            // ────────────────────────────────────────────────
            Receipt.Header ??= new ReceiptHeader();
            // Everything from here runs even when errors exist, so the Receipt is already changed
            // before the error prompt; answering No or cancelling afterwards does not restore it.
            Receipt.Header.ReceiptNumber = receiptNo;
            // Stored as UTC with a Z suffix, for example with seconds always :00 from the
            // minute-level input.
            Receipt.Header.DateTimeIssued = issuedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
            Receipt.Header.Currency = "EGP";
            
            // Ref UUID logic
            bool isRef = receiptType == "R" || receiptType == "RWR";
            // For R and RWR the same value fills both reference fields; for other types they are
            // cleared even if text was typed.
            Receipt.Header.ReferenceOldUuid = isRef ? refUuid : null;
            Receipt.Header.ReferenceUuid = isRef ? refUuid : null;
            Receipt.Header.DocumentUseReason = isRef ? "مرتجع مبيعات" : null;

            Receipt.DocumentType ??= new ReceiptDocumentType();
            Receipt.DocumentType.ReceiptType = receiptType;

            Receipt.PaymentMethod = paymentMethod;

            Receipt.Buyer ??= new ReceiptBuyer();
            Receipt.Buyer.Type = buyerType;
            // Blank ID and mobile are stored as null rather than empty strings.
            Receipt.Buyer.Id = !string.IsNullOrWhiteSpace(buyerId) ? buyerId : null;
            Receipt.Buyer.Name = buyerName;
            Receipt.Buyer.MobileNumber = !string.IsNullOrWhiteSpace(mobile) ? mobile : null;

            // The item list is replaced wholesale, so items or tax entries not represented in the
            // grid are lost.
            Receipt.ItemData = itemDatas;
            Receipt.TotalSales = totalSales;
            Receipt.TotalCommercialDiscount = totalCommDiscount;
            // At most one extra-discount entry, or null when the discount is zero.
            Receipt.ExtraReceiptDiscountData = extraDiscountVal > 0 ? new List<DiscountData>
            {
                new DiscountData { Amount = extraDiscountVal, Description = "خصم إضافي" }
            } : null;
            Receipt.NetAmount = totalNet;
            Receipt.TotalAmount = grandTotal;
            Receipt.TaxTotals = groupedTaxes;

            // Strict checks
            this.ValidationErrors = errors;
            if (errors.Any())
            {
                IsValid = false;
                UpdateValidationBanner();
                // Yes closes with DialogResult true but IsValid false; No returns and leaves the
                // dialog open for corrections.
                var userChoice = MessageBox.Show("ما زالت توجد أخطاء في الإيصال:\n" + string.Join("\n• ", errors) + "\n\nهل ترغب في حفظ التعديلات وتصحيحها لاحقاً؟", "أخطاء في الإيصال", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (userChoice == MessageBoxResult.Yes)
                {
                    // Setting DialogResult requires the window to have been opened with
                    // ShowDialog.
                    this.DialogResult = true;
                    this.Close();
                }
                return;
            }

            // Reached only when no errors were collected.
            IsValid = true;
            UpdateValidationBanner();
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel makes no changes itself; edits applied by an earlier save attempt answered
            // with No remain on the Receipt.
            this.DialogResult = false;
            this.Close();
        }
    }
}
