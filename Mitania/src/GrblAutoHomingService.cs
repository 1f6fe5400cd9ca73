/*
 * Gates automatic jobs on a GRBL homing cycle, and models GRBL's character-counting stream buffer.
 * EnsureHomedAsync checks that the link is open, then reads the settings dump to confirm $22 is
 * enabled. It sends $H, waits for ok, and then requires two consecutive Idle status reports before
 * recording the session in a process-wide set. A session already in that set only needs the Idle
 * check, and is dropped from the set if that check fails. GrblBufferedStreamController is
 * independent of homing: it pairs ok/error replies with sent lines in FIFO order and tracks the
 * bytes they occupy in the controller's input buffer.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Mitania;

/// <summary>
/// Enforces a physical homing cycle before an automatic job starts.
///
/// A confirmed homing cycle, followed by a stable Idle status, is remembered
/// per connection and machine profile for the lifetime of the process.
/// </summary>
public static class GrblAutoHomingService
{
    /// <summary>
    /// Sent through WriteRealtime with no line terminator to request one status report.
    /// </summary>
    private const byte StatusQueryByte = (byte)'?';

    /// <summary>
    /// Used as a set: the byte value is ignored and only key presence matters. The keys come from
    /// BuildSessionKey and are compared case-insensitively. The set is static, so it is shared by
    /// every caller in the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> HomedMachines =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lets only one EnsureHomedAsync run past its enabled check at a time, so two callers cannot
    /// interleave $$ or $H traffic on a port.
    /// </summary>
    private static readonly SemaphoreSlim HomingGate = new(1, 1);

    /// <summary>
    /// Captures the number after a line starting with $22=, allowing a sign and a dot or comma
    /// decimal. For example, "$22=1" captures "1". The value must be followed by whitespace or the
    /// end of a line.
    /// </summary>
    private static readonly Regex HomingSettingRegex =
        new(@"(?im)^\s*\$22\s*=\s*([-+]?[0-9]+(?:[\.,][0-9]+)?)(?:\s|$)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a whole line reading ok, error:..., or alarm:..., which marks the end of a command
    /// reply.
    /// </summary>
    private static readonly Regex TerminalResponseRegex =
        new(@"(?im)(?:^|[\r\n])\s*(?:ok|error\s*:.*|alarm\s*:.*)\s*(?:[\r\n]|$)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex OkResponseRegex =
        new(@"(?im)(?:^|[\r\n])\s*ok\s*(?:[\r\n]|$)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex FailureResponseRegex =
        new(@"(?im)(?:^|[\r\n])\s*(?:error\s*:.*|alarm\s*:.*)\s*(?:[\r\n]|$)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Answers from the in-memory set only and sends nothing to the controller.
    /// </summary>
    internal static bool IsHomed(
        GrblConnectionConfiguration connectionConfiguration,
        string machineProfile)
    {
        ArgumentNullException.ThrowIfNull(connectionConfiguration);
        return HomedMachines.ContainsKey(
            BuildSessionKey(connectionConfiguration, machineProfile));
    }

    /// <summary>
    /// Records the session as homed without running a cycle; assigning again over an existing key
    /// is harmless.
    /// </summary>
    internal static void MarkHomed(
        GrblConnectionConfiguration connectionConfiguration,
        string machineProfile)
    {
        ArgumentNullException.ThrowIfNull(connectionConfiguration);
        HomedMachines[BuildSessionKey(connectionConfiguration, machineProfile)] = 0;
    }

    /// <summary>
    /// Returns a result instead of throwing on every failure except cancellation, and Success is
    /// true only when homing is disabled or Idle is confirmed. Every failure path after the enabled
    /// check returns before $H is sent, unless $22 was read and is enabled.
    /// </summary>
    internal static async Task<GrblAutoHomingResult> EnsureHomedAsync(
        IGrblConnection port,
        GrblConnectionConfiguration connectionConfiguration,
        string machineProfile,
        bool enabled,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Returns before the null check and before taking the gate, so a disabled call never waits
        // on another homing run.
        if (!enabled)
        {
            return new GrblAutoHomingResult
            {
                Success = true,
                Performed = false,
                Message = Loc.T("Homing automatico disattivato."),
            };
        }

        ArgumentNullException.ThrowIfNull(connectionConfiguration);
        var sessionKey = BuildSessionKey(connectionConfiguration, machineProfile);

        // Acquired outside the try block: if the wait is cancelled, the exception escapes without
        // reaching the finally block, so a semaphore that was never taken is not released.
        await HomingGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!port.IsOpen)
            {
                return Failure(
                    Loc.T("Homing automatico non eseguito: il collegamento macchina non è aperto."),
                    string.Empty,
                    log);
            }

            // A session already homed is accepted again only when GRBL
            // confirms a stable Idle state; otherwise homing is repeated.
            if (HomedMachines.ContainsKey(sessionKey))
            {
                // Short pause before polling; the 5-second budget allows several polls, and two
                // consecutive Idle replies are needed.
                await Task.Delay(350, cancellationToken).ConfigureAwait(false);
                var preliminaryIdle = await WaitForStableIdleAsync(
                    port,
                    TimeSpan.FromSeconds(5),
                    cancellationToken).ConfigureAwait(false);
                if (preliminaryIdle.Confirmed)
                {
                    var message = Loc.T("Homing già valido: macchina Idle e ciclo automatico completato in precedenza.");
                    log?.Invoke(message);
                    return new GrblAutoHomingResult
                    {
                        Success = true,
                        Performed = false,
                        Message = message,
                        ControllerResponse = preliminaryIdle.ControllerResponse,
                    };
                }

                // Forgetting the session first means that any failure below leaves IsHomed
                // returning false until a full cycle succeeds.
                HomedMachines.TryRemove(sessionKey, out _);
                // The Alarm check only chooses which log message is shown; both branches continue
                // into the full cycle.
                log?.Invoke(preliminaryIdle.ControllerResponse.Contains("<Alarm", StringComparison.OrdinalIgnoreCase)
                    ? Loc.T("GRBL è in allarme o è stato riavviato: il ciclo di homing verrà eseguito di nuovo.")
                    : Loc.T("Stato macchina non confermato come Idle: il ciclo di homing verrà verificato ed eseguito di nuovo."));
            }

            log?.Invoke(Loc.T("Homing automatico: verifica configurazione GRBL ($22) in corso..."));
            await Task.Delay(750, cancellationToken).ConfigureAwait(false);

            // Pending input is discarded before each settings query, which is
            // retried once if no usable answer arrives.
            var settingsResponse = string.Empty;
            // Two attempts at most. settingsResponse is overwritten on each attempt, so the checks
            // below see only the last reply.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TryDiscardInput(port);
                port.Write("$$\n");
                settingsResponse = await ReadUntilTerminalResponseAsync(
                    port,
                    TimeSpan.FromSeconds(8),
                    cancellationToken).ConfigureAwait(false);
                // Stops retrying once $22 has been parsed, even without an ok, or once any
                // terminal line has arrived, even without $22.
                if (TryReadHomingSetting(settingsResponse, out _) ||
                    TerminalResponseRegex.IsMatch(settingsResponse))
                {
                    break;
                }

                if (attempt < 2)
                {
                    await Task.Delay(750, cancellationToken).ConfigureAwait(false);
                }
            }

            // Error and alarm are checked before ok, so a reply that contains both counts as a
            // failure.
            if (FailureResponseRegex.IsMatch(settingsResponse))
            {
                return Failure(
                    Loc.T("Homing automatico bloccato: GRBL ha rifiutato la lettura di $22. Il comando $H non è stato inviato."),
                    settingsResponse,
                    log);
            }

            // Both the ok and the $22 line are required. A dump cut off by the 8-second timeout
            // has no ok and is rejected, even if $22 is visible.
            if (!OkResponseRegex.IsMatch(settingsResponse) ||
                !TryReadHomingSetting(settingsResponse, out var homingSetting))
            {
                return Failure(
                    Loc.T("Homing automatico bloccato: impossibile verificare il parametro GRBL $22. Il comando $H non è stato inviato."),
                    settingsResponse,
                    log);
            }

            // Any value above zero proceeds. For example, $22=0 stops here and $22=1 continues to
            // $H.
            if (homingSetting <= 0)
            {
                return Failure(
                    Loc.T("Homing automatico non eseguito: $22 è disattivato. Configura i finecorsa, abilita l'homing nel firmware con $22=1 e riconnetti la macchina."),
                    settingsResponse,
                    log);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Clears leftovers such as trailing settings lines, so an earlier ok cannot end the
            // wait for the $H reply.
            TryDiscardInput(port);
            log?.Invoke(Loc.T("Homing automatico: invio $H. Attendere il completamento del ciclo..."));

            port.Write("$H\n");
            // A physical homing cycle can take a long time, so this read is allowed up to 120
            // seconds.
            var homingResponse = await ReadUntilTerminalResponseAsync(
                port,
                TimeSpan.FromSeconds(120),
                cancellationToken).ConfigureAwait(false);

            if (FailureResponseRegex.IsMatch(homingResponse))
            {
                return Failure(
                    Loc.T("Homing automatico fallito: GRBL ha restituito un errore o un allarme. Controlla finecorsa, cablaggi e corsa degli assi."),
                    homingResponse,
                    log);
            }

            if (!OkResponseRegex.IsMatch(homingResponse))
            {
                return Failure(
                    Loc.T("Homing automatico non confermato: GRBL non ha risposto con ok entro 120 secondi. Il lavoro laser non verrà avviato."),
                    homingResponse,
                    log);
            }

            log?.Invoke(Loc.T("Homing completato: verifica dello stato Idle prima del lavoro..."));
            var statusResult = await WaitForStableIdleAsync(
                port,
                TimeSpan.FromSeconds(8),
                cancellationToken).ConfigureAwait(false);
            if (!statusResult.Confirmed)
            {
                // Both the $H reply and the status polls are kept, so a failure reports everything
                // the controller said.
                var evidence = JoinControllerResponses(
                    homingResponse,
                    statusResult.ControllerResponse);
                return Failure(
                    Loc.T("Homing terminato, ma GRBL non ha confermato uno stato Idle stabile. Il lavoro laser non verrà avviato per evitare una partenza fuori sincronizzazione."),
                    evidence,
                    log);
            }

            // The session is recorded only after ok and a stable Idle. TryAdd leaves an entry
            // already written by MarkHomed as it is.
            HomedMachines.TryAdd(sessionKey, 0);
            var completeMessage = Loc.T("Homing automatico completato. Coordinate macchina azzerate dai finecorsa.");
            log?.Invoke(completeMessage);
            return new GrblAutoHomingResult
            {
                Success = true,
                Performed = true,
                Message = completeMessage,
                ControllerResponse = JoinControllerResponses(
                    homingResponse,
                    statusResult.ControllerResponse),
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being turned into a failure result
            // by the general catch below.
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception, for example from writing to the port, becomes a failure result
            // whose message includes the exception text.
            return Failure(
                Loc.F("Patch20260831.AutoHoming.FailedWithReason",
                    $"Homing automatico non riuscito: {exception.Message} Il lavoro laser non verrà avviato."),
                string.Empty,
                log);
        }
        finally
        {
            // Runs on every exit after the gate was taken, including the early returns inside try.
            HomingGate.Release();
        }
    }

    /// <summary>
    /// The profile is trimmed and upper-cased, and null or blank profiles map to one placeholder.
    /// For example, " MyLaser " with SessionKey "X" gives "X|MYLASER".
    /// </summary>
    private static string BuildSessionKey(
        GrblConnectionConfiguration connectionConfiguration,
        string machineProfile)
    {
        var profile = string.IsNullOrWhiteSpace(machineProfile)
            ? "<profilo>"
            : machineProfile.Trim().ToUpperInvariant();
        return connectionConfiguration.SessionKey + "|" + profile;
    }

    /// <summary>
    /// A null response is treated as empty. Only the first $22 match is used, and value is 0 when
    /// it returns false.
    /// </summary>
    private static bool TryReadHomingSetting(string response, out double value)
    {
        value = 0;
        var match = HomingSettingRegex.Match(response ?? string.Empty);
        if (!match.Success)
        {
            return false;
        }

        // The comma is replaced so that "$22=1,0" parses as 1.0 under the invariant culture.
        return double.TryParse(
            match.Groups[1].Value.Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Polls every 25 ms and returns as soon as the accumulated text contains a terminal line. On
    /// timeout or a closed port it returns whatever has arrived, trimmed, so callers must test the
    /// text with the response regexes themselves.
    /// </summary>
    private static async Task<string> ReadUntilTerminalResponseAsync(
        IGrblConnection port,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var buffer = new StringBuilder();
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!port.IsOpen)
            {
                break;
            }

            if (port.BytesToRead > 0)
            {
                buffer.Append(port.ReadExisting());
                // The whole buffer is tested each time, so a terminal line split across two reads
                // is still detected once it is complete.
                if (TerminalResponseRegex.IsMatch(buffer.ToString()))
                {
                    return buffer.ToString().Trim();
                }
            }

            await Task.Delay(25, cancellationToken).ConfigureAwait(false);
        }

        // A final drain picks up bytes that arrived during the last 25 ms delay.
        if (port.IsOpen && port.BytesToRead > 0)
        {
            buffer.Append(port.ReadExisting());
        }

        return buffer.ToString().Trim();
    }

    /// <summary>
    /// Sends one status query and collects text until a '&gt;' appears or the timeout ends. The
    /// result may be partial or empty, and it is not checked for ok or error.
    /// </summary>
    private static async Task<string> ReadStatusResponseAsync(
        IGrblConnection port,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var buffer = new StringBuilder();
        var stopwatch = Stopwatch.StartNew();
        // Discarding first keeps an older report or reply from being read as the answer to this
        // query.
        TryDiscardInput(port);
        port.WriteRealtime(StatusQueryByte);

        while (stopwatch.Elapsed < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!port.IsOpen)
            {
                break;
            }

            if (port.BytesToRead > 0)
            {
                buffer.Append(port.ReadExisting());
                // A GRBL status report is enclosed as <State|...>, so the first '>' ends it.
                if (buffer.ToString().Contains('>'))
                {
                    break;
                }
            }

            await Task.Delay(25, cancellationToken).ConfigureAwait(false);
        }

        return buffer.ToString().Trim();
    }

    private readonly record struct StableIdleResult(bool Confirmed, string ControllerResponse);

    /// <summary>
    /// Polls status until two consecutive replies contain &lt;Idle, an alarm appears, or the budget
    /// runs out. For example, Idle then Idle confirms on the second poll, while Idle, Run, Idle
    /// resets the count and needs one more Idle.
    /// </summary>
    private static async Task<StableIdleResult> WaitForStableIdleAsync(
        IGrblConnection port,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var responses = new StringBuilder();
        var consecutiveIdleResponses = 0;

        while (stopwatch.Elapsed < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The polls and the 120 ms pauses can use up the budget, so the remaining time is
            // checked again before each poll.
            var remaining = timeout - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }

            // Limit each status reader so slow controllers or transient read gaps
            // cannot leave the workflow waiting on the full remaining homing budget.
            var pollTimeout = remaining < TimeSpan.FromMilliseconds(900)
                ? remaining
                : TimeSpan.FromMilliseconds(900);
            // Each poll is capped at 900 ms; with 400 ms left, the poll gets 400 ms.
            var response = await ReadStatusResponseAsync(
                port,
                pollTimeout,
                cancellationToken).ConfigureAwait(false);

            // Empty replies are not recorded, but they still reset the Idle count through the else
            // branch.
            if (!string.IsNullOrWhiteSpace(response))
            {
                if (responses.Length > 0)
                {
                    responses.AppendLine();
                }
                responses.Append(response.Trim());
            }

            // Stops early with Confirmed false; EnsureHomedAsync looks for <Alarm in the returned
            // text to choose its message.
            if (response.Contains("<Alarm", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            // GRBL 1.1 status reports also include states such as Home. The
            // mode component must be exactly Idle; "<Home" is intentionally ignored.
            if (response.Contains("<Idle", StringComparison.OrdinalIgnoreCase))
            {
                consecutiveIdleResponses++;
                if (consecutiveIdleResponses >= 2)
                {
                    // Clears input after confirmation so the next command's reply starts from an
                    // empty buffer.
                    TryDiscardInput(port);
                    return new StableIdleResult(
                        true,
                        responses.ToString().Trim());
                }
            }
            else
            {
                consecutiveIdleResponses = 0;
            }

            await Task.Delay(120, cancellationToken).ConfigureAwait(false);
        }

        // On timeout the result still carries every reply collected, one per line, as evidence.
        return new StableIdleResult(false, responses.ToString().Trim());
    }

    /// <summary>
    /// Accepts null or blank parts. For example, ("ok", "") gives "ok" and ("ok", "&lt;Idle&gt;")
    /// gives the two parts on separate lines.
    /// </summary>
    private static string JoinControllerResponses(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first))
        {
            return second?.Trim() ?? string.Empty;
        }
        if (string.IsNullOrWhiteSpace(second))
        {
            return first.Trim();
        }
        return first.Trim() + Environment.NewLine + second.Trim();
    }

    /// <summary>
    /// Any exception is swallowed, and nothing is discarded when the port is closed.
    /// </summary>
    private static void TryDiscardInput(IGrblConnection port)
    {
        try
        {
            if (port.IsOpen)
            {
                port.DiscardInBuffer();
            }
        }
        catch
        {
            // The next command carries its own bounded handshake.
        }
    }

    /// <summary>
    /// Logs the message before returning it, and never leaves ControllerResponse null.
    /// </summary>
    private static GrblAutoHomingResult Failure(
        string message,
        string response,
        Action<string>? log)
    {
        log?.Invoke(message);
        return new GrblAutoHomingResult
        {
            Success = false,
            Performed = false,
            Message = message,
            ControllerResponse = response ?? string.Empty,
        };
    }
}

/// <summary>
/// State for one G-code line that has been transmitted to GRBL but has not yet
/// completed. The measured byte count is the input buffer usage of that line.
/// </summary>
internal sealed class GrblBufferedPendingLine
{
    /// <summary>
    /// Source line number for machine diagnostics.
    /// </summary>
    public int LineNumber { get; init; }

    /// <summary>
    /// Exact buffered size, including the terminating line-feed sent to GRBL.
    /// </summary>
    public int ByteCount { get; init; }

    /// <summary>
    /// Timestamp of the write operation.
    /// </summary>
    public long SentAtMilliseconds { get; init; }

    /// <summary>
    /// Deadline currently assigned to the line. It may move forward when
    /// extended, but never beyond maximumTotalWait.
    /// </summary>
    public long DeadlineMilliseconds { get; set; }

    /// <summary>
    /// Timeout assigned when the line was sent.
    /// </summary>
    public int InitialTimeoutMilliseconds { get; init; }

    /// <summary>
    /// Set once the deadline has been extended, bounded by the maximum total wait.
    /// </summary>
    public bool TimeoutWasExtended { get; set; }

    /// <summary>
    /// Text of the transmitted line.
    /// </summary>
    public string Text { get; init; } = string.Empty;
}

/// <summary>
/// Response extracted from a serial chunk, along with the oldest pending line
/// retained by GRBL for error and alarm context.
/// </summary>
internal readonly record struct GrblBufferedResponse(
    GrblBufferedResponseKind Kind,
    string Text,
    GrblBufferedPendingLine? PendingLine);

/// <summary>
/// Deterministic model of GRBL's character-counting protocol: every newline-
/// terminated command consumes input buffer space until its ok/error is read.
/// This controller keeps individual line identity and measured byte usage.
/// </summary>
internal sealed class GrblBufferedStreamController
{
    /// <summary>
    /// FIFO order matches GRBL answering commands in the order they were sent, so each ok or error
    /// belongs to the head of the queue.
    /// </summary>
    private readonly Queue<GrblBufferedPendingLine> _pending = new();
    /// <summary>
    /// Holds incoming text that does not yet form a complete line, across calls to AppendIncoming.
    /// </summary>
    private readonly StringBuilder _receiveBuffer = new();

    /// <summary>
    /// Last complete real-time status report observed from GRBL.
    /// </summary>
    public string LastStatusText { get; private set; } = string.Empty;

    /// <summary>
    /// The margin is capped at RxBufferBytes minus 2, so UsableBufferBytes is at least 2. For
    /// example, rx 128 with margin 8 gives 120 usable bytes, and a margin of 1000 is clamped to
    /// 126, leaving 2.
    /// </summary>
    public GrblBufferedStreamController(
        int rxBufferBytes,
        int safetyMarginBytes,
        int maximumInFlightLines)
    {
        RxBufferBytes = Math.Clamp(rxBufferBytes, 32, 4096);
        SafetyMarginBytes = Math.Clamp(safetyMarginBytes, 0, Math.Max(0, RxBufferBytes - 2));
        MaximumInFlightLines = Math.Clamp(maximumInFlightLines, 1, 256);
        UsableBufferBytes = Math.Max(1, RxBufferBytes - SafetyMarginBytes);
    }

    public int RxBufferBytes { get; }

    public int SafetyMarginBytes { get; }

    public int UsableBufferBytes { get; }

    public int MaximumInFlightLines { get; }

    /// <summary>
    /// Sum of ByteCount over queued lines, raised by Enqueue and lowered by DequeueOldest.
    /// </summary>
    public int PendingBytes { get; private set; }

    public int PendingCount => _pending.Count;

    public GrblBufferedPendingLine? OldestPending => _pending.Count > 0 ? _pending.Peek() : null;

    /// <summary>
    /// Adds one byte for the line feed sent after each command; a null line counts as 1. For
    /// example, "G0 X10" counts as 6 + 1 = 7.
    /// </summary>
    public static int GetLineByteCount(string? line)
    {
        // Normalized command lines are ASCII by contract.
        return Encoding.ASCII.GetByteCount(line ?? string.Empty) + 1;
    }

    /// <summary>
    /// Checks count-based flow control and the measured input-buffer estimate.
    /// </summary>
    public bool CanQueue(string? line)
    {
        // All three limits must hold. For example, with 120 usable bytes and 100 pending, a
        // 25-byte line is refused until replies free space.
        var byteCount = GetLineByteCount(line);
        return byteCount <= UsableBufferBytes &&
               _pending.Count < MaximumInFlightLines &&
               PendingBytes + byteCount <= UsableBufferBytes;
    }

    /// <summary>
    /// True when the line can never fit under the configured safety policy,
    /// even with an otherwise empty controller queue.
    /// </summary>
    public bool IsLineTooLarge(string? line)
    {
        // Unlike CanQueue, this ignores what is already pending, so a true result means waiting
        // will never help.
        return GetLineByteCount(line) > UsableBufferBytes;
    }

    /// <summary>
    /// Registers a sent line. Callers must invoke CanQueue first.
    /// </summary>
    public GrblBufferedPendingLine Enqueue(
        int lineNumber,
        string? line,
        long nowMilliseconds,
        int timeoutMilliseconds)
    {
        // Only the single-line size is enforced here; the in-flight count and the cumulative byte
        // limit rely on the prior CanQueue call.
        var byteCount = GetLineByteCount(line);
        if (byteCount > UsableBufferBytes)
        {
            throw new InvalidOperationException(
                $"La riga G-code {lineNumber} occupa {byteCount} byte, oltre i {UsableBufferBytes} byte utilizzabili del buffer GRBL.");
        }

        // The timeout is floored at 1000 ms. For example, a 200 ms timeout at now 5000 gives a
        // deadline of 6000.
        var pending = new GrblBufferedPendingLine
        {
            LineNumber = lineNumber,
            Text = line ?? string.Empty,
            ByteCount = byteCount,
            SentAtMilliseconds = nowMilliseconds,
            InitialTimeoutMilliseconds = Math.Max(1000, timeoutMilliseconds),
            DeadlineMilliseconds = nowMilliseconds + Math.Max(1000, timeoutMilliseconds)
        };
        _pending.Enqueue(pending);
        PendingBytes += byteCount;
        return pending;
    }

    /// <summary>
    /// Extracts complete response tokens. A partial line is retained until the
    /// next serial read, preventing split "ok" or "error:x" fragments.
    /// </summary>
    public IReadOnlyList<GrblBufferedResponse> AppendIncoming(string chunk)
    {
        var responses = new List<GrblBufferedResponse>();
        if (!string.IsNullOrEmpty(chunk))
        {
            _receiveBuffer.Append(chunk);
        }

        // Each complete line is trimmed and classified, while a trailing fragment stays buffered
        // for the next chunk.
        while (TryExtractLine(out var rawLine))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // An ok frees the oldest pending line. If nothing is pending, the response carries a
            // null PendingLine.
            if (string.Equals(line, "ok", StringComparison.OrdinalIgnoreCase))
            {
                responses.Add(new GrblBufferedResponse(
                    GrblBufferedResponseKind.Acknowledgement,
                    line,
                    DequeueOldest()));
                continue;
            }

            // An error also completes its command, so it frees buffer space just like ok.
            if (line.StartsWith("error:", StringComparison.OrdinalIgnoreCase))
            {
                responses.Add(new GrblBufferedResponse(
                    GrblBufferedResponseKind.Error,
                    line,
                    DequeueOldest()));
                continue;
            }

            // An alarm completes no command: the oldest line is only referenced for context and
            // stays queued.
            if (line.StartsWith("alarm:", StringComparison.OrdinalIgnoreCase))
            {
                responses.Add(new GrblBufferedResponse(
                    GrblBufferedResponseKind.Alarm,
                    line,
                    OldestPending));
                continue;
            }

            // Real-time status reports free nothing; the last one is kept in LastStatusText.
            if (line.StartsWith("<", StringComparison.Ordinal) && line.Contains('>'))
            {
                LastStatusText = line;
                responses.Add(new GrblBufferedResponse(
                    GrblBufferedResponseKind.Status,
                    line,
                    OldestPending));
                continue;
            }

            // GRBL also emits informational messages. They do not acknowledge a
            // pending command and must not free controller buffer space.
            responses.Add(new GrblBufferedResponse(
                GrblBufferedResponseKind.Message,
                line,
                OldestPending));
        }

        return responses;
    }

    /// <summary>
    /// Drops the oldest pending line without an acknowledgement.
    /// Returns the removed pending record, if any.
    /// </summary>
    public GrblBufferedPendingLine? ForceAcknowledgeOldest()
    {
        // Frees the line's bytes as if ok had arrived, and returns null when the queue is empty.
        return DequeueOldest();
    }

    /// <summary>
    /// Extends the oldest pending deadline without allowing an unbounded
    /// wait for a missing "ok".
    /// </summary>
    public void ExtendOldestDeadline(
        long nowMilliseconds,
        int additionalMilliseconds,
        int maximumTotalWaitMilliseconds)
    {
        // The deadline never moves backward and never passes the hard limit. For example, with
        // sent 1000, initial 5000, maximum 30000, now 7000 and additional 500, the hard limit is
        // 31000, the candidate is 8000 and the new deadline is 8000.
        var pending = OldestPending;
        if (pending == null)
        {
            return;
        }

        // Using the larger of the initial timeout and the maximum total wait keeps the hard limit
        // at or after the original deadline.
        var hardDeadline = pending.SentAtMilliseconds +
            Math.Max(pending.InitialTimeoutMilliseconds, maximumTotalWaitMilliseconds);
        // Each extension adds at least 1000 ms from now.
        var candidateDeadline = nowMilliseconds + Math.Max(1000, additionalMilliseconds);
        pending.DeadlineMilliseconds = Math.Min(
            hardDeadline,
            Math.Max(pending.DeadlineMilliseconds, candidateDeadline));
        pending.TimeoutWasExtended = true;
    }

    private GrblBufferedPendingLine? DequeueOldest()
    {
        if (_pending.Count == 0)
        {
            return null;
        }

        var pending = _pending.Dequeue();
        // Clamped so the total cannot go negative.
        PendingBytes = Math.Max(0, PendingBytes - pending.ByteCount);
        return pending;
    }

    /// <summary>
    /// Splits at the first CR or LF and consumes the whole run of terminators, so "ok\r\nerr"
    /// yields "ok" and leaves "err". A leading terminator yields an empty line, which
    /// AppendIncoming skips.
    /// </summary>
    private bool TryExtractLine(out string line)
    {
        line = string.Empty;
        for (var index = 0; index < _receiveBuffer.Length; index++)
        {
            var character = _receiveBuffer[index];
            if (character == '\r' || character == '\n')
            {
                line = _receiveBuffer.ToString(0, index);
                var removeCount = index + 1;
                while (removeCount < _receiveBuffer.Length &&
                    (_receiveBuffer[removeCount] == '\r' || _receiveBuffer[removeCount] == '\n'))
                {
                    removeCount++;
                }

                _receiveBuffer.Remove(0, removeCount);
                return true;
            }
        }

        // Only applies when no terminator exists and the buffer starts with '<'; text such as
        // "<Idle|...>" is then taken up to and including the first '>'.
        if (_receiveBuffer.Length > 2 && _receiveBuffer[0] == '<')
        {
            var closing = -1;
            for (var index = 1; index < _receiveBuffer.Length; index++)
            {
                if (_receiveBuffer[index] == '>')
                {
                    closing = index;
                    break;
                }
            }

            if (closing >= 0)
            {
                // Status reports may arrive without a trailing newline and must
                // not consume an ok/error acknowledgement.
                line = _receiveBuffer.ToString(0, closing + 1);
                _receiveBuffer.Remove(0, closing + 1);
                return true;
            }
        }

        return false;
    }
}
