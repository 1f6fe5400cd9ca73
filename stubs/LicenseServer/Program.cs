// Stand-in for the licence API server: runs LicenseServerStub until Ctrl+C.
using LicenseServer;

var port = 0;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port" && !int.TryParse(args[i + 1], out port))
    {
        Console.Error.WriteLine("--port takes a number");
        return 1;
    }
}

using var server = LicenseServerStub.Start(port);
Console.WriteLine($"Licence server stand-in (refuses everything) on {server.BaseUrl}");
Console.WriteLine($"Point Mitania at it: MITANIA_LICENSE_API_URL={server.BaseUrl}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
