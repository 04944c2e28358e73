/*
 * Works against an ERPNext site through its REST API with key-and-secret token authentication: it
 * checks the credentials, pulls recent submitted sales invoices into ErpFetchedInvoice objects,
 * and posts a comment back onto an invoice once it has been sent to ETA. Each public method
 * normalizes the site URL the same way and resets the shared HttpClient's default headers through
 * SetAuthHeaders before calling. So the most recent credentials apply to every later request made
 * on that client. All three methods catch every exception and report failure through their return
 * value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Eta.Domain.Models;

namespace Eta.Infrastructure.Integrations.ErpNext
{
    public class ErpNextConnectorService
    {
        /// <summary>
        /// Shared by all calls. Authentication lives in its DefaultRequestHeaders, not in each
        /// request, so it changes with every SetAuthHeaders call. Without an injected client the
        /// timeout is 25 seconds.
        /// </summary>
        private readonly HttpClient _http;

        public ErpNextConnectorService(HttpClient? httpClient = null)
        {
            _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        }

        /// <summary>
        /// Clears all default headers first so an earlier key pair does not linger, then sets
        /// Accept to JSON and Authorization to "token key:secret" with both parts trimmed. A null
        /// key or secret throws on Trim, which the callers' catch blocks turn into a failure
        /// result.
        /// </summary>
        private void SetAuthHeaders(string apiKey, string apiSecret)
        {
            _http.DefaultRequestHeaders.Clear();
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _http.DefaultRequestHeaders.Add("Authorization", $"token {apiKey.Trim()}:{apiSecret.Trim()}");
        }

        // 1. اختبار الاتصال والمصادقة
        public async Task<(bool success, string message, string userName)> TestConnectionAsync(string url, string apiKey, string apiSecret)
        {
            try
            {
                var baseUrl = url.Trim().TrimEnd('/');
                if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    baseUrl = "https://" + baseUrl;
                }

                SetAuthHeaders(apiKey, apiSecret);

                // اختبار الاتصال بطلب الحصول على اسم المستخدم الحالي في ERPNext
                var resp = await _http.GetAsync($"{baseUrl}/api/method/frappe.auth.get_logged_user");
                // A failure status, such as 401 for bad credentials, returns the status code and
                // reason phrase without reading the body.
                if (!resp.IsSuccessStatusCode)
                {
                    return (false, $"فشل الاتصال بـ ERPNext (رمز الخطأ: {(int)resp.StatusCode} {resp.ReasonPhrase})", "");
                }

                var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
                // get_logged_user returns the user name under message; when that is missing a
                // fixed label is used, so a success always carries a name.
                var userName = json?["message"]?.ToString() ?? "ERPNext User";

                return (true, $"تم الاتصال بنجاح بـ ERPNext! (المستخدم: {userName})", userName);
            }
            catch (Exception ex)
            {
                return (false, $"خطأ في الاتصال بـ ERPNext: {ex.Message}", "");
            }
        }

        // 2. جلب فواتير المبيعات من ERPNext
        public async Task<(bool success, string message, List<ErpFetchedInvoice> invoices)> FetchInvoicesAsync(string url, string apiKey, string apiSecret, int limit = 50)
        {
            var list = new List<ErpFetchedInvoice>();
            try
            {
                // Runs the full connection test first, which costs one extra request, and returns
                // its message unchanged on failure.
                var test = await TestConnectionAsync(url, apiKey, apiSecret);
                if (!test.success) return (false, test.message, list);

                var baseUrl = url.Trim().TrimEnd('/');
                if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    baseUrl = "https://" + baseUrl;
                }

                SetAuthHeaders(apiKey, apiSecret);

                // جلب فواتير المبيعات المعتمدة (docstatus=1) والأحدث أولاً
                var query = $"{baseUrl}/api/resource/Sales Invoice?filters=[[\"docstatus\",\"=\",1]]&fields=[\"name\",\"customer\",\"customer_name\",\"posting_date\",\"total\",\"net_total\",\"total_taxes_and_charges\",\"grand_total\"]&limit_page_length={limit}&order_by=creation desc";
                // The query asks for submitted invoices (docstatus 1), newest created first, with
                // at most limit rows and only the listed fields. The filters and fields are JSON
                // arrays inside the query string.
                var resp = await _http.GetAsync(query);

                if (!resp.IsSuccessStatusCode)
                {
                    return (false, $"فشل جلب فواتير ERPNext (HTTP {(int)resp.StatusCode})", list);
                }

                var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
                var data = json?["data"]?.AsArray();

                // An absent or empty data array is a success with an empty list, not an error.
                if (data == null || data.Count == 0)
                {
                    return (true, "لا توجد فواتير مبيعات معتمدة جديدة في ERPNext حالياً.", list);
                }

                foreach (var item in data)
                {
                    var name = item?["name"]?.ToString() ?? "";
                    // customer_name is preferred, then customer, then a fixed placeholder.
                    var customer = item?["customer_name"]?.ToString() ?? item?["customer"]?.ToString() ?? "عميل ERPNext";
                    // posting_date is parsed with the invariant culture; when it is missing or
                    // unparsable the value stays default and is replaced with the current UTC
                    // time.
                    DateTime.TryParse(item?["posting_date"]?.ToString() ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out var postDate);
                    if (postDate == default) postDate = DateTime.UtcNow;

                    // Missing or unparsable totals become 0, because TryParse sets its out value
                    // to zero on failure.
                    double.TryParse(item?["grand_total"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var grandTotal);
                    double.TryParse(item?["net_total"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var netTotal);
                    double.TryParse(item?["total_taxes_and_charges"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var totalVat);

                    // The net total is used for both TotalSales and NetAmount when it is positive,
                    // otherwise the grand total; net 0 with grand 1140 gives 1140 for both.
                    var invoice = new ErpFetchedInvoice
                    {
                        ErpSource = "ERPNext",
                        ErpId = name,
                        InvoiceNumber = name,
                        InvoiceDate = postDate,
                        CustomerName = customer,
                        TotalSales = netTotal > 0 ? netTotal : grandTotal,
                        NetAmount = netTotal > 0 ? netTotal : grandTotal,
                        TotalVat = totalVat,
                        GrandTotal = grandTotal,
                        Status = "Ready"
                    };

                    // إضافة بند وهمي أو مبسط للفاتورة لسد المتطلبات
                    invoice.Lines.Add(new ErpFetchedInvoiceLine
                    {
                        ItemCode = "EG-11332766-001",
                        ItemName = $"بضائع / خدمات فاتورة {name}",
                        ItemType = "EGS",
                        Quantity = 1,
                        UnitType = "EA",
                        UnitPrice = invoice.NetAmount,
                        NetAmount = invoice.NetAmount,
                        VatRate = invoice.NetAmount > 0 ? Math.Round((invoice.TotalVat / invoice.NetAmount) * 100, 2) : 14,
                        VatAmount = invoice.TotalVat,
                        TotalAmount = invoice.GrandTotal
                    });

                    // Each invoice carries a single summary line of quantity 1 priced at
                    // NetAmount. Its VAT rate is TotalVat / NetAmount × 100, rounded to two
                    // places, or 14 when NetAmount is not positive: net 1000 and VAT 140 give
                    // 14.00.
                    list.Add(invoice);
                }

                // The count in the message covers every row returned; the rows were not filtered
                // further.
                return (true, $"تم استيراد {list.Count} فاتورة بنجاح من ERPNext.", list);
            }
            catch (Exception ex)
            {
                return (false, $"خطأ أثناء جلب الفواتير من ERPNext: {ex.Message}", list);
            }
        }

        // 3. كتابة رد الفاتورة المعتمدة من ETA داخل فاتورة ERPNext كـ Comment
        public async Task<bool> NotifyErpNextSubmittedAsync(string url, string apiKey, string apiSecret, string invoiceName, string etaUuid, string submissionId)
        {
            try
            {
                var baseUrl = url.Trim().TrimEnd('/');
                if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    baseUrl = "https://" + baseUrl;
                }
                SetAuthHeaders(apiKey, apiSecret);

                // The comment body is HTML (<br> and <b> tags) holding the ETA UUID and the
                // submission id.
                var commentBody = $"✅ تم اعتماد الفاتورة وتوقيعها وإرسالها لمصلحة الضرائب المصرية عبر منظومة Aspect بنجاح.<br><b>ETA UUID:</b> {etaUuid}<br><b>Submission ID:</b> {submissionId}";
                
                // reference_doctype and reference_name attach the comment to the Sales Invoice
                // named invoiceName.
                var payload = new
                {
                    reference_doctype = "Sales Invoice",
                    reference_name = invoiceName,
                    content = commentBody,
                    comment_email = "erp-notify@mail.example",
                    comment_by = "Aspect Tax Suite"
                };

                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                // Only the status code is used; the response body is not read.
                var resp = await _http.PostAsync($"{baseUrl}/api/method/frappe.desk.form.utils.add_comment", content);
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                // Any exception, such as a malformed URL or a network error, yields false.
                return false;
            }
        }
    }
}
