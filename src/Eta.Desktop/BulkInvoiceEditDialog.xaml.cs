/*
 * Edits a single invoice `Document` in a WPF dialog. The constructor copies the document into form
 * controls and into `_lines`, a collection of line view models bound to the grid. It then shows a
 * banner built from any errors passed in and fills the summary totals. Adding, deleting or editing
 * lines, or leaving the extra-discount box, recomputes those totals. Saving writes the form back
 * into the same `Document` object and rebuilds every line. It then runs `_taxCalc` followed by
 * `_validator`, and closes with `DialogResult` true either when the document is valid or when the
 * user chooses to keep it with errors; `IsValid` tells the caller which.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Eta.Core.Calculators;
using Eta.Core.Validation;
using Eta.Domain.Models;

namespace Eta.Desktop
{
    public partial class BulkInvoiceEditDialog : Window
    {
        /// <summary>
        /// The same object the caller passed in; saving mutates it in place rather than producing a
        /// copy.
        /// </summary>
        public Document Document { get; private set; }
        /// <summary>
        /// Starts as the caller's list (or a new empty one) and is replaced by the validator's
        /// error list after a failed save. Because the success path clears whichever list is held,
        /// it may empty the caller's original list.
        /// </summary>
        public List<string> ValidationErrors { get; private set; } = new List<string>();
        /// <summary>
        /// Set only in the save handler, so it stays false after cancel or after a save that the
        /// user kept despite errors.
        /// </summary>
        public bool IsValid { get; private set; }

        private readonly TaxCascadeCalculator _taxCalc = new TaxCascadeCalculator();
        private readonly DocumentValidator _validator = new DocumentValidator();

        /// <summary>
        /// Bound as the grid's `ItemsSource`, so adding or removing items here updates the grid
        /// without rebinding.
        /// </summary>
        private readonly ObservableCollection<EditableInvoiceLineViewModel> _lines = new ObservableCollection<EditableInvoiceLineViewModel>();

        public BulkInvoiceEditDialog(Document doc, List<string> initialErrors = null)
        {
            InitializeComponent();
            Document = doc;
            ValidationErrors = initialErrors ?? new List<string>();

            // Loading must come before `RecalculateTotals`, which sums `_lines` and reads the
            // discount text box that loading fills.
            LoadDocumentToForm();
            UpdateValidationBanner();
            RecalculateTotals();
        }

        private void LoadDocumentToForm()
        {
            TxtHeaderInternalId.Text = Document.InternalId;
            TxtInternalId.Text = Document.InternalId;

            // Combo items are matched by their `Tag`, case-insensitively. If no tag matches,
            // nothing is selected, and the save handler then falls back to "I".
            foreach (ComboBoxItem item in CmbDocumentType.Items)
            {
                if (string.Equals(item.Tag?.ToString(), Document.DocumentType, StringComparison.OrdinalIgnoreCase))
                {
                    item.IsSelected = true;
                    break;
                }
            }

            // The form shows only the date part. A missing or unparseable issue date shows today's
            // UTC date instead.
            if (DateTime.TryParse(Document.DateTimeIssued, out var issuedDate))
            {
                TxtDateIssued.Text = issuedDate.ToString("yyyy-MM-dd");
            }
            else
            {
                TxtDateIssued.Text = DateTime.UtcNow.ToString("yyyy-MM-dd");
            }

            TxtReceiverName.Text = Document.Receiver?.Name ?? "";
            TxtReceiverId.Text = Document.Receiver?.Id ?? "";

            // The receiver type is upper-cased so it matches the exact "P"/"F" comparisons in
            // `UpdateReceiverLabel`, which are case-sensitive. A missing receiver or type defaults
            // to "B".
            string rType = Document.Receiver?.Type?.ToUpperInvariant() ?? "B";
            foreach (ComboBoxItem item in CmbReceiverType.Items)
            {
                if (string.Equals(item.Tag?.ToString(), rType, StringComparison.OrdinalIgnoreCase))
                {
                    item.IsSelected = true;
                    break;
                }
            }
            UpdateReceiverLabel(rType);

            // Empty address parts are shown with fixed defaults. The save handler applies the same
            // defaults when a box is left blank.
            TxtGovernate.Text = Document.Receiver?.Address?.Governate ?? "Cairo";
            TxtCity.Text = Document.Receiver?.Address?.RegionCity ?? "Nasr City";
            TxtStreet.Text = Document.Receiver?.Address?.Street ?? "Main St";
            TxtBuilding.Text = Document.Receiver?.Address?.BuildingNumber ?? "1";

            TxtExtraDiscount.Text = Document.ExtraDiscountAmount.ToString("F2");
            TxtActivityCode.Text = Document.TaxpayerActivityCode ?? "4650";
            TxtPoRef.Text = Document.PurchaseOrderReference ?? "";

            // Currency and exchange rate are read from the first line only, yet saving applies
            // them to every line. A document with no lines shows "EGP" and 1.0.
            string curr = Document.InvoiceLines?.FirstOrDefault()?.UnitValue?.CurrencySold ?? "EGP";
            foreach (ComboBoxItem item in CmbCurrency.Items)
            {
                if (string.Equals(item.Tag?.ToString(), curr, StringComparison.OrdinalIgnoreCase))
                {
                    item.IsSelected = true;
                    break;
                }
            }
            double curRate = Document.InvoiceLines?.FirstOrDefault()?.UnitValue?.CurrencyExchangeRate ?? 1.0;
            TxtExchangeRate.Text = curRate.ToString("0.00###");

            _lines.Clear();
            if (Document.InvoiceLines != null)
            {
                foreach (var line in Document.InvoiceLines)
                {
                    var taxItem = line.TaxableItems?.FirstOrDefault();
                    var vm = new EditableInvoiceLineViewModel
                    {
                        ItemCode = line.ItemCode ?? "",
                        ItemType = line.ItemType ?? "EGS",
                        Description = line.Description ?? "",
                        UnitType = line.UnitType ?? "EA",
                        Quantity = line.Quantity,
                        UnitPrice = line.UnitValue?.AmountSold ?? line.UnitValue?.AmountEgp ?? 0.0,
                        DiscountAmount = line.Discount?.Amount ?? 0.0,
                        TaxType = taxItem?.TaxType ?? "T1",
                        TaxSubType = taxItem?.SubType ?? "V009",
                        TaxRate = taxItem?.Rate ?? 14.0
                    };
                    // Computes the line's derived values up front, so the totals shown right after
                    // loading are correct.
                    vm.Recalculate();
                    _lines.Add(vm);
                }
            }

            DgInvoiceLines.ItemsSource = _lines;
            TxtLinesCountBadge.Text = $"({_lines.Count} بنود)";
        }

        private void UpdateReceiverLabel(string type)
        {
            // `SelectionChanged` can fire while `InitializeComponent` is still building the tree,
            // before the label field is assigned.
            if (LblReceiverId == null) return;
            if (type == "P")
            {
                LblReceiverId.Text = "الرقم القومي (14 رقماً إذا تجاوزت 25,000 ج):";
            }
            else if (type == "F")
            {
                LblReceiverId.Text = "رقم جواز السفر / السجل الضريبي بالدولة المستوردة:";
            }
            else
            {
                LblReceiverId.Text = "رقم التسجيل الضريبي لعميل الشركات (9 أرقام) (*):";
            }
        }

        private void CmbReceiverType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null-conditional guards the same early `SelectionChanged` call, made before the
            // combo box field is set.
            var selectedItem = CmbReceiverType?.SelectedItem as ComboBoxItem;
            if (selectedItem != null)
            {
                string type = selectedItem.Tag?.ToString() ?? "B";
                UpdateReceiverLabel(type);
            }
        }

        /// <summary>
        /// A new line starts with fixed placeholder values and must be edited before it is
        /// meaningful. Adding it updates both the count badge and the totals.
        /// </summary>
        private void BtnAddLine_Click(object sender, RoutedEventArgs e)
        {
            var newLine = new EditableInvoiceLineViewModel
            {
                ItemCode = "EG-",
                ItemType = "EGS",
                Description = "صنف جديد",
                UnitType = "EA",
                Quantity = 1.0,
                UnitPrice = 100.0,
                DiscountAmount = 0.0,
                TaxType = "T1",
                TaxSubType = "V009",
                TaxRate = 14.0
            };
            newLine.Recalculate();
            _lines.Add(newLine);
            TxtLinesCountBadge.Text = $"({_lines.Count} بنود)";
            RecalculateTotals();
        }

        private void BtnDeleteLine_Click(object sender, RoutedEventArgs e)
        {
            var selected = DgInvoiceLines.SelectedItem as EditableInvoiceLineViewModel;
            if (selected != null)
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

        private void DgInvoiceLines_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // `CellEditEnding` is raised before the edited value is committed to the bound item.
            // Deferring the work at `Background` priority lets the binding write the new value
            // first, so `Recalculate` and the totals see it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var vm = e.Row.Item as EditableInvoiceLineViewModel;
                if (vm != null)
                {
                    vm.Recalculate();
                }
                RecalculateTotals();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void TxtExtraDiscount_LostFocus(object sender, RoutedEventArgs e)
        {
            RecalculateTotals();
        }

        private void RecalculateTotals()
        {
            // Totals come from each view model's own `NetTotal` and `TaxAmount`, not from the
            // rounding that the save handler applies.
            double sumNet = _lines.Sum(l => l.NetTotal);
            double sumTax = _lines.Sum(l => l.TaxAmount);
            double extraDisc = 0.0;
            // Unparseable text counts as no discount, and negative values are clamped to 0.
            if (double.TryParse(TxtExtraDiscount.Text.Trim(), out var ed))
            {
                extraDisc = Math.Max(0, ed);
            }

            // Example: net 1000, tax 140 and extra discount 50 give 1090.00. A discount of 2000
            // would give -860, which is clamped to 0.
            double finalTotal = Math.Max(0.0, Math.Round((sumNet + sumTax) - extraDisc, 2));

            LblNetTotal.Text = $"{sumNet:N2} EGP";
            LblTaxTotal.Text = $"{sumTax:N2} EGP";
            LblExtraDiscount.Text = $"{extraDisc:N2} EGP";
            LblFinalTotal.Text = $"{finalTotal:N2} EGP";
        }

        private void UpdateValidationBanner()
        {
            // The banner is always visible; only its colours, header and error text switch between
            // the error and success states.
            if (ValidationErrors.Any())
            {
                PnlValidationAlert.Visibility = Visibility.Visible;
                PnlValidationAlert.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
                PnlValidationAlert.BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165));
                TxtValidationHeader.Text = "⚠️ تم اكتشاف أخطاء في الفاتورة تحتاج إلى تصحيح:";
                TxtValidationHeader.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                // Errors are trimmed and joined with a newline and bullet between them, so the
                // bullet appears only before the second and later entries.
                TxtValidationErrors.Text = string.Join("\n• ", ValidationErrors.Select(err => err.Trim()));
                TxtValidationErrors.Visibility = Visibility.Visible;
            }
            else
            {
                PnlValidationAlert.Visibility = Visibility.Visible;
                PnlValidationAlert.Background = new SolidColorBrush(Color.FromRgb(240, 253, 244));
                PnlValidationAlert.BorderBrush = new SolidColorBrush(Color.FromRgb(134, 239, 172));
                TxtValidationHeader.Text = "✅ الفاتورة مطابقة ومستوفية لكافة اشتراطات مصلحة الضرائب المصرية";
                TxtValidationHeader.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74));
                TxtValidationErrors.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnSaveAndValidate_Click(object sender, RoutedEventArgs e)
        {
            // These three checks return before anything is written, so a rejected attempt leaves
            // `Document` unchanged.
            string internalId = TxtInternalId.Text.Trim();
            if (string.IsNullOrWhiteSpace(internalId))
            {
                MessageBox.Show("رقم الفاتورة الداخلي إلزامي.", "خطأ في الإدخال", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string recvName = TxtReceiverName.Text.Trim();
            if (string.IsNullOrWhiteSpace(recvName))
            {
                MessageBox.Show("اسم العميل أو الشركة إلزامي.", "خطأ في الإدخال", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!_lines.Any())
            {
                MessageBox.Show("يجب إضافة بند واحد على الأقل في الفاتورة.", "خطأ في الإدخال", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Document.InternalId = internalId;

            string dType = (CmbDocumentType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "I";
            Document.DocumentType = dType;

            // The date text is parsed as local time, converted to UTC and written with literal "T"
            // and "Z". At UTC+2, for example, a date-only entry becomes 22:00 of the previous day.
            // Unparseable text falls back to the current UTC time.
            if (DateTime.TryParse(TxtDateIssued.Text.Trim(), out var parsedDate))
            {
                Document.DateTimeIssued = parsedDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
            else
            {
                Document.DateTimeIssued = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            }

            string rType = (CmbReceiverType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "B";
            string rId = TxtReceiverId.Text.Trim();

            if (Document.Receiver == null) Document.Receiver = new Receiver();
            Document.Receiver.Name = recvName;
            Document.Receiver.Type = rType;
            Document.Receiver.Id = rId;

            if (Document.Receiver.Address == null) Document.Receiver.Address = new Address();
            // Non-foreign receivers are forced to "EG". A foreign receiver keeps whatever country
            // the address already had, which is null for an address created on the line above.
            Document.Receiver.Address.Country = rType == "F" ? Document.Receiver.Address.Country : "EG";
            Document.Receiver.Address.Governate = !string.IsNullOrWhiteSpace(TxtGovernate.Text.Trim()) ? TxtGovernate.Text.Trim() : "Cairo";
            Document.Receiver.Address.RegionCity = !string.IsNullOrWhiteSpace(TxtCity.Text.Trim()) ? TxtCity.Text.Trim() : "Nasr City";
            Document.Receiver.Address.Street = !string.IsNullOrWhiteSpace(TxtStreet.Text.Trim()) ? TxtStreet.Text.Trim() : "Main St";
            Document.Receiver.Address.BuildingNumber = !string.IsNullOrWhiteSpace(TxtBuilding.Text.Trim()) ? TxtBuilding.Text.Trim() : "1";

            string currency = (CmbCurrency.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "EGP";
            // If parsing fails, `exRate` becomes 0, and any rate of 0 or below is replaced by 1.0,
            // so the EGP conversion below never multiplies by zero.
            double.TryParse(TxtExchangeRate.Text.Trim(), out double exRate);
            if (exRate <= 0) exRate = 1.0;

            // A failed parse yields 0, and a negative value is stored as 0. This matches what
            // `RecalculateTotals` displays.
            double.TryParse(TxtExtraDiscount.Text.Trim(), out double extraDisc);
            Document.ExtraDiscountAmount = Math.Max(0, extraDisc);

            Document.TaxpayerActivityCode = !string.IsNullOrWhiteSpace(TxtActivityCode.Text.Trim()) ? TxtActivityCode.Text.Trim() : "4650";
            Document.PurchaseOrderReference = TxtPoRef.Text.Trim();

            // All lines are rebuilt from the grid, so any line data that the view model does not
            // carry is dropped.
            Document.InvoiceLines = new List<InvoiceLine>();
            foreach (var vm in _lines)
            {
                // Example: quantity 3, price 100 and discount 20 give sales 300, net 280, tax 39.2
                // at a rate of 14, and a total of 319.2. A discount larger than sales makes net 0
                // rather than negative.
                double lineSales = Math.Round(vm.Quantity * vm.UnitPrice, 5);
                double lineNet = Math.Round(Math.Max(0.0, lineSales - vm.DiscountAmount), 5);
                double lineTax = Math.Round(lineNet * (vm.TaxRate / 100.0), 2);
                double lineTotal = Math.Round(lineNet + lineTax, 2);

                var line = new InvoiceLine
                {
                    Description = vm.Description.Trim(),
                    ItemType = vm.ItemType.Trim(),
                    ItemCode = vm.ItemCode.Trim(),
                    UnitType = vm.UnitType.Trim(),
                    Quantity = vm.Quantity,
                    UnitValue = new UnitValue
                    {
                        CurrencySold = currency,
                        AmountEgp = Math.Round(vm.UnitPrice * exRate, 5),
                        AmountSold = currency.Equals("EGP", StringComparison.OrdinalIgnoreCase) ? (double?)null : vm.UnitPrice,
                        CurrencyExchangeRate = currency.Equals("EGP", StringComparison.OrdinalIgnoreCase) ? (double?)null : exRate
                    },
                    SalesTotal = lineSales,
                    Discount = new Discount
                    {
                        Rate = 0.0,
                        Amount = vm.DiscountAmount
                    },
                    NetTotal = lineNet,
                    Total = lineTotal,
                    TaxableItems = new List<TaxableItem>
                    {
                        new TaxableItem
                        {
                            // Each line carries exactly one taxable item, built from the single
                            // tax type, subtype and rate the grid row holds.
                            TaxType = vm.TaxType.Trim(),
                            SubType = vm.TaxSubType.Trim(),
                            Rate = vm.TaxRate,
                            Amount = lineTax
                        }
                    }
                };
                Document.InvoiceLines.Add(line);
            }

            // Document-level totals are filled in before validation, so the validator sees the
            // rebuilt lines together with their totals.
            _taxCalc.CalculateDocumentTotals(Document);

            var result = _validator.ValidateInvoice(Document);
            if (!result.IsValid)
            {
                // Values have already been written into `Document` at this point. Answering No
                // keeps the dialog open, and a later cancel still leaves those edits in the
                // caller's object.
                ValidationErrors = result.Errors;
                IsValid = false;
                UpdateValidationBanner();

                var resp = MessageBox.Show($"ما زالت توجد أخطاء في الفاتورة:\n{string.Join("\n• ", result.Errors)}\n\nهل ترغب في حفظ التعديلات كمسودة وتصحيحها لاحقاً؟", "أخطاء في الفاتورة", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (resp == MessageBoxResult.Yes)
                {
                    // Saving as a draft also returns true, so callers must check `IsValid` to tell
                    // a draft apart from a valid document.
                    DialogResult = true;
                    Close();
                }
                return;
            }

            // This clears the list currently held, which may be the caller's original
            // `initialErrors` list.
            ValidationErrors.Clear();
            IsValid = true;
            UpdateValidationBanner();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel discards only the form state. It does not undo values written by an earlier
            // failed save attempt.
            DialogResult = false;
            Close();
        }
    }
}
