using Eta.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace Eta.Tests.Infrastructure;

/// <summary>A throw-away folder holding a SQLite store for one test.</summary>
internal sealed class TempDb : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "eta-h1-" + Guid.NewGuid().ToString("N"));
    public string DbPath => Path.Combine(Folder, "taxportal.db");

    public TempDb() => Directory.CreateDirectory(Folder);

    public AppDbContext Open() => new AppDbContext(DbPath);

    public string File(string name) => Path.Combine(Folder, name);

    public object? Scalar(string sql)
    {
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch { }
    }
}
