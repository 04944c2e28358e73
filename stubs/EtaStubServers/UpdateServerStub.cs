using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace EtaStubServers;

// Stand-in for the Aspect update server that UpdateManagerService reads:
// GET /updates/latest.json (version manifest from the seed's "updates" section) and
// GET /updates/download/{file} (the installer: "installerSize" bytes generated from the version, no real installer).
public static class UpdateServerStub
{
    public static void MapUpdateServer(this WebApplication app, JsonNode? seed)
    {
        var version = seed?["version"]?.ToString() ?? "0.0.0";
        var installerName = seed?["installerName"]?.ToString() ?? "setup.exe";
        var installer = Installer(version, (int?)seed?["installerSize"] ?? 0);

        app.MapGet("/updates/latest.json", (HttpRequest req) => Results.Json(new JsonObject
        {
            ["version"] = version,
            ["releaseName"] = seed?["releaseName"]?.DeepClone(),
            ["releaseDate"] = seed?["releaseDate"]?.DeepClone(),
            ["notes"] = seed?["notes"]?.DeepClone(),
            ["downloadUrl"] = $"{req.Scheme}://{req.Host}/updates/download/{Uri.EscapeDataString(installerName)}"
        }));

        app.MapGet("/updates/download/{file}", (string file) =>
            file == installerName ? Results.File(installer, "application/octet-stream", installerName) : Results.NotFound());
    }

    /// <summary>Deterministic bytes: "MZ" then a SHA-256 chain seeded with the version.</summary>
    private static byte[] Installer(string version, int size)
    {
        var bytes = new byte[Math.Max(size, 2)];
        var block = SHA256.HashData(Encoding.UTF8.GetBytes(version));
        for (int i = 2; i < bytes.Length; i += block.Length, block = SHA256.HashData(block))
            Array.Copy(block, 0, bytes, i, Math.Min(block.Length, bytes.Length - i));
        bytes[0] = (byte)'M'; bytes[1] = (byte)'Z';
        return bytes;
    }
}
