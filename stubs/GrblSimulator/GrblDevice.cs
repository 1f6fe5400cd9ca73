// Stand-in for a GRBL 1.1 laser controller: the protocol (lines, realtime bytes, $ commands) and a planner whose moves take time.
using System.Globalization;
using System.Text;

namespace GrblSimulator;

/// <summary>
/// One simulated GRBL 1.1h board. Bytes come in through <see cref="Receive"/>; everything the board
/// prints goes to <see cref="Output"/>. Realtime bytes act at once, lines are executed in order by
/// a protocol thread, and motion blocks (15 in the planner) run at their feed rate in a motion
/// thread, so a status report shows where the machine really is.
/// </summary>
public sealed class GrblDevice : IDisposable
{
    public const string Banner = "\r\nGrbl 1.1h ['$' for help]\r\n";
    private const int PlannerBlocks = 15;
    private const string UnlockMessage = "[MSG:'$H'|'$X' to unlock]\r\n";

    private static readonly HashSet<int> IntegerSettings = [0, 1, 2, 3, 4, 5, 6, 10, 13, 20, 21, 22, 23, 26, 30, 31, 32];

    private static readonly HashSet<string> SupportedGCodes =
    [
        "0", "1", "2", "3", "4", "10", "17", "18", "19", "20", "21", "28", "28.1", "30", "30.1", "40", "43.1", "49",
        "53", "54", "55", "56", "57", "58", "59", "61", "80", "90", "91", "91.1", "92", "92.1", "93", "94"
    ];

    private static readonly HashSet<string> SupportedMCodes = ["0", "1", "2", "3", "4", "5", "7", "8", "9", "30", "56"];

    private readonly object _sync = new();
    private readonly SortedDictionary<int, double> _settings = new()
    {
        [0] = 10, [1] = 25, [2] = 0, [3] = 0, [4] = 0, [5] = 0, [6] = 0, [10] = 1, [11] = 0.010, [12] = 0.002,
        [13] = 0, [20] = 0, [21] = 0, [22] = 0, [23] = 0, [24] = 25, [25] = 500, [26] = 250, [27] = 1,
        [30] = 1000, [31] = 0, [32] = 0, [100] = 250, [101] = 250, [102] = 250, [110] = 500, [111] = 500,
        [112] = 500, [120] = 10, [121] = 10, [122] = 10, [130] = 200, [131] = 200, [132] = 200
    };

    private readonly Queue<string> _lines = new();
    private readonly Queue<MotionBlock> _planner = new();
    private readonly List<string> _received = new();
    private readonly StringBuilder _lineBuffer = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _protocolThread;
    private readonly Thread _motionThread;

    private readonly double[] _position = new double[3];
    private readonly double[] _g92Offset = new double[3];
    private MotionBlock? _current;
    private string _state = "Idle";
    private bool _holding;
    private bool _door;
    private int _resetGeneration;

    // Modal state, as $G reports it.
    private int _motionMode;
    private bool _inches;
    private bool _incremental;
    private double _feed;
    private double _spindleSpeed;
    private string _spindle = "M5";
    private string _coolant = "M9";

    public GrblDevice(IReadOnlyDictionary<int, double>? settings = null)
    {
        if (settings is not null)
        {
            foreach (var pair in settings)
                _settings[pair.Key] = pair.Value;
        }

        // HOMING_INIT_LOCK: a board with homing enabled powers up locked until $H or $X.
        if (_settings[22] > 0)
            _state = "Alarm";

        _protocolThread = new Thread(ProtocolLoop) { IsBackground = true, Name = "GRBL protocol" };
        _motionThread = new Thread(MotionLoop) { IsBackground = true, Name = "GRBL motion" };
        _protocolThread.Start();
        _motionThread.Start();
    }

    /// <summary>
    /// Receives everything the board prints.
    /// </summary>
    public event Action<string>? Output;

    /// <summary>
    /// Simulated time runs this many times faster than the clock; 1 is real time.
    /// </summary>
    public double TimeScale { get; set; } = 1;

    /// <summary>
    /// How long a $H cycle takes, in simulated time.
    /// </summary>
    public TimeSpan HomingDuration { get; set; } = TimeSpan.FromSeconds(2);

    public string State
    {
        get { lock (_sync) return _state; }
    }

