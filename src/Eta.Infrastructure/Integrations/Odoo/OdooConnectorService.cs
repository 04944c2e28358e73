/*
 * Connects to an Odoo server through its single JSON-RPC endpoint to check credentials, pull
 * posted customer invoices into ErpFetchedInvoice objects, and post a note back on one invoice.
 * Every method cleans the URL the same way. The fetch and notify methods first run
 * TestConnectionAsync to get the numeric user id, then send that id with the database name and
 * password in an object/execute_kw call. Failures come back as values, not exceptions: a tuple
 * with a success flag and an Arabic message, or a plain false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Eta.Domain.Models;

namespace Eta.Infrastructure.Integrations.Odoo;

/// <summary>
/// Keeps no per-server state, because URL, database and credentials are passed to every call; the
/// only field is the HTTP client.
/// </summary>
public class OdooConnectorService
{
    private readonly HttpClient _http;

    public OdooConnectorService(HttpClient? httpClient = null)
    {
        // Without an injected client, a private one with a 25-second timeout is created. An
        // injected client keeps its own settings.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
    }

    /// <summary>
    /// اختبار الاتصال المباشر مع خادم أودو عبر دالة jsonrpc القياسية
    /// </summary>
    public async Task<(bool success, string message, int uid, string serverVersion)> TestConnectionAsync(string url, string db, string username, string password)
    {
        // Any exception, such as a network failure or unparsable JSON, becomes a failure tuple
        // with uid 0 and an empty version string.
        try
        {
            string cleanUrl = url.Trim().TrimEnd('/');
            if (!cleanUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !cleanUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                cleanUrl = "http://" + cleanUrl;
            }

            // 1. فحص نسخة الخادم
            var versionPayload = new
            {
                jsonrpc = "2.0",
                method = "call",
                @params = new { service = "common", method = "version", args = Array.Empty<object>() },
                id = 1
            };

            var versionContent = new StringContent(JsonSerializer.Serialize(versionPayload), Encoding.UTF8, "application/json");

            var versionResp = await _http.PostAsync(cleanUrl + "/jsonrpc", versionContent);
            string versionStr = "Odoo";
            // A failed version request does not stop the check; the label simply stays "Odoo"
            // without a version number.
            if (versionResp.IsSuccessStatusCode)
            {
                var vJson = JsonNode.Parse(await versionResp.Content.ReadAsStringAsync());
                var sv = vJson?["result"]?["server_version"]?.ToString();
                if (!string.IsNullOrEmpty(sv)) versionStr = "Odoo " + sv;
            }

            // 2. فحص صحة الدخول وجلب UID
            var authPayload = new
            {
                jsonrpc = "2.0",
                method = "call",
                @params = new { service = "common", method = "login", args = new object[] { db, username, password } },
                id = 2
            };

            var authContent = new StringContent(JsonSerializer.Serialize(authPayload), Encoding.UTF8, "application/json");

            var authResp = await _http.PostAsync(cleanUrl + "/jsonrpc", authContent);
            // Only the login response decides success; an HTTP failure here is reported with its
            // numeric status code.
            if (!authResp.IsSuccessStatusCode)
            {
                return (false, $"فشل الاتصال بـ Odoo (HTTP {(int)authResp.StatusCode})", 0, versionStr);
            }

            var aJson = JsonNode.Parse(await authResp.Content.ReadAsStringAsync());
            // Odoo can report a JSON-RPC error inside a normal HTTP response. The detailed
            // data.message is preferred over the top-level message.
            if (aJson?["error"] != null)
            {
                var msg = aJson["error"]?["data"]?["message"]?.ToString() ?? aJson["error"]?["message"]?.ToString() ?? "خطأ غير معروف في Odoo";
                return (false, $"خطأ Odoo: {msg}", 0, versionStr);
            }

            var resultNode = aJson?["result"];
            // Any result that is not a positive integer, such as the non-numeric false returned
            // when a login is rejected, is reported as wrong database, user name or password.
            if (resultNode == null || resultNode.ToString() == "False" || !int.TryParse(resultNode.ToString(), out int uid) || uid <= 0)
            {
                return (false, "بيانات الدخول غير صحيحة (اسم المستخدم أو كلمة المرور أو اسم قاعدة البيانات)", 0, versionStr);
            }

            return (true, $"تم الاتصال بنجاح بـ {versionStr}! (معرّف المستخدم UID: {uid})", uid, versionStr);
        }
        catch (Exception ex)
        {
            return (false, $"تعذر الاتصال بـ Odoo: {ex.Message}", 0, "");
        }
    }

    /// <summary>
    /// جلب قائمة الفواتير المعتمدة (المرحّلة Posted) الجديدة من أودو
    /// </summary>
    public async Task<(bool success, string message, List<ErpFetchedInvoice> invoices)> FetchInvoicesAsync(string url, string db, string username, string password, int limit = 50)
    {
        // Created before the try block so that every return path, including the catch, hands back
        // a non-null list.
        var invoices = new List<ErpFetchedInvoice>();
        try
        {
            // Sends the version and login requests again. This yields the uid that execute_kw
            // needs and stops early with the login message on failure.
            var conn = await TestConnectionAsync(url, db, username, password);
            if (!conn.success) return (false, conn.message, invoices);

            string cleanUrl = url.Trim().TrimEnd('/');
            if (!cleanUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !cleanUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                cleanUrl = "http://" + cleanUrl;
            }

            // استعلام search_read عن فواتير المبيعات المعتمدة
            var payload = new
            {
                jsonrpc = "2.0",
                method = "call",
                @params = new
                {
                    service = "object",
                    method = "execute_kw",
                    args = new object[]
                    {
                        db, conn.uid, password,
                        "account.move", "search_read",
                        new object[] { new object[] { new object[] { "move_type", "=", "out_invoice" }, new object[] { "state", "=", "posted" } } },
                        new Dictionary<string, object>
                        {
                            { "fields", new[] { "id", "name", "invoice_date", "partner_id", "amount_total", "amount_untaxed", "amount_tax", "invoice_line_ids", "ref" } },
                            { "limit", limit },
                            { "order", "id desc" }
                        }
                    }
                },
                id = 3
            };

            // execute_kw arguments run database, uid, password, model, method, positional args,
            // then keyword args. The domain list keeps only records with move_type out_invoice and
            // state posted, sorted newest id first and capped at limit, which defaults to 50.
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            var resp = await _http.PostAsync(cleanUrl + "/jsonrpc", content);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, $"فشل سحب الفواتير من Odoo (HTTP {(int)resp.StatusCode})", invoices);
            }

            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            if (json?["error"] != null)
            {
                // The error node is placed into the message as it is, so a structured error shows
                // as its JSON text.
                var msg = json["error"]?["data"]?["message"] ?? json["error"]?["message"];
                return (false, $"خطأ Odoo: {msg}", invoices);
            }

            var resultArray = json?["result"]?.AsArray();
            // An empty or missing result counts as success with an empty list, not as an error.
            if (resultArray == null || resultArray.Count == 0)
            {
                return (true, "لا توجد فواتير معتمدة جديدة في Odoo حالياً.", invoices);
            }

            foreach (var item in resultArray)
            {
                // A missing id leaves ErpId empty, and a missing name falls back to "INV-" plus
                // the id.
                var erpId = item?["id"]?.ToString() ?? "";
                var number = item?["name"]?.ToString() ?? $"INV-{erpId}";
                var dateStr = item?["invoice_date"]?.ToString() ?? "";
                // An unparsable date leaves the default DateTime, which is then replaced by the
                // current UTC time.
                DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
                if (date == default) date = DateTime.UtcNow;

                // العميل
                string customerName = "عميل نقدي";
                // partner_id is read as an array and the display name is taken from index 1. When
                // fewer than two elements exist, the default Arabic customer label stays.
                var partner = item?["partner_id"]?.AsArray();
                if (partner != null && partner.Count > 1)
                {
                    customerName = partner[1]?.ToString() ?? customerName;
                }

                // Amounts are parsed with the invariant culture; an amount that is missing or
                // cannot be parsed becomes 0.
                double total = double.TryParse(item?["amount_total"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double t) ? t : 0;
                double untaxed = double.TryParse(item?["amount_untaxed"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double u) ? u : 0;
                double tax = double.TryParse(item?["amount_tax"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double vat) ? vat : 0;

                // TotalSales and NetAmount use the untaxed amount only when it is positive and
                // otherwise fall back to the total. For example, untaxed 0 and total 114 give 114
                // for both, while GrandTotal is always the parsed total.
                var inv = new ErpFetchedInvoice
                {
                    ErpSource = "Odoo",
                    ErpId = erpId,
                    InvoiceNumber = number,
                    InvoiceDate = date,
                    CustomerName = customerName,
                    TotalSales = untaxed > 0 ? untaxed : total,
                    NetAmount = untaxed > 0 ? untaxed : total,
                    TotalVat = tax,
                    GrandTotal = total,
                    Status = "Ready"
                };

                // سطر افتراضي جاهز لمنظومة الضرائب
                inv.Lines.Add(new ErpFetchedInvoiceLine
                {
                    ItemCode = "EG-11332766-001",
                    ItemName = $"بضائع / خدمات فاتورة {number}",
                    ItemType = "EGS",
                    Quantity = 1,
                    UnitType = "EA",
                    UnitPrice = inv.NetAmount,
                    NetAmount = inv.NetAmount,
                    VatRate = inv.NetAmount > 0 ? Math.Round((inv.TotalVat / inv.NetAmount) * 100, 2) : 14.0,
                    VatAmount = inv.TotalVat,
                    TotalAmount = inv.GrandTotal
                });

                // Each invoice gets exactly one summarising line: quantity 1, unit price equal to
                // the net amount, and VatRate equal to tax ÷ net × 100 rounded to two places. For
                // example, tax 14 on net 100 gives 14.00. A net amount of zero falls back to 14.0.
                invoices.Add(inv);
            }

            // The count covers only invoices returned by this single limited query.
            return (true, $"تم استيراد {invoices.Count} فاتورة بنجاح من Odoo.", invoices);
        }
        catch (Exception ex)
        {
            // Invoices collected before the exception are still returned in the list, even though
            // success is false.
            return (false, $"خطأ أثناء جلب الفواتير من Odoo: {ex.Message}", invoices);
        }
    }

    /// <summary>
    /// رفع الرد بعد الاعتماد إلى أودو (تسجيل UUID ورقم الإرسال في سجل المحادثة مع الفاتورة)
    /// </summary>
    public async Task<bool> NotifyOdooInvoiceSubmittedAsync(string url, string db, string username, string password, string invoiceId, string etaUuid, string submissionId)
    {
        try
        {
            var conn = await TestConnectionAsync(url, db, username, password);
            // Stops with false before building any note when the login fails or the invoice id is
            // not an integer, because message_post needs the numeric record id.
            if (!conn.success || !int.TryParse(invoiceId, out var invId)) return false;

            string cleanUrl = url.Trim().TrimEnd('/');
            if (!cleanUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !cleanUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                cleanUrl = "http://" + cleanUrl;
            }

            // The note text carries the UUID and submission number between backticks, with a fixed
            // valid status line.
            var logMsg = $"✅ **منظومة Aspect الضريبية:** تم اعتماد وتوقيع الفاتورة وإرسالها لمصلحة الضرائب المصرية بنجاح.\n" +
                         $"- **ETA UUID:** `{etaUuid}`\n" +
                         $"- **رقم الإرسال:** `{submissionId}`\n" +
                         $"- **الحالة:** معتمدة (Valid)";

            var payload = new
            {
                jsonrpc = "2.0",
                method = "call",
                @params = new
                {
                    service = "object",
                    method = "execute_kw",
                    args = new object[]
                    {
                        db, conn.uid, password,
                        "account.move", "message_post",
                        new object[] { invId },
                        new Dictionary<string, object>
                        {
                            { "body", logMsg },
                            { "message_type", "comment" },
                            { "subtype_xmlid", "mail.mt_note" }
                        }
                    }
                },
                id = 4
            };

            // Calls message_post on the one account.move record as a comment with the note
            // subtype, so it is logged on the invoice rather than sent as a message.
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            var resp = await _http.PostAsync(cleanUrl + "/jsonrpc", content);
            // Counts as success only when the HTTP call succeeds and the body has no error member;
            // the returned result value itself is not inspected.
            return resp.IsSuccessStatusCode && JsonNode.Parse(await resp.Content.ReadAsStringAsync())?["error"] == null;
        }
        catch
        {
            // Any exception, including a parse failure, is turned into false and its details are
            // discarded.
            return false;
        }
    }
}
