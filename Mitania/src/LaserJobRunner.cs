/*
 * Describes a laser job to stream to a GRBL controller and runs it in the background.
 * LaserJobRequest holds connection settings, G-code, buffer and timeout limits, and callbacks for
 * logging, pausing, stopping and progress; ResolveConnection turns it into a normalized connection
 * configuration. LaserJobRunner picks a fresh serial log file path and hands the request and that
 * path to its SerialGCodeStreamer on the thread pool. The streamer's result is returned as the
 * LaserJobResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Mitania;

public sealed class LaserJobRequest
{
    public string PortName { get; set; } = string.Empty;
    public int BaudRate { get; set; }
    public GrblConnectionConfiguration? Connection { get; set; }
    public bool RequireFirmwareSettingsValidation { get; set; }
    public bool HomeOnConnect { get; set; }
    public bool AbortAfterPerformedHoming { get; set; }
    public Action? HomingPerformed { get; set; }
    public string GCode { get; set; } = string.Empty;
    public bool AllowSingleRetry { get; set; }
    public bool FastManualCommand { get; set; }
    public bool KeepConnectionOpen { get; set; }
    public bool ReuseVerifiedConnection { get; set; }
    public bool PreserveLaserStateAtEnd { get; set; }
    public Func<bool>? ShouldStop { get; set; }
    public Action<string>? UserLog { get; set; }
    public Action<string>? TechnicalLog { get; set; }
    public Action<string>? ControllerResponseReceived { get; set; }
    // Quando true, la stessa conversazione non critica inviata/ricevuta viene copiata anche
    // nello Stream tecnico grezzo, senza inquinare il Log utente. È utile per i controlli
    // manuali GRBL/EleksLaser come SD-card, Origine e Verifica matrice.
    public bool MirrorFullStreamToTechnicalLog { get; set; }
    public GrblStreamingMode StreamingMode { get; set; }
    public GrblRxBufferSizeMode RxBufferSizeMode { get; set; }
    /// <summary>
    /// Defaults of 128 bytes for the manual RX buffer, 8 bytes of safety margin and 24 in-flight
    /// lines apply unless the caller sets other values.
    /// </summary>
    public int ManualRxBufferBytes { get; set; } = 128;
    public int RxBufferSafetyMarginBytes { get; set; } = 8;
    public int MaximumInFlightLines { get; set; } = 24;
    public bool DetailedBufferLog { get; set; }
    public string JobId { get; set; } = string.Empty;
    public string JobKind { get; set; } = "Lavorazione laser";
    public string MachineProfile { get; set; } = string.Empty;
    public string LaserType { get; set; } = "Diodo";
    public int ExpectedMaxSValue { get; set; } = 1000;
    /// <summary>
    /// Both the response and handshake timeouts default to 12000 ms, that is 12 seconds.
    /// </summary>
    public int ResponseTimeoutMs { get; set; } = 12000;
    public bool RequireMachineHandshake { get; set; } = true;
    public int HandshakeTimeoutMs { get; set; } = 12000;
    public IReadOnlyList<LaserJobSafeCheckpointInfo> SafeCheckpoints { get; set; } = Array.Empty<LaserJobSafeCheckpointInfo>();
    public Func<bool>? ShouldPause { get; set; }
    public Action<bool, string>? PauseStateChanged { get; set; }
    public Action<LaserJobProgressInfo>? ProgressChanged { get; set; }
    public Action<LaserJobSafeCheckpointInfo, int>? SafeCheckpointReached { get; set; }
    public bool WaitForMachineIdleBeforeSuccess { get; set; }

    /// <summary>
    /// Starts from a clone of Connection when one is set, otherwise from a serial configuration
    /// built from PortName and BaudRate. For a serial configuration, a blank port name or a
    /// non-positive baud rate is filled from the request's own values before Normalize runs. Other
    /// connection kinds are only normalized.
    /// </summary>
    public GrblConnectionConfiguration ResolveConnection()
    {
        GrblConnectionConfiguration connection = Connection?.Clone() ?? GrblConnectionConfiguration.CreateSerial(PortName, BaudRate);
        switch (connection.Kind)
        {
            case GrblConnectionKind.Serial:
                if (string.IsNullOrWhiteSpace(connection.SerialPortName))
                    connection.SerialPortName = PortName;
                if (connection.BaudRate <= 0)
                    connection.BaudRate = BaudRate;
                break;
        }
        connection.Normalize();
        return connection;
    }
}

public sealed class LaserJobResult
{
    public bool Success { get; set; }
    public bool StoppedByUser { get; set; }
    public int SentLines { get; set; }
    public int TotalLines { get; set; }
    public TimeSpan Duration { get; set; }
    public string Message { get; set; } = string.Empty;
    public string LogFilePath { get; set; } = string.Empty;
}

public sealed class LaserJobRunner
{
    private readonly SerialGCodeStreamer _streamer = new SerialGCodeStreamer();

    /// <summary>
    /// The log path is chosen before the job starts, so the streamer has it from the first line.
    /// Passing the token to Task.Run means an already cancelled token yields a cancelled task
    /// without starting the streamer. Each runner owns one streamer, which every RunAsync call on
    /// it uses.
    /// </summary>
    public Task<LaserJobResult> RunAsync(LaserJobRequest request, CancellationToken cancellationToken = default)
    {
        string logFilePath = CreateSerialLogFilePath();
        return Task.Run(async () => await _streamer.StreamAsync(request, logFilePath, cancellationToken), cancellationToken);
    }
    /// <summary>
    /// Creates the log folder if needed and names the file from the local time to the millisecond
    /// plus 8 hex digits of a new GUID. Runs started in the same millisecond are therefore very
    /// unlikely to collide.
    /// </summary>
    private static string CreateSerialLogFilePath()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vectorforge", "Logs", "GCode");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "vectorforge_serial_stream_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
    }
}
