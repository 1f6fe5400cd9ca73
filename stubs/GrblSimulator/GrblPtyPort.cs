// Stand-in for a GRBL board on a USB serial port: the board's serial line on a Linux pseudo-terminal that serial-port code opens by name.
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GrblSimulator;

/// <summary>
/// Serves one <see cref="GrblDevice"/> on a pseudo-terminal: the host opens <see cref="PortName"/>
/// (/dev/pts/N) as it would open a USB serial port. Linux only.
/// </summary>
public sealed class GrblPtyPort : IDisposable
{
    private const int ReadWrite = 2;
    private const int NoControllingTerminal = 0x100;

    private readonly int _slave;
    private readonly FileStream _master;
    private readonly Thread _readThread;
    private readonly object _writeSync = new();

    public GrblPtyPort(GrblDevice device)
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("The serial port stand-in needs Linux pseudo-terminals.");

        Device = device;
        int master = posix_openpt(ReadWrite | NoControllingTerminal);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            throw new IOException("No pseudo-terminal available (errno " + Marshal.GetLastPInvokeError() + ").");
        PortName = Marshal.PtrToStringAnsi(ptsname(master)) ?? throw new IOException("ptsname failed.");

        // The board's side is held open and set raw, so nothing is echoed or translated before the
        // host opens the port, and the line stays up between the host's opens.
        _slave = open(PortName, ReadWrite | NoControllingTerminal);
        var attributes = new byte[256];
        if (_slave < 0 || tcgetattr(_slave, attributes) != 0)
            throw new IOException("Cannot configure " + PortName + ".");
        cfmakeraw(attributes);
        tcsetattr(_slave, 0, attributes);

        _master = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1, false);
        Device.Output += Write;
        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "GRBL pty" };
        _readThread.Start();
        // A board prints its banner once powered; it waits in the line until the host reads it.
        Write(Device.WelcomeText);
    }

    public GrblDevice Device { get; }

    public string PortName { get; }

    public void Dispose()
    {
        Device.Output -= Write;
        // With the last slave descriptor closed the master's read fails, which ends the read loop.
        close(_slave);
        _readThread.Join(1000);
        _master.Dispose();
    }

    private void ReadLoop()
    {
        var buffer = new byte[1024];
        try
        {
            while (true)
            {
                int count = _master.Read(buffer, 0, buffer.Length);
                if (count <= 0)
                    return;
                Device.Receive(buffer.AsSpan(0, count));
            }
        }
        catch
        {
            // The port was closed.
        }
    }

    private void Write(string text)
    {
        lock (_writeSync)
        {
            try
            {
                _master.Write(Encoding.ASCII.GetBytes(text));
                _master.Flush();
            }
            catch
            {
            }
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr ptsname(int fd);

    [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int tcgetattr(int fd, byte[] attributes);

    [DllImport("libc", SetLastError = true)]
    private static extern int tcsetattr(int fd, int action, byte[] attributes);

    [DllImport("libc")]
    private static extern void cfmakeraw(byte[] attributes);
}
