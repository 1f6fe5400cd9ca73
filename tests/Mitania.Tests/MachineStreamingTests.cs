/*
 * Runs whole laser jobs through LaserJobRunner against a SimulatedGrbl, whose GrblDevice records
 * every line it receives and exposes its state and machine position. Request gives every test the
 * same request shape. Each test then sets the streaming mode, progress callbacks or stop and pause
 * conditions, and compares the runner's result with what the device received and where it stands.
 * Every run deletes result.LogFilePath. The controller-error test also checks the recovery journal
 * and the saved error report it leaves behind.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using GrblSimulator;

namespace Mitania.Tests;

// G-code jobs sent through LaserJobRunner, the session manager and SerialGCodeStreamer to the
// simulated board, as the program sends them.
public class MachineStreamingTests
{
    /// <summary>
    /// Nine lines whose last motion ends at X12 Y8, the position the tests check, followed by M5.
    /// </summary>
    private static readonly string[] Job =
        ["G21", "G90", "M3 S300", "G0 X5 Y5", "G1 X20 Y5 F1200", "G1 X20 Y15", "G1 X5 Y15", "G1 X12 Y8", "M5"];

    /// <summary>
    /// Both timeouts are 5000 ms. The user log goes into the caller's queue so tests can look for
    /// specific messages. The idle-wait flag is set, and the tests read state and position as soon
    /// as RunAsync returns.
    /// </summary>
    private static LaserJobRequest Request(SimulatedGrbl grbl, IEnumerable<string> lines, ConcurrentQueue<string> log) => new()
    {
        Connection = grbl.Connection,
        GCode = string.Join("\n", lines),
        MachineProfile = "Profilo prova",
        ResponseTimeoutMs = 5000,
        HandshakeTimeoutMs = 5000,
        WaitForMachineIdleBeforeSuccess = true,
        UserLog = log.Enqueue
    };

    /// <summary>
    /// The job's lines in the order the board took them, without the probe and status traffic.
    /// </summary>
    private static List<string> JobLinesReceived(SimulatedGrbl grbl, IEnumerable<string> job) =>
        grbl.Device.ReceivedLines.Where(job.Contains).ToList();

    /// <summary>
    /// The same job runs once per streaming mode, and the outcome must match in both.
    /// </summary>
    [Theory]
    [InlineData(GrblStreamingMode.Compatible)]
    [InlineData(GrblStreamingMode.Buffered)]
    public async Task JobIsAcknowledgedLineByLineAndEndsWhereTheMachineStands(GrblStreamingMode mode)
    {
        using var grbl = new SimulatedGrbl();
        var log = new ConcurrentQueue<string>();
        var progress = new ConcurrentQueue<LaserJobProgressInfo>();
        var request = Request(grbl, Job, log);
        request.StreamingMode = mode;
        request.ProgressChanged = progress.Enqueue;

        var result = await new LaserJobRunner().RunAsync(request);
        File.Delete(result.LogFilePath);

        Assert.True(result.Success, result.Message);
        Assert.Equal(Job.Length, result.SentLines);
        Assert.Equal(Job.Length, result.TotalLines);
        Assert.Equal(Job, JobLinesReceived(grbl, Job));
        // This is an equality of booleans, so the RX 128 byte buffer message must appear in
        // Buffered mode and must not appear in Compatible mode.
        Assert.Equal(mode == GrblStreamingMode.Buffered, log.Any(line => line.StartsWith("Streaming buffer GRBL attivo: RX 128 byte")));
        // The last progress report must confirm all nine lines and carry the X and Y the board
        // actually reached.
        var last = progress.Last();
        Assert.Equal(Job.Length, last.ConfirmedLines);
        Assert.Equal(new[] { last.CurrentX, last.CurrentY, 0 }, grbl.Device.MachinePosition);
        Assert.Equal(new[] { 12.0, 8.0, 0 }, grbl.Device.MachinePosition);
        Assert.Equal("Idle", grbl.Device.State);
    }

    [Fact]
    public void StatusReportEndingWithTheFsFieldShowsTheLaserOff()
    {
        // The board ends its report with FS, "<Idle|...|FS:0,0>": an unanswered M5 is recovered
        // only when this report is read as laser off.
        using var device = new GrblDevice();
        // With ??= only the first output is kept, which is the reply to the status query sent
        // next.
        string? report = null;
        device.Output += text => report ??= text;
        // "?" goes in as raw UTF-8 bytes, the way the board's status query arrives over the link.
        device.Receive("?"u8);

        Assert.EndsWith("|FS:0,0>\r\n", report);
        // The check is private and static, so it is reached through reflection; renaming it makes
        // GetMethod return null and the test fail.
        var looksLikeLaserOff = typeof(SerialGCodeStreamer).GetMethod("LooksLikeLaserOffStatus", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.True((bool)looksLikeLaserOff.Invoke(null, new object[] { report! })!);
    }

    [Fact]
    public async Task StopRequestHoldsTheMachineMidMoveAndSendsNothingMore()
    {
        // The first cut is a 100 mm move at F500, long enough that a stop after five confirmed
        // lines lands in the middle of it.
        string[] job = ["G21", "G90", "M3 S300", "G1 X100 F500", "G1 X100 Y100", "G1 X0 Y100", "G1 X0 Y0", "M5"];
        using var grbl = new SimulatedGrbl();
        var request = Request(grbl, job, new ConcurrentQueue<string>());
        int confirmed = 0;
        request.ProgressChanged = progress => Volatile.Write(ref confirmed, progress.ConfirmedLines);
        // Progress and the stop check may run on different threads, so the count is shared through
        // Volatile. The stop turns true at five confirmed lines.
        request.ShouldStop = () => Volatile.Read(ref confirmed) >= 5;

        var result = await new LaserJobRunner().RunAsync(request);
        File.Delete(result.LogFilePath);

        Assert.False(result.Success);
        Assert.True(result.StoppedByUser);
        Assert.Equal(5, result.SentLines);
        // Only the first five job lines arrive, then M5. JobLinesReceived keeps that M5 because it
        // equals a job line.
        Assert.Equal(job.Take(5).Append("M5"), JobLinesReceived(grbl, job));
        var held = grbl.Device.MachinePosition;
        // The position is read again 200 ms after the snapshot; if it has not moved, the hold has
        // actually stopped motion.
        await Task.Delay(200);
        Assert.Equal("Hold:0", grbl.Device.State);
        Assert.Equal(held, grbl.Device.MachinePosition);
        // An X strictly between 0 and 100 proves the stop came partway through the X100 move.
        Assert.InRange(held[0], 0.1, 99.9);
    }

    [Theory]
    [InlineData(GrblStreamingMode.Compatible)]
    [InlineData(GrblStreamingMode.Buffered)]
    public async Task PauseRequestHoldsTheMachineInDoorUntilResumedAndTheJobThenCompletes(GrblStreamingMode mode)
    {
        // A zigzag of 40 short cuts, more than the board's planner and RX buffer take at once.
        string[] job = ["G21", "G90", "M3 S300", "G1 X5 Y1 F600", .. Enumerable.Range(2, 39).Select(i => $"G1 X{(i % 2 == 0 ? 0 : 5)} Y{i}"), "M5"];
        // Range(2, 39) gives i from 2 to 40. Y equals i, and even values of i go to X0, so the
        // last cut is X0 Y40, the end position checked below. The job has 44 lines.
        using var grbl = new SimulatedGrbl();
        var request = Request(grbl, job, new ConcurrentQueue<string>());
        request.StreamingMode = mode;
        int confirmed = 0;
        bool resumed = false;
        var pauseStates = new ConcurrentQueue<bool>();
        // Continuations run asynchronously, so the awaiting test code does not run inline inside
        // the runner's callback.
        var pausedByController = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        request.ProgressChanged = progress => Volatile.Write(ref confirmed, progress.ConfirmedLines);
        // The pause condition is true from 20 confirmed lines until the test sets resumed. After
        // that it stays false, so the job can resume.
        request.ShouldPause = () => Volatile.Read(ref confirmed) >= 20 && !Volatile.Read(ref resumed);
        // Every pause transition is recorded. The first paused=true releases the test.
        request.PauseStateChanged = (paused, _) =>
        {
            pauseStates.Enqueue(paused);
            if (paused)
                pausedByController.TrySetResult();
        };

        var run = new LaserJobRunner().RunAsync(request);
        // The wait is bounded: if no pause is reported within 10 s, WaitAsync throws and the test
        // fails.
        await pausedByController.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var takenAtPause = JobLinesReceived(grbl, job);
        var held = grbl.Device.MachinePosition;
        // The delay gives any further motion or sending time to show up before the held state is
        // compared.
        await Task.Delay(400);
        // The board stands in the safety door, mid-job, and takes no further line.
        Assert.Equal("Door:0", grbl.Device.State);
        Assert.Equal(held, grbl.Device.MachinePosition);
        Assert.Equal(takenAtPause, JobLinesReceived(grbl, job));
        // At least 20 lines, because 20 were confirmed before the pause, and at most 42, so the
        // final cut and M5 were still unsent.
        Assert.InRange(takenAtPause.Count, 20, job.Length - 2);
        Assert.InRange(held[1], 0.1, 39.9);
        // Clearing the pause condition is the only thing that lets the run finish.
        Volatile.Write(ref resumed, true);

        var result = await run;
        File.Delete(result.LogFilePath);

        Assert.True(result.Success, result.Message);
        // Exactly one pause followed by one resume.
        Assert.Equal(new[] { true, false }, pauseStates);
        Assert.Equal(job, JobLinesReceived(grbl, job));
        Assert.Equal(new[] { 0.0, 40.0, 0 }, grbl.Device.MachinePosition);
        Assert.Equal("Idle", grbl.Device.State);
    }

    [Fact]
    public async Task Co2JobIsRefusedBeforeFiringWhenTheControllerIsNotInLaserMode()
    {
        using var grbl = new SimulatedGrbl();
        var request = Request(grbl, Job, new ConcurrentQueue<string>());
        request.LaserType = "CO2";
        // Laser type CO2 with firmware validation required. The simulated board reports $32=0, so
        // the preflight must refuse the job.
        request.RequireFirmwareSettingsValidation = true;

        var result = await new LaserJobRunner().RunAsync(request);
        File.Delete(result.LogFilePath);

        Assert.False(result.Success);
        // No job line counts as sent.
        Assert.Equal(0, result.SentLines);
        Assert.StartsWith("Preflight CO2 bloccato: GRBL Laser Mode deve essere attivo ($32=1), mentre il controller dichiara $32=0", result.Message);
        // The tube was held off and the settings read; no line of the job went out.
        Assert.Contains("$$", grbl.Device.ReceivedLines);
        Assert.Equal(["M5"], JobLinesReceived(grbl, Job));
    }

    [Fact]
    public async Task JobStreamsOverTheSerialPort()
    {
        using var grbl = new SimulatedGrbl();
        // The pty exposes the same simulated device under a port name. Setting Connection to null
        // below makes the runner open that port at 115200 instead.
        using var pty = new GrblPtyPort(grbl.Device);
        var log = new ConcurrentQueue<string>();
        var request = Request(grbl, Job, log);
        request.Connection = null;
        request.PortName = pty.PortName;
        request.BaudRate = 115200;

        var result = await new LaserJobRunner().RunAsync(request);
        File.Delete(result.LogFilePath);

        Assert.True(result.Success, result.Message);
        Assert.Contains("Collegamento aperto: " + pty.PortName + " @ 115200.", log);
        Assert.Equal(Job, JobLinesReceived(grbl, Job));
        Assert.Equal(new[] { 12.0, 8.0, 0 }, grbl.Device.MachinePosition);
        // Once the run ends, no session for that serial port's key is open.
        Assert.False(GrblConnectionSessionManager.IsConnectionOpenForSession(GrblConnectionConfiguration.CreateSerial(pty.PortName, 115200).SessionKey));
    }

    [Fact]
    public async Task ControllerErrorStopsTheJobAndLeavesRecoveryDataAndAReport()
    {
        // The third motion has no feed rate yet: GRBL refuses it with error:22.
        string[] job = ["G21", "G90", "M3 S300", "G0 X5 Y5", "G1 X20 Y5", "G1 X20 Y15 F900", "M5"];
        using var grbl = new SimulatedGrbl();
        var log = new ConcurrentQueue<string>();
        var request = Request(grbl, job, log);
        // The recovery session keeps the job's G-code. The null-forgiving operator assumes Start
        // returned a session.
        using var recovery = LaserJobRecoverySession.Start(
            new LaserJobRecoveryContext { JobName = "Prova errore", InterruptedRecoveryEnabled = true, ConnectionDisplayName = grbl.Connection.DisplayName },
            request.GCode)!;
        // The runner's job id, progress, checkpoints and checkpoint callback are all tied to the
        // recovery session, so the journal follows the run.
        request.JobId = recovery.JobId;
        request.ProgressChanged = recovery.UpdateProgress;
        request.SafeCheckpoints = recovery.Checkpoints;
        request.SafeCheckpointReached = recovery.MarkSafeCheckpoint;

        // A controller error surfaces as an IOException from RunAsync, not as a failed result.
        var failure = await Assert.ThrowsAsync<IOException>(() => new LaserJobRunner().RunAsync(request));
        // Stores the failure message in the journal; the loaded candidate must carry it back.
        recovery.MarkFailed(failure.Message);

        Assert.Contains("alla riga 5: error:22", failure.Message);
        // Nothing after the refused line is sent but the safety M5 (again when the link closes).
        var received = JobLinesReceived(grbl, job);
        // The first five lines arrive in order. Whatever follows, at least once, is M5 only.
        Assert.Equal(job.Take(5), received.Take(5));
        Assert.NotEmpty(received.Skip(5));
        Assert.All(received.Skip(5), line => Assert.Equal("M5", line));

        var candidate = LaserJobRecoveryService.TryLoadCandidate(recovery.DirectoryPath);
        Assert.NotNull(candidate);
        Assert.Equal("Interrotto", candidate.Journal.LastStatus);
        Assert.Equal(failure.Message, candidate.Journal.LastMessage);
        // Five lines were sent but only four confirmed, because the fifth got error:22 instead of
        // an acknowledgement.
        Assert.Equal(5, candidate.Journal.SentLines);
        Assert.Equal(4, candidate.Journal.ConfirmedLines);
        Assert.Equal(string.Join("\n", job), candidate.GCode);

        string savedLine = Assert.Single(log, line => line.StartsWith("Report errore lavorazione salvato in locale: "));
        // The report path is the remainder of the log line after its fixed prefix.
        string reportPath = savedLine.Substring("Report errore lavorazione salvato in locale: ".Length);
        using (var report = JsonDocument.Parse(File.ReadAllText(reportPath)))
        {
            var context = report.RootElement.GetProperty("Payload").GetProperty("Context");
            Assert.Equal(recovery.JobId, context.GetProperty("LaserJobId").GetString());
            Assert.Equal("Errore/allarme GRBL", context.GetProperty("LaserFailureCategory").GetString());
            // The report names the refused line itself as the current line.
            Assert.Equal("G1 X20 Y5", context.GetProperty("LaserCurrentLine").GetString());
            Assert.Contains("error:22", context.GetProperty("LaserMachineResponse").GetString());
        }

        // Both the report and the recovery folder are removed so they do not build up between
        // runs.
        File.Delete(reportPath);
        LaserJobRecoveryService.DeleteCandidate(candidate);
    }
}
