// Stand-in for the licence API server: a loopback HTTP server that refuses every call.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

/// <summary>
/// Listens on 127.0.0.1 and answers the licence API's JSON envelope. Activation, validation and
/// licence requests are refused with the API's error codes; any other path is unknown. A body that
/// is not JSON is a bad request.
/// </summary>
public sealed class LicenseServerStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    private LicenseServerStub(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _loop = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>
    /// Port 0 picks a free port; a port taken between the pick and the bind is retried a few times.
    /// </summary>
    public static LicenseServerStub Start(int port = 0)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new LicenseServerStub(port == 0 ? PickFreePort() : port);
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
            }
        }
    }

    public void Dispose()
    {
        _listener.Close();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    private static int PickFreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private static async Task HandleAsync(HttpListenerContext context)
    {
        var (status, code, message) = await AnswerAsync(context.Request).ConfigureAwait(false);
        var body = JsonSerializer.SerializeToUtf8Bytes(new { ok = false, error = new { code, message } });
        try
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
            context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
        {
        }
    }

    private static async Task<(int Status, string Code, string Message)> AnswerAsync(HttpListenerRequest request)
    {
        var path = request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
        var known = path is "/licenses/activate" or "/licenses/validate" or "/licenses/request";
        if (!known)
            return (404, "not_found", "Endpoint sconosciuto.");
        if (request.HttpMethod != "POST")
            return (405, "method_not_allowed", "Usa POST.");

        using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
        var text = await reader.ReadToEndAsync().ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return (400, "invalid_request", "Il corpo deve essere un oggetto JSON.");
        }
        catch (JsonException)
        {
            return (400, "invalid_request", "Il corpo non è JSON.");
        }

        return path == "/licenses/request"
            ? (403, "request_refused", "Questo server licenze non accetta richieste.")
            : (403, "invalid_license", "Questo server licenze non conosce alcuna licenza.");
    }
}
