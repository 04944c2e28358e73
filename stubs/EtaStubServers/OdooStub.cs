using System.Text.Json.Nodes;

namespace EtaStubServers;

// Stand-in for an Odoo server's JSON-RPC endpoint (/jsonrpc) as OdooConnectorService calls it:
// common.version, common.login, object.execute_kw search_read (domain "=" terms, fields, limit, order)
// and message_post, which stores a mail.message that search_read on "mail.message" returns.
// Database, users and records come from the seed's "odoo" section and live in memory.
public static class OdooStub
{
    public static void MapOdoo(this WebApplication app, JsonNode? seed)
    {
        var db = seed?["db"]?.ToString() ?? "";
        var version = seed?["serverVersion"]?.ToString() ?? "17.0";
        var users = seed?["users"]?.AsArray().Select(u => u!).ToList() ?? new();
        var models = (seed?["models"]?.DeepClone() as JsonObject) ?? new JsonObject();
        var gate = new object();

        app.MapPost("/jsonrpc", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body);
            var id = body?["id"]?.DeepClone();
            var p = body?["params"];
            var args = p?["args"] as JsonArray ?? new JsonArray();
            string service = p?["service"]?.ToString() ?? "", method = p?["method"]?.ToString() ?? "";

            IResult Ok(JsonNode? result) => Results.Json(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result });
            IResult Error(string name, string message) => Results.Json(new JsonObject
            {
                ["jsonrpc"] = "2.0", ["id"] = id,
                ["error"] = new JsonObject { ["code"] = 200, ["message"] = "Odoo Server Error", ["data"] = new JsonObject { ["name"] = name, ["message"] = message } }
            });

            switch (service, method)
            {
                case ("common", "version"):
                    return Ok(new JsonObject { ["server_version"] = version, ["server_serie"] = version, ["protocol_version"] = 1 });

                case ("common", "login"):
                    if (args.Count < 3) return Error("TypeError", "login() takes db, login, password");
                    if (args[0]?.ToString() != db) return Error("psycopg2.OperationalError", $"database \"{args[0]}\" does not exist");
                    var user = users.FirstOrDefault(u => u["login"]?.ToString() == args[1]?.ToString() && u["password"]?.ToString() == args[2]?.ToString());
                    return Ok(user != null ? JsonValue.Create((int)user["uid"]!) : JsonValue.Create(false));

                case ("object", "execute_kw"):
                    if (args.Count < 6) return Error("TypeError", "execute_kw() takes db, uid, password, model, method, args[, kwargs]");
                    if (args[0]?.ToString() != db) return Error("psycopg2.OperationalError", $"database \"{args[0]}\" does not exist");
                    if (!users.Any(u => u["uid"]?.ToString() == args[1]?.ToString() && u["password"]?.ToString() == args[2]?.ToString()))
                        return Error("odoo.exceptions.AccessDenied", "Access Denied");

                    var model = args[3]?.ToString() ?? "";
                    var callArgs = args[5] as JsonArray ?? new JsonArray();
                    var kwargs = args.Count > 6 ? args[6] as JsonObject : null;
                    lock (gate)
                    {
                        if (models[model] is not JsonArray records)
                            return Error("KeyError", $"Object {model} doesn't exist");

                        switch (args[4]?.ToString())
                        {
                            case "search_read":
                                var domain = (kwargs?["domain"] ?? (callArgs.Count > 0 ? callArgs[0] : null)) as JsonArray ?? new JsonArray();
                                var bad = domain.FirstOrDefault(t => t is not JsonArray { Count: 3 } term || term[1]?.ToString() != "=");
                                if (bad != null) return Error("ValueError", $"Invalid leaf {bad.ToJsonString()} (the stand-in implements \"=\" terms)");

                                var rows = records.Where(r => domain.All(t => StubRecords.Matches(r?[t![0]!.ToString()], t![2])));
                                rows = StubRecords.Order(rows, kwargs?["order"]?.ToString() ?? "id");
                                int limit = (int?)kwargs?["limit"] ?? 0;
                                if (limit > 0) rows = rows.Take(limit);

                                var fields = (kwargs?["fields"] ?? (callArgs.Count > 1 ? callArgs[1] : null)) as JsonArray;
                                var wanted = fields is { Count: > 0 } ? fields.Select(f => f!.ToString()).Append("id").ToHashSet() : null;
                                return Ok(new JsonArray(rows.Select(r => StubRecords.Project(r!, wanted)).ToArray()));

                            case "message_post":
                                var resId = callArgs.Count > 0 ? (callArgs[0] is JsonArray ids && ids.Count == 1 ? ids[0] : callArgs[0]) : null;
                                if (resId == null || !records.Any(r => JsonNode.DeepEquals(r?["id"], resId)))
                                    return Error("odoo.exceptions.MissingError", "Record does not exist or has been deleted.");

                                if (models["mail.message"] is not JsonArray messages) models["mail.message"] = messages = new JsonArray();
                                var messageId = messages.Count + 1;
                                messages.Add(new JsonObject
                                {
                                    ["id"] = messageId, ["model"] = model, ["res_id"] = resId.DeepClone(),
                                    ["author_id"] = args[1]?.DeepClone(), ["body"] = kwargs?["body"]?.DeepClone(),
                                    ["message_type"] = kwargs?["message_type"]?.DeepClone() ?? "notification",
                                    ["subtype_xmlid"] = kwargs?["subtype_xmlid"]?.DeepClone()
                                });
                                return Ok(messageId);

                            default:
                                return Error("AttributeError", $"The method '{args[4]}' does not exist on the model '{model}' in this stand-in");
                        }
                    }

                default:
                    return Error("KeyError", $"Unknown service/method {service}.{method}");
            }
        });
    }
}

/// <summary>Record matching, ordering and field projection shared by the Odoo and ERPNext stand-ins.</summary>
internal static class StubRecords
{
    /// <summary>"=" comparison; a many2one value [id, name] matches its id.</summary>
    public static bool Matches(JsonNode? value, JsonNode? expected) =>
        value is JsonArray { Count: 2 } m2o && expected is not JsonArray ? JsonNode.DeepEquals(m2o[0], expected) : JsonNode.DeepEquals(value, expected);

    /// <summary>Orders by an SQL-like clause: "field [asc|desc], field [asc|desc]".</summary>
    public static IEnumerable<JsonNode?> Order(IEnumerable<JsonNode?> rows, string order)
    {
        IOrderedEnumerable<JsonNode?>? sorted = null;
        foreach (var part in order.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bits = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var field = bits[0].Trim('`');
            bool desc = bits.Length > 1 && bits[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            Func<JsonNode?, JsonNode?> key = r => r?[field];
            sorted = sorted == null
                ? (desc ? rows.OrderByDescending(key, Comparer) : rows.OrderBy(key, Comparer))
                : (desc ? sorted.ThenByDescending(key, Comparer) : sorted.ThenBy(key, Comparer));
        }
        return sorted ?? rows;
    }

    public static JsonObject Project(JsonNode record, ISet<string>? fields)
    {
        var row = new JsonObject();
        foreach (var (name, value) in record.AsObject())
            if (fields == null || fields.Contains(name)) row[name] = value?.DeepClone();
        return row;
    }

    private static readonly IComparer<JsonNode?> Comparer = Comparer<JsonNode?>.Create((a, b) =>
        a is JsonValue va && b is JsonValue vb && va.TryGetValue<double>(out var x) && vb.TryGetValue<double>(out var y)
            ? x.CompareTo(y)
            : string.CompareOrdinal(a?.ToString(), b?.ToString()));
}
