using System.Text.Json.Nodes;

namespace EtaStubServers;

// Stand-in for the Aspect licence server (LicenseManager: /api/license/activate, /sync-config, /heartbeat).
// It refuses every request: it issues no licence and accepts no key, so the licence check stays in force.
public static class LicenseServerStub
{
    private const string Refusal = "Licence server stand-in: this key is not recognised; no licence is issued.";

    public static void MapLicenseServer(this WebApplication app)
    {
        app.MapPost("/api/license/activate", async (HttpRequest req) =>
            Results.Json(new { success = false, message = $"{Refusal} ({await KeyOf(req)})", license = (object?)null, etaConfig = (object?)null }));

        app.MapPost("/api/license/sync-config", async (HttpRequest req) =>
            Results.Json(new { success = false, message = $"{Refusal} ({await KeyOf(req)})", etaConfig = (object?)null }));

        app.MapPost("/api/license/heartbeat", async (HttpRequest req) =>
            Results.Json(new { isValid = false, reason = $"{Refusal} ({await KeyOf(req)})", serverTime = DateTime.UtcNow }));
    }

    private static async Task<string> KeyOf(HttpRequest req)
    {
        string? key;
        try { key = (await JsonNode.ParseAsync(req.Body))?["LicenseKey"]?.ToString(); }
        catch (System.Text.Json.JsonException) { key = null; }
        return string.IsNullOrWhiteSpace(key) ? "no key given" : "key " + key;
    }
}