    /// <summary>
    /// Machine position in millimetres (X, Y, Z).
    /// </summary>
    public double[] MachinePosition
    {
        get { lock (_sync) return (double[])_position.Clone(); }
    }

    /// <summary>
    /// Every line the board has taken from its input, as received.
    /// </summary>
    public IReadOnlyList<string> ReceivedLines
    {
        get { lock (_sync) return _received.ToArray(); }
    }

    public double GetSetting(int id)
    {
        lock (_sync) return _settings[id];
    }

    /// <summary>
    /// The text printed when a host connects, as a board that has just been reset prints it.
    /// </summary>
    public string WelcomeText
    {
        get { lock (_sync) return Banner + (_state == "Alarm" ? UnlockMessage : string.Empty); }
    }

    public void Receive(ReadOnlySpan<byte> data)
    {
        foreach (var value in data)
        {
            switch (value)
            {
                case (byte)'?':
                    Print(BuildStatusReport());
                    continue;
                case (byte)'!':
                    lock (_sync)
                    {
                        if (_state is "Run" or "Idle" && (_current is not null || _planner.Count > 0))
                            _holding = true;
                        UpdateStateLocked();
                    }
                    continue;
                case (byte)'~':
                    lock (_sync)
                    {
                        _holding = false;
                        _door = false;
                        UpdateStateLocked();
                        Monitor.PulseAll(_sync);
                    }
                    continue;
                case 0x18:
                    SoftReset();
                    continue;
                case 0x84:
                    lock (_sync)
                    {
                        if (_state != "Alarm")
                            _door = true;
                        UpdateStateLocked();
                    }
                    continue;
                case >= 0x80:
                    // Overrides and other extended realtime commands: accepted, no effect here.
                    continue;
                case (byte)'\r' or (byte)'\n':
                    lock (_sync)
                    {
                        _lines.Enqueue(_lineBuffer.ToString());
                        _lineBuffer.Clear();
                        Monitor.PulseAll(_sync);
                    }
                    continue;
                case < 0x20:
                    // Other control characters are thrown away by the line reader.
                    continue;
                default:
                    lock (_sync)
                        _lineBuffer.Append((char)value);
                    continue;
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_sync)
            Monitor.PulseAll(_sync);
        _protocolThread.Join(1000);
        _motionThread.Join(1000);
    }

    private void Print(string text) => Output?.Invoke(text);

    private void SoftReset()
    {
        lock (_sync)
        {
            var moving = _current is not null || _planner.Count > 0;
            _lines.Clear();
            _lineBuffer.Clear();
            _planner.Clear();
            _current = null;
            _holding = false;
            _door = false;
            _resetGeneration++;
            _motionMode = 0;
            _incremental = false;
            _inches = false;
            _spindle = "M5";
            _coolant = "M9";
            _spindleSpeed = 0;
            // A reset during motion loses the position: GRBL locks itself until homed or unlocked.
            if (moving)
                _state = "Alarm";
            else if (_state != "Alarm")
                _state = "Idle";
            Monitor.PulseAll(_sync);
            if (moving)
                Print("ALARM:3\r\n");
            Print(WelcomeTextLocked());
        }
    }

    private string WelcomeTextLocked() => Banner + (_state == "Alarm" ? UnlockMessage : string.Empty);

    private string BuildStatusReport()
    {
        lock (_sync)
        {
            var reportMachine = ((int)_settings[10] & 1) == 1;
            var x = _position[0] - (reportMachine ? 0 : _g92Offset[0]);
            var y = _position[1] - (reportMachine ? 0 : _g92Offset[1]);
            var z = _position[2] - (reportMachine ? 0 : _g92Offset[2]);
            var feed = _state == "Run" && _current is not null ? _current.Feed : 0;
            var speed = _spindle == "M5" || _door ? 0 : _spindleSpeed;
            // This report holds only the state, the position and FS. GRBL 1.1 also adds fields
            // such as Bf, Ov and WCO, depending on $10 and its report timing. WPos here subtracts
            // the G92 offset alone, while GRBL subtracts all active work offsets.
            return "<" + _state + "|" + (reportMachine ? "MPos:" : "WPos:") + Format(x) + "," + Format(y) + "," + Format(z) +
                   "|FS:" + Math.Round(feed).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(speed).ToString(CultureInfo.InvariantCulture) + ">\r\n";
        }
    }

    private static string Format(double value) => value.ToString("0.000", CultureInfo.InvariantCulture);

    private void UpdateStateLocked()
    {
        if (_state is "Alarm" or "Home")
            return;
        var busy = _current is not null || _planner.Count > 0;
        // The stub reports Hold:0 and Door:0 even once motion has stopped, and reports a jog as
        // Run. GRBL moves on to Hold:1 or Door:1 when stopped and shows Jog while jogging.
        _state = _door ? "Door:0" : _holding && busy ? "Hold:0" : busy ? "Run" : "Idle";
    }

    private void ProtocolLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            string line;
            int generation;
            lock (_sync)
            {
                while (_lines.Count == 0 && !_stop.IsCancellationRequested)
                    Monitor.Wait(_sync);
                if (_stop.IsCancellationRequested)
                    return;
                line = _lines.Dequeue();
                _received.Add(line);
                generation = _resetGeneration;
            }

            var reply = ExecuteLine(line, generation);
            lock (_sync)
            {
                // A line cut short by a soft reset gets no reply, as on the board.
                if (reply is not null && generation == _resetGeneration)
                    Print(reply);
            }
        }
    }

    /// <summary>
    /// Runs one line and returns what the board answers to it, ok or error:N included.
    /// </summary>
    private string? ExecuteLine(string rawLine, int generation)
    {
        var line = StripLine(rawLine);
        if (line.Length == 0)
            return "ok\r\n";
        if (line[0] == '$')
            return ExecuteSystemCommand(line, generation);

        lock (_sync)
        {
            if (_state == "Alarm")
                return "error:9\r\n";
        }

        return ExecuteGCode(line, generation);
    }

    /// <summary>
    /// Drops spaces and comments and upper-cases the rest, as GRBL's line reader does.
    /// </summary>
    private static string StripLine(string line)
    {
        var result = new StringBuilder();
        var inComment = false;
        foreach (var character in line)
        {
            if (inComment)
            {
                inComment = character != ')';
                continue;
            }

            if (character == '(')
                inComment = true;
            else if (character == ';')
                break;
            else if (!char.IsWhiteSpace(character))
                result.Append(char.ToUpperInvariant(character));
        }

        return result.ToString();
    }

    private string? ExecuteSystemCommand(string line, int generation)
    {
        var reply = ExecuteSystemCommandCore(line, generation);
        return reply is null && line.StartsWith("$J=", StringComparison.Ordinal) ? Jog(line.Substring(3), generation) : reply;
    }

    /// <summary>
    /// A jog is one G1 move (G91 or G90, with its own F) that leaves the modal state as it was.
    /// </summary>
    private string? Jog(string block, int generation)
    {
        if (!block.Contains('F'))
            return "error:22\r\n";
        int motionMode;
        bool incremental;
        double feed;
        lock (_sync)
        {
            (motionMode, incremental, feed) = (_motionMode, _incremental, _feed);
        }

        var reply = ExecuteGCode("G1" + block, generation);
        lock (_sync)
        {
            (_motionMode, _incremental, _feed) = (motionMode, incremental, feed);
        }

        return reply;
    }

    private string? ExecuteSystemCommandCore(string line, int generation)
    {
        if (line == "$")
            return "[HLP:$$ $# $G $I $N $x=val $Nx=line $J=line $SLP $C $X $H ~ ! ? ctrl-x]\r\nok\r\n";

        lock (_sync)
        {
            switch (line)
            {
                case "$$":
                    if (_state is "Run" or "Hold:0")
                        return "error:8\r\n";
                    var settings = new StringBuilder();
                    foreach (var pair in _settings)
                        settings.Append('$').Append(pair.Key).Append('=').Append(FormatSetting(pair.Key, pair.Value)).Append("\r\n");
                    return settings.Append("ok\r\n").ToString();
                case "$G":
                    // The modal report always names G54, G17, G94 and T0 in this stub, unlike
                    // GRBL, which reports the coordinate system, plane, feed mode and tool
                    // currently in effect.
                    return "[GC:G" + _motionMode + " G54 G17 " + (_inches ? "G20" : "G21") + " " + (_incremental ? "G91" : "G90") +
                           " G94 " + _spindle + " " + _coolant + " T0 F" + Math.Round(_feed).ToString(CultureInfo.InvariantCulture) +
                           " S" + Math.Round(_spindleSpeed).ToString(CultureInfo.InvariantCulture) + "]\r\nok\r\n";
                case "$X":
                    if (_state != "Alarm")
                        return "ok\r\n";
                    _state = "Idle";
                    return "[MSG:Caution: Unlocked]\r\nok\r\n";
                case "$C":
                    // $C is refused with error:3 in this stub, unlike GRBL, which toggles check
                    // mode and answers with an enabled or disabled message.
                    return "error:3\r\n";
            }

            if (line.StartsWith("$J=", StringComparison.Ordinal))
                return _state is "Idle" or "Run" ? null : "error:8\r\n";

            if (_state is not ("Idle" or "Alarm"))
                return "error:8\r\n";

            switch (line)
            {
                case "$#":
                    // The G54 to G59, G28, G30, TLO and PRB values are fixed zeros here; only the
                    // G92 offset is live. GRBL reports the values it has stored.
                    return "[G54:0.000,0.000,0.000]\r\n[G55:0.000,0.000,0.000]\r\n[G56:0.000,0.000,0.000]\r\n[G57:0.000,0.000,0.000]\r\n" +
                           "[G58:0.000,0.000,0.000]\r\n[G59:0.000,0.000,0.000]\r\n[G28:0.000,0.000,0.000]\r\n[G30:0.000,0.000,0.000]\r\n" +
                           "[G92:" + Format(_g92Offset[0]) + "," + Format(_g92Offset[1]) + "," + Format(_g92Offset[2]) + "]\r\n" +
                           "[TLO:0.000]\r\n[PRB:0.000,0.000,0.000:0]\r\nok\r\n";
                case "$I":
                    return "[VER:1.1h.20190825:]\r\n[OPT:V,15,128]\r\nok\r\n";
                case "$N":
                    // Startup lines are always empty in this stub. A $N0=... line reaches
                    // StoreSetting, where "N0" fails the integer parse and gives error:2. GRBL
                    // stores such lines and runs them after a reset.
                    return "$N0=\r\n$N1=\r\nok\r\n";
                case "$H":
                    if (_settings[22] <= 0)
                        return "error:5\r\n";
                    _state = "Home";
                    break;
                default:
                    return StoreSetting(line);
            }
        }

        // The homing cycle: the axes run to their switches and back off by the pull-off ($27).
        if (!SleepSimulated(HomingDuration, generation))
            return null;
        lock (_sync)
        {
            var pullOff = _settings[27];
            _position[0] = -pullOff;
            _position[1] = -pullOff;
            _position[2] = -pullOff;
            _state = "Idle";
            return "ok\r\n";
        }
    }

    private string StoreSetting(string line)
    {
        var equals = line.IndexOf('=');
        if (equals < 0)
            return "error:3\r\n";
        if (!int.TryParse(line.AsSpan(1, equals - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            return "error:2\r\n";
        if (!double.TryParse(line.AsSpan(equals + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return "error:2\r\n";
        if (value < 0)
            return "error:4\r\n";
        if (!_settings.ContainsKey(id))
            return "error:3\r\n";
        _settings[id] = IntegerSettings.Contains(id) ? Math.Truncate(value) : value;
        return "ok\r\n";
    }

    private static string FormatSetting(int id, double value) =>
        IntegerSettings.Contains(id)
            ? ((long)value).ToString(CultureInfo.InvariantCulture)
            : Format(value);

    /// <summary>
    /// A refused block leaves the modal state as it was, as GRBL checks a whole block before it
    /// changes anything.
    /// </summary>
    private string? ExecuteGCode(string line, int generation)
    {
        (int, bool, bool, double, double, string, string) modal;
        lock (_sync)
            modal = (_motionMode, _inches, _incremental, _feed, _spindleSpeed, _spindle, _coolant);
        var reply = ExecuteBlock(line, generation);
        if (reply is not null && reply.StartsWith("error:", StringComparison.Ordinal))
        {
            lock (_sync)
                (_motionMode, _inches, _incremental, _feed, _spindleSpeed, _spindle, _coolant) = modal;
        }

        return reply;
    }

    private string? ExecuteBlock(string line, int generation)
    {
        // Split the block into words: one letter and one number each.
        var words = new List<(char Letter, string Text, double Value)>();
        var index = 0;
        while (index < line.Length)
        {
            var letter = line[index];
            if (letter is < 'A' or > 'Z')
                return "error:1\r\n";
            var start = ++index;
            while (index < line.Length && (char.IsDigit(line[index]) || line[index] is '.' or '-' or '+'))
                index++;
            var text = line.Substring(start, index - start);
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return "error:2\r\n";
            words.Add((letter, text, value));
        }

        int? motion = null;
        var sync = false;
        var dwellSeconds = 0.0;
        var programEnd = false;
        var machineCoordinates = false;
        var setOffset = false;
        var home = false;
        var target = new double?[3];
        lock (_sync)
        {
            foreach (var (letter, text, value) in words)
            {
                switch (letter)
                {
                    case 'G':
                        var code = value.ToString(CultureInfo.InvariantCulture);
                        if (!SupportedGCodes.Contains(code))
                            return "error:20\r\n";
                        // Words are taken one by one, with no check for two codes from the same
                        // modal group, unlike GRBL, which refuses such a block with error:21. G10,
                        // G28.1 and G30.1 are accepted but store nothing.
                        switch (code)
                        {
                            // G2 and G3 only select a mode here. The move goes in a straight line
                            // to the end point, and I, J, K and R are ignored, unlike GRBL, which
                            // interpolates the arc.
                            case "0" or "1" or "2" or "3": motion = (int)value; break;
                            case "4": sync = true; break;
                            case "20": _inches = true; break;
                            case "21": _inches = false; break;
                            case "90": _incremental = false; break;
                            case "91": _incremental = true; break;
                            case "53": machineCoordinates = true; break;
                            case "92": setOffset = true; break;
                            case "92.1": Array.Clear(_g92Offset); break;
                            case "28" or "30": home = true; break;
                        }
                        break;
                    case 'M':
                        var mcode = value.ToString(CultureInfo.InvariantCulture);
                        if (!SupportedMCodes.Contains(mcode))
                            return "error:20\r\n";
                        switch (mcode)
                        {
                            case "3" or "4" or "5":
                                _spindle = "M" + mcode;
                                // Outside laser mode ($32=0) a spindle change waits for the moves
                                // before it, as the planner is synchronised.
                                sync |= _settings[32] <= 0;
                                break;
                            case "7" or "8" or "9": _coolant = "M" + mcode; break;
                            case "2" or "30": programEnd = true; break;
                        }
                        break;
                    case 'F':
                        if (value < 0) return "error:4\r\n";
                        _feed = value * (_inches ? 25.4 : 1);
                        break;
                    case 'S':
                        if (value < 0) return "error:4\r\n";
                        _spindleSpeed = Math.Min(value, _settings[30]);
                        break;
                    case 'P':
                        dwellSeconds = value;
                        break;
                    case 'X' or 'Y' or 'Z':
                        target["XYZ".IndexOf(letter)] = value * (_inches ? 25.4 : 1);
                        break;
                    case 'I' or 'J' or 'K' or 'R' or 'N' or 'T' or 'L':
                        break;
                    default:
                        return "error:20\r\n";
                }
            }

            if (motion is not null)
                _motionMode = motion.Value;
        }

        var hasAxisWords = target.Any(value => value is not null);
        if (setOffset)
        {
            lock (_sync)
            {
                for (var axis = 0; axis < 3; axis++)
                {
                    if (target[axis] is { } value)
                        _g92Offset[axis] = _position[axis] - value;
                }
            }

            return "ok\r\n";
        }

        if (sync || programEnd)
        {
            if (!WaitForPlannerEmpty(generation))
                return null;
            if (dwellSeconds > 0 && !SleepSimulated(TimeSpan.FromSeconds(dwellSeconds), generation))
                return null;
        }

        if (home || hasAxisWords)
        {
            double[] destination;
            int mode;
            double feed;
            lock (_sync)
            {
                mode = home ? 0 : _motionMode;
                if (mode is 1 or 2 or 3 && _feed <= 0)
                    return "error:22\r\n";
                var basis = _current?.Target ?? (_planner.Count > 0 ? _planner.Last().Target : _position);
                destination = (double[])basis.Clone();
                for (var axis = 0; axis < 3; axis++)
                {
                    if (home)
                        destination[axis] = 0;
                    else if (target[axis] is { } value)
                        destination[axis] = _incremental ? destination[axis] + value : value + (machineCoordinates ? 0 : _g92Offset[axis]);
                }

                // One speed cap, the lower of $110 and $111, covers the whole move here, Z's limit
                // is ignored, and the move runs at full speed from the start. GRBL limits each
                // axis by its own maximum rate and accelerates by $120 to $122.
                feed = mode == 0 ? Math.Min(_settings[110], _settings[111]) : Math.Min(_feed, Math.Min(_settings[110], _settings[111]));
            }

            if (!QueueMotion(new MotionBlock(destination, feed), generation))
                return null;
        }

        if (programEnd)
        {
            lock (_sync)
            {
                _motionMode = 1;
                _incremental = false;
                _spindle = "M5";
                _coolant = "M9";
                Array.Clear(_g92Offset);
            }

            return "[MSG:Pgm End]\r\nok\r\n";
        }

        return "ok\r\n";
    }

    private bool QueueMotion(MotionBlock block, int generation)
    {
        lock (_sync)
        {
            // The ok for a move is held back while the planner is full.
            while (_planner.Count >= PlannerBlocks && generation == _resetGeneration && !_stop.IsCancellationRequested)
                Monitor.Wait(_sync, 50);
            if (generation != _resetGeneration || _stop.IsCancellationRequested)
                return false;
            _planner.Enqueue(block);
            UpdateStateLocked();
            Monitor.PulseAll(_sync);
            return true;
        }
    }

    private bool WaitForPlannerEmpty(int generation)
    {
        lock (_sync)
        {
            while ((_planner.Count > 0 || _current is not null) && generation == _resetGeneration && !_stop.IsCancellationRequested)
                Monitor.Wait(_sync, 50);
            return generation == _resetGeneration && !_stop.IsCancellationRequested;
        }
    }

    private bool SleepSimulated(TimeSpan duration, int generation)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromTicks((long)(duration.Ticks / Math.Max(TimeScale, 0.001)));
        lock (_sync)
        {
            while (DateTime.UtcNow < deadline && generation == _resetGeneration && !_stop.IsCancellationRequested)
                Monitor.Wait(_sync, 20);
            return generation == _resetGeneration && !_stop.IsCancellationRequested;
        }
    }

    /// <summary>
    /// Moves the head along the current block at its feed rate, 10 ms at a time.
    /// </summary>
    private void MotionLoop()
    {
        var last = DateTime.UtcNow;
        while (!_stop.IsCancellationRequested)
        {
            Thread.Sleep(10);
            var now = DateTime.UtcNow;
            var elapsedMinutes = (now - last).TotalMinutes * TimeScale;
            last = now;
            lock (_sync)
            {
                if (_holding || _door || _state is "Alarm" or "Home")
                    continue;
                // The elapsed time is spent block after block, so a tick can finish several short moves.
                var budget = elapsedMinutes;
                while (budget > 0)
                {
                    if (_current is null)
                    {
                        if (_planner.Count == 0)
                            break;
                        _current = _planner.Dequeue();
                        Monitor.PulseAll(_sync);
                    }

                    var remaining = Distance(_position, _current.Target);
                    var reach = _current.Feed * budget;
                    if (reach >= remaining)
                    {
                        Array.Copy(_current.Target, _position, 3);
                        budget -= remaining / _current.Feed;
                        _current = null;
                        Monitor.PulseAll(_sync);
                        continue;
                    }

                    for (var axis = 0; axis < 3; axis++)
                        _position[axis] += (_current.Target[axis] - _position[axis]) * reach / remaining;
                    budget = 0;
                }

                UpdateStateLocked();
            }
        }
    }

    private static double Distance(double[] from, double[] to) =>
        Math.Sqrt(Math.Pow(to[0] - from[0], 2) + Math.Pow(to[1] - from[1], 2) + Math.Pow(to[2] - from[2], 2));

    private sealed record MotionBlock(double[] Target, double Feed);
}
