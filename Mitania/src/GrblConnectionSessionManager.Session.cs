/*
 * Keeps one GRBL connection slot per session key and hands out leases that give a caller that
 * slot's connection exclusively. Each slot has a one-permit gate. AcquireAsync takes the gate and
 * opens or reuses a connection. Disposing the lease calls Release, which frees the gate and then
 * keeps, schedules to close, or disposes the connection. Controller verification is stored as a
 * reference to the exact connection object that produced a GRBL-like reply, and it lapses once
 * that object closes or the slot stops holding it. The "current" session is whichever slot was
 * touched most recently, and the key-less properties resolve through it. Status polling,
 * idle-close and policy refresh only try the gate without waiting, so they skip a session that is
 * in use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Mitania
{
    internal static class GrblConnectionSessionManager
    {
        /// <summary>
        /// Slots are keyed by the normalized session key with ordinal comparison. AcquireAsync
        /// creates them on demand, and nothing in this class removes them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SessionSlot> Sessions = new(StringComparer.Ordinal);
        /// <summary>
        /// One-shot delay after a kept-alive serial connection is released before the timer
        /// callback closes it, unless idle close is suppressed.
        /// </summary>
        private static readonly TimeSpan SerialIdleTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Read without locks from timer callbacks and callers, hence volatile. Together with
        /// _persistentSerialKeepOpen it forms IsSerialIdleCloseSuppressed.
        /// </summary>
        private static volatile bool _serialIdleCloseSuppressed;
        /// <summary>
        /// Besides suppressing idle close, this flag makes every AcquireAsync keep its connection
        /// alive on release, even when the caller passed keepSerialOpen false.
        /// </summary>
        private static volatile bool _persistentSerialKeepOpen;
        /// <summary>
        /// Guards only _currentSessionKey. An empty key means no current session, because
        /// TryGetSlot rejects blank keys.
        /// </summary>
        private static readonly object CurrentSessionSync = new();
        private static string _currentSessionKey = string.Empty;

        /// <summary>
        /// Returns the key only when the current slot's shared connection was opened as a network
        /// connection. It is empty when there is no current slot, when the shared connection is
        /// serial, or when it has been closed, since closing resets the flag to false.
        /// </summary>
        public static string CurrentNetworkSessionKey =>
            GetCurrentSlot() is { SharedConnectionIsNetwork: true } current ? current.Key : string.Empty;
        public static string CurrentSessionKey
        {
            get
            {
                lock (CurrentSessionSync)
                {
                    return _currentSessionKey;
                }
            }
        }

        /// <summary>
        /// True only while the current slot's verified connection is still open and is still that
        /// slot's active or shared connection.
        /// </summary>
        public static bool IsControllerVerified
        {
            get
            {
                var current = GetCurrentSlot();
                return current is not null && IsSlotControllerVerified(current);
            }
        }

        public static bool IsControllerVerifiedForSession(string? sessionKey)
        {
            return TryGetSlot(sessionKey, out var slot) &&
                   slot is not null &&
                   IsSlotControllerVerified(slot);
        }

        /// <summary>
        /// Scans every slot for one whose verified connection is this exact object. A match also
        /// makes that slot current. If IsOpen throws, the method answers false at once instead of
        /// checking the remaining slots.
        /// </summary>
        public static bool IsControllerVerifiedConnection(IGrblConnection? connection)
        {
            if (connection is null)
            {
                return false;
            }

            foreach (var candidate in Sessions.Values)
            {
                try
                {
                    if (connection.IsOpen && ReferenceEquals(candidate.VerifiedControllerConnection, connection))
                    {
                        TouchCurrent(candidate);
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Records verification on the first slot whose active lease or shared connection is this
        /// object, and makes that slot current. If the connection is closed, throws, or belongs to
        /// no slot, nothing is recorded. This runs without taking the slot's gate.
        /// </summary>
        public static void MarkControllerVerified(IGrblConnection? connection)
        {
            if (connection is null)
            {
                return;
            }

            foreach (var slot in Sessions.Values)
            {
                try
                {
                    if (!connection.IsOpen)
                    {
                        return;
                    }

                    if (ReferenceEquals(connection, slot.ActiveLeaseConnection) ||
                        ReferenceEquals(connection, slot.SharedConnection))
                    {
                        slot.VerifiedControllerConnection = connection;
                        TouchCurrent(slot);
                        return;
                    }
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Clears the reference on every slot that holds it, without taking gates. Slots holding a
        /// different connection are left alone.
        /// </summary>
        public static void MarkControllerUnverified(IGrblConnection? connection)
        {
            if (connection is null)
            {
                return;
            }

            foreach (var slot in Sessions.Values)
            {
                if (ReferenceEquals(slot.VerifiedControllerConnection, connection))
                {
                    slot.VerifiedControllerConnection = null;
                }
            }
        }

        public static bool IsConnectionOpen
        {
            get
            {
                var current = GetCurrentSlot();
                return current is not null && IsSlotConnectionOpen(current);
            }
        }

        public static bool IsConnectionOpenForSession(string? sessionKey)
        {
            return TryGetSlot(sessionKey, out var slot) &&
                   slot is not null &&
                   IsSlotConnectionOpen(slot);
        }

        public static string CurrentConnectionDisplayName
        {
            get
            {
                var current = GetCurrentSlot();
                return current is null ? string.Empty : GetSlotConnectionDisplayName(current);
            }
        }

        public static string GetConnectionDisplayName(string? sessionKey)
        {
            return TryGetSlot(sessionKey, out var slot) && slot is not null
                ? GetSlotConnectionDisplayName(slot)
                : string.Empty;
        }

        /// <summary>
        /// The count rises only after the gate is acquired and falls in Release, so a session
        /// counts as busy for the whole life of any undisposed lease.
        /// </summary>
        public static bool IsSessionBusy(string? sessionKey)
        {
            return TryGetSlot(sessionKey, out var slot) &&
                   slot is not null &&
                   Volatile.Read(ref slot.ActiveLeaseCount) > 0;
        }

        public static Task<GrblConnectionLease> AcquireAsync(
            GrblConnectionConfiguration configuration,
            CancellationToken cancellationToken)
        {
            return AcquireAsync(configuration, cancellationToken, keepSerialOpen: false);
        }

        /// <summary>
        /// Flow: clone and normalize the configuration so the caller's object is not changed. Touch
        /// the slot before waiting so it becomes current even while another lease holds it. Then
        /// take the gate and either reuse the open shared connection or open a new one. On success
        /// the gate stays held until the returned lease is disposed, so a caller that never
        /// disposes blocks the session for good.
        /// </summary>
        public static async Task<GrblConnectionLease> AcquireAsync(
            GrblConnectionConfiguration configuration,
            CancellationToken cancellationToken,
            bool keepSerialOpen)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            var normalized = configuration.Clone();
            normalized.Normalize();
            if (!normalized.IsConfigured)
            {
                throw new InvalidOperationException(normalized.ValidationError);
            }

            var requestedKey = normalized.SessionKey;
            var slot = Sessions.GetOrAdd(requestedKey, key => new SessionSlot(key));
            TouchCurrent(slot);

            await slot.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            Interlocked.Increment(ref slot.ActiveLeaseCount);
            try
            {
                // A pending idle-close timer must not fire while this lease owns the shared
                // connection.
                CancelSerialIdleCloseUnsafe(slot);
                // Network connections are always kept alive on release. Serial ones are kept alive
                // only when this call asks for it or the persistent flag is set.
                var keepAliveOnRelease = normalized.IsNetwork || keepSerialOpen || _persistentSerialKeepOpen;

                // Reuse path. The lease is shared and reused, but KeepAliveOnRelease comes from
                // this request. Example: a serial connection kept open by an earlier
                // keepSerialOpen caller, reused now with keepSerialOpen and the persistent flag
                // both false, gets keepAliveOnRelease false, so Release closes it.
                if (slot.SharedConnection is not null)
                {
                    if (slot.SharedConnection.IsOpen)
                    {
                        // The shared socket is isolated by cache key. A caller may keep
                        // serial alive only within the currently resolved serial session;
                        // network polling has its own physically separate cache key and
                        // must never close or evict a serial workspace socket.
                        slot.ActiveLeaseConnection = slot.SharedConnection;
                        return new GrblConnectionLease(slot.SharedConnection, requestedKey, true, true, keepAliveOnRelease);
                    }

                    // A shared connection that has closed is cleared and disposed here, along with
                    // its verification, before a fresh one is opened.
                    CloseSharedConnectionUnsafe(slot);
                }

                // New connection path. Verification is reset only after OpenAsync succeeds,
                // because the new object has never answered.
                var connection = GrblConnectionFactory.Create(normalized);
                try
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    slot.VerifiedControllerConnection = null;
                    slot.ActiveLeaseConnection = connection;

                    // The kept-alive connection becomes the slot's shared connection, and the
                    // lease is marked shared but not reused.
                    if (keepAliveOnRelease)
                    {
                        slot.SharedConnection = connection;
                        slot.SharedConnectionIsNetwork = normalized.IsNetwork;
                        return new GrblConnectionLease(connection, requestedKey, true, false, true);
                    }

                    // A throwaway connection. Release will abort and dispose it, and
                    // SharedConnection stays null because any earlier one was cleared above.
                    return new GrblConnectionLease(connection, requestedKey, false, false, false);
                }
                catch
                {
                    // A failed open leaves no reference to the failed object in the slot. The
                    // object is disposed and the original exception is rethrown.
                    if (ReferenceEquals(slot.ActiveLeaseConnection, connection))
                    {
                        slot.ActiveLeaseConnection = null;
                    }

                    try { connection.Dispose(); } catch { }
                    throw;
                }
            }
            catch
            {
                // Any failure after the gate was taken undoes the count and frees the gate, since
                // no lease exists to do it. Cancellation during WaitAsync throws before this try,
                // when the gate was never taken.
                Interlocked.Decrement(ref slot.ActiveLeaseCount);
                slot.Gate.Release();
                throw;
            }
        }

        public static async Task<GrblControllerVerificationResult> VerifyControllerAsync(
            IGrblConnection connection,
            TimeSpan settleDelay,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);

            // Once ANY GRBL-looking response arrives on this exact live connection, keep that proof for the entire app session.
            // A forced disconnect or a physically closed socket is the explicit signal to verify again.
            if (IsControllerVerifiedConnection(connection))
            {
                return new GrblControllerVerificationResult(true, string.Empty, reusedVerification: true);
            }

            var effectiveSettleDelay = settleDelay < TimeSpan.Zero ? TimeSpan.Zero : settleDelay;
            var safeTimeout = timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(5) : timeout;

            try
            {
                if (effectiveSettleDelay > TimeSpan.Zero)
                {
                    await Task.Delay(effectiveSettleDelay, cancellationToken).ConfigureAwait(false);
                }

                // A connection that closed during the settle delay is reported unverified with an
                // empty response.
                if (!connection.IsOpen)
                {
                    MarkControllerUnverified(connection);
                    return new GrblControllerVerificationResult(false, string.Empty, reusedVerification: false);
                }

                var response = new StringBuilder();
                try
                {
                    // Input already waiting is dropped so that text sent before the probe cannot
                    // be taken as the reply.
                    connection.DiscardInBuffer();
                }
                catch
                {
                    // Non-serial adapters may not support an input buffer discard.
                }

                // The first realtime status query wakes GRBL and wired boards that have auto-report disabled.
                connection.WriteRealtime((byte)'?');

                var stopwatch = Stopwatch.StartNew();
                var identityQuerySent = false;
                var nextStatusProbeMs = 1000L;

                // The loop ends on timeout or when the connection closes. The read after the loop
                // picks up bytes that arrived during the last delay.
                while (stopwatch.Elapsed < safeTimeout)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!connection.IsOpen)
                    {
                        break;
                    }

                    AppendAvailableVerificationText(connection, response);
                    var text = response.ToString();
                    if (LooksLikeVerifiedGrblResponse(text))
                    {
                        MarkControllerVerified(connection);
                        return new GrblControllerVerificationResult(true, text.Trim(), reusedVerification: false);
                    }

                    if (!identityQuerySent && stopwatch.Elapsed >= TimeSpan.FromMilliseconds(700))
                    {
                        // Sent at most once per verification attempt.
                        connection.Write("\r\n$I\r\n");
                        identityQuerySent = true;
                    }

                    if (stopwatch.ElapsedMilliseconds >= nextStatusProbeMs)
                    {
                        connection.WriteRealtime((byte)'?');
                        // Each later probe is scheduled 750 ms after the previous one was sent.
                        nextStatusProbeMs = stopwatch.ElapsedMilliseconds + 750;
                    }

                    await Task.Delay(30, cancellationToken).ConfigureAwait(false);
                }

                AppendAvailableVerificationText(connection, response);
                var finalText = response.ToString();
                if (LooksLikeVerifiedGrblResponse(finalText))
                {
                    MarkControllerVerified(connection);
                    return new GrblControllerVerificationResult(true, finalText.Trim(), reusedVerification: false);
                }

                MarkControllerUnverified(connection);
                return new GrblControllerVerificationResult(false, finalText.Trim(), reusedVerification: false);
            }
            catch
            {
                MarkControllerUnverified(connection);
                throw;
            }
        }

        /// <summary>
        /// Reads only when bytes are waiting. Past 16384 characters the buffer keeps only its
        /// newest 8192. Example: length 16500 removes the first 8308.
        /// </summary>
        private static void AppendAvailableVerificationText(IGrblConnection connection, StringBuilder destination)
        {
            if (connection.BytesToRead <= 0)
            {
                return;
            }

            var text = connection.ReadExisting();
            if (!string.IsNullOrEmpty(text))
            {
                destination.Append(text);
                if (destination.Length > 16384)
                {
                    destination.Remove(0, destination.Length - 8192);
                }
            }
        }

        /// <summary>
        /// First accepts any of the listed markers, case-insensitively. Otherwise it accepts any
        /// line that, after trimming, starts with '&lt;', ends with '&gt;' and is at least 3
        /// characters long, such as "&lt;Idle|MPos:0.000,0.000,0.000&gt;". "&lt;&gt;" fails the
        /// length test.
        /// </summary>
        private static bool LooksLikeVerifiedGrblResponse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (text.Contains("Grbl", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("grblHAL", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("[VER:", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("[OPT:", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("ALARM:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var lines = text.Replace('\r', '\n').Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return lines.Any(rawLine =>
            {
                var line = rawLine.Trim();
                return line.StartsWith("<", StringComparison.Ordinal) &&
                       line.EndsWith(">", StringComparison.Ordinal) &&
                       line.Length >= 3;
            });
        }

        /// <summary>
        /// Polls whichever session is current at the time of the call.
        /// </summary>
        internal static Task<string?> TryQueryRealtimeStatusAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return TryQueryRealtimeStatusAsync(CurrentSessionKey, timeout, cancellationToken);
        }

        /// <summary>
        /// Returns null when the key has no slot, the gate is held, there is no open verified
        /// shared connection, a non-cancellation error occurs, or no report arrives in time. Only
        /// the shared connection is polled, never a non-shared lease connection. A timeout of zero
        /// or less becomes 450 ms. Reads happen every 15 ms.
        /// </summary>
        internal static async Task<string?> TryQueryRealtimeStatusAsync(string? sessionKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (!TryGetSlot(sessionKey, out var slot) || slot is null)
            {
                return null;
            }

            // Polling is intentionally non-blocking. A long operation that owns the
            // session must not be interrupted from a timer callback.
            if (!slot.Gate.Wait(0))
            {
                return null;
            }

            try
            {
                var connection = slot.SharedConnection;
                if (connection is null || !connection.IsOpen || !IsSlotControllerVerified(slot))
                {
                    return null;
                }

                TouchCurrent(slot);

                var safeTimeout = timeout <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(450) : timeout;
                var watch = Stopwatch.StartNew();
                var received = new StringBuilder();

                try
                {
                    connection.WriteRealtime((byte)'?');

                    while (watch.Elapsed < safeTimeout)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (connection.BytesToRead > 0)
                        {
                            var chunk = connection.ReadExisting();
                            if (!string.IsNullOrEmpty(chunk))
                            {
                                received.Append(chunk);
                                var status = ExtractLatestRealtimeStatusReport(received.ToString());
                                if (!string.IsNullOrWhiteSpace(status))
                                {
                                    return status;
                                }

                                // Past 8192 characters without a complete report, only the newest
                                // 4096 are kept.
                                if (received.Length > 8192)
                                {
                                    received.Remove(0, received.Length - 4096);
                                }
                            }
                        }

                        await Task.Delay(15, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    if (!connection.IsOpen)
                    {
                        slot.VerifiedControllerConnection = null;
                    }

                    return null;
                }

                // One last parse of everything received before the timeout ended the loop.
                return ExtractLatestRealtimeStatusReport(received.ToString());
            }
            finally
            {
                slot.Gate.Release();
            }
        }

        /// <summary>
        /// Searches backwards, starting at the last '&gt;' and pairing it with the nearest '&lt;'
        /// before it, and returns the first candidate of at least 3 characters that contains '|'.
        /// Example: "ok\r\n&lt;Idle|MPos:1,2,3|FS:0,0&gt;\r\n" yields
        /// "&lt;Idle|MPos:1,2,3|FS:0,0&gt;". If a candidate has no '|', the search continues before
        /// that '&lt;'.
        /// </summary>
        private static string? ExtractLatestRealtimeStatusReport(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var end = text.LastIndexOf('>');
            while (end >= 0)
            {
                var start = text.LastIndexOf('<', end);
                if (start < 0)
                {
                    break;
                }

                if (start < end)
                {
                    var candidate = text.Substring(start, end - start + 1).Trim();
                    if (candidate.Length >= 3 && candidate.Contains('|'))
                    {
                        return candidate;
                    }
                }

                end = start - 1;
            }

            return null;
        }

        /// <summary>
        /// Takes effect at once on every idle slot, through RefreshSerialIdleClosePolicy.
        /// </summary>
        public static void SetSerialIdleCloseSuppressed(bool suppressed)
        {
            _serialIdleCloseSuppressed = suppressed;
            RefreshSerialIdleClosePolicy();
        }

        public static void SetPersistentSerialKeepOpen(bool keepOpen)
        {
            _persistentSerialKeepOpen = keepOpen;
            RefreshSerialIdleClosePolicy();
        }

        /// <summary>
        /// Slots whose gate is held are skipped; their Release will apply the policy. When
        /// suppressed, pending timers are stopped. Otherwise each serial shared connection gets a
        /// fresh full 60 s countdown.
        /// </summary>
        private static void RefreshSerialIdleClosePolicy()
        {
            foreach (var slot in Sessions.Values)
            {
                if (!slot.Gate.Wait(0))
                {
                    continue;
                }

                try
                {
                    if (IsSerialIdleCloseSuppressed)
                    {
                        CancelSerialIdleCloseUnsafe(slot);
                        continue;
                    }

                    if (slot.SharedConnection is not null &&
                        !slot.SharedConnectionIsNetwork)
                    {
                        ScheduleSerialIdleCloseUnsafe(slot);
                    }
                }
                finally
                {
                    slot.Gate.Release();
                }
            }
        }

        public static void CloseCurrent()
        {
            CloseIfMatches(CurrentSessionKey);
        }

        /// <summary>
        /// Waits up to 2 s for the gate and gives up silently if the session stays busy. Only the
        /// shared connection is closed.
        /// </summary>
        public static void CloseIfMatches(string? sessionKey)
        {
            if (!TryGetSlot(sessionKey, out var slot) || slot is null)
            {
                return;
            }

            // Do not close a connection that is currently being used or tested.
            if (!slot.Gate.Wait(TimeSpan.FromSeconds(2)))
            {
                return;
            }

            try
            {
                CloseSharedConnectionUnsafe(slot);
            }
            finally
            {
                slot.Gate.Release();
            }
        }

        /// <summary>
        /// Each slot gets at most 250 ms. Slots still busy after that keep their connections.
        /// </summary>
        public static void CloseAll()
        {
            foreach (var slot in Sessions.Values)
            {
                if (!slot.Gate.Wait(TimeSpan.FromMilliseconds(250)))
                {
                    continue;
                }

                try
                {
                    CloseSharedConnectionUnsafe(slot);
                }
                finally
                {
                    slot.Gate.Release();
                }
            }
        }

        /// <summary>
        /// Called once per lease by its Dispose. If the slot is gone, the connection is just
        /// aborted and disposed. A non-shared connection is always disposed, and the slot's
        /// references to it are cleared. A shared connection is closed when the lease was
        /// invalidated, has closed, or was not kept alive; otherwise it stays and a serial one gets
        /// an idle-close timer. If the slot now holds a different shared connection, this one is
        /// left untouched.
        /// </summary>
        internal static void Release(GrblConnectionLease lease, bool invalidate)
        {
            if (!Sessions.TryGetValue(lease.SessionKey, out var slot))
            {
                try { lease.Connection.Abort(); } catch { }
                try { lease.Connection.Dispose(); } catch { }
                return;
            }

            try
            {
                if (!lease.IsSharedConnection)
                {
                    try { lease.Connection.Abort(); } catch { }
                    try { lease.Connection.Dispose(); } catch { }
                    if (ReferenceEquals(slot.ActiveLeaseConnection, lease.Connection))
                    {
                        slot.ActiveLeaseConnection = null;
                    }

                    // The temporary connection is gone. Discard its verification
                    // signature so the underlying transport object cannot inherit
                    // verification through identity-based reuse logic.
                    if (ReferenceEquals(slot.VerifiedControllerConnection, lease.Connection))
                    {
                        slot.VerifiedControllerConnection = null;
                    }

                    return;
                }

                if (ReferenceEquals(slot.SharedConnection, lease.Connection))
                {
                    if (invalidate || !lease.Connection.IsOpen || !lease.KeepAliveOnRelease)
                    {
                        CloseSharedConnectionUnsafe(slot);
                    }
                    else
                    {
                        // Leaving the active reference on the kept connection lets the
                        // verification, open-state and display-name checks keep seeing it between
                        // leases.
                        slot.ActiveLeaseConnection = slot.SharedConnection;
                        if (!slot.SharedConnectionIsNetwork &&
                            !IsSerialIdleCloseSuppressed)
                        {
                            ScheduleSerialIdleCloseUnsafe(slot);
                        }
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref slot.ActiveLeaseCount);
                slot.LastTouchedUtc = DateTime.UtcNow;
                slot.Gate.Release();
            }
        }

        /// <summary>
        /// Either flag alone stops idle closing.
        /// </summary>
        private static bool IsSerialIdleCloseSuppressed => _serialIdleCloseSuppressed || _persistentSerialKeepOpen;

        /// <summary>
        /// Called while holding the slot's gate. The timer is created once per slot, unarmed, and
        /// then set as a one-shot for SerialIdleTimeout. Each call restarts the full countdown.
        /// </summary>
        private static void ScheduleSerialIdleCloseUnsafe(SessionSlot slot)
        {
            var captured = slot;
            captured.SerialIdleCloseTimer ??= new Timer(
                state => CloseIdleSerialConnection((SessionSlot)state!),
                slot,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);
            slot.SerialIdleCloseTimer.Change(SerialIdleTimeout, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Only disarms the timer and keeps it for reuse; errors from Change are ignored.
        /// </summary>
        private static void CancelSerialIdleCloseUnsafe(SessionSlot slot)
        {
            try { slot.SerialIdleCloseTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); } catch { }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. If a lease or another operation holds the gate,
        /// it retries in 1 s instead of blocking. Suppression and the serial check are re-read
        /// because either may have changed since scheduling.
        /// </summary>
        private static void CloseIdleSerialConnection(SessionSlot slot)
        {
            if (!slot.Gate.Wait(0))
            {
                try { slot.SerialIdleCloseTimer?.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan); } catch { }
                return;
            }

            try
            {
                if (IsSerialIdleCloseSuppressed)
                {
                    return;
                }

                if (slot.SharedConnection is not null &&
                    !slot.SharedConnectionIsNetwork)
                {
                    CloseSharedConnectionUnsafe(slot);
                }
            }
            finally
            {
                slot.Gate.Release();
            }
        }

        /// <summary>
        /// Called while holding the slot's gate. All slot references are cleared before any I/O, so
        /// the slot is consistent even if the write or dispose throws. An open connection is first
        /// sent M5, the G-code spindle stop, and the thread sleeps 35 ms before the abort.
        /// </summary>
        private static void CloseSharedConnectionUnsafe(SessionSlot slot)
        {
            CancelSerialIdleCloseUnsafe(slot);
            var connection = slot.SharedConnection;
            slot.SharedConnection = null;
            if (ReferenceEquals(slot.VerifiedControllerConnection, connection))
            {
                slot.VerifiedControllerConnection = null;
            }

            if (ReferenceEquals(slot.ActiveLeaseConnection, connection))
            {
                slot.ActiveLeaseConnection = null;
            }

            slot.SharedConnectionIsNetwork = false;

            if (connection is null)
            {
                return;
            }

            try
            {
                if (connection.IsOpen)
                {
                    connection.Write("M5\n");
                    Thread.Sleep(35);
                }
            }
            catch
            {
            }

            try { connection.Abort(); } catch { }
            try { connection.Dispose(); } catch { }
        }

        /// <summary>
        /// Null or blank keys never match, so an empty current key yields no slot.
        /// </summary>
        private static bool TryGetSlot(string? sessionKey, out SessionSlot? slot)
        {
            slot = null;
            if (string.IsNullOrWhiteSpace(sessionKey))
            {
                return false;
            }

            return Sessions.TryGetValue(sessionKey, out slot);
        }

        private static SessionSlot? GetCurrentSlot()
        {
            return TryGetSlot(CurrentSessionKey, out var slot) ? slot : null;
        }

        internal static void Touch(string sessionKey)
        {
            if (TryGetSlot(sessionKey, out var slot) && slot is not null)
            {
                TouchCurrent(slot);
            }
        }

        /// <summary>
        /// Every acquire, verification match, status poll and lease Touch moves the current session
        /// to this slot.
        /// </summary>
        private static void TouchCurrent(SessionSlot slot)
        {
            slot.LastTouchedUtc = DateTime.UtcNow;
            lock (CurrentSessionSync)
            {
                _currentSessionKey = slot.Key;
            }
        }

        /// <summary>
        /// Verification lapses once the object closes or the slot no longer holds it as its active
        /// or shared connection.
        /// </summary>
        private static bool IsSlotControllerVerified(SessionSlot slot)
        {
            try
            {
                var verified = slot.VerifiedControllerConnection;
                return verified is not null &&
                       verified.IsOpen &&
                       (ReferenceEquals(verified, slot.ActiveLeaseConnection) ||
                        ReferenceEquals(verified, slot.SharedConnection));
            }
            catch
            {
                return false;
            }
        }

        private static bool IsSlotConnectionOpen(SessionSlot slot)
        {
            try
            {
                return (slot.ActiveLeaseConnection?.IsOpen ?? false) || (slot.SharedConnection?.IsOpen ?? false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An open active connection is preferred to the shared one. A closed or failing connection
        /// gives an empty name.
        /// </summary>
        private static string GetSlotConnectionDisplayName(SessionSlot slot)
        {
            try
            {
                if (slot.ActiveLeaseConnection?.IsOpen == true)
                {
                    return slot.ActiveLeaseConnection.DisplayName;
                }

                return slot.SharedConnection?.IsOpen == true ? slot.SharedConnection.DisplayName : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Mutable state for one session key. Gate serializes leases, polling, closing and timer
        /// callbacks. ActiveLeaseCount changes only through Interlocked.
        /// VerifiedControllerConnection is also written by methods that do not take the gate.
        /// </summary>
        private sealed class SessionSlot
        {
            public SessionSlot(string key)
            {
                Key = key;
            }

            public SemaphoreSlim Gate { get; } = new(1, 1);
            public string Key { get; }
            public IGrblConnection? SharedConnection;
            public IGrblConnection? ActiveLeaseConnection;
            public bool SharedConnectionIsNetwork;
            public IGrblConnection? VerifiedControllerConnection;
            public Timer? SerialIdleCloseTimer;
            public int ActiveLeaseCount;
            public DateTime LastTouchedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// The response is never null. With a reused verification it is empty; otherwise it is the
    /// trimmed text collected during the probe.
    /// </summary>
    internal readonly struct GrblControllerVerificationResult
    {
        public GrblControllerVerificationResult(bool success, string response, bool reusedVerification)
        {
            Success = success;
            Response = response ?? string.Empty;
            ReusedVerification = reusedVerification;
        }

        public bool Success { get; }
        public string Response { get; }
        public bool ReusedVerification { get; }
    }

    /// <summary>
    /// Holds its slot's gate from AcquireAsync until Dispose. Calling Invalidate before Dispose
    /// makes Release close a shared connection instead of keeping it.
    /// </summary>
    internal sealed class GrblConnectionLease : IDisposable
    {
        private bool _disposed;
        private bool _invalidate;

        internal GrblConnectionLease(
            IGrblConnection connection,
            string sessionKey,
            bool isSharedConnection,
            bool reused,
            bool keepAliveOnRelease)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            SessionKey = sessionKey ?? string.Empty;
            IsSharedConnection = isSharedConnection;
            Reused = reused;
            KeepAliveOnRelease = keepAliveOnRelease;
        }

        public IGrblConnection Connection { get; }
        public bool Reused { get; }
        internal string SessionKey { get; }
        internal bool IsSharedConnection { get; }
        internal bool KeepAliveOnRelease { get; }

        public void Invalidate()
        {
            _invalidate = true;
        }

        /// <summary>
        /// Marks the session as just used, so it counts as the current one and its idle time
        /// starts again.
        /// </summary>
        public void Touch() => GrblConnectionSessionManager.Touch(SessionKey);

        /// <summary>
        /// Only the first call releases, so the gate is freed and the count lowered exactly once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            GrblConnectionSessionManager.Release(this, _invalidate);
        }
    }
}
