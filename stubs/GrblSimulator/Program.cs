// Stand-in for a GRBL controller on the network: runs the simulated board on a loopback TCP port until Ctrl+C.
using System.Globalization;
using System.Net;
using GrblSimulator;

var port = 2323;
var webSocketPort = 0;
var settings = new Dictionary<int, double>();
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port" when i + 1 < args.Length:
            port = int.Parse(args[++i], CultureInfo.InvariantCulture);
            break;
        case "--ws-port" when i + 1 < args.Length:
            webSocketPort = int.Parse(args[++i], CultureInfo.InvariantCulture);
            break;
        case "--homing":
            // $22=1: the board powers up locked until $H or $X, as a real one with limit switches.
            settings[22] = 1;
            break;
        default:
            Console.Error.WriteLine("usage: GrblSimulator [--port N] [--ws-port N] [--homing]");
            return 2;
    }
}

using var device = new GrblDevice(settings);
using var server = new GrblTcpServer(device, IPAddress.Loopback, port);
using var webSocketServer = webSocketPort > 0 ? new GrblWebSocketServer(device, webSocketPort) : null;
Console.WriteLine($"GRBL 1.1h simulator listening on 127.0.0.1:{server.Port}" +
                  (webSocketServer is null ? string.Empty : $" and ws://127.0.0.1:{webSocketPort}/") + " (Ctrl+C to stop)");
var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.Set();
};
stopped.Wait();
return 0;
