using System.Runtime.InteropServices;

namespace CanCommon;

/// <summary>
/// Count copies of one frame behind an mmsghdr array in unmanaged memory, sent by one sendmmsg.
/// </summary>
public sealed unsafe class CanTxBatch : IDisposable {
    private readonly int      _fd;
    private readonly MMsgHdr* _msgs;

    private struct Iovec {
        public void* Base;
        public nuint Len;
    }

    /// <summary>struct mmsghdr on 64-bit Linux; only msg_iov and msg_iovlen are set.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    private struct MMsgHdr {
        [FieldOffset(16)] public Iovec* Iov;
        [FieldOffset(24)] public nuint  IovLen;
    }

    internal CanTxBatch(int fd, CanFrame frame, int count) {
        _fd   = fd;
        Count = count;
        // One block: the mmsghdrs, then their iovecs, then the frames.
        _msgs = (MMsgHdr*)NativeMemory.AllocZeroed((nuint)count,
                                                   (nuint)(sizeof(MMsgHdr) + sizeof(Iovec) + sizeof(CanFrame)));
        var iovs   = (Iovec*)(_msgs + count);
        var frames = (CanFrame*)(iovs + count);
        for (int i = 0; i < count; i++) {
            frames[i]       = frame;
            iovs[i]         = new Iovec { Base = &frames[i], Len = (nuint)sizeof(CanFrame) };
            _msgs[i].Iov    = &iovs[i];
            _msgs[i].IovLen = 1;
        }
    }

    public int Count     { get; }
    public int LastErrno { get; private set; }

    /// <summary>Frames sent, or -1 with <see cref="LastErrno"/> set.</summary>
    public int Send() {
        int sent = sendmmsg(_fd, _msgs, (uint)Count, 0);
        if (sent < 0) {
            LastErrno = Marshal.GetLastPInvokeError();
        }
        return sent;
    }

    public void Dispose() => NativeMemory.Free(_msgs);

    [DllImport("libc", SetLastError = true)]
    private static extern int sendmmsg(int fd, MMsgHdr* msgs, uint vlen, int flags);
}
