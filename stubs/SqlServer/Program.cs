// Stand-in for Microsoft SQL Server (not the real product): command-line entry.
// Usage: SqlServerStandIn [--port N] [--schema <folder>]   (defaults: 1433, "database")
using SqlServerStandIn;

int port = 1433;
string schema = "database";
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
        case "--schema" when i + 1 < args.Length: schema = args[++i]; break;
        default:
            Console.Error.WriteLine("usage: SqlServerStandIn [--port N] [--schema <folder>]");
            return 2;
    }
}

using var server = StandInServer.Start(schema, port);
Console.WriteLine($"listening on 127.0.0.1:{server.Port}");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();  // SIGTERM
stop.Wait();
return 0;
