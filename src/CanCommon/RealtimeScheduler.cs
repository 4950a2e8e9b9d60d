using System.Runtime.InteropServices;

namespace CanCommon;

/// <summary>
/// Puts the calling thread under SCHED_FIFO.
/// </summary>
public static class RealtimeScheduler {
    private const int SCHED_FIFO = 1;

    /// <summary>Null once engaged, else the reason it was not.</summary>
    public static string? TryEngage(int priority) {
        int param = priority; // struct sched_param holds only sched_priority
        return sched_setscheduler(0, SCHED_FIFO, ref param) == 0
            ? null
            : SocketCanChannel.Strerror(Marshal.GetLastPInvokeError());
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int sched_setscheduler(int pid, int policy, ref int param);
}
