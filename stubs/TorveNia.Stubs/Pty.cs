using System.Runtime.InteropServices;

namespace TorveNia.Stubs;

/// <summary>
/// A pseudo-terminal pair opened through libc. The slave path (/dev/pts/N) opens as a serial
/// port; the master side is read and written here. A slave handle is kept open so the master
/// never sees a hang-up between the client's connections.
/// </summary>
internal sealed class Pty : IDisposable
{
    private const int O_RDWR = 0x2;
    private const int O_NOCTTY = 0x100;
    private const short POLLIN = 0x1;
    private const int TCSANOW = 0;

    private readonly int _master;
    private readonly int _slave;

    public Pty()
    {
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
        {
            throw new IOException($"Could not open a pseudo-terminal (errno {Marshal.GetLastPInvokeError()}).");
        }

        SlavePath = Marshal.PtrToStringAnsi(ptsname(_master)) ?? throw new IOException("ptsname failed.");
        var termios = new byte[256];
        if (tcgetattr(_master, termios) == 0)
        {
            cfmakeraw(termios);
            tcsetattr(_master, TCSANOW, termios);
        }

        _slave = open(SlavePath, O_RDWR | O_NOCTTY);
    }

    public string SlavePath { get; }

    /// <summary>Reads what is there, waiting at most <paramref name="timeoutMs"/>; 0 when nothing came.</summary>
    public int Read(byte[] buffer, int timeoutMs)
    {
        var poll = new PollFd { Fd = _master, Events = POLLIN };
        if (Poll(ref poll, 1, timeoutMs) <= 0 || (poll.Revents & POLLIN) == 0)
        {
            return 0;
        }

        var read = (int)ReadFd(_master, buffer, buffer.Length);
        return Math.Max(0, read);
    }

    public void Write(byte[] data)
    {
        var offset = 0;
        while (offset < data.Length)
        {
            var written = (int)WriteFd(_master, data[offset..], data.Length - offset);
            if (written <= 0)
            {
                throw new IOException($"Write to the pseudo-terminal failed (errno {Marshal.GetLastPInvokeError()}).");
            }

            offset += written;
        }
    }

    public void Dispose()
    {
        close(_slave);
        close(_master);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern nint ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", EntryPoint = "poll", SetLastError = true)] private static extern int Poll(ref PollFd fds, nuint count, int timeout);
    [DllImport("libc", EntryPoint = "read", SetLastError = true)] private static extern nint ReadFd(int fd, byte[] buffer, nint count);
    [DllImport("libc", EntryPoint = "write", SetLastError = true)] private static extern nint WriteFd(int fd, byte[] buffer, nint count);
}
