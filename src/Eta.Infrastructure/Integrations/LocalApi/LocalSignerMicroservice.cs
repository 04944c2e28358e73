/*
 * Runs a local HTTP listener on the loopback names that lets outside systems check status, sign an
 * invoice with a PKCS#11 token, sign and submit an invoice to the tax API, or submit a receipt.
 * Start creates the listener and launches ListenLoopAsync, which accepts each context and hands it
 * to a background task. That task waits on a one-slot semaphore before calling
 * ProcessRequestAsync, so requests are handled one at a time. ProcessRequestAsync sets CORS
 * headers, applies the API-key or Origin check, and routes by method and path to a handler. Each
 * handler writes its own JSON reply through WriteJsonResponseAsync and returns the status code
 * used for OnRequestHandled. All handlers read the first Branch row for the PIN, credentials and
 * environment, and the submit handlers save their outcome through the shared AppDbContext.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eta.Core.Canonicalization;
using Eta.Core.Serialization;
using Eta.Core.Validation;
using Eta.Domain.Enums;
using Eta.Domain.Models;
using Eta.Infrastructure.HardwareToken;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.Persistence;

namespace Eta.Infrastructure.Integrations.LocalApi;

/// <summary>
/// خدمة HTTP محلية احترافية للتواصل بين الأنظمة المحاسبية الـ ERP ومدخل تلقائي (مايكروسيرفس)
/// ==================================================================================================
/// توفر واجهة REST JSON كاملة تمكن الأنظمة الخارجية من:
/// 1. فحص حالة النظام والتوكنز المتصلة (GET /api/v1/status)
/// 2. توقيع الفواتير محلياً باستخدام PKCS#11 Hardware Token (POST /api/v1/sign-invoice)
/// 3. توقيع الفاتورة وإرسالها فوراً لمصلحة الضرائب (POST /api/v1/submit-invoice)
/// 4. إرسال الإيصالات الإلكترونية لمنظومة POS (POST /api/v1/submit-receipt)
/// ==================================================================================================
/// </summary>
public class LocalSignerMicroservice : IDisposable
{
    /// <summary>
    /// Null while stopped. Stop resets it to null, and IsRunning reads it, so a stopped instance
    /// can be started again with a fresh listener.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// A new source is created on every successful Start. Cancelling it makes the loop condition
    /// false, but the pending GetContextAsync only ends when the listener itself is stopped.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly AppDbContext _db;
    private readonly Pkcs11TokenSigner _signer;
    private readonly EtaApiClient _etaApi;
    private readonly EtaCanonicalizer _canonicalizer;
    private readonly DocumentValidator _validator;
    /// <summary>
    /// One slot, so at most one ProcessRequestAsync runs at any time. Further accepted requests
    /// wait in WaitAsync in the order the semaphore releases them.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>المنفذ الذي تعمل عليه الخدمة المحلية (الافتراضي 5055)</summary>
    public int Port { get; private set; } = 5055;

    /// <summary>مفتاح حماية لطلبات الـ POST الواردة من أنظمة ERP خارجية</summary>
    public string ApiKey { get; set; } = "";

    /// <summary>تفعيل فحص مفتاح الحماية Bearer Token في الطلبات</summary>
    public bool RequireApiKey { get; set; } = false;

    /// <summary>حالة تشغيل المايكروسيرفس</summary>
    public bool IsRunning => _listener?.IsListening ?? false;

    // أحداث لتحديث واجهة المستخدم بسجلات الطلبات الواردة
    public event Action<string, string, string, int, string>? OnRequestHandled;
    /// <summary>
    /// Receives free-text lines prefixed with [INFO], [WARN] or [ERROR] from start, stop, the
    /// accept loop and request failures.
    /// </summary>
    public event Action<string>? OnLog;

    /// <summary>
    /// The signer and API client may be injected; otherwise defaults are built here, with the
    /// EtaApiClient constructed from a null argument. The canonicalizer and validator are always
    /// created here.
    /// </summary>
    public LocalSignerMicroservice(AppDbContext db, Pkcs11TokenSigner? signer = null, EtaApiClient? etaApi = null)
    {
        _db = db;
        _signer = signer ?? new Pkcs11TokenSigner();
        _etaApi = etaApi ?? new EtaApiClient(null);
        _canonicalizer = new EtaCanonicalizer();
        _validator = new DocumentValidator();
    }

    /// <summary>تشغيل الخدمة المحلية المبرمجة على منفذ محدد</summary>
    public void Start(int port = 5055)
    {
        // Start does nothing while already listening, so calling it again with another port leaves
        // Port and the running listener unchanged.
        if (IsRunning) return;

        Port = port;
        _listener = new HttpListener();
        // Both loopback host names are registered so requests addressed to either Host match; no
        // external interface prefix is added.
        _listener.Prefixes.Add($"http://localhost:{Port}/");
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");

        try
        {
            // If the listener cannot start, the error is logged and rethrown. _listener stays
            // assigned but is not listening, so IsRunning is false and a later Start builds a new
            // one.
            _listener.Start();
            _cts = new CancellationTokenSource();
            // The loop runs on the thread pool and its Task is discarded; failures inside it
            // surface only through OnLog.
            _ = Task.Run(() => ListenLoopAsync(_cts.Token));

            OnLog?.Invoke($"[INFO] تم تشغيل المايكروسيرفس بنجاح على http://localhost:{Port}/");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[ERROR] تعذر تشغيل المايكروسيرفس: {ex.Message}");
            throw;
        }
    }

    /// <summary>إيقاف الخدمة بأمان</summary>
    public void Stop()
    {
        try
        {
            // Cancel first so the loop condition fails. Stopping and closing the listener then
            // ends the pending GetContextAsync with an exception that the loop treats as a signal
            // to exit.
            _cts?.Cancel();
            _listener?.Stop();
            _listener?.Close();
            // Clearing the field makes IsRunning false and lets Start create a new listener.
            _listener = null;
            OnLog?.Invoke("[INFO] تم إيقاف خدمة التوقيع المحلي (Local Signer Microservice).");
        }
        catch (Exception ex)
        {
            // Stop never rethrows, so Dispose cannot fail from here.
            OnLog?.Invoke($"[WARN] خطأ أثناء إيقاف الخدمة: {ex.Message}");
        }
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        // The loop re-checks cancellation and listener state after every accepted request.
        while (!ct.IsCancellationRequested && _listener != null && _listener.IsListening)
        {
            try
            {
                // Each context is accepted here and processed in a separate task, so the loop can
                // accept the next request while earlier ones wait on the gate.
                var context = await _listener.GetContextAsync();
                // الطلبات تُعالج واحداً تلو الآخر: سياق قاعدة البيانات المشترك والتوكن لا يحتملان الاستخدام المتزامن
                _ = Task.Run(async () =>
                {
                    // The token given to Task.Run only stops a task that has not started yet. Once
                    // started, WaitAsync takes no token, so queued requests still run after
                    // cancellation.
                    await _gate.WaitAsync();
                    try { await ProcessRequestAsync(context); }
                    finally { _gate.Release(); }
                }, ct);
            }
            catch (HttpListenerException)
            {
                // These two exception types are what the listener raises once Stop or Close has
                // been called, so the loop ends instead of spinning.
                break; // تم إيقاف الـ Listener
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other accept error is logged and the loop keeps listening.
                OnLog?.Invoke("[ERROR] خطأ أثناء استقبال الطلب: " + ex.Message);
            }
        }
    }

    private async Task ProcessRequestAsync(HttpListenerContext context)
    {
        var req = context.Request;
        var res = context.Response;

        // Routing compares the method in upper case, so "post" and "POST" are handled alike.
        string method = req.HttpMethod.ToUpperInvariant();
        // AbsolutePath excludes the query string, and trailing slashes are trimmed. For example,
        // "/api/v1/status/" becomes "/api/v1/status", and "/" becomes "", which matches the health
        // branch.
        string rawPath = req.Url?.AbsolutePath.TrimEnd('/') ?? "";
        string clientIp = req.RemoteEndPoint?.Address?.ToString() ?? "127.0.0.1";
        // This value is tracked only for the OnRequestHandled event in the finally block; every
        // branch sets it before returning.
        int statusCode = 200;

        // إعداد رؤوس الـ CORS والاعتمادات
        res.Headers.Add("Access-Control-Allow-Origin", "*");
        // The CORS headers are added before any branch, so preflight, 401, 403, 404 and 500
        // replies all carry them.
        res.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS, PUT, DELETE");
        res.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-API-KEY, X-Auth-Token");

        // The preflight is answered with 200 and no body before the key check. Because it returns
        // before the try block, it raises OnRequestHandled itself.
        if (method == "OPTIONS")
        {
            res.StatusCode = 200;
            res.Close();
            OnRequestHandled?.Invoke(DateTime.Now.ToString("HH:mm:ss"), "OPTIONS", rawPath, 200, clientIp);
            return;
        }

        try
        {
            // فحص الاعتماد القياسي (API Key Bearer Token)
            if (RequireApiKey && !string.IsNullOrWhiteSpace(ApiKey))
            {
                // X-API-KEY wins when present; otherwise the Authorization value is used with
                // "Bearer " removed, so "Bearer abc" yields "abc". The check runs only when
                // RequireApiKey is set and ApiKey is not blank, and the comparison is an exact
                // ordinal string match.
                var key = req.Headers["X-API-KEY"] ?? req.Headers["Authorization"]?.Replace("Bearer ", "");
                if (key != ApiKey)
                {
                    statusCode = 401;
                    await WriteJsonResponseAsync(res, 401, new { Status = "Unauthorized", Error = "مفتاح API غير صحيح أو مفقود." });
                    return;
                }
            }
            else if (req.Headers["Origin"] != null)
            {
                // بدون مفتاح API لا تُقبل طلبات صفحات المتصفح (ترويسة Origin)، وإلا استطاعت أي صفحة ويب مفتوحة التوقيع والإرسال
                statusCode = 403;
                // This branch is reached only when the key check is inactive, including when
                // RequireApiKey is true but ApiKey is blank.
                await WriteJsonResponseAsync(res, 403, new { Status = "Forbidden", Error = "طلبات المتصفح تتطلب تفعيل مفتاح API." });
                return;
            }

            // ==========================================
            // نقاط النهاية الخاصة بالـ API (Endpoints)
            // ==========================================
            if (method == "GET")
            {
                // Four GET paths return the same status object. Any other GET path falls through
                // to the 404 below.
                if (rawPath == "" || rawPath == "/health" || rawPath == "/api/v1/health" || rawPath == "/api/v1/status")
                {
                    // فحص حالة العتاد، التوكن، ودليل الـ PKCS#11
                    var defaultBranch = _db.Branches.FirstOrDefault();
                    // Only whether a PIN is stored is reported; the status request does not open
                    // the token.
                    bool hasPin = !string.IsNullOrWhiteSpace(defaultBranch?.TokenPin);
                    // Reports whether the file returned by FindInstalledDriver, given the signer's
                    // configured DriverPath, exists on disk.
                    bool driverExists = File.Exists(Pkcs11TokenSigner.FindInstalledDriver(_signer.DriverPath));

                    // When no branch row exists, the branch fields fall back to the fixed
                    // defaults. Timestamp is in UTC.
                    var statusData = new
                    {
                        Status = "online",
                        App = "Lumora ETA Local Signer Microservice",
                        Version = "3.0.0-enterprise",
                        Timestamp = DateTime.UtcNow,
                        Environment = defaultBranch?.EnvironmentType ?? "Preproduction",
                        BranchName = defaultBranch?.Name ?? "غير محدد",
                        TaxNumber = defaultBranch?.TaxNumber ?? "",
                        TokenPinConfigured = hasPin,
                        TokenDriverDetected = driverExists,
                        Endpoints = new[]
                        {
                            "GET  /api/v1/status",
                            "POST /api/v1/sign-invoice",
                            "POST /api/v1/submit-invoice",
                            "POST /api/v1/submit-receipt"
                        }
                    };
                    statusCode = 200;
                    await WriteJsonResponseAsync(res, 200, statusData);
                    return;
                }
            }
            else if (method == "POST")
            {
                // POST routes need an exact path match after trimming. Each handler writes its own
                // response and returns the code it wrote.
                if (rawPath == "/api/v1/sign-invoice")
                {
                    statusCode = await HandleSignInvoiceAsync(req, res);
                    return;
                }
                else if (rawPath == "/api/v1/submit-invoice")
                {
                    statusCode = await HandleSubmitInvoiceAsync(req, res);
                    return;
                }
                else if (rawPath == "/api/v1/submit-receipt")
                {
                    statusCode = await HandleSubmitReceiptAsync(req, res);
                    return;
                }
            }

            // المسار غير موجود
            statusCode = 404;
            // Reached for unmatched paths and for methods other than GET, POST and OPTIONS,
            // including the PUT and DELETE advertised in the CORS header.
            await WriteJsonResponseAsync(res, 404, new { Status = "NotFound", Error = "المسار المطلوب غير موجود: " + rawPath });
        }
        catch (Exception ex)
        {
            // Exceptions not caught inside a handler, such as a database error while building the
            // status reply, end up here and are returned with their message.
            statusCode = 500;
            await WriteJsonResponseAsync(res, 500, new { Status = "InternalServerError", Error = ex.Message });
            OnLog?.Invoke($"[ERROR] استثناء أثناء معالجة {method} {rawPath}: {ex.Message}");
        }
        finally
        {
            // Runs for every request that entered the try block, including early returns, so the
            // event fires once per request with the final code.
            OnRequestHandled?.Invoke(DateTime.Now.ToString("HH:mm:ss"), method, rawPath, statusCode, clientIp);
        }
    }

    // ==========================================
    // 1. توقيع الفاتورة محلياً (POST /api/v1/sign-invoice)
    // ==========================================
    private async Task<int> HandleSignInvoiceAsync(HttpListenerRequest req, HttpListenerResponse res)
    {
        // The request body is decoded with the request's declared encoding; disposing the reader
        // also closes the input stream.
        using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
        string body = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(body))
        {
            await WriteJsonResponseAsync(res, 400, new { Status = "BadRequest", Error = "محتوى الطلب فارغ." });
            return 400;
        }

        // The first Branch row acts as the configuration source; FirstOrDefault is called without
        // ordering.
        var defaultBranch = _db.Branches.FirstOrDefault();
        if (defaultBranch == null || string.IsNullOrWhiteSpace(defaultBranch.TokenPin))
        {
            await WriteJsonResponseAsync(res, 400, new { Status = "ConfigurationError", Error = "لم يتم حفظ الرقم السري للتوكن (PIN) في المنظومة." });
            return 400;
        }

        try
        {
            // الطلب يمكن أن يأتي كـ { "document": { ... } } أو كـ { ... } مباشرة
            JsonNode? rootNode = JsonNode.Parse(body);
            Document? documentObj = null;

            // A body shaped like {"document":{...}} is unwrapped, and any other body is read as
            // the document itself. Malformed JSON throws here and ends in the catch below as a
            // 500.
            if (rootNode?["document"] is { } docNode)
            {
                documentObj = JsonSerializer.Deserialize<Document>(docNode.ToJsonString());
            }
            else
            {
                documentObj = JsonSerializer.Deserialize<Document>(body);
            }

            // Deserialize yields null for a literal "null" body.
            if (documentObj == null)
            {
                await WriteJsonResponseAsync(res, 400, new { Status = "BadRequest", Error = "هيكل الفاتورة JSON غير صالح." });
                return 400;
            }

            // التسلسل القانوني العميق
            string canonicalJson = _canonicalizer.Canonicalize(documentObj);
            // The UTF-8 bytes of the canonical string are what gets signed. The string is produced
            // before Signatures is assigned below.
            byte[] dataBytes = Encoding.UTF8.GetBytes(canonicalJson);

            // التوقيع الفوري المحلي
            string signatureB64 = _signer.Sign(dataBytes, defaultBranch.TokenPin);

            // تجهيز إرجاع النتيجة مع الفاتورة الموقعة
            documentObj.Signatures = new List<Signature>
            {
                new Signature
                {
                    // Type "I" with the Base64 value replaces any signatures that came in with the
                    // document.
                    SignatureType = "I",
                    Value = signatureB64
                }
            };

            // The signature is returned both on its own and inside the signed document.
            var successResp = new
            {
                Success = true,
                Message = "تم توقيع الفاتورة بنجاح بواسطة فلاشة التوقيع الإلكتروني.",
                Signature = signatureB64,
                SignedDocument = documentObj
            };

            await WriteJsonResponseAsync(res, 200, successResp);
            return 200;
        }
        catch (Exception ex)
        {
            // Failures in parsing, canonicalization or the token signer are all reported as 500
            // with the exception message.
            await WriteJsonResponseAsync(res, 500, new { Status = "SigningFailed", Error = "فشل التوقيع: " + ex.Message });
            return 500;
        }
    }

    // ==========================================
    // 2. توقيع وإرسال الفاتورة لمنظومة الضرائب (POST /api/v1/submit-invoice)
    // ==========================================
    private async Task<int> HandleSubmitInvoiceAsync(HttpListenerRequest req, HttpListenerResponse res)
    {
        using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
        string body = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(body))
        {
            await WriteJsonResponseAsync(res, 400, new { Status = "BadRequest", Error = "محتوى الطلب فارغ." });
            return 400;
        }

        var branch = _db.Branches.FirstOrDefault();
        // Tax API credentials are checked before the PIN, so each missing setting gets its own
        // message.
        if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId) || string.IsNullOrWhiteSpace(branch.ClientSecret))
        {
            await WriteJsonResponseAsync(res, 400, new { Status = "ConfigurationError", Error = "بيانات الربط مع الضرائب (Client ID / Secret) غير مكتملة." });
            return 400;
        }

        if (string.IsNullOrWhiteSpace(branch.TokenPin))
        {
            await WriteJsonResponseAsync(res, 400, new { Status = "ConfigurationError", Error = "الرقم السري للتوكن (PIN) غير محفوظ." });
            return 400;
        }

        try
        {
            JsonNode? rootNode = JsonNode.Parse(body);
            Document? documentObj;

            // The body may wrap the invoice in a "document" property, as in the sign endpoint.
            if (rootNode?["document"] is { } docNode)
            {
                documentObj = JsonSerializer.Deserialize<Document>(docNode.ToJsonString());
            }
            else
            {
                documentObj = JsonSerializer.Deserialize<Document>(body);
            }

            if (documentObj == null)
            {
                await WriteJsonResponseAsync(res, 400, new { Status = "BadRequest", Error = "هيكل الفاتورة JSON غير صالح." });
                return 400;
            }

            // ضمان البيانات الأساسية في الفاتورة من قاعدة البيانات
            if (string.IsNullOrWhiteSpace(documentObj.Issuer?.Id))
            {
                // Only when the incoming issuer id is blank, the whole Issuer is replaced from the
                // branch. Any supplied issuer name or address is dropped, and blank branch address
                // fields fall back to fixed values.
                documentObj.Issuer = new Issuer
                {
                    Id = branch.TaxNumber,
                    Name = branch.Name,
                    Type = "B",
                    Address = new Address
                    {
                        Country = branch.Country ?? "EG",
                        Governate = branch.Governate ?? "Cairo",
                        RegionCity = branch.RegionCity ?? "Cairo",
                        Street = branch.Street ?? "Main St",
                        BuildingNumber = branch.BuildingNumber ?? "1",
                        PostalCode = branch.PostalCode ?? "11511"
                    }
                };
            }

            // 1. التحقق من صحة الفاتورة
            ValidationResult valRes = _validator.ValidateInvoice(documentObj);
            // Validation runs after the issuer is filled and before signing, so an invalid invoice
            // returns 422 with the Errors list without touching the token.
            if (!valRes.IsValid)
            {
                await WriteJsonResponseAsync(res, 422, new { Status = "ValidationFailed", Error = "فشل التحقق من صحة الفاتورة.", Errors = valRes.Errors });
                return 422;
            }

            // 2. التسلسل والتوقيع
            string canonicalJson = _canonicalizer.Canonicalize(documentObj);
            byte[] dataBytes = Encoding.UTF8.GetBytes(canonicalJson);
            // The signature covers the canonical form of the document as it stands after the
            // issuer fill.
            string signatureB64 = _signer.Sign(dataBytes, branch.TokenPin);

            documentObj.Signatures = new List<Signature>
            {
                new Signature
                {
                    SignatureType = "I",
                    Value = signatureB64
                }
            };

            // 3. تسجيل الدخول لـ ETA والحصول على التوكن
            var env = (branch.EnvironmentType == "Production") ? EtaEnvironment.Production : EtaEnvironment.Preproduction;
            // Only the exact string "Production" selects production; anything else, including
            // null, uses preproduction. A new access token is requested for every submission.
            var tokenRes = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env);

            // 4. إرسال لضرائب المصرية
            var package = new DocumentSubmissionPackage
            {
                Documents = new List<Document> { documentObj }
            };

            // The document type version comes from the branch row, not the request.
            var submitResult = await _etaApi.SubmitDocumentsAsync(package, tokenRes.AccessToken, branch.DocumentTypeVersion, env);
            // When no document was accepted, a new GUID in "N" format (32 hex digits, no hyphens)
            // is used, so the stored row always has a non-empty Uuid.
            string uuid = submitResult.AcceptedDocuments?.FirstOrDefault()?.Uuid ?? Guid.NewGuid().ToString("N");
            // Any rejected entry marks the submission as rejected, whatever the accepted list
            // holds.
            bool isRejected = submitResult.RejectedDocuments?.Any() == true;

            // 5. حفظ في قاعدة البيانات
            _db.Documents.Add(new StoredDocument
            {
                Uuid = uuid,
                SubmissionId = submitResult.SubmissionId ?? "",
                InternalId = documentObj.InternalId,
                DocumentType = documentObj.DocumentType,
                DateTimeIssued = DateTime.TryParse(documentObj.DateTimeIssued, out var dt) ? dt : DateTime.UtcNow,
                IssuerId = documentObj.Issuer?.Id ?? "",
                IssuerName = documentObj.Issuer?.Name ?? "",
                ReceiverId = documentObj.Receiver?.Id ?? "",
                ReceiverName = documentObj.Receiver?.Name ?? "",
                TotalSales = documentObj.TotalSalesAmount,
                NetAmount = documentObj.NetAmount,
                TotalAmount = documentObj.TotalAmount,
                Status = isRejected ? "Invalid" : "Submitted",
                RawJson = JsonSerializer.Serialize(documentObj, EtaJsonOptions.Relaxed)
            });
            // Both accepted and rejected submissions are stored, with Status set accordingly.
            // DateTimeIssued is parsed with the current culture, falling back to UtcNow, and
            // RawJson includes the signature. The save happens after submission, so a save failure
            // returns 500 after the document has already been sent.
            await _db.SaveChangesAsync();

            // 6. الاستجابة
            var submitResp = new
            {
                Success = !isRejected,
                Uuid = uuid,
                SubmissionId = submitResult.SubmissionId,
                Accepted = submitResult.AcceptedDocuments,
                Rejected = submitResult.RejectedDocuments,
                Status = isRejected ? "Invalid" : "Submitted",
                Message = isRejected ? "تم رفض المستند من منظومة الضرائب." : "تم اعتماد وإرسال الفاتورة بنجاح لمصلحة الضرائب المصرية!"
            };

            // A rejection returns 400 with the same body shape as success.
            await WriteJsonResponseAsync(res, isRejected ? 400 : 200, submitResp);
            return isRejected ? 400 : 200;
        }
        catch (Exception ex)
        {
            // Catches failures from validation, signing, authentication, submission and saving.
            await WriteJsonResponseAsync(res, 500, new { Status = "SubmissionError", Error = ex.Message });
            return 500;
        }
    }

    // ==========================================
    // 3. إرسال إيصال رقمي لمنظومة POS (POST /api/v1/submit-receipt)
    // ==========================================
    private async Task<int> HandleSubmitReceiptAsync(HttpListenerRequest req, HttpListenerResponse res)
    {
        using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
        string body = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(body))
        {
            await WriteJsonResponseAsync(res, 400, new { Status = "BadRequest", Error = "محتوى الطلب فارغ." });
            return 400;
        }

        var branch = _db.Branches.FirstOrDefault();
        // Receipts use the separate POS credentials of the branch.
        if (branch == null || string.IsNullOrWhiteSpace(branch.ClientIdPos) || string.IsNullOrWhiteSpace(branch.ClientSecretPos))
        {
            await WriteJsonResponseAsync(res, 400, new { Status = "ConfigurationError", Error = "بيانات نقطة البيع (POS Client ID / Secret) غير مكتملة." });
            return 400;
        }

        try
        {
            // قراءة الإيصال
            Receipt? receiptObj = JsonSerializer.Deserialize<Receipt>(body);
            // The receipt body is deserialized directly, with no envelope unwrapping, validation
            // or signing in this handler.
            if (receiptObj == null)
            {
                await WriteJsonResponseAsync(res, 400, new { Status = "BadRequest", Error = "هيكل الإيصال JSON غير صالح." });
                return 400;
            }

            // The environment is chosen as for invoices. POS authentication also sends the
            // branch's SerialDevice and SystemVersion.
            var env = (branch.EnvironmentType == "Production") ? EtaEnvironment.Production : EtaEnvironment.Preproduction;

            // 1. تسجيل الدخول لمنظومة الإيصال POS
            var tokenRes = await _etaApi.AuthenticatePosAsync(
                branch.ClientIdPos, branch.ClientSecretPos, 
                branch.SerialDevice, branch.SystemVersion, env);

            // 2. إرسال الإيصال
            var package = new ReceiptSubmissionPackage
            {
                Receipts = new List<Receipt> { receiptObj }
            };

            // The POS document type version comes from the branch row.
            var submitResult = await _etaApi.SubmitReceiptsAsync(package, tokenRes.AccessToken, branch.DocumentTypeVersionPos, env);
            // The UUID is taken from the first accepted receipt, then from the receipt's own
            // header, and otherwise is left as an empty string.
            string uuid = submitResult.AcceptedDocuments?.FirstOrDefault()?.Uuid ?? receiptObj.Header?.Uuid ?? "";
            bool isRejected = submitResult.RejectedDocuments?.Any() == true;

            // 3. حفظ في قاعدة البيانات
            _db.Receipts.Add(new StoredReceipt
            {
                Uuid = uuid,
                ReceiptNumber = receiptObj.Header?.ReceiptNumber ?? "",
                DateTimeIssued = DateTime.TryParse(receiptObj.Header?.DateTimeIssued, out var dt) ? dt : DateTime.UtcNow,
                SellerRin = branch.TaxNumber,
                BuyerName = receiptObj.Buyer?.Name ?? "مستهلك نهائي",
                TotalAmount = receiptObj.TotalAmount,
                Status = isRejected ? "Invalid" : "Submitted",
                RawJson = JsonSerializer.Serialize(receiptObj, EtaJsonOptions.Relaxed)
            });
            // SellerRin is taken from the branch tax number rather than the receipt. A missing
            // buyer name is stored as a fixed Arabic default.
            await _db.SaveChangesAsync();

            // 4. الاستجابة
            await WriteJsonResponseAsync(res, isRejected ? 400 : 200, new
            {
                Success = !isRejected,
                Uuid = uuid,
                SubmissionId = submitResult.SubmissionId,
                Rejected = submitResult.RejectedDocuments,
                Status = isRejected ? "Invalid" : "Submitted",
                Message = isRejected ? "تم رفض الإيصال من منظومة الضرائب." : "تم اعتماد وإرسال الإيصال بنجاح لمنظومة الإيصال الإلكتروني ETA POS!"
            });
            // Returns the same code that was written to the response.
            return isRejected ? 400 : 200;
        }
        catch (Exception ex)
        {
            // Any exception from deserializing, authenticating, submitting or saving becomes a 500
            // with its message.
            await WriteJsonResponseAsync(res, 500, new { Status = "ReceiptSubmissionError", Error = ex.Message });
            return 500;
        }
    }

    /// <summary>إرسال الاستجابة بصيغة JSON مشفرة بـ UTF8 مع ترويسة الـ Content-Type الصحيحة</summary>
    private static async Task WriteJsonResponseAsync(HttpListenerResponse res, int statusCode, object data)
    {
        // Status and content type are set before the body is written, because the response headers
        // are sent once output starts.
        res.StatusCode = statusCode;
        res.ContentType = "application/json; charset=utf-8";
        string json = JsonSerializer.Serialize(data, EtaJsonOptions.Indented);
        byte[] buffer = Encoding.UTF8.GetBytes(json);
        // The length is the UTF-8 byte count, not the character count. A 10-character Arabic
        // message takes 20 bytes.
        res.ContentLength64 = buffer.Length;
        await res.OutputStream.WriteAsync(buffer, 0, buffer.Length);
        // Closing the output stream completes the response, so each handler writes exactly one
        // reply per request.
        res.OutputStream.Close();
    }

    /// <summary>تنفيذ الـ Dispose القياسي</summary>
    public void Dispose()
    {
        // Dispose only calls Stop. On an already stopped instance this just logs the stop message
        // again.
        Stop();
    }
}
