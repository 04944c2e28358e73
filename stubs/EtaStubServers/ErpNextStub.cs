/*
 * Serves in-memory copies of the seed's doctypes behind a fixed token check, answering list
 * queries and appending comments under one lock.
 */
using System.Text.Json.Nodes;

namespace EtaStubServers;

// Stand-in for an ERPNext (Frappe) site's REST API as ErpNextConnectorService calls it:
// "Authorization: token key:secret", /api/method/frappe.auth.get_logged_user,
// /api/resource/{doctype} lists (filters with "=", fields, limit_page_length, order_by) and
// /api/method/frappe.desk.form.utils.add_comment, which stores a "Comment" document listed like any other.
// The API key/secret, user and documents come from the seed's "erpnext" section and live in memory.
public static class ErpNextStub
{
    public static void MapErpNext(this WebApplication app, JsonNode? seed)
    {
        var token = $"token {seed?["apiKey"]}:{seed?["apiSecret"]}";
        var user = seed?["user"]?.ToString() ?? "Administrator";
        var doctypes = (seed?["doctypes"]?.DeepClone() as JsonObject) ?? new JsonObject();
        doctypes["Comment"] ??= new JsonArray();
        var gate = new object();

        static IResult Fail(int status, string excType, string message) =>
            Results.Json(new JsonObject { ["exc_type"] = excType, ["exception"] = $"frappe.exceptions.{excType}: {message}" }, statusCode: status);

        IResult? Denied(HttpRequest req)
        {
            var auth = req.Headers.Authorization.ToString();
            if (string.IsNullOrEmpty(auth)) return Fail(403, "PermissionError", "Not permitted for Guest");
            return auth == token ? null : Fail(401, "AuthenticationError", "Invalid API key or secret");
        }

        app.MapGet("/api/method/frappe.auth.get_logged_user", (HttpRequest req) =>
            Denied(req) ?? Results.Json(new JsonObject { ["message"] = user }));

        app.MapGet("/api/resource/{doctype}", (string doctype, HttpRequest req) =>
        {
            if (Denied(req) is { } denied) return denied;
            JsonArray filters, fields;
            try
            {
                // Only a JSON array of filters is read here. A dictionary such as {"status":
                // "Open"}, which Frappe also accepts, is not an array, so it becomes no filter at
                // all.
                filters = JsonNode.Parse(req.Query["filters"].FirstOrDefault() ?? "[]") as JsonArray ?? new JsonArray();
                fields = JsonNode.Parse(req.Query["fields"].FirstOrDefault() ?? "[\"name\"]") as JsonArray ?? new JsonArray();
            }
            catch (System.Text.Json.JsonException ex) { return Fail(417, "ValidationError", ex.Message); }

            // Any operator other than "=" is refused with 417. Frappe also handles operators such
            // as "like", "in" or "!=".
            var bad = filters.FirstOrDefault(f => f is not JsonArray { Count: 3 } term || term[1]?.ToString() != "=");
            if (bad != null) return Fail(417, "ValidationError", $"Unsupported filter {bad.ToJsonString()} (the stand-in implements \"=\")");
            int limit = int.TryParse(req.Query["limit_page_length"], out var l) ? l : 20;
            int start = int.TryParse(req.Query["limit_start"], out var s) ? s : 0;

            lock (gate)
            {
                if (doctypes[doctype] is not JsonArray docs) return Fail(404, "DoesNotExistError", $"DocType {doctype} not found");
                var rows = docs.Where(d => filters.All(f => StubRecords.Matches(d?[f![0]!.ToString()], f![2])));
                rows = StubRecords.Order(rows, req.Query["order_by"].FirstOrDefault() ?? "creation desc").Skip(start);
                if (limit > 0) rows = rows.Take(limit);
                var wanted = fields.Select(f => f!.ToString()).ToHashSet();
                return Results.Json(new JsonObject { ["data"] = new JsonArray(rows.Select(d => StubRecords.Project(d!, wanted)).ToArray()) });
            }
        });

        app.MapPost("/api/method/frappe.desk.form.utils.add_comment", async (HttpRequest req) =>
        {
            if (Denied(req) is { } denied) return denied;
            var body = await JsonNode.ParseAsync(req.Body);
            string refDoctype = body?["reference_doctype"]?.ToString() ?? "", refName = body?["reference_name"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(refDoctype) || string.IsNullOrEmpty(refName) || body?["content"] == null)
                return Fail(417, "TypeError", "add_comment() missing required arguments: reference_doctype, reference_name, content");

            lock (gate)
            {
                if (doctypes[refDoctype] is not JsonArray docs || !docs.Any(d => d?["name"]?.ToString() == refName))
                    return Fail(404, "DoesNotExistError", $"{refDoctype} {refName} not found");

                var comments = doctypes["Comment"]!.AsArray();
                var comment = new JsonObject
                {
                    ["name"] = $"CMT-{comments.Count + 1:D5}", ["comment_type"] = "Comment",
                    ["reference_doctype"] = refDoctype, ["reference_name"] = refName,
                    ["content"] = body!["content"]!.DeepClone(), ["comment_email"] = body["comment_email"]?.DeepClone(),
                    ["comment_by"] = body["comment_by"]?.DeepClone(), ["creation"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffff")
                };
                comments.Add(comment);
                return Results.Json(new JsonObject { ["message"] = comment.DeepClone() });
            }
        });
    }
}
