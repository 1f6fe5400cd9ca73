/*
 * Checks that a configured GRBL-style machine connection really answers, and returns a result that
 * counts as success only if the controller replies. RunAsync normalizes the configuration, leases
 * the connection from GrblConnectionSessionManager, clears stale input and waits briefly for a
 * startup banner. It then sends a blank line plus $I, polling until the reply is recognized as
 * GRBL-like. A recognized controller is probed several more times with the '?' realtime byte; each
 * reply is timed and summarized into a sample count, latency figures and a stability label. The
 * session manager is told whether the controller was verified, and failed runs invalidate the
 * lease before it is disposed.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mitania;

/// <summary>
/// Opens the exact configured machine connection and verifies whether the
/// controller really answers. A COM/port/socket that opens without a GRBL-like
/// response is intentionally reported as not compatible.
/// </summary>
internal static class MachineConnectionDiagnosticService
{
    /// <summary>
    /// Returns a failed result rather than throwing for invalid configuration, unrecognized replies
    /// and I/O errors; only a null configuration and cancellation escape as exceptions.
    /// </summary>
    public static async Task<MachineConnectionDiagnosticResult> RunAsync(
        GrblConnectionConfiguration configuration,
        int handshakeTimeoutMs,
        int responseTimeoutMs,
        int statusSamples,
        CancellationToken cancellationToken)
    {
        // A null configuration is the one invalid input that throws instead of producing a failed
        // result.
        ArgumentNullException.ThrowIfNull(configuration);

        // Normalize runs on the object returned by Clone, not on the caller's instance, and all
        // later checks and display names use this normalized form.
        GrblConnectionConfiguration normalized = configuration.Clone();
        normalized.Normalize();

        // An unusable configuration is reported with its own validation text before any connection
        // is attempted, so Duration stays at its default here.
        if (!normalized.IsConfigured)
        {
            return new MachineConnectionDiagnosticResult
            {
                Success = false,
                ConnectionDisplayName = normalized.DisplayName,
                Message = normalized.ValidationError
            };
        }

        // Zero or negative means the 12000 ms default; other values are bounded, e.g. 500 becomes
        // 3000 and 200000 becomes 120000.
        int safeHandshakeTimeout = Math.Clamp(handshakeTimeoutMs <= 0 ? 12000 : handshakeTimeoutMs, 3000, 120000);
        // Same scheme with a 2000 ms floor; the per-sample limit derived from this value is
        // bounded again further down.
        int safeResponseTimeout = Math.Clamp(responseTimeoutMs <= 0 ? 12000 : responseTimeoutMs, 2000, 120000);
        // Sample count is forced into 1..10, so 0 still runs one probe and 50 runs ten.
        int safeSamples = Math.Clamp(statusSamples, 1, 10);

        var total = System.Diagnostics.Stopwatch.StartNew();
        GrblConnectionLease? lease = null;

        try
        {
            // The lease is assigned before any further await so the catch and finally blocks can
            // invalidate and dispose it if a later step fails.
            lease = await GrblConnectionSessionManager.AcquireAsync(normalized, cancellationToken, true)
                .ConfigureAwait(false);
            IGrblConnection connection = lease.Connection;

            // Drops bytes left from earlier traffic so they cannot be mistaken for the reply to
            // this diagnostic.
            TryDiscardInput(connection);

            // Give grblHAL/GRBL a brief window to emit its startup banner. Some
            // boards do not repeat the banner until they are reset or asked.
            await Task.Delay(connection.IsNetwork ? 120 : 700, cancellationToken).ConfigureAwait(false);

            // The handshake text is kept whole: it feeds the identity, the initial status and
            // RawResponse of the result.
            string handshakeResponse = await QueryControllerIdentityAsync(connection, safeHandshakeTimeout, cancellationToken)
                .ConfigureAwait(false);

            // Failing the check marks the controller unverified and invalidates the lease, and the
            // message distinguishes a silent port from an unrecognized reply.
            if (!LooksLikeGrblController(handshakeResponse))
            {
                GrblConnectionSessionManager.MarkControllerUnverified(connection);
                lease.Invalidate();
                total.Stop();
                return new MachineConnectionDiagnosticResult
                {
                    Success = false,
                    ConnectionDisplayName = normalized.DisplayName,
                    Duration = total.Elapsed,
                    RawResponse = handshakeResponse,
                    Message = string.IsNullOrWhiteSpace(handshakeResponse)
                        ? "Il collegamento si apre, ma il controller non risponde a $I o ?."
                        : "La risposta ricevuta non sembra provenire da un controller GRBL compatibile."
                };
            }

            var latencies = new System.Collections.Generic.List<double>();
            // Seeds the status from any status line seen during the handshake, so a run whose
            // later probes yield no status still reports one.
            string lastStatus = ExtractLastStatusLine(handshakeResponse);
            // Bounds the sample wait to 1000..15000 ms; since the response timeout is already at
            // least 2000, the effective range is 2000..15000, e.g. 30000 becomes 15000.
            int perSampleTimeout = Math.Clamp(safeResponseTimeout, 1000, 15000);

            for (int i = 0; i < safeSamples; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Cleared before every probe so each timing covers only the reply to this probe.
                TryDiscardInput(connection);

                var sampleTimer = System.Diagnostics.Stopwatch.StartNew();
                // Sends byte 63, the ASCII '?', which asks a GRBL controller for a status report
                // without going through the line buffer.
                connection.WriteRealtime(63);

                // Returns early once a complete <...> line has arrived, otherwise after
                // perSampleTimeout with whatever text was read.
                string sample = await ReadUntilAsync(
                    connection,
                    perSampleTimeout,
                    text => ContainsCompleteStatusLine(text),
                    cancellationToken).ConfigureAwait(false);
                sampleTimer.Stop();

                string status = ExtractLastStatusLine(sample);
                // A probe counts only when a status line came back; timeouts add no latency entry,
                // so the average and maximum cover good samples only.
                if (!string.IsNullOrWhiteSpace(status))
                {
                    latencies.Add(sampleTimer.Elapsed.TotalMilliseconds);
                    lastStatus = status;
                }

                // The 90 ms pause is skipped after the final probe so the total duration is not
                // padded.
                if (i + 1 < safeSamples)
                {
                    await Task.Delay(90, cancellationToken).ConfigureAwait(false);
                }
            }

            total.Stop();

            int goodResponses = latencies.Count;
            // With 5 samples, 5 good gives "buona", 4 "discreta" and 3 or fewer "instabile"; with
            // 1 sample, Math.Max keeps the threshold at 1, so only "buona" or "instabile" occur.
            string stability = goodResponses == safeSamples
                ? "buona"
                : goodResponses >= Math.Max(1, safeSamples - 1)
                    ? "discreta"
                    : "instabile";

            // One good status reply is enough for success; zero means the controller identified
            // itself but never answered a probe.
            bool success = goodResponses > 0;
            if (success)
            {
                GrblConnectionSessionManager.MarkControllerVerified(connection);
            }
            else
            {
                GrblConnectionSessionManager.MarkControllerUnverified(connection);
                lease.Invalidate();
            }

            return new MachineConnectionDiagnosticResult
            {
                Success = success,
                ConnectionDisplayName = normalized.DisplayName,
                ControllerIdentity = ExtractControllerIdentity(handshakeResponse),
                LastStatus = lastStatus,
                SuccessfulStatusSamples = goodResponses,
                RequestedStatusSamples = safeSamples,
                AverageResponseMilliseconds = latencies.Count == 0 ? 0 : latencies.Average(),
                MaximumResponseMilliseconds = latencies.Count == 0 ? 0 : latencies.Max(),
                Duration = total.Elapsed,
                StabilityLabel = stability,
                RawResponse = handshakeResponse,
                Message = success
                    ? "Connessione e risposta del controller verificate."
                    : "Il controller ha risposto all'identificazione, ma non ha restituito uno stato valido ai probe successivi."
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it as cancellation rather than as a failed
            // diagnostic; the finally block still disposes the lease.
            throw;
        }
        catch (Exception ex)
        {
            // Errors such as a closed port raised by AppendAvailable end here; the lease may still
            // be null if acquiring it failed.
            if (lease is not null)
            {
                GrblConnectionSessionManager.MarkControllerUnverified(lease.Connection);
            }

            lease?.Invalidate();
            total.Stop();

            return new MachineConnectionDiagnosticResult
            {
                Success = false,
                ConnectionDisplayName = normalized.DisplayName,
                Duration = total.Elapsed,
                Message = ex.Message
            };
        }
        finally
        {
            // Runs on every exit path, after Invalidate on the failure paths.
            lease?.Dispose();
        }
    }

    /// <summary>
    /// Returns as soon as the accumulated text passes LooksLikeGrblController, otherwise after
    /// timeoutMs with everything read, trimmed and possibly empty.
    /// </summary>
    private static async Task<string> QueryControllerIdentityAsync(
        IGrblConnection connection,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        var collected = new StringBuilder();

        // A blank line plus $I does not alter controller settings and asks for
        // the banner/version. The status probes emitted while waiting provide a
        // useful fallback against imperfect emulators.
        connection.Write("\r\n$I\r\n");

        var timer = System.Diagnostics.Stopwatch.StartNew();
        // The first '?' probe goes out 500 ms after $I, and each later one 750 ms after the
        // previous, e.g. near 500, 1250 and 2000 ms.
        long nextStatusProbeMs = 500;

        while (timer.ElapsedMilliseconds < timeoutMs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Text accumulates across iterations, so a reply split over several reads is still
            // matched as a whole.
            AppendAvailable(connection, collected);

            string current = collected.ToString();
            if (LooksLikeGrblController(current))
            {
                return current.Trim();
            }

            if (timer.ElapsedMilliseconds >= nextStatusProbeMs)
            {
                connection.WriteRealtime(63);
                nextStatusProbeMs = timer.ElapsedMilliseconds + 750;
            }

            await Task.Delay(40, cancellationToken).ConfigureAwait(false);
        }

        // One last read after the deadline picks up bytes that arrived during the final delay.
        AppendAvailable(connection, collected);
        return collected.ToString().Trim();
    }

    /// <summary>
    /// Generic polling loop: rechecks the completion predicate on all text read so far every 12 ms,
    /// returning either on completion or at the timeout with the partial text.
    /// </summary>
    private static async Task<string> ReadUntilAsync(
        IGrblConnection connection,
        int timeoutMs,
        Func<string, bool> completion,
        CancellationToken cancellationToken)
    {
        var collected = new StringBuilder();
        var timer = System.Diagnostics.Stopwatch.StartNew();

        while (timer.ElapsedMilliseconds < timeoutMs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            AppendAvailable(connection, collected);

            string current = collected.ToString();
            if (completion(current))
            {
                return current.Trim();
            }

            await Task.Delay(12, cancellationToken).ConfigureAwait(false);
        }

        AppendAvailable(connection, collected);
        return collected.ToString().Trim();
    }

    /// <summary>
    /// A closed connection throws rather than returning, so polling loops stop at once instead of
    /// waiting out their timeouts.
    /// </summary>
    private static void AppendAvailable(IGrblConnection connection, StringBuilder destination)
    {
        if (!connection.IsOpen)
        {
            throw new GrblConnectionIOException(
                "test diagnostico",
                connection.DisplayName,
                new InvalidOperationException("La connessione non è più aperta."));
        }

        // Returns without reading when nothing is pending, so ReadExisting is only called with
        // data available.
        if (connection.BytesToRead <= 0)
        {
            return;
        }

        string chunk = connection.ReadExisting();
        if (!string.IsNullOrEmpty(chunk))
        {
            destination.Append(chunk);
        }
    }

    /// <summary>
    /// Every exception from DiscardInBuffer is swallowed, so a failed discard never aborts the
    /// diagnostic.
    /// </summary>
    private static void TryDiscardInput(IGrblConnection connection)
    {
        try
        {
            connection.DiscardInBuffer();
        }
        catch
        {
            // Best effort only. Some characteristics or drivers temporarily
            // hide the read buffer while the machine is still booting.
        }
    }

    /// <summary>
    /// Matching is case-insensitive on banner and version markers, but a status line or an ALARM:
    /// message also counts, so a controller in alarm state is still recognized.
    /// </summary>
    private static bool LooksLikeGrblController(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return text.Contains("Grbl", StringComparison.OrdinalIgnoreCase)
            || text.Contains("grblHAL", StringComparison.OrdinalIgnoreCase)
            || text.Contains("[VER:", StringComparison.OrdinalIgnoreCase)
            || text.Contains("[OPT:", StringComparison.OrdinalIgnoreCase)
            || ContainsCompleteStatusLine(text)
            || text.Contains("ALARM:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A line qualifies only when, after trimming, it starts with '&lt;', ends with '&gt;' and has
    /// at least one character between them, so "&lt;&gt;" is rejected while "&lt;Idle&gt;" is
    /// accepted.
    /// </summary>
    private static bool ContainsCompleteStatusLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        foreach (string rawLine in SplitLines(text))
        {
            string line = rawLine.Trim();
            if (line.StartsWith("<", StringComparison.Ordinal)
                && line.EndsWith(">", StringComparison.Ordinal)
                && line.Length >= 3)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first trimmed line that names Grbl or starts with [VER:, or a generic label when
    /// the reply was recognized only through a status or alarm line.
    /// </summary>
    private static string ExtractControllerIdentity(string text)
    {
        foreach (string rawLine in SplitLines(text))
        {
            string line = rawLine.Trim();
            if (line.Contains("Grbl", StringComparison.OrdinalIgnoreCase)
                || line.Contains("grblHAL", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("[VER:", StringComparison.OrdinalIgnoreCase))
            {
                return line;
            }
        }

        return "Controller GRBL compatibile";
    }

    /// <summary>
    /// Picks the last matching line, so with several status reports the most recent wins; returns
    /// an empty string when there is none.
    /// </summary>
    private static string ExtractLastStatusLine(string text)
    {
        return SplitLines(text)
            .Select(line => line.Trim())
            .LastOrDefault(line => line.StartsWith("<", StringComparison.Ordinal)
                && line.EndsWith(">", StringComparison.Ordinal))
            ?? string.Empty;
    }

    /// <summary>
    /// Turns each '\r' into '\n' and drops empty pieces, so "\r\n" and lone '\r' or '\n' endings
    /// all split the same way, and null yields no lines.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> SplitLines(string? text)
    {
        return (text ?? string.Empty)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }
}
