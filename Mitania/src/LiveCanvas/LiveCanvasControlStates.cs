/*
 * Holds the data shapes a live canvas session exchanges with its clients. System.Text.Json writes
 * them under the camelCase names given by JsonPropertyName. LiveCanvasClientState is the top-level
 * snapshot: it nests the runtime state, the scene, the project overlay, the remote commands, a
 * controller layout and the workspace control panel. The control panel in turn carries the
 * per-layer states and one laser state. LiveCanvasSessionCallbacks bundles the delegates that
 * produce or apply these values, and each delegate has a do-nothing default, so a session can be
 * built with only some hooks supplied.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Mitania.LiveCanvas
{
    /// <summary>
    /// One row of the layer panel. Every value is a plain stored setting, with string defaults
    /// chosen so an unfilled layer still serializes as a usable entry.
    /// </summary>
    internal sealed class LiveCanvasLayerControlState
    {
        [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("color")] public string Color { get; set; } = "#FFFFFFFF";
        /// <summary>
        /// Operation and OperationLabel are independent strings. Nothing here keeps them matched,
        /// so changing one default without the other yields a label that no longer describes the
        /// operation.
        /// </summary>
        [JsonPropertyName("operation")] public string Operation { get; set; } = "cut";
        [JsonPropertyName("operationLabel")] public string OperationLabel { get; set; } = "Taglio";
        /// <summary>
        /// No range check is made here, so zero or negative pass counts are stored and serialized
        /// as given.
        /// </summary>
        [JsonPropertyName("passes")] public int Passes { get; set; } = 1;
        [JsonPropertyName("laserMode")] public string LaserMode { get; set; } = "M3";
        [JsonPropertyName("powerPercent")] public double PowerPercent { get; set; }
        [JsonPropertyName("workSpeed")] public double WorkSpeed { get; set; }
        [JsonPropertyName("kerfOffset")] public double KerfOffset { get; set; }
        [JsonPropertyName("airAssist")] public bool AirAssist { get; set; }
        [JsonPropertyName("visible")] public bool Visible { get; set; } = true;
        [JsonPropertyName("locked")] public bool Locked { get; set; }
        [JsonPropertyName("solo")] public bool Solo { get; set; }
        [JsonPropertyName("outputEnabled")] public bool OutputEnabled { get; set; } = true;
        [JsonPropertyName("construction")] public bool Construction { get; set; }
        [JsonPropertyName("itemCount")] public int ItemCount { get; set; }
        /// <summary>
        /// These move flags are not computed from the layer's position in the list; whoever fills
        /// the object must set them.
        /// </summary>
        [JsonPropertyName("canMoveUp")] public bool CanMoveUp { get; set; }
        [JsonPropertyName("canMoveDown")] public bool CanMoveDown { get; set; }
    }

    /// <summary>
    /// Laser section of the control panel, covering connection, job progress, framing, jogging and
    /// start placement.
    /// </summary>
    internal sealed class LiveCanvasLaserControlState
    {
        [JsonPropertyName("connected")] public bool Connected { get; set; }
        [JsonPropertyName("machineName")] public string MachineName { get; set; } = string.Empty;
        [JsonPropertyName("connectionName")] public string ConnectionName { get; set; } = string.Empty;
        [JsonPropertyName("phase")] public string Phase { get; set; } = "Pronto";
        [JsonPropertyName("running")] public bool Running { get; set; }
        [JsonPropertyName("paused")] public bool Paused { get; set; }
        [JsonPropertyName("pauseRequested")] public bool PauseRequested { get; set; }
        [JsonPropertyName("progress")] public double Progress { get; set; }
        [JsonPropertyName("time")] public string Time { get; set; } = string.Empty;
        [JsonPropertyName("frameLaserEnabled")] public bool FrameLaserEnabled { get; set; }
        [JsonPropertyName("frameLaserAvailable")] public bool FrameLaserAvailable { get; set; }
        [JsonPropertyName("frameLaserPower")] public double FrameLaserPower { get; set; } = 0.5;
        [JsonPropertyName("pointMoveEnabled")] public bool PointMoveEnabled { get; set; }
        /// <summary>
        /// JogStep defaults to 10 and JogSpeed to 3000. JogSpeed is paired with the SpeedUnit
        /// string below, so a client reading 3000 should read it as 3000 mm/min.
        /// </summary>
        [JsonPropertyName("jogStep")] public double JogStep { get; set; } = 10;
        [JsonPropertyName("jogSpeed")] public double JogSpeed { get; set; } = 3000;
        [JsonPropertyName("speedUnit")] public string SpeedUnit { get; set; } = "mm/min";
        /// <summary>
        /// StartMode and StartAnchor are free strings, not enums. Any spelling is accepted on
        /// deserialization, so a consumer has to compare them by exact text.
        /// </summary>
        [JsonPropertyName("startMode")] public string StartMode { get; set; } = "AbsoluteCoordinates";
        [JsonPropertyName("startAnchor")] public string StartAnchor { get; set; } = "TopLeft";
        /// <summary>
        /// The Can* flags are stored values. Nothing in this class derives them from Running,
        /// Paused or Connected, so keeping them consistent is up to the producer.
        /// </summary>
        [JsonPropertyName("canMove")] public bool CanMove { get; set; }
        [JsonPropertyName("canStart")] public bool CanStart { get; set; }
        [JsonPropertyName("canPause")] public bool CanPause { get; set; }
        [JsonPropertyName("canStop")] public bool CanStop { get; set; }
        [JsonPropertyName("summary")] public string Summary { get; set; } = string.Empty;
        [JsonPropertyName("gcodeLog")] public string GCodeLog { get; set; } = string.Empty;
    }

    internal sealed class LiveCanvasWorkspaceControlState
    {
        /// <summary>
        /// Defaulting to Array.Empty makes an unset list serialize as [] rather than null.
        /// </summary>
        [JsonPropertyName("layers")] public IReadOnlyList<LiveCanvasLayerControlState> Layers { get; set; } = Array.Empty<LiveCanvasLayerControlState>();
        [JsonPropertyName("selectedLayerId")] public string SelectedLayerId { get; set; } = string.Empty;
        [JsonPropertyName("hasSelection")] public bool HasSelection { get; set; }
        /// <summary>
        /// This SpeedUnit and Laser.SpeedUnit are separate properties, and each keeps its own
        /// default unless the producer sets both.
        /// </summary>
        [JsonPropertyName("speedUnit")] public string SpeedUnit { get; set; } = "mm/min";
        [JsonPropertyName("laser")] public LiveCanvasLaserControlState Laser { get; set; } = new();
    }

    /// <summary>
    /// Reply to a push-to-talk request. Ok starts true, so a reply is a success unless it is marked
    /// otherwise.
    /// </summary>
    internal sealed class LiveCanvasVoicePushToTalkState
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; } = true;
        [JsonPropertyName("revision")] public long Revision { get; set; }
        [JsonPropertyName("pressed")] public bool Pressed { get; set; }
        [JsonPropertyName("targeted")] public bool Targeted { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Full state pushed to a client. Revision is a long that starts at 0.
    /// </summary>
    internal sealed class LiveCanvasClientState
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; } = true;
        [JsonPropertyName("sessionName")] public string SessionName { get; set; } = string.Empty;
        [JsonPropertyName("revision")] public long Revision { get; set; }
        [JsonPropertyName("remoteStartArmed")] public bool RemoteStartArmed { get; set; }
        [JsonPropertyName("armedSecondsRemaining")] public int ArmedSecondsRemaining { get; set; }
        [JsonPropertyName("statusMessage")] public string StatusMessage { get; set; } = string.Empty;
        [JsonPropertyName("runtime")] public LiveCanvasRuntimeState Runtime { get; set; } = new();
        [JsonPropertyName("scene")] public LiveCanvasScene Scene { get; set; } = new();
        [JsonPropertyName("projectOverlay")] public IReadOnlyList<LiveCanvasProjectElement> ProjectOverlay { get; set; } = Array.Empty<LiveCanvasProjectElement>();
        [JsonPropertyName("commands")] public IReadOnlyList<LiveCanvasRemoteCommandState> Commands { get; set; } = Array.Empty<LiveCanvasRemoteCommandState>();
        [JsonPropertyName("controlPanel")] public LiveCanvasWorkspaceControlState ControlPanel { get; set; } = new();
        /// <summary>
        /// CreateDefault runs once for each new instance, so every snapshot gets its own layout
        /// object unless one is assigned.
        /// </summary>
        [JsonPropertyName("controller")] public LiveCanvasRemoteControllerLayout Controller { get; set; } = LiveCanvasRemoteControllerLayout.CreateDefault();
        [JsonPropertyName("connectedClients")] public int ConnectedClients { get; set; }
    }

    /// <summary>
    /// The properties are init-only, so the hooks are fixed in the object initializer and cannot be
    /// swapped later.
    /// </summary>
    internal sealed class LiveCanvasSessionCallbacks
    {
        public Func<LiveCanvasRuntimeState> GetRuntimeState { get; init; } = () => new LiveCanvasRuntimeState();
        public Func<LiveCanvasJobPreview> GetJobPreview { get; init; } = () => new LiveCanvasJobPreview();
        public Func<IReadOnlyList<LiveCanvasProjectElement>> GetProjectOverlay { get; init; } = () => Array.Empty<LiveCanvasProjectElement>();
        /// <summary>
        /// Returning null is how the default signals that no camera frame is available.
        /// </summary>
        public Func<byte[]?> GetCameraJpeg { get; init; } = () => null;
        public Action<LiveCanvasScene> ApplyScene { get; init; } = _ => { };
        public Action<string> RequestLaserStart { get; init; } = _ => { };
        public Action RequestLaserStop { get; init; } = () => { };
        public Func<IReadOnlyList<LiveCanvasRemoteCommandState>> GetRemoteCommands { get; init; } = () => Array.Empty<LiveCanvasRemoteCommandState>();
        public Func<LiveCanvasWorkspaceControlState> GetWorkspaceControlState { get; init; } = () => new LiveCanvasWorkspaceControlState();
        /// <summary>
        /// The default does not throw; it returns a completed task whose result has Ok set to false
        /// and a message, so callers always receive a result they can report.
        /// </summary>
        public Func<LiveCanvasCommandRequest, Task<LiveCanvasApiResult>> ExecuteRemoteCommandAsync { get; init; } = _ => Task.FromResult(new LiveCanvasApiResult { Ok = false, Message = "Comando remoto non disponibile." });
    }
}
