/*
 * Runs a small HTTP server for the phone remote on one TCP port that carries both plain HTTP and
 * TLS, telling them apart for each connection by peeking at the first byte the client sends.
 * StartAsync binds the first free port near the preferred one and tries to build a certificate
 * bundle. It then starts the accept loop and tests itself over loopback: first plain HTTP, which
 * must pass, then HTTPS, which is switched off if it fails. Each accepted client gets its own task
 * that reads exactly one request, checks the session token from the query string, routes on method
 * and path to the session, and writes a single response with "Connection: close". The connection
 * handlers and the start and stop methods share _certificateBundle, which is read once for each
 * TLS connection, and _lastTlsServerError, which handlers write and the HTTPS self-test reads.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Mitania.LiveCanvas;

/// <summary>
/// Owns the listener, the accept loop, its cancellation source and the certificate bundle. The
/// session object holds the ports, fingerprint and status that the rest of the app sees.
/// </summary>
internal sealed class LiveCanvasServer : IAsyncDisposable
{
    /// <summary>
    /// A request whose header block has no blank-line terminator within these 32 KiB makes
    /// ReadRequestAsync return null, and the connection closes with no reply.
    /// </summary>
    private const int MaximumRequestHeaderBytes = 32 * 1024;
    /// <summary>
    /// A Content-Length above 2 MiB, a negative one or one that does not parse also makes
    /// ReadRequestAsync return null before any body byte is read.
    /// </summary>
    private const int MaximumRequestBodyBytes = 2 * 1024 * 1024;
    private const string RemoteKeycapResourceName = "Mitania.LiveCanvas.RemoteKeycap.png";
    /// <summary>
    /// Loaded once when the type initializes. If the resource is missing, LoadEmbeddedResource
    /// throws, so the first use of the class fails with a TypeInitializationException.
    /// </summary>
    private static readonly byte[] RemoteKeycapPng = LoadEmbeddedResource(RemoteKeycapResourceName);
    private readonly LiveCanvasSession _session;
    /// <summary>
    /// StartAsync sets these four fields and StopAsync and the failure path of StartAsync clear
    /// them. IsRunning depends on the listener and the cancellation source.
    /// </summary>
    private TcpListener? _httpListener;
    private LiveCanvasHttpsCertificateBundle? _certificateBundle;
    private CancellationTokenSource? _cts;
    private Task? _httpAcceptLoop;
    /// <summary>
    /// Serves both directions: Deserialize reads request bodies with case-insensitive property
    /// matching, and WriteJsonAsync writes payloads with the web defaults (camelCase names).
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// Filled by RecordTlsFailure from connection handlers. VerifyHttpsEndpointAsync clears it
    /// before its attempts so that its error message shows only failures from this self-test run.
    /// </summary>
    private string _lastTlsServerError = string.Empty;

    public LiveCanvasServer(LiveCanvasSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// StopAsync nulls _cts before it cancels anything, so this turns false as soon as a stop
    /// begins.
    /// </summary>
    public bool IsRunning => _httpListener != null && _cts is { IsCancellationRequested: false };

    /// <summary>
    /// Address the listener binds: every interface, so phones on the LAN reach it. Tests set
    /// loopback.
    /// </summary>
    internal IPAddress ListenAddress { get; init; } = IPAddress.Any;

    /// <summary>
    /// Calling it while already running does nothing. On any failure it rolls back every field and
    /// session value it touched and rethrows, leaving the server stopped.
    /// </summary>
    public async Task StartAsync(int preferredPort = 48736)
    {
        if (IsRunning)
        {
            return;
        }

        // The certificate is issued for these addresses, so the server refuses to start at all
        // when none are found.
        _session.InitializeNetworkAddresses();
        if (_session.LocalAddresses.Count == 0)
        {
            throw new InvalidOperationException("Nessun indirizzo IPv4 locale disponibile. Collega PC e telefono alla stessa rete Wi-Fi o LAN.");
        }

        TcpListener? httpListener = null;
        LiveCanvasHttpsCertificateBundle? httpsBundle = null;
        CancellationTokenSource? cts = null;

        try
        {
            // Despite the local names, this is the single shared port. It may be higher than
            // preferredPort if that port is taken.
            var startedHttps = StartListener(ListenAddress, preferredPort, Array.Empty<int>());
            httpListener = startedHttps.Listener;
            var https = startedHttps.Port;
            // Stored before the certificate work so that the outer catch can stop the listener
            // whatever fails later.
            _httpListener = httpListener;
            // HttpsPort stays 0 until a certificate exists. When HTTPS is available it equals
            // HttpPort, because both protocols share the listener.
            _session.HttpPort = https;
            _session.HttpsPort = 0;
            _session.CertificateFingerprint = string.Empty;
            _session.CertificateSetupRecommended = false;
            var httpsMessage = string.Empty;

            try
            {
                // A failure here is not fatal: the catch below clears the HTTPS state and the
                // server continues with plain HTTP only.
                httpsBundle = LiveCanvasHttpsCertificateManager.Create(_session.LocalAddresses);
                _certificateBundle = httpsBundle;
                _session.HttpsPort = https;
                _session.CertificateFingerprint = httpsBundle.AuthorityFingerprint;
                _session.CertificateSetupRecommended = httpsBundle.AuthorityCreated;
                httpsMessage = $" HTTPS vocale disponibile sulla stessa porta {https}.";
            }
            catch (Exception httpsError)
            {
                httpsBundle?.Dispose();
                httpsBundle = null;
                _certificateBundle = null;
                _session.HttpsPort = 0;
                _session.CertificateFingerprint = string.Empty;
                _session.CertificateSetupRecommended = false;
                httpsMessage = " HTTPS vocale non disponibile: " + GetExceptionSummary(httpsError);
            }

            // The accept loop has to be running before the self-tests, because they connect to
            // this same listener over loopback.
            cts = new CancellationTokenSource();
            _cts = cts;
            _httpAcceptLoop = Task.Run(() => AcceptLoopAsync(httpListener, cts.Token));
            // Sends the session token so the request passes authorization and reaches the "/"
            // page, which answers 200. A failure here propagates to the outer catch and aborts the
            // whole start.
            await VerifyHttpEndpointAsync(https, _session.Token).ConfigureAwait(false);

            if (httpsBundle is not null)
            {
                try
                {
                    // Unlike the HTTP check, a failure here only disables HTTPS. With
                    // _certificateBundle null, later TLS clients are closed without a handshake in
                    // HandleClientSafelyAsync.
                    await VerifyHttpsEndpointAsync(https, _session.Token).ConfigureAwait(false);
                }
                catch (Exception httpsError)
                {
                    httpsBundle.Dispose();
                    httpsBundle = null;
                    _certificateBundle = null;
                    _session.HttpsPort = 0;
                    _session.CertificateFingerprint = string.Empty;
                    _session.CertificateSetupRecommended = false;
                    httpsMessage = " HTTPS vocale disattivato dopo l'autotest TLS: " + GetExceptionSummary(httpsError);
                }
            }

            // The HTTPS outcome text, which is empty only if neither branch above ran, is appended
            // to the port status.
            _session.SetStatus(Loc.F("Dynamic.236", $"Mitania Remote HTTP attivo sulla porta {https}.") + httpsMessage);
        }
        catch
        {
            // Each cleanup step is guarded so that one failing step cannot skip the rest or hide
            // the original exception that is rethrown below.
            try { cts?.Cancel(); } catch { }
            try { httpListener?.Stop(); } catch { }
            httpsBundle?.Dispose();
            cts?.Dispose();
            _certificateBundle = null;
            _httpListener = null;
            _httpAcceptLoop = null;
            _cts = null;
            _session.HttpPort = 0;
            _session.HttpsPort = 0;
            _session.CertificateFingerprint = string.Empty;
            _session.CertificateSetupRecommended = false;
            throw;
        }
    }

    /// <summary>
    /// A 4-second budget covers the connect, the write and the read of the status line together.
    /// </summary>
    private static async Task VerifyHttpEndpointAsync(int port, string token)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token).ConfigureAwait(false);
        await using var stream = client.GetStream();
        // The token is escaped so the query string survives characters such as '&' or '+' in it.
        var request = $"GET /?t={Uri.EscapeDataString(token)} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nConnection: close\r\n\r\n";
        var bytes = Encoding.ASCII.GetBytes(request);
        await stream.WriteAsync(bytes, timeout.Token).ConfigureAwait(false);
        await stream.FlushAsync(timeout.Token).ConfigureAwait(false);
        await VerifySuccessfulResponseAsync(stream, timeout.Token, "HTTP").ConfigureAwait(false);
    }

    /// <summary>
    /// Makes up to two attempts, each with its own 8-second budget, and waits 250 ms between them.
    /// If both fail, the error combines what the client side saw with the last failure the server
    /// side recorded.
    /// </summary>
    private async Task VerifyHttpsEndpointAsync(int port, string token)
    {
        Exception? lastError = null;
        _lastTlsServerError = string.Empty;
        // Captured before the attempts. If it is null, the validation callback rejects every
        // certificate and both attempts fail.
        var expectedCertificate = _certificateBundle?.ServerCertificate;
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token).ConfigureAwait(false);
                await using var networkStream = client.GetStream();
                // The callback trusts only the exact certificate this server presents, by
                // comparing hash strings. Chain and name errors are otherwise ignored, so the
                // locally generated authority does not need to be installed on this PC.
                await using var ssl = new SslStream(
                    networkStream,
                    leaveInnerStreamOpen: false,
                    userCertificateValidationCallback: (_, certificate, _, _) =>
                        certificate is not null
                        && expectedCertificate is not null
                        && string.Equals(certificate.GetCertHashString(), expectedCertificate.GetCertHashString(), StringComparison.OrdinalIgnoreCase));
                // SslProtocols.None lets the operating system choose the protocol versions.
                // NoCheck skips revocation lookups for the local certificate.
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "localhost",
                    EnabledSslProtocols = SslProtocols.None,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, timeout.Token).ConfigureAwait(false);
                var request = $"GET /?t={Uri.EscapeDataString(token)} HTTP/1.1\r\nHost: localhost:{port}\r\nConnection: close\r\n\r\n";
                var bytes = Encoding.ASCII.GetBytes(request);
                await ssl.WriteAsync(bytes, timeout.Token).ConfigureAwait(false);
                await ssl.FlushAsync(timeout.Token).ConfigureAwait(false);
                await VerifySuccessfulResponseAsync(ssl, timeout.Token, "HTTPS").ConfigureAwait(false);
                return;
            }
            catch (Exception error)
            {
                lastError = error;
                // The delay is skipped after the last attempt, so a full failure costs at most two
                // 8-second timeouts plus 250 ms.
                if (attempt < 2)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                }
            }
        }

        var clientDetail = lastError is null ? "errore TLS sconosciuto" : GetExceptionSummary(lastError);
        var serverDetail = string.IsNullOrWhiteSpace(_lastTlsServerError) ? "nessun dettaglio restituito dal lato server" : _lastTlsServerError;
        throw new InvalidOperationException($"Autotest client: {clientDetail}. Server TLS: {serverDetail}.", lastError);
    }

    /// <summary>
    /// Performs one read of at most 32 bytes and accepts only a status line that starts with
    /// "HTTP/1.1 200". A closed stream (zero bytes) counts as failure.
    /// </summary>
    private static async Task VerifySuccessfulResponseAsync(Stream stream, CancellationToken cancellationToken, string protocol)
    {
        var response = new byte[32];
        var count = await stream.ReadAsync(response, cancellationToken).ConfigureAwait(false);
        var line = count > 0 ? Encoding.ASCII.GetString(response, 0, count) : string.Empty;
        if (!line.StartsWith("HTTP/1.1 200", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Il server Remote " + protocol + " è partito ma non risponde al controllo locale.");
        }
    }

    /// <summary>
    /// Walks the InnerException chain, taking at most four exceptions. It uses the type name when a
    /// message is blank and drops repeated messages. For example, outer "A", inner "A" and
    /// innermost "B" give "A → B".
    /// </summary>
    private static string GetExceptionSummary(Exception error)
    {
        var fragments = new List<string>();
        for (Exception? current = error; current is not null && fragments.Count < 4; current = current.InnerException)
        {
            var message = string.IsNullOrWhiteSpace(current.Message) ? current.GetType().Name : current.Message.Trim();
            if (!fragments.Contains(message, StringComparer.Ordinal))
            {
                fragments.Add(message);
            }
        }
        return string.Join(" → ", fragments);
    }

    private void RecordTlsFailure(Exception error)
    {
        _lastTlsServerError = GetExceptionSummary(error);
    }

    /// <summary>
    /// Clamps the preferred port to 1025..65500 and tries it and the next 24 ports in order,
    /// skipping excluded ones. For example, 48736 tries 48736..48760, and 80 becomes 1025 and tries
    /// 1025..1049.
    /// </summary>
    private static (TcpListener Listener, int Port) StartListener(IPAddress address, int preferredPort, IEnumerable<int> excludedPorts)
    {
        var excluded = new HashSet<int>(excludedPorts ?? Array.Empty<int>());
        Exception? lastError = null;
        var firstPort = Math.Clamp(preferredPort, 1025, 65500);
        for (var port = firstPort; port <= Math.Min(65535, firstPort + 24); port++)
        {
            if (excluded.Contains(port))
            {
                continue;
            }

            TcpListener? listener = null;
            try
            {
                listener = new TcpListener(address, port);
                // The argument is the backlog of pending connections that the socket may queue.
                listener.Start(48);
                return (listener, port);
            }
            catch (SocketException error)
            {
                lastError = error;
                try { listener?.Stop(); } catch { }
            }
        }

        // The last socket error is kept as the inner exception so that GetExceptionSummary can
        // show why the final port failed.
        throw new InvalidOperationException("Mitania Remote non riesce ad aprire la porta locale condivisa HTTP/HTTPS.", lastError);
    }

    /// <summary>
    /// Takes a snapshot of the fields and nulls them before cancelling, so IsRunning and new TLS
    /// connections see the server as stopped at once. The bundle and the cancellation source are
    /// disposed only after the accept loop has finished. A second call finds every field null and
    /// only resets the session values.
    /// </summary>
    public async Task StopAsync()
    {
        var cts = _cts;
        var listener = _httpListener;
        var accept = _httpAcceptLoop;
        var httpsBundle = _certificateBundle;
        _cts = null;
        _httpListener = null;
        _httpAcceptLoop = null;
        _certificateBundle = null;
        _session.HttpPort = 0;
        _session.HttpsPort = 0;
        _session.CertificateFingerprint = string.Empty;
        _session.CertificateSetupRecommended = false;
        try { cts?.Cancel(); } catch { }
        // Stopping the listener unblocks a pending AcceptTcpClientAsync, so the await below can
        // complete.
        try { listener?.Stop(); } catch { }
        if (accept is not null)
        {
            // The loop can end with OperationCanceledException, for example when cancellation
            // interrupts its back-off delay. That exception and ObjectDisposedException are
            // expected here and swallowed.
            try { await accept.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }
        httpsBundle?.Dispose();
        cts?.Dispose();
    }

    /// <summary>
    /// Runs until cancellation. Cancellation, disposal, or a socket error once cancelled ends the
    /// loop. Any other accept error waits 120 ms and retries, and if cancellation arrives during
    /// that wait, the delay throws out of the method.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                // Disables Nagle's algorithm so small JSON replies and camera frames are sent
                // without coalescing delay.
                client.NoDelay = true;
                // Each client runs on its own task, so a slow client never blocks accepting.
                // CancellationToken.None only ensures the task starts, while the handler still
                // observes the server token.
                _ = Task.Run(() => HandleClientSafelyAsync(client, cancellationToken), CancellationToken.None);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) when (cancellationToken.IsCancellationRequested) { break; }
            catch
            {
                await Task.Delay(120, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Handles one connection, owning the client and disposing it on every path. After the peek,
    /// "secure" decides whether a failure is recorded as a TLS server error that the HTTPS
    /// self-test can report.
    /// </summary>
    private async Task HandleClientSafelyAsync(TcpClient client, CancellationToken serverCancellationToken)
    {
        using (client)
        {
            var secure = false;
            try
            {
                // The peek consumes nothing, so the first byte is still there for the TLS
                // handshake or the HTTP parser.
                secure = await IsTlsClientAsync(client, serverCancellationToken).ConfigureAwait(false);
                var networkStream = client.GetStream();
                if (!secure)
                {
                    await HandleClientAsync(networkStream, secure: false, serverCancellationToken).ConfigureAwait(false);
                    return;
                }

                // Read once per connection. When HTTPS is disabled, a TLS client is simply closed
                // without a reply.
                var tls = _certificateBundle;
                if (tls is null)
                {
                    return;
                }

                await using var ssl = new SslStream(networkStream, leaveInnerStreamOpen: false);
                // Combines a 12-second handshake limit with server shutdown. Either one raises
                // OperationCanceledException, which the first catch records only for TLS
                // connections.
                using var tlsHandshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(serverCancellationToken);
                tlsHandshakeTimeout.CancelAfter(TimeSpan.FromSeconds(12));
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = tls.ServerCertificate,
                    ClientCertificateRequired = false,
                    EnabledSslProtocols = SslProtocols.None,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, tlsHandshakeTimeout.Token).ConfigureAwait(false);
                // The request itself is not bound by the handshake timeout, only by server
                // shutdown.
                await HandleClientAsync(ssl, secure: true, serverCancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException handshakeTimeout) when (secure)
            {
                RecordTlsFailure(handshakeTimeout);
            }
            catch (AuthenticationException tlsError)
            {
                RecordTlsFailure(tlsError);
                // Connessioni obsolete, scansioni di rete o client HTTP su porta HTTPS finiscono qui.
            }
            catch (IOException transportError)
            {
                if (secure)
                {
                    RecordTlsFailure(transportError);
                }
                // Disconnessione normale del client.
            }
            catch (SocketException socketError)
            {
                if (secure)
                {
                    RecordTlsFailure(socketError);
                }
                // Disconnessione normale del client.
            }
            catch (Exception unexpectedError)
            {
                if (secure)
                {
                    RecordTlsFailure(unexpectedError);
                }
                // Il singolo client non deve fermare né il server né la macchina laser.
            }
        }
    }

    /// <summary>
    /// Waits up to 8 seconds for a first byte without consuming it. A closed connection raises
    /// IOException, and silence raises OperationCanceledException.
    /// </summary>
    private static async Task<bool> IsTlsClientAsync(TcpClient client, CancellationToken serverCancellationToken)
    {
        var probe = new byte[1];
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(serverCancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        var count = await client.Client.ReceiveAsync(probe, SocketFlags.Peek, timeout.Token).ConfigureAwait(false);
        if (count <= 0)
        {
            throw new IOException("Il client ha chiuso la connessione prima di inviare la richiesta.");
        }

        // TLS ClientHello: record 0x16. SSLv2 ClientHello: 0x80.
        return probe[0] is 0x16 or 0x80;
    }

    /// <summary>
    /// Serves one request per connection in a fixed order. OPTIONS needs no token, and everything
    /// else is checked against the session token. The setup page and the certificate download are
    /// served on plain HTTP only, followed by the static assets and the API. Anything unmatched
    /// gets a 404 JSON reply.
    /// </summary>
    private async Task HandleClientAsync(Stream stream, bool secure, CancellationToken cancellationToken)
    {
        // A null request, from early close, an oversized header or body, or a bad request line,
        // ends the connection with no reply.
        var request = await ReadRequestAsync(stream, cancellationToken).ConfigureAwait(false);
        if (request is null)
        {
            return;
        }

        var query = ParseQuery(request.Target);
        var path = GetPath(request.Target);

        // Answered before the token check and with an empty body, so preflight requests never need
        // the token.
        if (request.Method == "OPTIONS")
        {
            await WriteResponseAsync(stream, 204, "No Content", "text/plain", Array.Empty<byte>(), cancellationToken).ConfigureAwait(false);
            return;
        }

        // A missing "t" leaves the token null, and that null is passed as is to the session check.
        query.TryGetValue("t", out var token);
        if (!_session.IsAuthorized(token))
        {
            // API callers get JSON they can parse, and browser pages get a readable HTML
            // explanation. The Content-Type below repeats the same path test.
            var body = Encoding.UTF8.GetBytes(path.StartsWith("/api/", StringComparison.Ordinal)
                ? "{\"ok\":false,\"message\":\"Sessione non autorizzata o QR scaduto.\"}"
                : "<!doctype html><html lang=\"it\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><body style=\"margin:0;background:#070a10;color:#eef5ff;font:16px system-ui;display:grid;place-items:center;min-height:100vh\"><main style=\"max-width:34rem;padding:2rem;text-align:center\"><div style=\"font-size:3rem\">⌁</div><h1>Sessione Mitania Remote non valida</h1><p style=\"color:#9eacc0;line-height:1.55\">Il QR è scaduto oppure Mitania ha generato un nuovo collegamento. Scansiona nuovamente il QR mostrato sul PC.</p></main></body></html>");
            await WriteResponseAsync(stream, 401, "Unauthorized", path.StartsWith("/api/", StringComparison.Ordinal) ? "application/json; charset=utf-8" : "text/html; charset=utf-8", body, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Served only over plain HTTP, because the phone cannot trust the HTTPS certificate until
        // it has followed these steps.
        if (!secure && request.Method == "GET" && path == "/setup")
        {
            if (_session.HttpsPort <= 0 || _certificateBundle is null)
            {
                var noHttps = Encoding.UTF8.GetBytes(BuildHttpsUnavailableHtml());
                await WriteResponseAsync(stream, 503, "Service Unavailable", "text/html; charset=utf-8", noHttps, cancellationToken).ConfigureAwait(false);
                return;
            }
            // Uses the host the phone actually typed, so the links on the page point back to an
            // address it can reach.
            var host = GetRequestHost(request);
            var setup = Encoding.UTF8.GetBytes(BuildHttpsSetupHtml(host, token ?? string.Empty));
            await WriteResponseAsync(stream, 200, "OK", "text/html; charset=utf-8", setup, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (!secure && request.Method == "GET" && path == "/remote-ca.cer")
        {
            // An empty byte array marks "no certificate", whether the bundle is missing or has no
            // authority bytes, and leads to the 503 reply.
            var certificate = _certificateBundle?.AuthorityCertificateBytes ?? Array.Empty<byte>();
            if (certificate.Length == 0)
            {
                await WriteJsonAsync(stream, 503, new LiveCanvasApiResult { Ok = false, Message = "Certificato HTTPS non disponibile." }, cancellationToken).ConfigureAwait(false);
                return;
            }
            await WriteResponseAsync(
                stream,
                200,
                "OK",
                "application/x-x509-ca-cert",
                certificate,
                cancellationToken,
                new Dictionary<string, string> { ["Content-Disposition"] = "attachment; filename=\"Mitania-Remote-CA.cer\"" }).ConfigureAwait(false);
            return;
        }

        // May be null. It is passed as is to the voice long-poll and to TouchClient.
        query.TryGetValue("client", out var clientId);

        if (request.Method == "GET" && path == "/")
        {
            await WriteResponseAsync(stream, 200, "OK", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(LiveCanvasWebApp.Html), cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "GET" && path == "/manifest.webmanifest")
        {
            await WriteResponseAsync(stream, 200, "OK", "application/manifest+json; charset=utf-8", Encoding.UTF8.GetBytes("{\"name\":\"Mitania Remote\",\"short_name\":\"VF Remote\",\"start_url\":\"./\",\"display\":\"fullscreen\",\"display_override\":[\"fullscreen\",\"standalone\"],\"orientation\":\"any\",\"background_color\":\"#070a10\",\"theme_color\":\"#070a10\",\"icons\":[{\"src\":\"icon.svg\",\"sizes\":\"any\",\"type\":\"image/svg+xml\"}]}"), cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "GET" && path == "/icon.svg")
        {
            await WriteResponseAsync(stream, 200, "OK", "image/svg+xml; charset=utf-8", Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 128 128\"><defs><linearGradient id=\"g\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"1\"><stop stop-color=\"#29d7ff\"/><stop offset=\"1\" stop-color=\"#8b5cf6\"/></linearGradient></defs><rect width=\"128\" height=\"128\" rx=\"30\" fill=\"#080d16\"/><rect x=\"19\" y=\"18\" width=\"90\" height=\"92\" rx=\"17\" fill=\"none\" stroke=\"url(#g)\" stroke-width=\"8\"/><path d=\"M40 44h48M40 61h28M40 78h17\" stroke=\"#eef5ff\" stroke-width=\"7\" stroke-linecap=\"round\"/><circle cx=\"88\" cy=\"78\" r=\"13\" fill=\"#0e2f2a\" stroke=\"#35e5aa\" stroke-width=\"5\"/><path d=\"M82 78l4 4 8-9\" fill=\"none\" stroke=\"#35e5aa\" stroke-width=\"4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/></svg>"), cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "GET" && path == "/remote-keycap.png")
        {
            await WriteResponseAsync(
                stream,
                200,
                "OK",
                "image/png",
                RemoteKeycapPng,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "GET" && path == "/remote-background")
        {
            var background = _session.GetRemoteControllerBackground();
            if (background is null)
            {
                await WriteResponseAsync(
                    stream,
                    404,
                    "Not Found",
                    "text/plain; charset=utf-8",
                    Array.Empty<byte>(),
                    cancellationToken).ConfigureAwait(false);
                return;
            }

            await WriteResponseAsync(
                stream,
                200,
                "OK",
                background.ContentType,
                background.Bytes,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "GET" && path == "/camera.mjpg")
        {
            // Holds the connection open until the client disconnects or the server stops. The
            // resulting exception is absorbed by HandleClientSafelyAsync.
            await StreamCameraAsync(stream, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "GET" && path == "/api/voice/control")
        {
            query.TryGetValue("since", out var sinceText);
            // Parsed with the invariant culture, and negative values are raised to 0. "since=-5"
            // and "since=abc" both become 0.
            var since = long.TryParse(sinceText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedSince)
                ? Math.Max(0, parsedSince)
                : 0;

            // The session may hold this request until something changes, so the connection stays
            // open while it waits.
            var voiceState = await _session.WaitForVoicePushToTalkAsync(clientId, since, cancellationToken).ConfigureAwait(false);
            await WriteJsonAsync(stream, 200, voiceState, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "GET" && path == "/api/state")
        {
            // Records the client before the state is built, so the reply already reflects this
            // client's activity.
            _session.TouchClient(clientId);
            await WriteJsonAsync(stream, 200, _session.BuildClientState(), cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "POST" && path == "/api/scene")
        {
            // 410 Gone tells older clients that drawing uploads are no longer accepted, instead of
            // giving them a plain 404.
            await WriteJsonAsync(stream, 410, new LiveCanvasApiResult
            {
                Ok = false,
                Message = "Il disegno mobile è stato sostituito dalla pulsantiera sincronizzata.",
            }, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "POST" && path == "/api/voice")
        {
            var voice = Deserialize<LiveCanvasVoiceRequest>(request.Body);
            // Deserialize returns null for an empty or malformed body, so both cases share this
            // 400 reply with a blank transcript.
            if (voice is null || string.IsNullOrWhiteSpace(voice.Transcript))
            {
                await WriteJsonAsync(stream, 400, new LiveCanvasVoiceResult
                {
                    Ok = false,
                    Recognized = false,
                    Action = "unrecognized",
                    Message = "Comando vocale non valido.",
                }, cancellationToken).ConfigureAwait(false);
                return;
            }

            var voiceResult = await _session.ExecuteVoiceCommandAsync(voice).ConfigureAwait(false);
            // The session's Ok flag picks the status: 200 when the command ran and 409 Conflict
            // when it was refused.
            await WriteJsonAsync(stream, voiceResult.Ok ? 200 : 409, voiceResult, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "POST" && path == "/api/command")
        {
            var command = Deserialize<LiveCanvasCommandRequest>(request.Body);
            if (command is null)
            {
                await WriteJsonAsync(stream, 400, new LiveCanvasApiResult { Ok = false, Message = "Comando non valido." }, cancellationToken).ConfigureAwait(false);
                return;
            }

            var result = await _session.ExecuteRemoteCommandAsync(command).ConfigureAwait(false);
            await WriteJsonAsync(stream, result.Ok ? 200 : 409, result, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "POST" && path == "/api/job/prepare")
        {
            var preparation = _session.PrepareLaserStart();
            await WriteJsonAsync(stream, preparation.Ok ? 200 : 409, preparation, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "POST" && path == "/api/job/start")
        {
            var start = Deserialize<LiveCanvasStartRequest>(request.Body);
            // A missing or malformed body does not cause a 400. It becomes a default request
            // object and the session decides.
            var result = _session.ConfirmLaserStart(start ?? new LiveCanvasStartRequest());
            // 202 Accepted marks that the job start was only requested, unlike the 200 used for
            // completed commands.
            await WriteJsonAsync(stream, result.Ok ? 202 : 409, result, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Method == "POST" && path == "/api/job/stop")
        {
            await WriteJsonAsync(stream, 202, _session.RequestStop(), cancellationToken).ConfigureAwait(false);
            return;
        }

        await WriteJsonAsync(stream, 404, new LiveCanvasApiResult { Ok = false, Message = "Endpoint Mitania Remote non trovato." }, cancellationToken).ConfigureAwait(false);
    }

    private static string BuildHttpsUnavailableHtml()
    {
        return "<!doctype html><html lang=\"it\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Mitania Remote</title>\n" +
               "<style>body{margin:0;background:#080d16;color:#edf6ff;font-family:system-ui,-apple-system,Segoe UI,sans-serif;display:grid;min-height:100vh;place-items:center}.card{max-width:560px;margin:18px;background:#111a27;border:1px solid #7d5a25;border-radius:18px;padding:22px;box-shadow:0 16px 45px #0008}h1{font-size:22px;margin:0 0 10px}p{line-height:1.5;color:#c4d1df}</style></head><body><div class=\"card\"><h1>HTTPS vocale non disponibile</h1><p>Il Remote normale continua a funzionare tramite HTTP. Torna alla finestra Mitania e usa <b>Remote stabile</b>. L’errore HTTPS è mostrato nello stato della sessione.</p></div></body></html>";
    }

    /// <summary>
    /// Builds the three-step setup page. The certificate link uses HttpPort over http and the open
    /// link uses HttpsPort over https, and both carry the token. Every value inserted into the HTML
    /// is HTML-encoded first.
    /// </summary>
    private string BuildHttpsSetupHtml(string host, string token)
    {
        // With no usable Host header, the page falls back to the first local address, then to
        // loopback.
        var effectiveHost = !string.IsNullOrWhiteSpace(host)
            ? host
            : (_session.LocalAddresses.FirstOrDefault() ?? "127.0.0.1");
        var tokenEscaped = Uri.EscapeDataString(token);
        var openUrl = $"https://{effectiveHost}:{_session.HttpsPort}/?t={tokenEscaped}&ui=1219-context-aware-voice";
        var certificateUrl = $"http://{effectiveHost}:{_session.HttpPort}/remote-ca.cer?t={tokenEscaped}";
        var fingerprint = System.Net.WebUtility.HtmlEncode(_session.CertificateFingerprint);
        var openUrlEscaped = System.Net.WebUtility.HtmlEncode(openUrl);
        var certificateUrlEscaped = System.Net.WebUtility.HtmlEncode(certificateUrl);

        return "<!doctype html><html lang=\"it\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,viewport-fit=cover\"><title>Mitania Remote HTTPS</title>\n" +
               "<style>body{margin:0;background:#080d16;color:#edf6ff;font-family:system-ui,-apple-system,Segoe UI,sans-serif}main{max-width:620px;margin:auto;padding:24px 18px 40px}.card{background:#111a27;border:1px solid #29425d;border-radius:18px;padding:18px;margin-top:14px;box-shadow:0 16px 45px #0008}h1{font-size:24px;margin:0 0 8px}h2{font-size:16px;margin:0 0 8px;color:#6ee7ff}p,li{line-height:1.5;color:#b9c9da}.btn{display:block;text-align:center;text-decoration:none;border-radius:13px;padding:14px 12px;margin-top:12px;font-weight:800}.primary{background:#167da6;color:white;border:1px solid #3ed4ff}.secondary{background:#1d2d41;color:#eaf8ff;border:1px solid #49647f}.step{display:flex;gap:11px;margin:12px 0}.num{flex:0 0 28px;height:28px;border-radius:50%;display:grid;place-items:center;background:#173f57;color:#8eeaff;font-weight:900}.small{font-size:11px;word-break:break-all;color:#7f95aa}.warn{border-color:#7d5a25;background:#241b0e}code{color:#b6f1ff}</style></head>\n" +
               "<body><main><h1>Mitania Remote sicuro</h1><p>Questa configurazione serve una sola volta per autorizzare il microfono nel browser. HTTP e HTTPS usano la stessa porta locale, così il firewall non può bloccare soltanto il collegamento vocale.</p>\n" +
               $"<div class=\"card\"><h2>1 · Scarica il certificato Mitania</h2><p>È la chiave pubblica che permette al telefono di riconoscere il server HTTPS del tuo PC.</p><a class=\"btn secondary\" href=\"{certificateUrlEscaped}\">Scarica certificato HTTPS</a></div>\n" +
               "<div class=\"card\"><h2>2 · Installalo come certificato CA</h2><div class=\"step\"><div class=\"num\">1</div><div>Apri <b>Impostazioni</b> del telefono.</div></div><div class=\"step\"><div class=\"num\">2</div><div>Vai in <b>Sicurezza e privacy → Crittografia e credenziali → Installa un certificato → Certificato CA</b>. Su Xiaomi il nome dei menu può cambiare leggermente, perché naturalmente una strada uguale per tutti sarebbe stata troppo semplice.</div></div><div class=\"step\"><div class=\"num\">3</div><div>Seleziona <b>Mitania-Remote-CA.cer</b> appena scaricato e conferma.</div></div></div>\n" +
               $"<div class=\"card\"><h2>3 · Apri il Remote HTTPS</h2><p>Dopo l’installazione torna qui e apri il Remote. Chrome chiederà il permesso microfono al primo utilizzo.</p><a class=\"btn primary\" href=\"{openUrlEscaped}\">Apri Mitania Remote</a><p class=\"small\">{openUrlEscaped}</p></div>\n" +
               $"<div class=\"card warn\"><h2>Controllo certificato</h2><p class=\"small\">Impronta SHA-256: {fingerprint}</p><p>Non installare certificati ricevuti da altre persone. Questo è generato localmente dal tuo Mitania.</p></div></main></body></html>";
    }

    /// <summary>
    /// Removes the port from the Host header. "name:48736" gives "name", and "[::1]:48736" gives
    /// "::1". A bracketed value with no closing ']' is returned unchanged, brackets included.
    /// </summary>
    private static string GetRequestHost(LiveCanvasServer.LiveCanvasHttpRequest request)
    {
        if (!request.Headers.TryGetValue("Host", out var hostHeader) || string.IsNullOrWhiteSpace(hostHeader))
        {
            return string.Empty;
        }

        var host = hostHeader.Trim();
        // Gestione semplice anche con IPv6 tra parentesi.
        if (host.StartsWith("[", StringComparison.Ordinal))
        {
            var closing = host.IndexOf(']');
            return closing > 0 ? host.Substring(1, closing - 1) : host;
        }

        // Uses the last colon and only cuts when it is not at position 0, so a value starting with
        // ':' is returned whole.
        var colon = host.LastIndexOf(':');
        return colon > 0 ? host.Substring(0, colon) : host;
    }

    /// <summary>
    /// Sends a multipart/x-mixed-replace stream. Every 120 ms it asks the session for a JPEG and
    /// writes it as a part only when it is not null or empty. It ends by exception, when the delay
    /// is cancelled or a write to a closed client fails.
    /// </summary>
    private async Task StreamCameraAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header =
            "HTTP/1.1 200 OK\r\n" +
            "Content-Type: multipart/x-mixed-replace; boundary=mitaniaframe\r\n" +
            "Cache-Control: no-store, no-cache, must-revalidate, max-age=0\r\n" +
            "Pragma: no-cache\r\n" +
            "X-Content-Type-Options: nosniff\r\n" +
            "Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), cancellationToken).ConfigureAwait(false);

        while (!cancellationToken.IsCancellationRequested)
        {
            var jpeg = _session.GetCameraJpeg();
            if (jpeg is { Length: > 0 })
            {
                // Each part carries its own Content-Length, so the browser knows where the JPEG
                // bytes end.
                var frameHeader = $"--mitaniaframe\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)}\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(frameHeader), cancellationToken).ConfigureAwait(false);
                await stream.WriteAsync(jpeg, cancellationToken).ConfigureAwait(false);
                // CRLF after each JPEG closes the part, so the next "--mitaniaframe" starts on its
                // own line.
                await stream.WriteAsync(new byte[] { 13, 10 }, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            await Task.Delay(120, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns null for an empty body or invalid JSON. Only JsonException is caught, so other
    /// serializer errors reach HandleClientSafelyAsync.
    /// </summary>
    private T? Deserialize<T>(byte[] body) where T : class
    {
        if (body.Length == 0)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(body, _jsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task WriteJsonAsync(Stream stream, int statusCode, object payload, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, _jsonOptions);
        // Supplies the reason phrase for the codes used here. Any other code gets "Error", which
        // does not change the numeric status.
        var statusText = statusCode switch
        {
            200 => "OK",
            202 => "Accepted",
            400 => "Bad Request",
            401 => "Unauthorized",
            404 => "Not Found",
            409 => "Conflict",
            410 => "Gone",
            426 => "Upgrade Required",
            503 => "Service Unavailable",
            _ => "Error",
        };
        await WriteResponseAsync(stream, statusCode, statusText, "application/json; charset=utf-8", json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the whole header block in one buffer, then the body, then flushes. The no-cache,
    /// nosniff, frame and permission headers are always sent, and every response closes the
    /// connection.
    /// </summary>
    private static async Task WriteResponseAsync(
        Stream stream,
        int statusCode,
        string statusText,
        string contentType,
        byte[] body,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? extraHeaders = null)
    {
        var headers = new StringBuilder();
        headers.Append($"HTTP/1.1 {statusCode} {statusText}\r\n");
        headers.Append($"Content-Type: {contentType}\r\n");
        headers.Append($"Content-Length: {body.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)}\r\n");
        headers.Append("Cache-Control: no-store, no-cache, must-revalidate, max-age=0\r\n");
        headers.Append("Pragma: no-cache\r\n");
        headers.Append("X-Content-Type-Options: nosniff\r\n");
        headers.Append("X-Frame-Options: DENY\r\n");
        headers.Append("Permissions-Policy: fullscreen=(self), screen-wake-lock=(self), microphone=(self), on-device-speech-recognition=(self)\r\n");
        headers.Append("Referrer-Policy: no-referrer\r\n");
        if (extraHeaders is not null)
        {
            foreach (var (key, value) in extraHeaders)
            {
                // CR and LF are removed from names and values so that an extra header cannot end
                // the header block early or add lines of its own. Names that end up blank are
                // dropped.
                var cleanKey = (key ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
                var cleanValue = (value ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
                if (!string.IsNullOrWhiteSpace(cleanKey))
                {
                    headers.Append(cleanKey).Append(": ").Append(cleanValue).Append("\r\n");
                }
            }
        }
        headers.Append("Connection: close\r\n\r\n");
        var header = headers.ToString();
        // The header is ASCII-encoded, so any non-ASCII character in a header value is sent as
        // '?'.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), cancellationToken).ConfigureAwait(false);
        if (body.Length > 0)
        {
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        }
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the whole manifest resource into a new array. The caller keeps that array and reuses
    /// it for every keycap response.
    /// </summary>
    private static byte[] LoadEmbeddedResource(string resourceName)
    {
        using var resource = typeof(LiveCanvasServer).Assembly
            .GetManifestResourceStream(resourceName);
        if (resource is null)
        {
            throw new InvalidOperationException("Risorsa incorporata non trovata: " + resourceName);
        }

        using var buffer = new MemoryStream();
        resource.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Reads the header one byte at a time so it stops exactly at the blank line and never consumes
    /// body bytes. "matched" counts how much of CRLFCRLF has been seen. On a mismatch it restarts
    /// at 1 if the byte is CR, or at 0 otherwise. For example, in "\r\n\r\r\n\r\n" the fourth byte
    /// resets matched from 3 to 1, and the last three bytes complete the match.
    /// </summary>
    private static async Task<LiveCanvasHttpRequest?> ReadRequestAsync(Stream stream, CancellationToken cancellationToken)
    {
        var headerBuffer = new byte[MaximumRequestHeaderBytes];
        var used = 0;
        var terminator = "\r\n\r\n"u8.ToArray();
        var matched = 0;
        while (used < headerBuffer.Length)
        {
            var count = await stream.ReadAsync(headerBuffer.AsMemory(used, 1), cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                return null;
            }
            var value = headerBuffer[used++];
            if (value == terminator[matched])
            {
                matched++;
                if (matched == terminator.Length)
                {
                    break;
                }
            }
            else
            {
                matched = value == terminator[0] ? 1 : 0;
            }
        }
        // Reached when the 32 KiB buffer filled without the terminator, and treated like a dropped
        // connection.
        if (matched != terminator.Length)
        {
            return null;
        }

        var headerText = Encoding.ASCII.GetString(headerBuffer, 0, used);
        // The terminator leaves empty strings at the end of the array. They contain no colon and
        // are skipped by the header loop.
        var lines = headerText.Split(new[] { "\r\n" }, StringSplitOptions.None);
        // Needs at least a method and a target. The protocol version, if any, is ignored.
        var requestLine = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (requestLine.Length < 2)
        {
            return null;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var separator = line.IndexOf(':');
            if (separator > 0)
            {
                // Header names are case-insensitive, and a repeated header keeps only its last
                // value.
                headers[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }
        }

        var bodyLength = 0;
        // Without Content-Length the body is empty. With one, it must parse as an invariant
        // integer between 0 and the 2 MiB cap.
        if (headers.TryGetValue("Content-Length", out var contentLength)
            && (!int.TryParse(contentLength, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out bodyLength)
                || bodyLength < 0
                || bodyLength > MaximumRequestBodyBytes))
        {
            return null;
        }

        var body = new byte[bodyLength];
        var offset = 0;
        // Keeps reading until the declared length arrives. If the client closes early, the whole
        // request becomes null.
        while (offset < body.Length)
        {
            var count = await stream.ReadAsync(body.AsMemory(offset, body.Length - offset), cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                return null;
            }
            offset += count;
        }

        return new LiveCanvasHttpRequest
        {
            Method = requestLine[0].ToUpperInvariant(),
            Target = requestLine[1],
            Headers = headers,
            Body = body,
        };
    }

    /// <summary>
    /// Takes everything before '?' and percent-decodes it, so "/api%2Fstate" routes as
    /// "/api/state". If decoding throws, the raw path is used.
    /// </summary>
    private static string GetPath(string target)
    {
        var queryIndex = target.IndexOf('?');
        var rawPath = queryIndex >= 0 ? target[..queryIndex] : target;
        try { return Uri.UnescapeDataString(rawPath); }
        catch { return rawPath; }
    }

    /// <summary>
    /// Splits the query on '&amp;' and then on the first '='. '+' becomes a space before
    /// percent-decoding, keys are case-insensitive and a later duplicate overwrites an earlier one.
    /// For "?t=a%2Bb&amp;x" the result is t="a+b" and x="", while "?t=a+b" gives t="a b".
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string target)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var index = target.IndexOf('?');
        if (index < 0 || index == target.Length - 1)
        {
            return result;
        }

        foreach (var part in target[(index + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var keyValue = part.Split('=', 2);
            var key = keyValue[0];
            var value = keyValue.Length == 2 ? keyValue[1] : string.Empty;
            // A pair that fails to decode is skipped, and the other pairs are still kept.
            try
            {
                result[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            catch
            {
                // Ignora parametri non validi.
            }
        }

        return result;
    }

    /// <summary>
    /// Disposal is the same as StopAsync, so disposing after a stop, or twice, only resets the
    /// session values again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Holds one parsed request: the upper-cased method, the raw target with its query, the headers
    /// with case-insensitive names, and the body bytes, which are empty when no Content-Length was
    /// sent.
    /// </summary>
    private sealed class LiveCanvasHttpRequest
    {
        public string Method { get; init; } = string.Empty;
        public string Target { get; init; } = string.Empty;
        public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public byte[] Body { get; init; } = Array.Empty<byte>();
    }
}
