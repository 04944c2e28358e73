/*
 * Issues random bearer tokens to seeded clients and keeps submitted invoices and receipts in
 * lock-guarded memory lists. The list, search, detail, raw, PDF and state calls are all answered
 * from those stored entries.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace EtaStubServers;

// Stand-in for the Egyptian Tax Authority (ETA) identity service (id.eta.gov.eg) and the e-invoicing /
// e-receipt API (api.invoicing.eta.gov.eg), limited to what Eta.Infrastructure.Http.EtaApiClient calls:
// POST /connect/token (client credentials; POS token also needs posserial + pososversion headers),
// POST /api/v1/documentsubmissions, POST /api/v1/receiptsubmissions,
// GET /api/v1.0/documents/recent|search, /api/v1.0/documents/{uuid}/details|raw|pdf,
// PUT /api/v1.0/documents/state/{uuid}/state, GET /api/v1/receipts/recent|search, /api/v1/receipts/{uuid}/details,
// GET /api/v1.0/codetypes/requests/my. Known clients and code usage requests come from the seed's "eta" section;
// everything submitted is kept in memory. API calls without a token issued here get 401.
public static class EtaPortalStub
{
    public static void MapEtaPortal(this WebApplication app, JsonNode? seed)
    {
        var clients = (seed?["clients"] as JsonArray ?? new JsonArray())
            .Select(c => (Id: c?["clientId"]?.ToString() ?? "", Secret: c?["clientSecret"]?.ToString() ?? ""))
            .Where(c => c.Id.Length > 0).ToList();
        var codeRequests = (seed?["codeUsageRequests"] as JsonArray ?? new JsonArray()).Select(n => n?.DeepClone()).ToList();
        var tokens = new ConcurrentDictionary<string, string>();
        var documents = new List<JsonObject>();   // each: stored summary fields + "document" (as submitted)
        var receipts = new List<JsonObject>();

        bool Authorized(HttpRequest req)
        {
            var auth = req.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && tokens.ContainsKey(auth[7..].Trim());
        }

        app.MapPost("/connect/token", async (HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            string? grant = form?["grant_type"], id = form?["client_id"], secret = form?["client_secret"], scope = form?["scope"];
            if (grant != "client_credentials") return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            if (string.IsNullOrEmpty(id) || !clients.Contains((id, secret ?? "")))
                return Results.Json(new { error = "invalid_client" }, statusCode: 400);
            bool pos = string.IsNullOrEmpty(scope);
            if (!pos && scope != "InvoicingAPI") return Results.Json(new { error = "invalid_scope" }, statusCode: 400);
            if (pos && (string.IsNullOrWhiteSpace(req.Headers["posserial"]) || string.IsNullOrWhiteSpace(req.Headers["pososversion"])))
                return Results.Json(new { error = "invalid_request", error_description = "posserial and pososversion headers are required" }, statusCode: 400);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            // Issued tokens stay valid for the life of the process, and expires_in is only
            // reported. The ETA identity service stops accepting a token once it expires.
            tokens[token] = id;
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600, scope = pos ? "POS" : "InvoicingAPI" });
        });

        app.MapPost("/api/v1/documentsubmissions", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var docs = (await JsonNode.ParseAsync(req.Body))?["documents"] as JsonArray;
            if (docs == null || docs.Count == 0) return Results.Json(Error("BadStructure", "documents are required", "documents"), statusCode: 400);
            string submissionId = NewId();
            var accepted = new JsonArray();
            var rejected = new JsonArray();
            foreach (var doc in docs.OfType<JsonObject>())
            {
                string internalId = Str(doc, "internalID"), issuerId = Str(doc["issuer"], "id");
                // A signature counts as present when any entry has a non-empty value, and nothing
                // is verified. The ETA validates the signature and marks a document with a bad one
                // as Invalid.
                string? missing = internalId.Length == 0 ? "internalID" : issuerId.Length == 0 ? "issuer.id"
                    : (doc["signatures"] as JsonArray)?.Any(sig => Str(sig, "value").Length > 0) == true || Str(doc, "documentTypeVersion") == "0.9" ? null : "signatures";
                if (missing != null)
                {
                    rejected.Add(new JsonObject { ["internalId"] = internalId, ["error"] = Error("CF321", "Document structure is not valid", missing, $"{missing} is required") });
                    continue;
                }
                string uuid = NewId(), longId = NewId() + NewId();
                // Every accepted document is stored as Valid at once. The ETA first lists a
                // submission as Submitted and sets Valid or Invalid only after its validation
                // runs.
                var stored = new JsonObject
                {
                    ["uuid"] = uuid, ["submissionUUID"] = submissionId, ["longId"] = longId, ["internalId"] = internalId,
                    ["typeName"] = Str(doc, "documentType"), ["typeVersionName"] = Str(doc, "documentTypeVersion"),
                    ["issuerId"] = issuerId, ["issuerName"] = Str(doc["issuer"], "name"),
                    ["receiverId"] = Str(doc["receiver"], "id"), ["receiverName"] = Str(doc["receiver"], "name"),
                    ["dateTimeIssued"] = Str(doc, "dateTimeIssued"), ["dateTimeReceived"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["totalSales"] = Num(doc, "totalSalesAmount"), ["totalDiscount"] = Num(doc, "totalDiscountAmount"),
                    ["netAmount"] = Num(doc, "netAmount"), ["total"] = Num(doc, "totalAmount"),
                    ["status"] = "Valid", ["publicUrl"] = $"{req.Scheme}://{req.Host}/print/documents/{uuid}/share/{longId}",
                    ["document"] = doc.DeepClone()
                };
                lock (documents) documents.Add(stored);
                accepted.Add(new JsonObject { ["uuid"] = uuid, ["longId"] = longId, ["internalId"] = internalId, ["hashKey"] = Hash(doc) });
            }
            return Results.Json(new JsonObject { ["submissionId"] = submissionId, ["acceptedDocuments"] = accepted, ["rejectedDocuments"] = rejected }, statusCode: 202);
        });

        app.MapPost("/api/v1/receiptsubmissions", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var list = (await JsonNode.ParseAsync(req.Body))?["receipts"] as JsonArray;
            if (list == null || list.Count == 0) return Results.Json(Error("BadStructure", "receipts are required", "receipts"), statusCode: 400);
            string submissionId = NewId();
            var accepted = new JsonArray();
            var rejected = new JsonArray();
            foreach (var rec in list.OfType<JsonObject>())
            {
                string uuid = Str(rec["header"], "uuid"), number = Str(rec["header"], "receiptNumber"), rin = Str(rec["seller"], "rin");
                bool duplicate;
                lock (receipts) duplicate = receipts.Any(r => Str(r, "uuid") == uuid);
                // Only the presence of uuid, receipt number and seller RIN is checked. The ETA
                // also requires the uuid to match the hash of the receipt's content, which nothing
                // here recomputes.
                string? missing = uuid.Length == 0 ? "header.uuid" : number.Length == 0 ? "header.receiptNumber" : rin.Length == 0 ? "seller.rin" : null;
                if (missing != null || duplicate)
                {
                    rejected.Add(new JsonObject
                    {
                        ["uuid"] = uuid, ["receiptNumber"] = number,
                        ["error"] = duplicate ? Error("DuplicateUUID", "Receipt uuid was already submitted", "header.uuid")
                                              : Error("CF321", "Receipt structure is not valid", missing!, $"{missing} is required")
                    });
                    continue;
                }
                var stored = new JsonObject
                {
                    ["uuid"] = uuid, ["submissionUUID"] = submissionId, ["receiptNumber"] = number,
                    ["typeName"] = Str(rec["documentType"], "receiptType"), ["typeVersionName"] = Str(rec["documentType"], "typeVersion"),
                    ["issuerId"] = rin, ["issuerName"] = Str(rec["seller"], "companyTradeName"),
                    ["receiverId"] = Str(rec["buyer"], "id"), ["receiverName"] = Str(rec["buyer"], "name"),
                    ["dateTimeIssued"] = Str(rec["header"], "dateTimeIssued"), ["dateTimeReceived"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["totalSales"] = Num(rec, "totalSales"), ["netAmount"] = Num(rec, "netAmount"), ["totalAmount"] = Num(rec, "totalAmount"),
                    ["status"] = "Valid", ["document"] = rec.DeepClone()
                };
                lock (receipts) receipts.Add(stored);
                accepted.Add(new JsonObject { ["uuid"] = uuid, ["longId"] = NewId() + NewId(), ["receiptNumber"] = number, ["hashKey"] = Hash(rec) });
            }
            return Results.Json(new JsonObject { ["submissionId"] = submissionId, ["acceptedDocuments"] = accepted, ["rejectedDocuments"] = rejected }, statusCode: 202);
        });

        app.MapGet("/api/v1.0/documents/recent", (HttpRequest req) =>
            !Authorized(req) ? Results.Unauthorized() : Page(Snapshot(documents), req, "result", "pageNo", "pageSize"));

        app.MapGet("/api/v1.0/documents/search", (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var q = req.Query;
            // Only issuerId, receiverId and the issue-date range filter here. Other search
            // parameters the ETA accepts, such as status or document type, are ignored.
            var found = Snapshot(documents).Where(d =>
                (string.IsNullOrEmpty(q["issuerId"]) || Str(d, "issuerId") == q["issuerId"]) &&
                (string.IsNullOrEmpty(q["receiverId"]) || Str(d, "receiverId") == q["receiverId"]) &&
                InRange(Str(d, "dateTimeIssued"), q["issueDateFrom"], q["issueDateTo"]));
            return Page(found, req, "result", "pageNo", "pageSize");
        });

        app.MapGet("/api/v1.0/documents/{uuid}/details", (HttpRequest req, string uuid) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var d = Find(documents, uuid);
            if (d == null) return NotFound(uuid);
            var details = Summary(d);
            details["validationResults"] = new JsonObject { ["status"] = Str(d, "status"), ["validationSteps"] = new JsonArray() };
            return Results.Json(details);
        });

        app.MapGet("/api/v1.0/documents/{uuid}/raw", (HttpRequest req, string uuid) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var d = Find(documents, uuid);
            if (d == null) return NotFound(uuid);
            var raw = (JsonObject)d["document"]!.DeepClone();
            foreach (var (key, value) in Summary(d)) if (!raw.ContainsKey(key)) raw[key] = value?.DeepClone();
            return Results.Json(raw);
        });

        app.MapGet("/api/v1.0/documents/{uuid}/pdf", (HttpRequest req, string uuid) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var d = Find(documents, uuid);
            if (d == null) return NotFound(uuid);
            var lines = new List<string>
            {
                "ETA e-invoice " + Str(d, "typeName") + " v" + Str(d, "typeVersionName"),
                "UUID: " + uuid, "Internal ID: " + Str(d, "internalId"), "Status: " + Str(d, "status"),
                "Issued: " + Str(d, "dateTimeIssued"),
                "Issuer: " + Str(d, "issuerId") + " " + Str(d, "issuerName"),
                "Receiver: " + Str(d, "receiverId") + " " + Str(d, "receiverName"),
                "Total sales: " + d["totalSales"], "Net amount: " + d["netAmount"], "Total: " + d["total"]
            };
            foreach (var line in (d["document"]?["invoiceLines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                lines.Add($"- {Str(line, "itemCode")} {Str(line, "description")} x{line["quantity"]} = {line["total"]}");
            // The PDF is a plain text page built by Pdf from the stored fields, not the ETA's own
            // printed invoice layout.
            return Results.File(Pdf(lines), "application/pdf", uuid + ".pdf");
        });

        app.MapPut("/api/v1.0/documents/state/{uuid}/state", async (HttpRequest req, string uuid) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(req.Body);
            string status = Str(body, "status").ToLowerInvariant(), reason = Str(body, "reason");
            if (status is not ("cancelled" or "rejected") || reason.Length == 0)
                return Results.Json(Error("BadRequest", "status must be cancelled or rejected and a reason is required", status.Length == 0 ? "status" : "reason"), statusCode: 400);
            var d = Find(documents, uuid);
            if (d == null) return NotFound(uuid);
            lock (documents)
            {
                // Cancelling or rejecting depends only on the status being Valid, and no time
                // limit is checked. The ETA allows these only within a set period after the
                // document is received.
                if (Str(d, "status") != "Valid")
                    return Results.Json(Error("OperationPeriodOver", $"Document state is {Str(d, "status")}; only Valid documents can be {status}", "status"), statusCode: 400);
                d["status"] = status == "cancelled" ? "Cancelled" : "Rejected";
                d[status == "cancelled" ? "cancelRequestDate" : "rejectRequestDate"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                d["documentStatusReason"] = reason;
            }
            return Results.Ok();
        });

        app.MapGet("/api/v1/receipts/recent", (HttpRequest req) =>
            !Authorized(req) ? Results.Unauthorized() : Page(Snapshot(receipts), req, "receipts", "PageNo", "PageSize"));

        app.MapGet("/api/v1/receipts/search", (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var found = Snapshot(receipts).Where(r => InRange(Str(r, "dateTimeIssued"), req.Query["DateTimeIssuedFrom"], req.Query["DateTimeIssuedTo"]));
            return Page(found, req, "receipts", "PageNo", "PageSize");
        });

        app.MapGet("/api/v1/receipts/{uuid}/details", (HttpRequest req, string uuid) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var r = Find(receipts, uuid);
            if (r == null) return NotFound(uuid);
            var receipt = (JsonObject)r["document"]!.DeepClone();
            receipt["uuid"] = uuid;
            receipt["status"] = Str(r, "status");
            return Results.Json(new JsonObject
            {
                ["submissionUUID"] = Str(r, "submissionUUID"), ["dateTimeReceived"] = Str(r, "dateTimeReceived"),
                ["dateTimeIssued"] = Str(r, "dateTimeIssued"), ["submissionChannel"] = "POS", ["receipt"] = receipt
            });
        });

        app.MapGet("/api/v1.0/codetypes/requests/my", (HttpRequest req) =>
            !Authorized(req) ? Results.Unauthorized() : Page(codeRequests.OfType<JsonNode>(), req, "result", "PageNumber", "PageSize", summarize: false));
    }

    private static List<JsonObject> Snapshot(List<JsonObject> list)
    {
        lock (list) return list.OrderByDescending(d => Str(d, "dateTimeReceived")).ToList();
    }

    private static JsonObject? Find(List<JsonObject> list, string uuid)
    {
        lock (list) return list.FirstOrDefault(d => Str(d, "uuid") == uuid);
    }

    /// <summary>Stored fields without the submitted document.</summary>
    private static JsonObject Summary(JsonObject stored) =>
        new(stored.Where(p => p.Key != "document").Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));

    private static IResult Page(IEnumerable<JsonNode> items, HttpRequest req, string listName, string pageNoKey, string pageSizeKey, bool summarize = true)
    {
        int pageNo = int.TryParse(req.Query[pageNoKey], out var n) && n > 0 ? n : 1;
        int pageSize = int.TryParse(req.Query[pageSizeKey], out var s) && s > 0 ? Math.Min(s, 100) : 20;
        var all = items.ToList();
        var page = all.Skip((pageNo - 1) * pageSize).Take(pageSize)
            .Select(i => summarize ? Summary((JsonObject)i) : i.DeepClone());
        return Results.Json(new JsonObject
        {
            [listName] = new JsonArray(page.ToArray()),
            ["metadata"] = new JsonObject { ["totalCount"] = all.Count, ["totalPages"] = (all.Count + pageSize - 1) / pageSize }
        });
    }

    private static bool InRange(string issued, string? from, string? to)
    {
        if (!DateTime.TryParse(issued, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)) return false;
        static DateTime? Parse(string? s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
        return (Parse(from) is not { } f || at >= f) && (Parse(to) is not { } t || at <= t);
    }

    private static IResult NotFound(string uuid) =>
        Results.Json(Error("NotFound", $"Document {uuid} was not found", "uuid"), statusCode: 404);

    private static JsonObject Error(string code, string message, string target, string? detail = null) => new()
    {
        ["code"] = code, ["message"] = message, ["target"] = target,
        ["details"] = new JsonArray(new JsonObject { ["code"] = code, ["message"] = detail ?? message, ["target"] = target, ["propertyPath"] = target })
    };

    private static string Str(JsonNode? obj, string name) =>
        obj is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static double Num(JsonNode? obj, string name) =>
        obj is JsonObject o && o[name] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    private static string NewId()
    {
        const string chars = "ABCDEFGHJKMNPQRSTVWXYZ0123456789";
        return new string(RandomNumberGenerator.GetItems<char>(chars, 26));
    }

    private static string Hash(JsonNode doc) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(doc.ToJsonString()))).ToLowerInvariant();

    /// <summary>A one-page PDF 1.4 with the given lines in Helvetica (characters outside Latin-1 become '?').</summary>
    private static byte[] Pdf(IEnumerable<string> lines)
    {
        var text = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
        foreach (var line in lines)
        {
            var safe = new string(line.Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray())
                .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            text.Append('(').Append(safe).Append(") Tj T*\n");
        }
        text.Append("ET");
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {Encoding.ASCII.GetByteCount(text.ToString())} >>\nstream\n{text}\nendstream"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
