using System.Text.Json.Nodes;

namespace EtaStubServers;

/// <summary>Builds the one web app that serves every stub, bound to 127.0.0.1 only (port 0 picks a free one).</summary>
public static class StubHost
{
    public static WebApplication Create(int port, string? seedPath)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        JsonNode seed = seedPath != null && File.Exists(seedPath)
            ? JsonNode.Parse(File.ReadAllText(seedPath)) ?? new JsonObject()
            : new JsonObject();

        app.MapEtaPortal(seed["eta"]);
        app.MapLicenseServer();
        app.MapOdoo(seed["odoo"]);
        app.MapErpNext(seed["erpnext"]);
        app.MapUpdateServer(seed["updates"]);
        return app;
    }
}
