/*
 * Wraps a raw CAN socket through libc calls. The constructor only stores the interface name. Open
 * creates the socket, resolves the name to an interface index and binds to it. CreateTxBatch hands
 * the socket's descriptor to a batch, so it gets -1 if Open has not run. A failing step throws
 * IOException naming the interface, the step and the strerror text. Dispose closes the descriptor
 * once, but a batch made earlier keeps the old number.
 */
using System.Runtime.InteropServices;

namespace CanCommon;

/// <summary>
/// A raw SocketCAN socket bound to one interface.
/// </summary>
public sealed class SocketCanChannel : IDisposable {
    private const int AF_CAN   = 29;
    private const int SOCK_RAW = 3;
    private const int CAN_RAW  = 1;

    private readonly string _interface;
    /// <summary>
    /// -1 means no socket is open, and Dispose relies on it to close only once.
    /// </summary>
    private int             _fd = -1;

    /// <summary>struct sockaddr_can with the 8-byte address union.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SockaddrCan {
        public ushort Family;
        public int    IfIndex;
        public ulong  Addr;
    }

    public SocketCanChannel(string iface) {
        _interface = iface;
    }

    public void Open() {
        _fd = Check(socket(AF_CAN, SOCK_RAW, CAN_RAW), "socket");
        var addr = new SockaddrCan { Family = AF_CAN, IfIndex = (int)if_nametoindex(_interface) };
        // if_nametoindex returns 0 for an unknown name, so Check(-1) reports that case with the
        // errno the lookup left behind.
        if (addr.IfIndex == 0) {
            Check(-1, "interface index");
        }
        Check(bind(_fd, ref addr, Marshal.SizeOf<SockaddrCan>()), "bind");
    }

    public CanTxBatch CreateTxBatch(CanFrame frame, int count) => new(_fd, frame, count);

    public static string Strerror(int errno) => Marshal.PtrToStringAnsi(strerror(errno)) ?? $"errno {errno}";

    public void Dispose() {
        if (_fd >= 0) {
            close(_fd);
            _fd = -1;
        }
    }

    /// <summary>
    /// Passes a non-negative result through unchanged, which lets Open keep the descriptor that
    /// socket returns.
    /// </summary>
    private int Check(int result, string call) => result >= 0 ? result
        : throw new IOException($"{_interface}: {call}: {Strerror(Marshal.GetLastPInvokeError())}");

    [DllImport("libc", SetLastError = true)] private static extern int    socket(int domain, int type, int protocol);
    [DllImport("libc", SetLastError = true)] private static extern uint   if_nametoindex(string name);
    [DllImport("libc", SetLastError = true)] private static extern int    bind(int fd, ref SockaddrCan addr, int len);
    [DllImport("libc", SetLastError = true)] private static extern int    close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr strerror(int errno);
}
