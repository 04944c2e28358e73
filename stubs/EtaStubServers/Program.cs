// Local stand-ins for the servers the program talks to (ETA portal and identity service,
// licence server, Odoo, ERPNext, update server), all on one 127.0.0.1 port.
// Usage: dotnet run --project stubs/EtaStubServers -- [port] [seed.json]
using EtaStubServers;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
string? seedPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json");

var app = StubHost.Create(port, seedPath);
app.Start();
Console.WriteLine("ETA stub servers listening on " + string.Join(", ", app.Urls));
app.WaitForShutdown();
