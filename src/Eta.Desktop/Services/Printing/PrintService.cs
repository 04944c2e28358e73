/*
 * Builds WPF element trees for printed tax paperwork and sends them to a printer: A4 sales
 * invoices, A4 received purchase invoices, an A4 VAT return, an A4 withholding Form 41 statement,
 * and narrow thermal-width POS receipts and daily Z-reports. Each Print* method first shows the
 * print dialog, then calls its matching Build* method, then measures and arranges the result at a
 * fixed width, and only then prints it, because the element is never placed in a window. Every
 * builder draws from the same static brushes and the AddTh, AddTd, AddSummaryLine and
 * AddReceiptSummaryLine helpers. The invoice and receipt builders also get a QR image from
 * GenerateQrBitmap, fed by the two share-URL helpers. The Build* methods are public, so a caller
 * can also get the element without printing it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using Eta.Domain.Models;

namespace Eta.Desktop.Services.Printing
{
    /// <summary>
    /// خدمة الطباعة الاحترافية والمباشرة لجهاز ضوئي أو حراري (POS).
    /// مصممة بمعايير عالمية احترافية وتشمل باركود وكيو آر حقيقي لمنظومة الفاتورة الإلكترونية المصرية (ETA).
    /// </summary>
    public class PrintService
    {
        /// <summary>
        /// Brand, navy, border and light-background colours shared by every builder in this class.
        /// Changing one restyles the invoice, receipt and report layouts together.
        /// </summary>
        private static readonly SolidColorBrush BrandBrush = new(Color.FromRgb(232, 85, 35));
        private static readonly SolidColorBrush DarkNavyBrush = new(Color.FromRgb(30, 41, 59));
        private static readonly SolidColorBrush BorderColorBrush = new(Color.FromRgb(226, 232, 240));
        private static readonly SolidColorBrush BgLightBrush = new(Color.FromRgb(248, 250, 252));

        /// <summary>
        /// طباعة الفاتورة الإلكترونية بمقاس A4 الاحترافي مع كيو آر كود رسمي.
        /// </summary>
        public bool PrintInvoice(Document doc, Branch branch, string? uuid = null)
        {
            var dlg = new PrintDialog();
            // ShowDialog returns a nullable bool. Anything other than true (Cancel, or the dialog
            // closed) returns false before any visual is built, so the caller can tell a cancelled
            // print from a sent one.
            if (dlg.ShowDialog() != true) return false;

            var visual = BuildInvoiceVisual(doc, branch, uuid);
            // The height is infinite so the root StackPanel can grow to fit every invoice line.
            // 794 device-independent units is roughly 210 mm at 96 units per inch (210 / 25.4 × 96
            // ≈ 793.7).
            visual.Measure(new Size(794, double.PositiveInfinity)); // A4 width approx
            // The element is arranged at exactly the height it asked for during Measure. Without
            // this Measure/Arrange pass, an element that was never hosted in a window has no
            // layout size and prints as nothing.
            visual.Arrange(new Rect(0, 0, 794, visual.DesiredSize.Height));
            // UpdateLayout forces any pending layout work to finish before PrintVisual captures
            // the element.
            visual.UpdateLayout();

            // The job name shown in the print queue is the fixed prefix plus the document's
            // InternalId.
            dlg.PrintVisual(visual, "فاتورة_ضريبية_" + doc.InternalId);
            return true;
        }

        /// <summary>
        /// طباعة إيصال المبيعات النقدي بمقاس 80 mm قياسي مع كيو آر كود رسمي هيكلي.
        /// </summary>
        public bool PrintReceipt(Receipt receipt, Branch branch, string? qrUrl = null)
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return false;

            var visual = BuildReceiptVisual(receipt, branch, qrUrl);
            // The 290-unit layout width leaves a few units beyond the 285-unit Width that
            // BuildReceiptVisual sets on its container, so the receipt is not clipped.
            visual.Measure(new Size(290, double.PositiveInfinity)); // 80mm thermal paper area width
            visual.Arrange(new Rect(0, 0, 290, visual.DesiredSize.Height));
            visual.UpdateLayout();

            // The receipt job is named after Header.ReceiptNumber rather than the UUID, so an
            // unsubmitted receipt still gets a readable job name.
            dlg.PrintVisual(visual, "إيصال_كاشير_" + receipt.Header.ReceiptNumber);
            return true;
        }

        /// <summary>
        /// يبني رابط التحقق والمشاركة الرسمي للفاتورة إما مباشرة أو عبر توليد الرابط من المعرف الفريد UUID.
        /// </summary>
        public static string GetOfficialInvoiceShareUrl(string uuid, string envType, string? publicUrl = null)
        {
            if (!string.IsNullOrWhiteSpace(publicUrl) && (publicUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || publicUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                return publicUrl;
            }
            // The production host is chosen only when envType equals "Production" exactly,
            // case-sensitively. "production", null or any other value selects the pre-production
            // host.
            return envType == "Production" 
                ? $"https://invoicing.eta.gov.eg/print/documents/{uuid}/share" 
                : $"https://preprod.invoicing.eta.gov.eg/print/documents/{uuid}/share";
        }

        /// <summary>
        /// يبني رابط الإيصال الإلكتروني الرسمي لمصلحة الضرائب المصرية وفقاً للبيئة (POS SaaS).
        /// </summary>
        public static string GetOfficialReceiptShareUrl(string uuid, string envType, string? qrUrl = null)
        {
            // إذا كان هناك رابط مسجل من الجهاز من الفاتورة الأصلية، يتم استخدامه كما هو لحفظ سياق العميل
            if (!string.IsNullOrWhiteSpace(qrUrl))
            {
                // A stored URL that already contains "/share" anywhere, in any case, is returned
                // unchanged, so "/share" is never appended twice.
                if (qrUrl.Contains("/share", StringComparison.OrdinalIgnoreCase)) return qrUrl;
                
                // بناء رابط المشاركة المباشر للإيصال بالرابط القياسي لمصلحة الضرائب
                if (qrUrl.Contains("/receipts/search/", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, a stored URL ending in ".../receipts/search/abc" becomes
                    // ".../receipts/search/abc/share".
                    return qrUrl + "/share";
                }
                // A stored URL matching neither pattern is returned untouched. The uuid and
                // envType arguments are then ignored.
                return qrUrl;
            }

            // البناء التلقائي الرسمي إذا لم يتم تسجيل الرابط المباشر
            return envType == "Production" 
                ? $"https://pos.eta.gov.eg/receipts/search/{uuid}/share" 
                : $"https://preprod.invoicing.eta.gov.eg/receipts/search/{uuid}/share";
        }

        // -------------------------------------------------------------
        // الفاتورة الإلكترونية الاحترافية A4 (Official English/Bilingual Format)
        // -------------------------------------------------------------
        public FrameworkElement BuildInvoiceVisual(Document doc, Branch branch, string? uuid = null)
        {
            // بناء رابط التحقق والمشاركة الرسمي للفاتورة (فقط عند توفر المعرف الرسمي UUID)
            var qrContent = !string.IsNullOrWhiteSpace(uuid) ? GetOfficialInvoiceShareUrl(uuid, branch.EnvironmentType) : null;

            // The 794-unit width with 36 padding on each side leaves 722 units of content.
            // RightToLeft makes the grid columns below run from the right edge, so column 0 prints
            // on the right.
            var container = new Border
            {
                Width = 794,
                Background = Brushes.White,
                Padding = new Thickness(36),
                FlowDirection = FlowDirection.RightToLeft
            };
            // The font is set once as an inherited attached property on the root, so every
            // TextBlock below picks it up without setting FontFamily itself.
            TextElement.SetFontFamily(container, new FontFamily("Segoe UI, Tahoma"));

            var stack = new StackPanel();
            container.Child = stack;

            // =================== 1. الهيدر العلوي الاحترافي Official Header (Bilingual) ===================
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            // Fixed 260- and 240-unit columns around a star column. Of the 722 content units, the
            // centre logo column gets 722 − 260 − 240 = 222.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });

            // العمود الأيمن (بيانات المورد المصدر - FROM)
            var supplierStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            supplierStack.Children.Add(new TextBlock { Text = branch.Name, FontWeight = FontWeights.Bold, FontSize = 14, Foreground = DarkNavyBrush });
            supplierStack.Children.Add(new TextBlock { Text = "رقم التسجيل الضريبي: " + branch.RegistrationNumber, FontSize = 10, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0, 3, 0, 0) });
            supplierStack.Children.Add(new TextBlock { Text = "كود النشاط الضريبي: " + branch.ActivityCode, FontSize = 10, Foreground = Brushes.DarkSlateGray });
            // BranchId, Governate and RegionCity are interpolated even when some are empty, so
            // separators can print with nothing between them.
            supplierStack.Children.Add(new TextBlock { Text = $"الفرع: {branch.BranchId} - {branch.Governate}، {branch.RegionCity}", FontSize = 10, Foreground = Brushes.DarkSlateGray });
            
            // The street line appears only when Street has text. BuildingNumber is appended
            // unconditionally, so an empty building number still leaves the label text.
            if (!string.IsNullOrWhiteSpace(branch.Street))
            {
                supplierStack.Children.Add(new TextBlock { Text = branch.Street + " - مبنى " + branch.BuildingNumber, FontSize = 9, Foreground = Brushes.Gray });
            }
            Grid.SetColumn(supplierStack, 0);
            headerGrid.Children.Add(supplierStack);

            // العمود الأوسط (الشعار والمنصة)
            var centerStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // If building the logo image from the packed application resource throws, the catch
            // puts a bold text label in the centre column instead, so the header keeps its
            // three-column shape.
            try
            {
                var logoUri = new Uri("pack://application:,,,/Assets/logo.png", UriKind.Absolute);
                var logoImg = new Image
                {
                    Source = new BitmapImage(logoUri),
                    Height = 44,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                centerStack.Children.Add(logoImg);
            }
            catch
            {
                centerStack.Children.Add(new TextBlock { Text = "ASPECT TAX", FontWeight = FontWeights.ExtraBold, FontSize = 18, Foreground = BrandBrush, HorizontalAlignment = HorizontalAlignment.Center });
            }
            centerStack.Children.Add(new TextBlock { Text = "منظومة الفاتورة الإلكترونية المعتمدة", FontSize = 9, Foreground = Brushes.SlateGray, HorizontalAlignment = HorizontalAlignment.Center });
            Grid.SetColumn(centerStack, 1);
            headerGrid.Children.Add(centerStack);

            // العمود الأيسر (بيانات الفاتورة - INVOICE DETAILS)
            var invoiceMetaStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            
            // The map is exact: "C" gives credit note and "D" gives debit note, both compared
            // case-sensitively. "ei" or "EX-Invoice" in any case gives export invoice. Every other
            // value, including null, prints as a plain tax invoice.
            string localizedType = doc.DocumentType == "C" ? "إشعار دائن (Credit Note)" :
                                 doc.DocumentType == "D" ? "إشعار مدين (Debit Note)" :
                                 (string.Equals(doc.DocumentType, "ei", StringComparison.OrdinalIgnoreCase) || string.Equals(doc.DocumentType, "EX-Invoice", StringComparison.OrdinalIgnoreCase) ? "فاتورة تصدير للخارج (EX-Invoice)" : "فاتورة ضريبية (Invoice)");
            
            invoiceMetaStack.Children.Add(new TextBlock { Text = localizedType, FontWeight = FontWeights.Bold, FontSize = 13, Foreground = BrandBrush });
            invoiceMetaStack.Children.Add(new TextBlock { Text = "رقم الفاتورة: " + doc.InternalId, FontWeight = FontWeights.SemiBold, FontSize = 10, Margin = new Thickness(0, 4, 0, 0) });
            invoiceMetaStack.Children.Add(new TextBlock { Text = $"تاريخ الإصدار: {doc.DateTimeIssued:yyyy-MM-dd HH:mm}", FontSize = 9, Foreground = Brushes.DarkSlateGray });
            // The UUID caption and value appear only when a UUID was passed. The same condition
            // decides whether qrContent exists, so an invoice without a UUID gets neither the
            // identifier nor a QR code.
            if (!string.IsNullOrWhiteSpace(uuid))
            {
                invoiceMetaStack.Children.Add(new TextBlock { Text = "معرّف المصلحة (UUID):", FontSize = 8, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0, 2, 0, 0) });
                invoiceMetaStack.Children.Add(new TextBlock { Text = uuid, FontSize = 7.5, TextWrapping = TextWrapping.Wrap, Foreground = DarkNavyBrush });
            }
            Grid.SetColumn(invoiceMetaStack, 2);
            headerGrid.Children.Add(invoiceMetaStack);

            stack.Children.Add(headerGrid);
            // A 2-unit brand-coloured rule separates the header from the buyer box. Its bottom
            // margin sets the gap before the next section.
            stack.Children.Add(new Rectangle { Height = 2, Fill = BrandBrush, Margin = new Thickness(0, 0, 0, 14) });

            // =================== 2. مربع بيانات المشتري (BILL TO) ===================
            var customerBorder = new Border
            {
                Background = BgLightBrush,
                BorderBrush = BorderColorBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 14)
            };

            var customerGrid = new Grid();
            customerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            customerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // الجهة المستلمة (العميل)
            var custLeftStack = new StackPanel();
            custLeftStack.Children.Add(new TextBlock { Text = "بيانات المشتري (العميل):", FontWeight = FontWeights.Bold, FontSize = 11, Foreground = DarkNavyBrush, Margin = new Thickness(0, 0, 0, 4) });
            custLeftStack.Children.Add(new TextBlock { Text = "الاسم: " + doc.Receiver.Name, FontSize = 10, FontWeight = FontWeights.SemiBold });
            // "B" prints as company and "P" as individual. Any other value, including empty or
            // null, falls into the foreign label.
            string recTypeLabel = doc.Receiver.Type == "B" ? "شركة / منشأة (B2B)" : (doc.Receiver.Type == "P" ? "فرد / مستهلك (B2C)" : "أجنبي (Foreign)");
            custLeftStack.Children.Add(new TextBlock { Text = "نوع العميل: " + recTypeLabel, FontSize = 9, Foreground = Brushes.DarkSlateGray });
            Grid.SetColumn(custLeftStack, 0);
            customerGrid.Children.Add(custLeftStack);

            // بيانات التسجيل والعنوان
            var custRightStack = new StackPanel();
            custRightStack.Children.Add(new TextBlock { Text = "رقم التسجيل / القومي: " + doc.Receiver.Id, FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 15, 0, 0) });
            string custAddr = $"{doc.Receiver.Address.Country} - {doc.Receiver.Address.Governate} - {doc.Receiver.Address.RegionCity} {doc.Receiver.Address.Street}";
            // The address is shown only if something remains after trimming dashes and spaces. For
            // example, Country "EG" with the rest empty gives "EG -  -  ", which trims to "EG" and
            // is printed untrimmed. All parts empty gives " -  -  ", which trims to nothing, so
            // the line is skipped.
            if (!string.IsNullOrWhiteSpace(custAddr.Trim(new[] { '-', ' ' })))
            {
                custRightStack.Children.Add(new TextBlock { Text = "العنوان: " + custAddr, FontSize = 9, Foreground = Brushes.DarkSlateGray });
            }
            Grid.SetColumn(custRightStack, 1);
            customerGrid.Children.Add(custRightStack);

            customerBorder.Child = customerGrid;
            stack.Children.Add(customerBorder);

            // =================== 3. جدول تفاصيل الأصناف والمقادير (ITEM DETAILS TABLE) ===================
            var tableBorder = new Border
            {
                BorderBrush = BorderColorBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 14)
            };

            var tableStack = new StackPanel();
            tableBorder.Child = tableStack;

            // Header Row
            var headerRow = new Grid { Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)), Height = 28 };
            // The fixed columns total 28+110+45+65+55+65+65+75 = 508 units. Inside the 1-unit
            // table border the row is 720 wide, which leaves 212 for the description column.
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });  // #
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) }); // Code
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Desc
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) }); // Qty
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) }); // Unit Price
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) }); // Disc
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) }); // Net
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) }); // VAT
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) }); // Total

            AddTh(headerRow, "#", 0);
            AddTh(headerRow, "كود الصنف", 1);
            AddTh(headerRow, "البيان والوصف", 2);
            AddTh(headerRow, "الكمية", 3);
            AddTh(headerRow, "السعر", 4);
            AddTh(headerRow, "الخصم", 5);
            AddTh(headerRow, "الصافي", 6);
            AddTh(headerRow, "ض.ق.م 14%", 7);
            AddTh(headerRow, "الإجمالي", 8);
            tableStack.Children.Add(headerRow);

            // Rows
            int lineIdx = 1;
            // Each data row is its own Grid, so its column widths must be kept identical to the
            // header row's definitions above. Changing one without the other misaligns the table.
            foreach (var line in doc.InvoiceLines)
            {
                var row = new Grid { Height = 26 };
                // lineIdx starts at 1, so the 2nd, 4th, 6th rows and so on get the light
                // background, and the first row stays white.
                if (lineIdx % 2 == 0)
                {
                    row.Background = BgLightBrush;
                }

                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });

                // Only the first taxable item with TaxType "T1" is used. If there is none, the
                // cell shows 0.00. Further T1 entries on the same line are not added in.
                var vatAmount = line.TaxableItems.FirstOrDefault(t => t.TaxType == "T1")?.Amount ?? 0;
                AddTd(row, lineIdx.ToString(), 0, HorizontalAlignment.Center);
                AddTd(row, line.ItemCode, 1, HorizontalAlignment.Left, 8);
                AddTd(row, line.Description, 2, HorizontalAlignment.Right, 8.5);
                // The "G" format prints the quantity without padding decimals. For example, 2
                // shows as "2" and 2.5 as "2.5".
                AddTd(row, line.Quantity.ToString("G"), 3, HorizontalAlignment.Center);
                AddTd(row, line.UnitValue.AmountEgp.ToString("F2"), 4, HorizontalAlignment.Right);
                // A line with no Discount object prints 0.00 instead of failing.
                AddTd(row, (line.Discount?.Amount ?? 0).ToString("F2"), 5, HorizontalAlignment.Right);
                AddTd(row, line.NetTotal.ToString("F2"), 6, HorizontalAlignment.Right);
                AddTd(row, vatAmount.ToString("F2"), 7, HorizontalAlignment.Right);
                // The line total is the only bold cell in the row, in a 9-point font instead of
                // the default.
                AddTd(row, line.Total.ToString("F2"), 8, HorizontalAlignment.Right, 9, FontWeights.Bold);

                tableStack.Children.Add(row);
                lineIdx++;
            }
            stack.Children.Add(tableBorder);

            // =================== 4. خانة الملخص النهائي (TOTAL AMOUNTS) + كيو آر كود Official ===================
            var footerGrid = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            // The star column holds the QR code and amount-in-words. The fixed 280-unit column
            // holds the totals box.
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });

            // الخانة اليسرى: الباركود والمبالغ بالحروف
            var footerLeft = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };

            // توليد صورة الـ QR Code باستخدام مكاتب بلغة السي شارب مباشرة لـ /share
            var qrImage = GenerateQrBitmap(qrContent);
            // GenerateQrBitmap returns null both when there is no UUID and when QR generation
            // fails. Either way the bordered QR box is left out and the amount-in-words text moves
            // up.
            if (qrImage != null)
            {
                var qrWrapper = new Border
                {
                    BorderBrush = BorderColorBrush,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(4),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                qrWrapper.Child = new Image { Source = qrImage, Width = 95, Height = 95 };
                footerLeft.Children.Add(qrWrapper);
            }

            // The total is also written out in words by ArabicNumberToWords, shown under the QR
            // code, and wrapped to the column width.
            string amountWords = ArabicNumberToWords.ToArabicWords(doc.TotalAmount);
            footerLeft.Children.Add(new TextBlock { Text = amountWords, FontWeight = FontWeights.SemiBold, FontSize = 9.5, Foreground = DarkNavyBrush, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(footerLeft, 0);
            footerGrid.Children.Add(footerLeft);

            // الخانة اليمنى: الملخص الحسابي
            var summaryBorder = new Border
            {
                BorderBrush = BorderColorBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 8),
                Background = BgLightBrush
            };
            var summaryStack = new StackPanel();
            summaryBorder.Child = summaryStack;

            // The VAT and withholding totals are the first TaxTotals entries with TaxType "T1" and
            // "T4". A missing type counts as 0.0.
            var vatTotal = doc.TaxTotals.FirstOrDefault(t => t.TaxType == "T1")?.Amount ?? 0.0;
            var whtTotal = doc.TaxTotals.FirstOrDefault(t => t.TaxType == "T4")?.Amount ?? 0.0;

            AddSummaryLine(summaryStack, "إجمالي المبيعات:", doc.TotalSalesAmount.ToString("N2") + " EGP", null, 9.5);
            // The discount row shows TotalDiscountAmount and ExtraDiscountAmount added together.
            // For example, 50.00 + 10.00 prints as 60.00 EGP.
            AddSummaryLine(summaryStack, "إجمالي الخصم التجاري:", (doc.TotalDiscountAmount + doc.ExtraDiscountAmount).ToString("N2") + " EGP", null, 9.5);
            AddSummaryLine(summaryStack, "صافي الوعاء الخاضع للضريبة:", doc.NetAmount.ToString("N2") + " EGP", null, 9.5);
            AddSummaryLine(summaryStack, "ضريبة القيمة المضافة (14% T1):", vatTotal.ToString("N2") + " EGP", null, 9.5);
            // The withholding row appears only for a positive amount, and its value is prefixed
            // with a minus sign and shown in crimson.
            if (whtTotal > 0)
            {
                AddSummaryLine(summaryStack, "خصم تحت حساب الضريبة (T4):", $"-{whtTotal:N2} EGP", Brushes.Crimson, 9.5);
            }
            summaryStack.Children.Add(new Rectangle { Height = 1, Fill = BorderColorBrush, Margin = new Thickness(0, 4, 0, 4) });
            // The final amount due is taken straight from doc.TotalAmount, not recomputed from the
            // rows above, and is the only bold, larger summary line.
            AddSummaryLine(summaryStack, "المبلغ الإجمالي المستحق:", doc.TotalAmount.ToString("N2") + " EGP", BrandBrush, 12, FontWeights.Bold);

            Grid.SetColumn(summaryBorder, 1);
            footerGrid.Children.Add(summaryBorder);
            stack.Children.Add(footerGrid);

            // =================== 5. القاعدة التشريعية (LEGAL COMPLIANCE FOOTER) ===================
            var legalBorder = new Border
            {
                BorderBrush = BorderColorBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 10, 0, 0)
            };
            // The legal footer block is centred under a top-only border line that separates it
            // from the totals.
            var legalStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            legalStack.Children.Add(new TextBlock { Text = "فاتورة ضريبية إلكترونية صادرة ومعتمدة طبقاً لمنظومة مصلحة الضرائب المصرية بموجب القانون رقم 206 لسنة 2020 ولائحته التنفيذية", FontSize = 8, Foreground = Brushes.DarkSlateGray, HorizontalAlignment = HorizontalAlignment.Center });
            legalStack.Children.Add(new TextBlock { Text = "منظومة Aspect للحلول الضريبية المتكاملة | https://tax-suite.example", FontSize = 7.5, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
            
            legalBorder.Child = legalStack;
            stack.Children.Add(legalBorder);

            return container;
        }

        // -------------------------------------------------------------
        // الإيصال الحراري 80 مم الاحترافي (Official Thermal POS Receipt)
        // -------------------------------------------------------------
        public FrameworkElement BuildReceiptVisual(Receipt receipt, Branch branch, string? qrUrl = null)
        {
            // The thermal layout is 285 wide with 14 padding on each side, which leaves 257 units
            // for text. RightToLeft again runs the grid columns from the right.
            var container = new Border
            {
                Width = 285,
                Background = Brushes.White,
                Padding = new Thickness(14, 12, 14, 12),
                FlowDirection = FlowDirection.RightToLeft
            };
            TextElement.SetFontFamily(container, new FontFamily("Segoe UI, Tahoma"));

            var stack = new StackPanel();
            container.Child = stack;

            // 1. ترويسة الجهاز وبيانات الفرع
            stack.Children.Add(new TextBlock { Text = branch.Name, FontWeight = FontWeights.Bold, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
            stack.Children.Add(new TextBlock { Text = "رقم التسجيل: " + branch.RegistrationNumber, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
            stack.Children.Add(new TextBlock { Text = $"فرع: {branch.BranchId} - كود: {branch.ActivityCode}", FontSize = 8.5, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.DarkSlateGray });
            // The device serial line is printed only when the branch has a SerialDevice value.
            if (!string.IsNullOrWhiteSpace(branch.SerialDevice))
            {
                stack.Children.Add(new TextBlock { Text = $"رقم جهاز POS: {branch.SerialDevice}", FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.DarkSlateGray });
            }

            // Section separators are dashed text lines, not shapes, so they print on the thermal
            // layout the same way as the surrounding text.
            stack.Children.Add(new TextBlock { Text = "--------------------------------------------------", FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 4) });

            // 2. بيانات الإيصال
            stack.Children.Add(new TextBlock { Text = "إيصال إلكتروني: " + receipt.Header.ReceiptNumber, FontWeight = FontWeights.SemiBold, FontSize = 9.5 });
            stack.Children.Add(new TextBlock { Text = "التاريخ: " + receipt.Header.DateTimeIssued, FontSize = 8.5, Foreground = Brushes.DarkSlateGray });
            // The UUID text is shown only when present. The QR code further down is requested
            // regardless, and depends on what GetOfficialReceiptShareUrl returns.
            if (!string.IsNullOrWhiteSpace(receipt.Header.Uuid))
            {
                stack.Children.Add(new TextBlock { Text = $"UUID: {receipt.Header.Uuid}", FontSize = 7, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0, 2, 0, 0) });
            }

            stack.Children.Add(new TextBlock { Text = "--------------------------------------------------", FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 4) });

            // 3. تفاصيل الأصناف
            foreach (var item in receipt.ItemData)
            {
                // Each item is a name line above a two-column row, with quantity × price in the
                // star column and the line total in a fixed 70-unit column.
                var itemPanel = new StackPanel { Margin = new Thickness(0, 2, 0, 3) };
                itemPanel.Children.Add(new TextBlock { Text = item.Description, FontSize = 9, FontWeight = FontWeights.SemiBold });
                
                var detailsRow = new Grid();
                detailsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                detailsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                
                // For example, Quantity 2 and UnitPrice 15.5 with Total 31 print as "2 x 15.50"
                // and "31.00".
                string qtyPriceText = $"{item.Quantity:G} x {item.UnitPrice:F2}";
                string totalText = $"{item.Total:F2}";
                
                var qtyTb = new TextBlock { Text = qtyPriceText, FontSize = 8.5, Foreground = Brushes.DarkSlateGray };
                Grid.SetColumn(qtyTb, 0);
                detailsRow.Children.Add(qtyTb);
                
                var amtTb = new TextBlock { Text = totalText, FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Left };
                Grid.SetColumn(amtTb, 1);
                detailsRow.Children.Add(amtTb);
                
                itemPanel.Children.Add(detailsRow);
                stack.Children.Add(itemPanel);
            }

            stack.Children.Add(new TextBlock { Text = "--------------------------------------------------", FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 4) });

            // 4. ملخص الحساب الحراري
            AddReceiptSummaryLine(stack, "المجموع قبل الخصم:", receipt.TotalSales.ToString("F2") + " EGP", null, 9);
            // The commercial discount line is printed only when the discount is positive. With no
            // discount the summary has one row fewer.
            if (receipt.TotalCommercialDiscount > 0)
            {
                AddReceiptSummaryLine(stack, "الخصم التجاري:", receipt.TotalCommercialDiscount.ToString("F2") + " EGP", null, 9);
            }
            // The VAT line is derived rather than read: TotalAmount minus NetAmount. For example,
            // 114.00 − 100.00 prints 14.00. Any other tax included in the total would also land in
            // this figure.
            var vat14Total = receipt.TotalAmount - receipt.NetAmount;
            AddReceiptSummaryLine(stack, "ضريبة القيمة المضافة (14%):", vat14Total.ToString("F2") + " EGP", null, 9);
            AddReceiptSummaryLine(stack, "الإجمالي المستحق:", receipt.TotalAmount.ToString("F2") + " EGP", BrandBrush, 11, FontWeights.Bold);

            // 5. كيو آر كود الرسمي القابل للمسح للمشاركة والتحقق في مصلحة الضرائب (يعتمد كلياً على مكاتب QRCoder السي شارب)
            var qrImage = GenerateQrBitmap(GetOfficialReceiptShareUrl(receipt.Header.Uuid, branch.EnvironmentType, qrUrl));
            // The QR image is added only when generation produced a bitmap. An empty URL or a
            // generation error leaves the receipt without a QR code.
            if (qrImage != null)
            {
                var qrImg = new Image { Source = qrImage, Width = 120, Height = 120, Margin = new Thickness(0, 8, 0, 6), HorizontalAlignment = HorizontalAlignment.Center };
                stack.Children.Add(qrImg);
            }

            stack.Children.Add(new TextBlock { Text = "إيصال إلكتروني معتمد من مصلحة الضرائب المصرية", FontSize = 7.5, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.DarkSlateGray });
            stack.Children.Add(new TextBlock { Text = "شكراً لزيارتكم", FontSize = 8, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });

            return container;
        }

        // -------------------------------------------------------------
        // توليد الباركود/الكيو آر (QR Code) باستخدام مكتبة QRCoder برمجياً
        // -------------------------------------------------------------
        private static BitmapImage? GenerateQrBitmap(string? content)
        {
            // Null, empty or whitespace content returns null straight away, which callers treat as
            // "no QR code".
            if (string.IsNullOrWhiteSpace(content)) return null;
            try
            {
                using var qrGenerator = new QRCodeGenerator();
                // Error-correction level M is QRCoder's medium level, a middle ground between how
                // much damage a scan tolerates and how dense the code is.
                using var qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
                using var qrCode = new PngByteQRCode(qrCodeData);
                // 10 pixels per QR module. The Image elements scale the PNG down to 95 or 120
                // units, so this only sets the source resolution.
                byte[] bytes = qrCode.GetGraphic(10);

                var bitmap = new BitmapImage();
                using var ms = new MemoryStream(bytes);
                bitmap.BeginInit();
                // OnLoad makes EndInit read the whole PNG into memory, so disposing the
                // MemoryStream when the method returns does not break the bitmap.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                // Freezing makes the bitmap immutable so it can be used from a thread other than
                // the one that created it.
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                // Any exception from encoding or decoding is swallowed and returns null, so a bad
                // QR payload never stops a document from printing.
                return null;
            }
        }

        // -------------------------------------------------------------
        // توليد فاتورة المشتريات المستلمة A4 (Audited Purchase Invoice Print)
        // -------------------------------------------------------------
        public bool PrintReceivedInvoice(Eta.Infrastructure.Persistence.StoredReceivedDocument doc, Branch branch)
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return false;

            var visual = BuildReceivedInvoiceVisual(doc, branch);
            visual.Measure(new Size(794, double.PositiveInfinity));
            visual.Arrange(new Rect(0, 0, 794, visual.DesiredSize.Height));
            visual.UpdateLayout();

            // The purchase invoice job is named with its own prefix plus the supplier's
            // InternalId.
            dlg.PrintVisual(visual, "فاتورة_مشتريات_" + doc.InternalId);
            return true;
        }

        public FrameworkElement BuildReceivedInvoiceVisual(Eta.Infrastructure.Persistence.StoredReceivedDocument doc, Branch branch)
        {
            // Unlike the sales invoice, the QR URL here is always built from doc.Uuid and the
            // branch environment, with no UUID check and no public-URL override.
            var qrContent = GetOfficialInvoiceShareUrl(doc.Uuid, branch.EnvironmentType);

            var container = new Border
            {
                Width = 794,
                Background = Brushes.White,
                Padding = new Thickness(36),
                FlowDirection = FlowDirection.RightToLeft
            };
            TextElement.SetFontFamily(container, new FontFamily("Segoe UI, Tahoma"));

            var stack = new StackPanel();
            container.Child = stack;

            // 1. الهيدر
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            // The supplier column is 280 wide here instead of 260, which shrinks the centre column
            // to 722 − 280 − 240 = 202 units.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });

            // العمود الأيمن: بيانات المورد (المصدر)
            var supplierStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            supplierStack.Children.Add(new TextBlock { Text = "بيانات المورد (المُصدِر):", FontSize = 10, Foreground = Brushes.SlateGray, FontWeight = FontWeights.Bold });
            supplierStack.Children.Add(new TextBlock { Text = doc.IssuerName, FontWeight = FontWeights.Bold, FontSize = 13, Foreground = DarkNavyBrush, Margin = new Thickness(0, 2, 0, 0) });
            supplierStack.Children.Add(new TextBlock { Text = "رقم التسجيل الضريبي: " + doc.IssuerId, FontSize = 10, Foreground = Brushes.DarkSlateGray });
            Grid.SetColumn(supplierStack, 0);
            headerGrid.Children.Add(supplierStack);

            // العمود الأوسط: الشعار
            var centerStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The centre column always shows the text label. No logo image is attempted in this
            // layout.
            centerStack.Children.Add(new TextBlock { Text = "ASPECT TAX", FontWeight = FontWeights.ExtraBold, FontSize = 18, Foreground = BrandBrush, HorizontalAlignment = HorizontalAlignment.Center });
            centerStack.Children.Add(new TextBlock { Text = "فاتورة مشتريات مستلمة من مصلحة الضرائب", FontSize = 9, Foreground = Brushes.SlateGray, HorizontalAlignment = HorizontalAlignment.Center });
            Grid.SetColumn(centerStack, 1);
            headerGrid.Children.Add(centerStack);

            // العمود الأيسر: بيانات الفاتورة
            var invoiceMetaStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            invoiceMetaStack.Children.Add(new TextBlock { Text = "فاتورة مشتريات (Purchase Invoice)", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = BrandBrush });
            invoiceMetaStack.Children.Add(new TextBlock { Text = "رقم الفاتورة: " + doc.InternalId, FontWeight = FontWeights.SemiBold, FontSize = 10, Margin = new Thickness(0, 4, 0, 0) });
            invoiceMetaStack.Children.Add(new TextBlock { Text = $"تاريخ الإصدار: {doc.DateTimeIssued:yyyy-MM-dd HH:mm}", FontSize = 9, Foreground = Brushes.DarkSlateGray });
            invoiceMetaStack.Children.Add(new TextBlock { Text = "معرّف المصلحة (UUID):", FontSize = 8, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0, 2, 0, 0) });
            invoiceMetaStack.Children.Add(new TextBlock { Text = doc.Uuid, FontSize = 7.5, TextWrapping = TextWrapping.Wrap, Foreground = DarkNavyBrush });
            Grid.SetColumn(invoiceMetaStack, 2);
            headerGrid.Children.Add(invoiceMetaStack);

            stack.Children.Add(headerGrid);
            stack.Children.Add(new Rectangle { Height = 2, Fill = BrandBrush, Margin = new Thickness(0, 0, 0, 14) });

            // 2. جهة الاستلام
            var customerBorder = new Border
            {
                Background = BgLightBrush,
                BorderBrush = BorderColorBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 14)
            };

            var customerStack = new StackPanel();
            customerStack.Children.Add(new TextBlock { Text = "بيانات المشتري (المستلم):", FontWeight = FontWeights.Bold, FontSize = 11, Foreground = DarkNavyBrush, Margin = new Thickness(0, 0, 0, 4) });
            // Receiver name and registration number share one line, joined by plain string
            // concatenation.
            customerStack.Children.Add(new TextBlock { Text = doc.ReceiverName + " (رقم التسجيل: " + doc.ReceiverId + ")", FontSize = 10, FontWeight = FontWeights.SemiBold });
            
            customerBorder.Child = customerStack;
            stack.Children.Add(customerBorder);

            // 3. ملخص الحساب المحاسبي مع QR Code
            var summaryWrapper = new Border
            {
                BorderBrush = BorderColorBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16),
                Background = BgLightBrush,
                Margin = new Thickness(0, 0, 0, 16)
            };

            var summaryGrid = new Grid();
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The star column holds the QR code and the fixed 280-unit column holds the totals,
            // matching the footer split of the sales invoice.
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });

            // إضافة الـ QR Code
            var qrImage = GenerateQrBitmap(qrContent);
            if (qrImage != null)
            {
                // The QR image is placed in column 0, so under RightToLeft it sits on the right,
                // and the totals stack sits in column 1.
                var qrImg = new Image { Source = qrImage, Width = 95, Height = 95, HorizontalAlignment = HorizontalAlignment.Right };
                Grid.SetColumn(qrImg, 0);
                summaryGrid.Children.Add(qrImg);
            }

            var totalsStack = new StackPanel();
            AddSummaryLine(totalsStack, "إجمالي المشتريات:", doc.TotalSales.ToString("N2") + " EGP", null, 9.5);
            AddSummaryLine(totalsStack, "الخصم التجاري:", doc.TotalDiscount.ToString("N2") + " EGP", null, 9.5);
            AddSummaryLine(totalsStack, "صافي الوعاء الخاضع للضريبة:", doc.NetAmount.ToString("N2") + " EGP", null, 9.5);
            // Input VAT is shown in green to set it apart as deductible from the other totals.
            AddSummaryLine(totalsStack, "ضريبة المدخلات القابلة للخصم (14%):", doc.VatAmount.ToString("N2") + " EGP", Brushes.SeaGreen, 9.5);
            // As on the sales invoice, withholding is shown only when positive, with a minus sign.
            if (doc.WhtAmount > 0)
            {
                AddSummaryLine(totalsStack, "خصم تحت حساب الضريبة (1% T4):", $"-{doc.WhtAmount:N2} EGP", Brushes.Crimson, 9.5);
            }
            totalsStack.Children.Add(new Rectangle { Height = 1, Fill = BorderColorBrush, Margin = new Thickness(0, 4, 0, 4) });
            AddSummaryLine(totalsStack, "المبلغ النهائي المستحق:", doc.TotalAmount.ToString("N2") + " EGP", BrandBrush, 12, FontWeights.Bold);

            Grid.SetColumn(totalsStack, 1);
            summaryGrid.Children.Add(totalsStack);

            summaryWrapper.Child = summaryGrid;
            stack.Children.Add(summaryWrapper);

            // 4. حالة الفاتورة
            var statusBase = doc.Status == "Valid" ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) : new SolidColorBrush(Color.FromRgb(239, 68, 68));
            // Only a Status of exactly "Valid" gets the first colour and the fixed "valid"
            // caption. Any other text, including "valid" in lower case, gets the second colour and
            // is printed raw after the caption.
            var statusBorder = new Border
            {
                Background = statusBase,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 16)
            };
            string statusText = doc.Status == "Valid" ? "حالة الفاتورة لدى المصلحة: صالحة ومعتمدة (Valid)" : "حالة الفاتورة لدى المصلحة: " + doc.Status;
            statusBorder.Child = new TextBlock { Text = statusText, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(statusBorder);

            // 5. التذييل
            var footer = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            footer.Children.Add(new TextBlock { Text = "تم جلب وتدقيق هذه الفاتورة مباشرة من منظومة الفاتورة الإلكترونية - مصلحة الضرائب المصرية", FontSize = 8, Foreground = Brushes.DarkSlateGray, HorizontalAlignment = HorizontalAlignment.Center });
            footer.Children.Add(new TextBlock { Text = "منظومة Aspect للحلول الضريبية المتكاملة | https://tax-suite.example", FontSize = 7.5, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
            stack.Children.Add(footer);

            return container;
        }

        // مساعد رسم الخلايا
        private static void AddTh(Grid grid, string text, int col)
        {
            // Column 2 is the free-text column in both tables that use this helper (description
            // and supplier name), so only that header is aligned to the side. Every other header
            // is centred.
            var th = new TextBlock { Text = text, FontWeight = FontWeights.Bold, FontSize = 9, Foreground = DarkNavyBrush, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = col == 2 ? HorizontalAlignment.Right : HorizontalAlignment.Center };
            Grid.SetColumn(th, col);
            grid.Children.Add(th);
        }

        /// <summary>
        /// Defaults are right alignment, 9-point size and normal weight. A 3-unit side margin keeps
        /// text off the column edges, since the cells have no borders.
        /// </summary>
        private static void AddTd(Grid grid, string text, int col, HorizontalAlignment align = HorizontalAlignment.Right, double fontSize = 9, FontWeight? weight = null)
        {
            var td = new TextBlock { Text = text, FontSize = fontSize, FontWeight = weight ?? FontWeights.Normal };
            td.VerticalAlignment = VerticalAlignment.Center;
            td.HorizontalAlignment = align;
            td.Margin = new Thickness(3, 0, 3, 0);
            Grid.SetColumn(td, col);
            grid.Children.Add(td);
        }

        /// <summary>
        /// The label takes the star column and the value a fixed 120 units. One weight argument
        /// applies to both; when it is null, the label is normal and the value semi-bold.
        /// </summary>
        private static void AddSummaryLine(StackPanel panel, string label, string value, Brush? valueBrush = null, double fontSize = 9.5, FontWeight? weight = null)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

            var lbl = new TextBlock { Text = label, FontSize = fontSize, FontWeight = weight ?? FontWeights.Normal, Foreground = DarkNavyBrush };
            Grid.SetColumn(lbl, 0);
            row.Children.Add(lbl);

            var val = new TextBlock { Text = value, FontSize = fontSize, FontWeight = weight ?? FontWeights.SemiBold, Foreground = valueBrush ?? DarkNavyBrush, HorizontalAlignment = HorizontalAlignment.Left };
            Grid.SetColumn(val, 1);
            row.Children.Add(val);

            panel.Children.Add(row);
        }

        /// <summary>
        /// This is the thermal version of AddSummaryLine: a narrower 90-unit value column, tighter
        /// margins, and black as the default value colour instead of navy.
        /// </summary>
        private static void AddReceiptSummaryLine(StackPanel panel, string label, string value, Brush? valueBrush = null, double fontSize = 9, FontWeight? weight = null)
        {
            var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });

            var lbl = new TextBlock { Text = label, FontSize = fontSize, FontWeight = weight ?? FontWeights.Normal };
            Grid.SetColumn(lbl, 0);
            row.Children.Add(lbl);

            var val = new TextBlock { Text = value, FontSize = fontSize, FontWeight = weight ?? FontWeights.SemiBold, Foreground = valueBrush ?? Brushes.Black, HorizontalAlignment = HorizontalAlignment.Left };
            Grid.SetColumn(val, 1);
            row.Children.Add(val);

            panel.Children.Add(row);
        }

        // =============================================================
        // طباعة إقرار القيمة المضافة وضريبة الجدول النموذج 10 (VAT Return Print)
        // =============================================================
        public bool PrintVatReturnReport(Eta.Infrastructure.Reporting.VatReturnReport r, Branch branch)
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return false;

            // The VAT return is laid out at the same A4 width as the invoices before printing.
            var visual = BuildVatReturnVisual(r, branch);
            visual.Measure(new Size(794, double.PositiveInfinity));
            visual.Arrange(new Rect(0, 0, 794, visual.DesiredSize.Height));
            visual.UpdateLayout();

            // The job name carries the period start date in yyyyMMdd form, for example a period
            // starting on the first of a month prints as that day's eight digits.
            dlg.PrintVisual(visual, $"إقرار_القيمة_المضافة_{r.FromDate:yyyyMMdd}");
            return true;
        }

        /// <summary>
        /// The report is a fixed sequence of blocks: title, output tax, input tax, net result and
        /// signature lines. All figures come precomputed on the report object.
        /// </summary>
        public FrameworkElement BuildVatReturnVisual(Eta.Infrastructure.Reporting.VatReturnReport r, Branch branch)
        {
            var container = new Border
            {
                Width = 794,
                Background = Brushes.White,
                Padding = new Thickness(36),
                FlowDirection = FlowDirection.RightToLeft
            };
            TextElement.SetFontFamily(container, new FontFamily("Segoe UI, Tahoma"));

            var stack = new StackPanel();
            container.Child = stack;

            stack.Children.Add(new TextBlock { Text = "جمهورية مصر العربية - مصلحة الضرائب المصرية", FontSize = 14, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = "إقرار ضريبة القيمة المضافة وضريبة الجدول (نموذج 10 ض.ق.م)", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = BrandBrush, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
            stack.Children.Add(new TextBlock { Text = $"الفترة الضريبية من: {r.FromDate:yyyy-MM-dd} إلى: {r.ToDate:yyyy-MM-dd}", FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0, 2, 0, 6) });
            stack.Children.Add(new TextBlock { Text = "الممول: " + r.CompanyName + " | رقم التسجيل الضريبي: " + r.RegistrationNumber, FontSize = 10, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) });
            stack.Children.Add(new Rectangle { Height = 2, Fill = BrandBrush, Margin = new Thickness(0, 0, 0, 14) });

            // القسم الأول: الضريبة على المبيعات (Output VAT)
            var salesBorder = new Border { Background = BgLightBrush, BorderBrush = BorderColorBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12) };
            var salesStack = new StackPanel();
            salesStack.Children.Add(new TextBlock { Text = "أولاً: المبيعات والمخرجات (Output VAT)", FontWeight = FontWeights.Bold, FontSize = 11, Foreground = DarkNavyBrush, Margin = new Thickness(0, 0, 0, 6) });
            // Invoices and receipts are counted together in one figure. For example, 12 invoices
            // and 30 receipts print as 42 documents.
            AddSummaryLine(salesStack, "عدد فواتير وإيصالات المبيعات:", $"{r.InvoicesCount + r.ReceiptsCount} وثيقة", null, 9.5);
            AddSummaryLine(salesStack, "إجمالي قيمة المبيعات:", r.SalesGrossAmount.ToString("N2") + " EGP", null, 9.5);
            AddSummaryLine(salesStack, "صافي وعاء المبيعات الخاضع:", r.SalesNetAmount.ToString("N2") + " EGP", null, 9.5);
            AddSummaryLine(salesStack, "ضريبة القيمة المضافة المحصلة (14% T1):", r.OutputVatAmount.ToString("N2") + " EGP", Brushes.SeaGreen, 10, FontWeights.Bold);
            salesBorder.Child = salesStack;
            stack.Children.Add(salesBorder);

            // القسم الثاني: الضريبة على المشتريات والمدخلات (Input VAT)
            var purchasesBorder = new Border { Background = BgLightBrush, BorderBrush = BorderColorBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12) };
            var purchasesStack = new StackPanel();
            purchasesStack.Children.Add(new TextBlock { Text = "ثانياً: المشتريات والمدخلات القابلة للخصم (Input VAT)", FontWeight = FontWeights.Bold, FontSize = 11, Foreground = DarkNavyBrush, Margin = new Thickness(0, 0, 0, 6) });
            AddSummaryLine(purchasesStack, "عدد فواتير المشتريات المستلمة:", $"{r.ReceivedInvoicesCount} فاتورة", null, 9.5);
            AddSummaryLine(purchasesStack, "صافي وعاء المشتريات الخاضع:", r.PurchasesNetAmount.ToString("N2") + " EGP", null, 9.5);
            AddSummaryLine(purchasesStack, "ضريبة المدخلات القابلة للخصم (14% T1):", r.InputVatDeductible.ToString("N2") + " EGP", Brushes.DodgerBlue, 10, FontWeights.Bold);
            purchasesBorder.Child = purchasesStack;
            stack.Children.Add(purchasesBorder);

            // القسم الثالث: الحساب النهائي (Final Calculation)
            var finalBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = BorderColorBrush,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 20)
            };
            var finalStack = new StackPanel();
            string netLabel = r.IsCreditBalance ? "رصيد دائن مسترد / مرحل للفترة القادمة:" : "صافي ضريبة القيمة المضافة الواجبة السداد للمصلحة:";
            var netBrush = r.IsCreditBalance ? Brushes.RoyalBlue : Brushes.Crimson;
            // The amount is printed unsigned via Math.Abs. For example, NetVatDue of −500 prints
            // as 500.00, so the label and colour chosen from IsCreditBalance are the only
            // indication of which way the balance runs.
            AddSummaryLine(finalStack, netLabel, Math.Abs(r.NetVatDue).ToString("N2") + " EGP", netBrush, 12, FontWeights.Bold);
            // The withholding amount payable is shown as its own line after the net VAT result,
            // not folded into it.
            AddSummaryLine(finalStack, "ضرائب الخصم والتحصيل الموردة بنموذج 41:", r.NetWhtPayableToEta.ToString("N2") + " EGP", Brushes.Crimson, 10, FontWeights.SemiBold);
            finalBorder.Child = finalStack;
            stack.Children.Add(finalBorder);

            // توقيع المحاسب والمسؤول
            var signatureGrid = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            // Two equal columns hold the two signature blocks side by side. Under RightToLeft,
            // column 0 is on the right.
            signatureGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            signatureGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var sgLeft = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            sgLeft.Children.Add(new TextBlock { Text = "محاسب الضرائب المعتمد", FontWeight = FontWeights.Bold, FontSize = 10 });
            sgLeft.Children.Add(new TextBlock { Text = "التوقيع: .......................................", Margin = new Thickness(0, 24, 0, 0), FontSize = 9 });
            Grid.SetColumn(sgLeft, 0);
            signatureGrid.Children.Add(sgLeft);

            var sgRight = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            sgRight.Children.Add(new TextBlock { Text = "المدير العام / المسؤول المفوض", FontWeight = FontWeights.Bold, FontSize = 10 });
            sgRight.Children.Add(new TextBlock { Text = "التوقيع والختم: .......................................", Margin = new Thickness(0, 24, 0, 0), FontSize = 9 });
            Grid.SetColumn(sgRight, 1);
            signatureGrid.Children.Add(sgRight);

            stack.Children.Add(signatureGrid);

            return container;
        }

        // =============================================================
        // طباعة كشف بيان الخصم والتحصيل الشهري النموذج 41 (WHT Form 41 Print)
        // =============================================================
        public bool PrintWhtForm41Report(Eta.Infrastructure.Reporting.WhtForm41Report r, Branch branch)
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return false;

            var visual = BuildWhtForm41Visual(r, branch);
            visual.Measure(new Size(794, double.PositiveInfinity));
            visual.Arrange(new Rect(0, 0, 794, visual.DesiredSize.Height));
            visual.UpdateLayout();

            // The Form 41 job name is built from the report's quarter and year.
            dlg.PrintVisual(visual, $"نموذج41_الربع_{r.Quarter}_{r.Year}");
            return true;
        }

        public FrameworkElement BuildWhtForm41Visual(Eta.Infrastructure.Reporting.WhtForm41Report r, Branch branch)
        {
            // Padding is 30 here instead of 36, which leaves 734 content units so the eight-column
            // table fits.
            var container = new Border
            {
                Width = 794,
                Background = Brushes.White,
                Padding = new Thickness(30),
                FlowDirection = FlowDirection.RightToLeft
            };
            TextElement.SetFontFamily(container, new FontFamily("Segoe UI, Tahoma"));

            var stack = new StackPanel();
            container.Child = stack;

            stack.Children.Add(new TextBlock { Text = "مصلحة الضرائب المصرية - الإدارة المركزية لتجميع نماذج الخصم والتحصيل", FontSize = 13, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = $"نموذج 41 ضرائب - بيان التعاملات عن الربع ({r.Quarter}) لسنة {r.Year}", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = BrandBrush, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
            stack.Children.Add(new TextBlock { Text = $"الممول: {r.CompanyName} | رقم التسجيل: {r.RegistrationNumber} | رقم الملف: {r.TaxFileNumber}", FontSize = 9.5, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0, 3, 0, 10) });

            // جدول البيان التفصيلي
            var tableBorder = new Border { BorderBrush = BorderColorBrush, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 14) };
            var tableStack = new StackPanel();
            tableBorder.Child = tableStack;

            // ترويسة الجدول
            var headerRow = new Grid { Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)), Height = 28 };
            // The fixed columns total 26+90+85+70+70+40+65 = 446 units. Inside the 1-unit border
            // the star supplier-name column gets 732 − 446 = 286.
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });  // م
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) }); // رقم تسجيل المورد
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // اسم المورد
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) }); // الفاتورة
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) }); // التاريخ
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) }); // الصافي
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) }); // النسبة
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) }); // المخصوم

            AddTh(headerRow, "م", 0);
            AddTh(headerRow, "رقم التسجيل", 1);
            AddTh(headerRow, "اسم المورد", 2);
            AddTh(headerRow, "رقم الفاتورة", 3);
            AddTh(headerRow, "التاريخ", 4);
            AddTh(headerRow, "الصافي", 5);
            AddTh(headerRow, "النسبة", 6);
            AddTh(headerRow, "المخصوم", 7);
            tableStack.Children.Add(headerRow);

            // Rows print in the order of r.Lines, with no striping. The numbering column shows
            // each line's own Sequence value, not a counter kept here.
            foreach (var line in r.Lines)
            {
                var row = new Grid { Height = 24 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });

                AddTd(row, line.Sequence.ToString(), 0, HorizontalAlignment.Center);
                AddTd(row, line.SupplierRin, 1, HorizontalAlignment.Center, 8);
                AddTd(row, line.SupplierName, 2, HorizontalAlignment.Right, 8.5);
                AddTd(row, line.DocumentNumber, 3, HorizontalAlignment.Center, 8);
                AddTd(row, line.DocumentDate.ToString("yyyy-MM-dd"), 4, HorizontalAlignment.Center, 8);
                AddTd(row, line.NetAmount.ToString("F2"), 5, HorizontalAlignment.Right, 8.5);
                // The rate is printed as stored with a percent sign appended. For example, TaxRate
                // 1 prints as "1%".
                AddTd(row, $"{line.TaxRate}%", 6, HorizontalAlignment.Center, 8.5);
                AddTd(row, line.TaxAmount.ToString("F2"), 7, HorizontalAlignment.Right, 8.5, FontWeights.Bold);

                tableStack.Children.Add(row);
            }

            stack.Children.Add(tableBorder);

            // ملخص القيم المستحقة
            var totalsStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 16) };
            // The total comes from r.TotalTaxWithheld as supplied. It is not summed from the table
            // rows here, so the two can only agree if the report computed them consistently.
            totalsStack.Children.Add(new TextBlock { Text = $"إجمالي مبالغ الخصم الموردة للمصلحة: {r.TotalTaxWithheld:N2} EGP", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Brushes.Crimson });
            stack.Children.Add(totalsStack);

            return container;
        }

        // =============================================================
        // طباعة تقرير الـ Z اليومي لنقاط البيع (POS Daily Z-Report Print)
        // =============================================================
        public bool PrintPosDailyZReport(Eta.Infrastructure.Reporting.PosDailyZReport r, Branch branch)
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return false;

            var visual = BuildPosDailyZVisual(r, branch);
            // The Z-report is measured at the same 290-unit thermal width as receipts.
            visual.Measure(new Size(290, double.PositiveInfinity));
            visual.Arrange(new Rect(0, 0, 290, visual.DesiredSize.Height));
            visual.UpdateLayout();

            // The job name carries the report date in yyyyMMdd form.
            dlg.PrintVisual(visual, $"تقرير_Z_اليومي_{r.ReportDate:yyyyMMdd}");
            return true;
        }

        public FrameworkElement BuildPosDailyZVisual(Eta.Infrastructure.Reporting.PosDailyZReport r, Branch branch)
        {
            var container = new Border
            {
                Width = 285,
                Background = Brushes.White,
                Padding = new Thickness(14, 12, 14, 12),
                FlowDirection = FlowDirection.RightToLeft
            };
            TextElement.SetFontFamily(container, new FontFamily("Segoe UI, Tahoma"));

            var stack = new StackPanel();
            container.Child = stack;

            // The heading uses the report's own BranchName, not the Branch argument.
            stack.Children.Add(new TextBlock { Text = r.BranchName, FontWeight = FontWeights.Bold, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = "تقرير Z اليومي للإغلاق المالي (POS Daily Z-Report)", FontWeight = FontWeights.Bold, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
            stack.Children.Add(new TextBlock { Text = $"تاريخ التقرير: {r.ReportDate:yyyy-MM-dd}", FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.DarkSlateGray });
            stack.Children.Add(new TextBlock { Text = $"رقم جهاز POS: {r.PosSerial} | الكاشير: {r.CashierName}", FontSize = 8.5, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.DarkSlateGray });

            stack.Children.Add(new TextBlock { Text = "--------------------------------------------------", FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 4) });

            // Receipt count and the first and last receipt numbers are printed as given, so a day
            // with no receipts shows whatever the report object holds for them.
            AddReceiptSummaryLine(stack, "عدد الإيصالات:", r.ReceiptsCount.ToString(), null, 9);
            AddReceiptSummaryLine(stack, "أول إيصال:", r.StartReceiptNumber, null, 9);
            AddReceiptSummaryLine(stack, "آخر إيصال:", r.EndReceiptNumber, null, 9);

            stack.Children.Add(new TextBlock { Text = "--------------------------------------------------", FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 4) });

            AddReceiptSummaryLine(stack, "المبيعات قبل الخصم:", r.TotalSales.ToString("F2") + " EGP", null, 9);
            AddReceiptSummaryLine(stack, "إجمالي الخصم:", r.TotalDiscount.ToString("F2") + " EGP", null, 9);
            AddReceiptSummaryLine(stack, "صافي الوعاء الخاضع:", r.NetAmount.ToString("F2") + " EGP", null, 9);
            AddReceiptSummaryLine(stack, "ضريبة القيمة المضافة 14%:", r.VatAmount.ToString("F2") + " EGP", null, 9);
            // The grand total is the only emphasised line, using the brand colour and a larger
            // bold font, the same style as the receipt's amount due.
            AddReceiptSummaryLine(stack, "إجمالي المقبوضات النقدي:", r.TotalAmount.ToString("F2") + " EGP", BrandBrush, 11, FontWeights.Bold);

            stack.Children.Add(new TextBlock { Text = "--------------------------------------------------", FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 4) });
            stack.Children.Add(new TextBlock { Text = "إغلاق وردية معتمد ومقيد في قاعدة البيانات", FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.DarkSlateGray });
            stack.Children.Add(new TextBlock { Text = "ASPECT POS SYSTEM", FontSize = 7.5, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Gray, Margin = new Thickness(0, 2, 0, 0) });

            return container;
        }

    }
}
