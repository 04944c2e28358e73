/*
 * Shows a browser over stored transmission logs. When the window loads, it reads every log, newest
 * first, from the EF Core context into an in-memory list and fills the summary counters from that
 * full list. It then filters the list by document type, status and search text into the grid.
 * Selecting a row fills the inspector with the request and response payloads, re-indented when
 * they parse as JSON, plus the diagnostic fields. An empty result resets the inspector. Refresh
 * reloads from the database, and the clear action deletes all stored logs after confirmation and
 * then reloads. Only LoadLogs replaces the shared list; the stats and filters just read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Eta.Infrastructure.Persistence;
using Eta.Core.Serialization;
using System.Text.Json;

namespace Eta.Desktop.UI
{
    public partial class EtaTransmissionLogWindow : Window
    {
        /// <summary>
        /// Supplied by the caller and used both for reading the logs and for the bulk delete.
        /// </summary>
        private readonly AppDbContext _db;
        /// <summary>
        /// Holds the unfiltered set. It starts empty so that filtering before the first load yields
        /// no rows rather than a null reference.
        /// </summary>
        private List<EtaTransmissionLog> _allLogs = new List<EtaTransmissionLog>();

        public EtaTransmissionLogWindow(AppDbContext db)
        {
            InitializeComponent();
            _db = db;
            // Loading waits for Loaded. Filter_Changed checks IsLoaded for the same reason: to
            // ignore combo selection events raised while the XAML is still initializing.
            this.Loaded += EtaTransmissionLogWindow_Loaded;
        }

        private void EtaTransmissionLogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadLogs();
        }

        private void LoadLogs()
        {
            try
            {
                // All rows are materialized here, so every later filter is in-memory LINQ that
                // follows .NET string rules, not database collation.
                _allLogs = _db.TransmissionLogs.OrderByDescending(l => l.Timestamp).ToList();
                
                // Stats run before filtering and describe the whole list. For example, the total
                // always equals success plus failed, but invoice plus receipt can be lower because
                // a log with any other type string counts in neither.
                UpdateStats();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                // On failure, _allLogs and the grid keep their previous contents.
                MessageBox.Show($"تعذر تحميل سجلات الإرسال:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateStats()
        {
            TxtTotalTransmissions.Text = _allLogs.Count.ToString("N0");
            TxtInvoiceTransmissions.Text = _allLogs.Count(l => l.DocumentType == "Invoice").ToString("N0");
            TxtReceiptTransmissions.Text = _allLogs.Count(l => l.DocumentType == "Receipt").ToString("N0");
            TxtSuccessTransmissions.Text = _allLogs.Count(l => l.IsSuccess).ToString("N0");
            TxtFailedTransmissions.Text = _allLogs.Count(l => !l.IsSuccess).ToString("N0");
        }

        private void ApplyFilter()
        {
            var filtered = _allLogs.AsEnumerable();

            // 1. Document Type Filter
            if (CmbDocType?.SelectedIndex == 1)
            {
                // Index 0, or a combo that is still null, applies no type filter. Indexes 1 and 2
                // map to exact, case-sensitive type strings.
                filtered = filtered.Where(l => l.DocumentType == "Invoice");
            }
            else if (CmbDocType?.SelectedIndex == 2)
            {
                filtered = filtered.Where(l => l.DocumentType == "Receipt");
            }

            // 2. Status Filter
            if (CmbStatus?.SelectedIndex == 1)
            {
                // The status combo follows the same pattern: 0 means all, 1 means successes only,
                // 2 means failures only.
                filtered = filtered.Where(l => l.IsSuccess);
            }
            else if (CmbStatus?.SelectedIndex == 2)
            {
                filtered = filtered.Where(l => !l.IsSuccess);
            }

            // 3. Search Text
            string search = TxtSearch?.Text?.Trim();
            // A search made only of whitespace is ignored, so all rows that pass the combo filters
            // remain.
            if (!string.IsNullOrWhiteSpace(search))
            {
                // A row matches if any of four fields contains the text, ignoring case, and null
                // fields are skipped. For example, "abc" matches an InternalId of "INV-ABC-1" or
                // an error message that mentions "Abc".
                filtered = filtered.Where(l =>
                    (l.InternalId != null && l.InternalId.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                    (l.Uuid != null && l.Uuid.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                    (l.SubmissionId != null && l.SubmissionId.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                    (l.ErrorMessage != null && l.ErrorMessage.Contains(search, StringComparison.OrdinalIgnoreCase))
                );
            }

            // Calling ToList runs the deferred query once, so Any and the grid work on the same
            // snapshot.
            var resultList = filtered.ToList();
            DgLogs.ItemsSource = resultList;

            if (resultList.Any())
            {
                // Setting the index raises DgLogs_SelectionChanged, which fills the inspector from
                // the first row.
                DgLogs.SelectedIndex = 0;
            }
            else
            {
                // With no matches, the inspector is blanked so it cannot keep showing a log the
                // filter has hidden.
                ClearInspector();
            }
        }

        private void Filter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (this.IsLoaded)
            {
                ApplyFilter();
            }
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            // This re-runs the filter against the cached list only; the database is not queried
            // again.
            ApplyFilter();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadLogs();
        }

        private void DgLogs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A null selection, for example after ItemsSource is replaced, falls through to
            // clearing the inspector.
            if (DgLogs.SelectedItem is EtaTransmissionLog selectedLog)
            {
                DisplayLogDetails(selectedLog);
            }
            else
            {
                ClearInspector();
            }
        }

        private void DisplayLogDetails(EtaTransmissionLog log)
        {
            // 1. Diagnostics Alert
            if (!log.IsSuccess && !string.IsNullOrWhiteSpace(log.ErrorMessage))
            {
                // The banner appears only for a failed log that has a non-blank message. A failure
                // without a message keeps the banner hidden.
                PnlErrorBanner.Visibility = Visibility.Visible;
                TxtErrorMessage.Text = log.ErrorMessage;
            }
            else
            {
                PnlErrorBanner.Visibility = Visibility.Collapsed;
                TxtErrorMessage.Text = "";
            }

            // 2. Request Payload & Endpoint
            TxtRequestEndpoint.Text = $"{log.Method} {log.Endpoint}";
            // Payloads that are not valid JSON are shown as stored, and empty ones are shown as
            // blank.
            TxtRequestJson.Text = FormatJson(log.RequestPayloadJson);

            // 3. Response Payload & Meta
            TxtResponseMeta.Text = $"Status: {log.StatusCode} ({(log.IsSuccess ? "Success" : "Failed")}) - Environment: {log.Environment}";
            TxtResponseJson.Text = FormatJson(log.ResponsePayloadJson);

            // 4. Diagnostic Footer
            TxtDiagId.Text = log.Id.ToString();
            TxtDiagEnv.Text = log.Environment;
            TxtDiagEndpoint.Text = log.Endpoint;
            TxtDiagMethod.Text = log.Method;
            TxtDiagStatus.Text = $"{log.StatusCode} ({(log.IsSuccess ? "مقبول" : "مرفوض / غير صالح")})";
            // Blank identifiers get a readable placeholder instead of an empty field.
            TxtDiagUuid.Text = !string.IsNullOrWhiteSpace(log.Uuid) ? log.Uuid : "(غير متوفر)";
            TxtDiagSubmission.Text = !string.IsNullOrWhiteSpace(log.SubmissionId) ? log.SubmissionId : "(غير متوفر)";
        }

        private void ClearInspector()
        {
            PnlErrorBanner.Visibility = Visibility.Collapsed;
            TxtErrorMessage.Text = "";
            TxtRequestEndpoint.Text = "";
            TxtRequestJson.Text = "";
            TxtResponseMeta.Text = "";
            TxtResponseJson.Text = "";

            // Diagnostic fields show a dash rather than staying empty, which marks the state as
            // "nothing selected".
            TxtDiagId.Text = "-";
            TxtDiagEnv.Text = "-";
            TxtDiagEndpoint.Text = "-";
            TxtDiagMethod.Text = "-";
            TxtDiagStatus.Text = "-";
            TxtDiagUuid.Text = "-";
            TxtDiagSubmission.Text = "-";
        }

        private static string FormatJson(string json)
        {
            // Returning an empty string keeps the text box empty, which also leaves the copy
            // buttons with nothing to copy.
            if (string.IsNullOrWhiteSpace(json)) return "";
            try
            {
                // The text is parsed and then serialized again with indented options. The using
                // statement disposes the pooled buffers that JsonDocument holds.
                using var parsedJson = JsonDocument.Parse(json);
                return JsonSerializer.Serialize(parsedJson, EtaJsonOptions.Indented);
            }
            catch
            {
                // Any parse error returns the raw text unchanged, so plain-text or truncated
                // bodies are still visible.
                return json;
            }
        }

        private void BtnCopyRequestJson_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(TxtRequestJson.Text))
            {
                // This copies the displayed text, so the clipboard receives the indented form
                // rather than the stored payload.
                Clipboard.SetText(TxtRequestJson.Text);
                MessageBox.Show("تم نسخ كود حمولة الإرسال (Request JSON) للحافظة بنجاح.", "تم النسخ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnCopyResponseJson_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(TxtResponseJson.Text))
            {
                Clipboard.SetText(TxtResponseJson.Text);
                MessageBox.Show("تم نسخ كود استجابة مصلحة الضرائب (Response JSON) للحافظة بنجاح.", "تم النسخ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void BtnClearLogs_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show(
                "هل أنت متأكد من رغبتك في حذف جميع سجلات الإرسال السابقة لتفريغ مساحة التخزين؟\nلا يمكن التراجع عن هذه الخطوة.",
                "تأكيد مسح السجلات",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (res != MessageBoxResult.Yes) return;

            try
            {
                // Passing the DbSet itself makes EF enumerate and track every log row;
                // SaveChangesAsync then issues the deletes.
                _db.TransmissionLogs.RemoveRange(_db.TransmissionLogs);
                await _db.SaveChangesAsync();

                // Reloading after the save refreshes the counters, the grid and the inspector from
                // the now-empty table.
                LoadLogs();
                MessageBox.Show("تم مسح سجلات الإرسال القديمة بنجاح.", "تم المسح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذر مسح السجلات:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
