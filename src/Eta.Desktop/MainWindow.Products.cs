/*
 * Manages the main window's product catalogue and a cleanup routine for seeded sample data, all
 * through the shared _db context. RefreshProductsList is the one place that reloads products from
 * the database and sends them to the two product combo boxes, the filtered grid and the count
 * badge; add, edit, delete, search, filter and cleanup refresh through it after a change. Add and
 * edit open ProductDialog with the first branch's registration number, then save the context
 * before refreshing. ClearAllDemoAndMockupData removes matching products, customers, documents,
 * receipts and POS devices with one SaveChanges and then refreshes every list. Export writes
 * whatever the grid currently shows to a CSV file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QRCoder;
using Microsoft.EntityFrameworkCore;
using Eta.Domain.Models;
using Eta.Domain.Enums;
using Eta.Infrastructure.Persistence;
using Eta.Desktop.UI;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Cleans up products only: productsOnly leaves customers, documents, receipts, POS devices
        /// and the branch name untouched, and notify makes the user see the result count.
        /// </summary>
        private void BtnPurgeUnrelatedProducts_Click(object sender, RoutedEventArgs e)
        {
            var confirm = AppMessageBox.Show(
                "هل ترغب في حذف الأصناف التجريبية والأصناف غير المرتبطة برقم التسجيل الضريبي لشركتكم من دليل الأصناف؟",
                "تأكيد حذف الأصناف غير المرتبطة", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirm == MessageBoxResult.Yes)
            {
                ClearAllDemoAndMockupData(true, productsOnly: true);
            }
        }

        /// <summary>
        /// Runs the full cleanup across every category, with notify set so either a removed-record
        /// count or an already-clean message follows.
        /// </summary>
        private void BtnClearAllDemoData_Click(object sender, RoutedEventArgs e)
        {
            var confirm = AppMessageBox.Show(
                "هل ترغب في تنظيف وحذف كافة البيانات التجريبية والوهمية (Mock Data) من النظام؟\n\n• يشمل ذلك الفواتير والإيصالات والعملاء والأصناف التجريبية غير التابعة لشركتكم.\n• لن يتم المساس بأي فواتير أو بيانات رسمية معتمدة من مصلحة الضرائب.",
                "تأكيد تنظيف البيانات التجريبية", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirm == MessageBoxResult.Yes)
            {
                ClearAllDemoAndMockupData(true);
            }
        }

        /// <summary>
        /// Returns the number of records removed, or 0 when nothing matched or an exception
        /// occurred. With notify false it shows no message, so callers can use the count silently.
        /// Removals are only staged until the single SaveChanges at the end, so all categories are
        /// committed in one call.
        /// </summary>
        public int ClearAllDemoAndMockupData(bool notify = false, bool productsOnly = false)
        {
            int cleaned = 0;
            try
            {
                // Determine the user's actual organization RIN from the database
                var userBranch = _db.Branches.FirstOrDefault();
                // Only the first branch is consulted; with no branch, userRin is empty and
                // hasRealRin is false, which disables the last product rule.
                string userRin = userBranch?.RegistrationNumber ?? "";
                // The fixed value 123456789 is not accepted as the organization's own number, so
                // it can never shield products from removal.
                bool hasRealRin = !string.IsNullOrWhiteSpace(userRin) && userRin != "123456789";

                // 1. Products
                var mockProducts = _db.Products.ToList().Where(p => 
                    p.RowCode.StartsWith("PRD00") || 
                    p.ItemCode.Contains("123456789") || 
                    (!string.IsNullOrEmpty(p.RegistrationTaxFlag) && p.RegistrationTaxFlag.Contains("123456789")) ||
                    (hasRealRin && !string.IsNullOrEmpty(p.RegistrationTaxFlag) && p.RegistrationTaxFlag != userRin && !p.ItemCode.Contains(userRin))
                ).ToList();
                // Every product row is loaded and filtered in memory, so these string checks run
                // in C# rather than in the database. The last rule applies only with a real RIN: a
                // product goes when it carries a different registration flag and its ItemCode
                // lacks the company number, e.g. userRin 200, flag 300, ItemCode EG-300-1 is
                // removed, while an empty flag keeps it. Products are removed in both modes.
                if (mockProducts.Any())
                {
                    cleaned += mockProducts.Count;
                    _db.Products.RemoveRange(mockProducts);
                }

                // 2. Customers
                var mockCustomers = _db.Customers.ToList().Where(c => 
                    c.RowCode == "CUS001" || c.RowCode == "CUS002" ||
                    c.RegistrationNumber == "987654321" || 
                    c.RegistrationNumber == "29001010101234" || 
                    c.RegistrationNumber == "123456789" ||
                    (c.Name != null && (c.Name.Contains("(تجريبي)") || c.Name.Contains("شركة النور للتوريدات (B2B)") || c.Name.Contains("سامي خالد يوسف (مستهلك نهائي B2C)")))
                ).ToList();
                // Customers are matched in every mode but removed only outside products-only mode;
                // matching uses fixed row codes, registration numbers and name fragments.
                if (!productsOnly && mockCustomers.Any())
                {
                    cleaned += mockCustomers.Count;
                    _db.Customers.RemoveRange(mockCustomers);
                }

                // 3. Documents (Invoices)
                var mockDocs = _db.Documents.ToList().Where(d => 
                    d.IssuerId == "123456789" || 
                    (!string.IsNullOrEmpty(d.SubmissionId) && (d.SubmissionId.StartsWith("MOCK") || d.SubmissionId.StartsWith("DEMO"))) || 
                    (!string.IsNullOrEmpty(d.InternalId) && (d.InternalId.StartsWith("DEMO") || d.InternalId.StartsWith("MOCK") || d.InternalId == "INV-001")) ||
                    (!string.IsNullOrEmpty(d.Uuid) && (d.Uuid.StartsWith("00000000-0000") || d.Uuid.Contains("demo") || d.Uuid.Contains("mock")))
                ).ToList();
                // Documents match on the issuer number, DEMO or MOCK prefixes on submission or
                // internal IDs, one fixed internal ID, or UUIDs with a zero prefix or demo or mock
                // text; all comparisons are case-sensitive.
                if (!productsOnly && mockDocs.Any())
                {
                    cleaned += mockDocs.Count;
                    _db.Documents.RemoveRange(mockDocs);
                }

                // 4. Receipts
                var mockReceipts = _db.Receipts.ToList().Where(r => 
                    r.SellerRin == "123456789" || 
                    (!string.IsNullOrEmpty(r.ReceiptNumber) && (r.ReceiptNumber.StartsWith("DEMO") || r.ReceiptNumber.StartsWith("MOCK") || r.ReceiptNumber == "REC-001")) ||
                    (!string.IsNullOrEmpty(r.Uuid) && (r.Uuid.StartsWith("DEMO") || r.Uuid.StartsWith("MOCK") || r.Uuid.StartsWith("00000000-0000")))
                ).ToList();
                // Receipts match the same way, by seller number, receipt-number prefixes or one
                // fixed receipt number, and UUID prefixes.
                if (!productsOnly && mockReceipts.Any())
                {
                    cleaned += mockReceipts.Count;
                    _db.Receipts.RemoveRange(mockReceipts);
                }

                // 5. POS Devices
                var placeholderPos = _db.PosDevices.ToList().Where(d =>
                    (d.SerialNumber == "POS-DEV-2026-001" || d.SerialNumber == "POS-DEV-001") &&
                    string.IsNullOrWhiteSpace(d.ClientId) &&
                    string.IsNullOrWhiteSpace(d.ClientSecret)
                ).ToList();
                // A device matches only when its serial is one of two fixed values and it has
                // neither a client ID nor a secret, so a configured device with the same serial is
                // kept.
                if (!productsOnly && placeholderPos.Any())
                {
                    // Matching devices are removed only when at least one other device exists, so
                    // this step never empties the table; if every device matches, none are removed
                    // or counted.
                    if (_db.PosDevices.Any(d => !placeholderPos.Contains(d)))
                    {
                        cleaned += placeholderPos.Count;
                        _db.PosDevices.RemoveRange(placeholderPos);
                    }
                }

                // 6. Sanitize Branch title
                if (!productsOnly && userBranch != null && userBranch.Name != null && userBranch.Name.Contains("(تجريبي)"))
                {
                    // Strips the marker text from the first branch's name; if nothing remains, a
                    // fixed company name is written instead.
                    userBranch.Name = userBranch.Name.Replace("(تجريبي)", "").Trim();
                    if (string.IsNullOrWhiteSpace(userBranch.Name))
                    {
                        userBranch.Name = "الشركة المصرية للتجارة";
                    }
                }

                // Saving and refreshing are skipped when nothing was removed, leaving the lists
                // untouched on a system with no matches.
                if (cleaned > 0)
                {
                    _db.SaveChanges();
                    
                    // Refresh lists
                    RefreshProductsList();
                    RefreshCustomersList();
                    RefreshSentInvoicesList();
                    RefreshSentReceiptsList();
                    RefreshPosDevicesList();
                    UpdateDashboardStats();
                }

                if (notify)
                {
                    if (cleaned > 0)
                    {
                        AppMessageBox.Show(
                            $"✅ تم تنظيف وتطهير {cleaned} سجلاً من البيانات التجريبية والمحاكاة (Mock Data) بنجاح.\n\nالنظام الآن يعمل حصرياً على البيانات الرسمية لحساب شركتكم.",
                            "تم تنظيف البيانات التجريبية", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        AppMessageBox.Show(
                            "النظام نظيف تماماً ولا يحتوي على أي بيانات تجريبية أو وهمية.",
                            "تأكيد", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // the cleanup failed: nothing counts as cleaned, and the user is told when he asked for it
                cleaned = 0;
                if (notify)
                {
                    AppMessageBox.Show("تعذر تنظيف البيانات التجريبية: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return cleaned;
        }

        /// <summary>
        /// Reloads all products sorted by Arabic description: both combo boxes get the full list,
        /// the grid gets the filtered subset. Each control is null-checked, so the method does
        /// nothing for controls that do not yet exist, and any exception is shown to the user
        /// instead of propagating.
        /// </summary>
        private void RefreshProductsList(Product? selectProduct = null)
        {
            try
            {
                var list = _db.Products.OrderBy(p => p.DescriptionArabic).ToList();

                if (CmbInvoiceProducts != null)
                {
                    // Selection priority is the requested product, else the one selected before
                    // the reload, else the first item. Example: after the selected product is
                    // deleted its Id is gone, so the ?? falls back to the first product; an empty
                    // list leaves no selection.
                    int? prevId = (CmbInvoiceProducts.SelectedItem as Product)?.Id;
                    CmbInvoiceProducts.ItemsSource = list;
                    if (selectProduct != null)
                        CmbInvoiceProducts.SelectedItem = list.FirstOrDefault(p => p.Id == selectProduct.Id);
                    else if (prevId.HasValue)
                        CmbInvoiceProducts.SelectedItem = list.FirstOrDefault(p => p.Id == prevId.Value) ?? list.FirstOrDefault();
                    else if (list.Any())
                        CmbInvoiceProducts.SelectedIndex = 0;
                }

                if (CmbReceiptProducts != null)
                {
                    // Same selection rules for the receipt combo, applied independently of the
                    // invoice combo.
                    int? prevId = (CmbReceiptProducts.SelectedItem as Product)?.Id;
                    CmbReceiptProducts.ItemsSource = list;
                    if (selectProduct != null)
                        CmbReceiptProducts.SelectedItem = list.FirstOrDefault(p => p.Id == selectProduct.Id);
                    else if (prevId.HasValue)
                        CmbReceiptProducts.SelectedItem = list.FirstOrDefault(p => p.Id == prevId.Value) ?? list.FirstOrDefault();
                    else if (list.Any())
                        CmbReceiptProducts.SelectedIndex = 0;
                }

                // دليل الأصناف والخدمات المنفصل
                if (DgProducts != null)
                {
                    // Filters are chained lazily here and run once when ToList materializes them
                    // below.
                    IEnumerable<Product> filtered = list;
                    
                    // 1. تصفية حسب نوع المدونة (EGS / GS1)
                    if (CmbProductCodeTypeFilter != null && CmbProductCodeTypeFilter.SelectedIndex > 0)
                    {
                        // Index 0 means no type filter, 1 selects EGS and 2 selects GS1; any other
                        // index yields an empty target and leaves the list unfiltered.
                        string targetType = CmbProductCodeTypeFilter.SelectedIndex == 1 ? "EGS" : 
                                           (CmbProductCodeTypeFilter.SelectedIndex == 2 ? "GS1" : "");
                        if (!string.IsNullOrEmpty(targetType))
                        {
                            filtered = filtered.Where(p => string.Equals(p.ItemCodeType, targetType, StringComparison.OrdinalIgnoreCase));
                        }
                    }

                    // 2. تصفية حسب نص البحث السريع (Live Search)
                    if (TxtProductSearch != null && !string.IsNullOrWhiteSpace(TxtProductSearch.Text))
                    {
                        // The search text is trimmed and lowercased, and a product stays when any
                        // of seven fields contains it regardless of case; null fields count as
                        // empty, e.g. " Tea" matches an English description "Green tea".
                        string query = TxtProductSearch.Text.Trim().ToLowerInvariant();
                        filtered = filtered.Where(p =>
                            (p.DescriptionArabic ?? "").ToLowerInvariant().Contains(query) ||
                            (p.DescriptionEnglish ?? "").ToLowerInvariant().Contains(query) ||
                            (p.ItemCode ?? "").ToLowerInvariant().Contains(query) ||
                            (p.RowCode ?? "").ToLowerInvariant().Contains(query) ||
                            (p.TaxType ?? "").ToLowerInvariant().Contains(query) ||
                            (p.TaxSubType ?? "").ToLowerInvariant().Contains(query) ||
                            (p.UnitCode ?? "").ToLowerInvariant().Contains(query)
                        );
                    }

                    var filteredList = filtered.ToList();
                    DgProducts.ItemsSource = filteredList;

                    // The requested product is selected in the grid only if it survives the
                    // current filters; otherwise the grid keeps no selection.
                    if (selectProduct != null)
                        DgProducts.SelectedItem = filteredList.FirstOrDefault(p => p.Id == selectProduct.Id);
                }

                if (TxtProductsCountBadge != null)
                {
                    // The badge compares what the grid shows with the full total, e.g. 3 search
                    // hits among 40 products reads as 3 of 40.
                    IEnumerable<Product> displayList = (DgProducts != null && DgProducts.ItemsSource != null)
                        ? DgProducts.ItemsSource.Cast<Product>()
                        : list;
                    TxtProductsCountBadge.Text = $"العدد: {displayList.Count()} من أصل {list.Count}";
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("خطأ أثناء استرجاع قائمة الأصناف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TxtProductSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Returns early until the window is initialized and the database and grid exist; after
            // that every keystroke reloads from the database.
            if (!_isInitialized || _db == null || DgProducts == null) return;
            RefreshProductsList();
        }

        private void CmbProductCodeTypeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same guard as the search box; changing the code type rebuilds the grid from the
            // database.
            if (!_isInitialized || _db == null || DgProducts == null) return;
            RefreshProductsList();
        }

        private void DgProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking a row reuses the edit path, including its warning when no row is
            // selected.
            BtnEditProduct_Click(sender, e);
        }

        private void BtnAddProduct_Click(object sender, RoutedEventArgs e)
        {
            // The organization RIN comes from the first branch, or is empty when there is none,
            // and is handed to the dialog.
            var currentOrgRin = _db.Branches.FirstOrDefault()?.RegistrationNumber ?? "";
            var prodDialog = new ProductDialog(null, currentOrgRin) { Owner = this };
            if (prodDialog.ShowDialog() == true)
            {
                var newProd = prodDialog.ProductResult;
                // Only a confirmed dialog adds its result; SaveChanges runs before the refresh so
                // the new row is part of the reloaded list and can be reselected by Id.
                _db.Products.Add(newProd);
                _db.SaveChanges();
                RefreshProductsList(newProd);
                AppMessageBox.Show(
                    $"تمت إضافة الصنف ({newProd.DescriptionArabic} - {newProd.ItemCode}) بنجاح إلى دليل الأصناف والخدمات.", 
                    "نجاح الإضافة", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
            }
        }

        private void BtnEditProduct_Click(object sender, RoutedEventArgs e)
        {
            var selectedProduct = DgProducts.SelectedItem as Product;
            if (selectedProduct == null)
            {
                AppMessageBox.Show("يرجى تحديد صنف من الجدول أولاً لتعديل بياناته.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var currentOrgRin = _db.Branches.FirstOrDefault()?.RegistrationNumber ?? "";
            var prodDialog = new ProductDialog(selectedProduct, currentOrgRin) { Owner = this };
            if (prodDialog.ShowDialog() == true)
            {
                // Nothing is added or attached here: the save persists whatever changes the shared
                // context is tracking, and the refresh reselects the edited product by Id.
                _db.SaveChanges();
                RefreshProductsList(selectedProduct);
                AppMessageBox.Show(
                    $"تم تحديث وحفظ بيانات الصنف ({selectedProduct.DescriptionArabic}) بنجاح.", 
                    "تم التعديل", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
            }
        }

        private void BtnDeleteProduct_Click(object sender, RoutedEventArgs e)
        {
            var selectedProduct = DgProducts.SelectedItem as Product;
            if (selectedProduct == null)
            {
                AppMessageBox.Show("يرجى تحديد صنف من الجدول أولاً لحذفه.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = AppMessageBox.Show(
                $"هل أنت متأكد من رغبتك في حذف الصنف التالي من الدليل المحلي؟\n\n• اسم الصنف: {selectedProduct.DescriptionArabic}\n• كود الصنف الضريبي: {selectedProduct.ItemCode}\n• السعر الافتراضي: {selectedProduct.Price:N2} ج.م",
                "تأكيد حذف الصنف",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // The row is deleted right after confirmation; refreshing without a product lets
                // each combo fall back to its first item if it had this product selected.
                _db.Products.Remove(selectedProduct);
                _db.SaveChanges();
                RefreshProductsList();
                AppMessageBox.Show("تم حذف الصنف بنجاح من الدليل المحلي.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnExportProductsExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exports what the grid currently shows, so active search and type filters apply;
                // the database is read only when the grid has no source.
                var items = DgProducts.ItemsSource as IEnumerable<Product> ?? _db.Products.ToList();
                if (!items.Any())
                {
                    AppMessageBox.Show("لا توجد أصناف متاحة للتصدير.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "ملف Excel CSV (*.csv)|*.csv",
                    FileName = $"Aspect_Products_Export_{DateTime.Now:yyyyMMdd_HHmm}.csv"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // Fields are wrapped in double quotes and inner quotes are doubled, so a value
                    // a"b is written as "a""b" and commas inside values stay in one cell.
                    string Csv(string? value) => (value ?? "").Replace("\"", "\"\"");

                    var sb = new StringBuilder();
                    // Twelve header columns, matching the twelve quoted fields in each row below.
                    sb.AppendLine("كود الصنف الداخلي,كود الصنف الضريبي,نوع الكود,اسم الصنف (عربي),اسم الصنف (إنجليزي),السعر الافتراضي,الوحدة,نوع الضريبة,نسبة الضريبة,النوع الفرعي للضريبة,كود GPC الأساسي,رقم تسجيل الشركة");

                    foreach (var p in items)
                    {
                        // Price and tax rate use two decimals in the current culture, and the rate
                        // gets a percent sign, e.g. 14 becomes 14.00%.
                        sb.AppendLine($"\"{Csv(p.RowCode)}\",\"{Csv(p.ItemCode)}\",\"{Csv(p.ItemCodeType)}\",\"{Csv(p.DescriptionArabic)}\",\"{Csv(p.DescriptionEnglish)}\",\"{p.Price:F2}\",\"{Csv(p.UnitCode)}\",\"{Csv(p.TaxType)}\",\"{p.TaxRate:F2}%\",\"{Csv(p.TaxSubType)}\",\"{Csv(p.ParentCodeLookupValue)}\",\"{Csv(p.RegistrationTaxFlag)}\"");
                    }

                    // Encoding.UTF8 writes a byte order mark, which lets spreadsheet programs
                    // recognise the Arabic text as UTF-8.
                    File.WriteAllText(saveDialog.FileName, sb.ToString(), Encoding.UTF8);
                    var open = AppMessageBox.Show(
                        "تم تصدير دليل الأصناف إلى ملف Excel CSV بنجاح!\nهل ترغب في فتح الملف الآن؟",
                        "نجاح التصدير",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (open == MessageBoxResult.Yes)
                    {
                        // UseShellExecute opens the file with the program associated with .csv
                        // instead of trying to run it directly.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while reading items, writing the file or opening it all end here with
                // the exception message.
                AppMessageBox.Show("تعذر تصدير الأصناف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
