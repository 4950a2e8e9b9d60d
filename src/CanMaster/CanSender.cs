using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using CanCommon;

namespace CanMaster;

/// <summary>
/// Drives the CAN transmit loop; the TX thread optionally elevates itself to realtime scheduling.
/// </summary>
public sealed class CanSender {
    private readonly CanTxBatch _batch;
    private readonly Statistics _stats;
    private readonly int        _payloadBytes;
    private readonly bool       _realtime;
    private readonly int        _rtPriority;

    /// <summary>TX errno -> occurrence count; surfaces WHY frames were dropped.</summary>
    private readonly ConcurrentDictionary<int, long> _errnoCounts = new();

    /// <summary>EINTR: a signal interrupted the blocking sendmmsg wait (not a real TX failure).</summary>
    private const int EINTR = 4;

    /// <summary>Outcome of the realtime-scheduling attempt; set by <see cref="Run"/> on its thread.</summary>
    private volatile string? _rtStatus = "pending";

    public CanSender(CanTxBatch batch, Statistics stats, int payloadBytes,
                     bool realtime, int rtPriority) {
        _batch        = batch;
        _stats        = stats;
        _payloadBytes = payloadBytes;
        _realtime     = realtime;
        _rtPriority   = rtPriority;
    }

    /// <summary>Snapshot-able view of per-errno TX error counts.</summary>
    public IReadOnlyDictionary<int, long> ErrnoCounts => _errnoCounts;

    /// <summary>"pending" until the TX thread attempted realtime: null = SCHED_FIFO engaged.</summary>
    public string? RealtimeStatus => _rtStatus;

    public void Run(CancellationToken token) {
        // Attempt realtime scheduling on the TX thread before entering the loop
        _rtStatus = _realtime ? RealtimeScheduler.TryEngage(_rtPriority) : "disabled";

        // tx CAN processing loop
        while (!token.IsCancellationRequested) {
            // Transmit up to TxBatch frames through one sendmmsg() syscall
            int   sent = _batch.Send();

            // A partial batch adds its frames, then falls through to loop again without the error
            // checks.
            if (sent > 0) {
                _stats.AddFrames(sent, _payloadBytes);

                // A full batch is sent, continue to transmit
                if (sent == _batch.Count) {
                    continue;
                }
            }

            // A zero return is neither counted nor treated as an error; the loop simply retries.
            if (sent < 0) {
                int errno = _batch.LastErrno;
                // EINTR is normal: a signal interrupted the blocking sendmmsg wait, NOT a TX failure.
                if (errno == EINTR) {
                    continue; // continue sending
                }

                _stats.AddError();
                // Concurrent dictionary lets the reporting thread read counts while this thread
                // updates them.
                _errnoCounts.AddOrUpdate(errno, 1L, static (_, c) => c + 1);

                // ENETDOWN (100) / ENOBUFS (105): interface down or TX queue full; yield briefly
                if (errno is 100 or 105) {
                    Thread.SpinWait(200);
                }
            }
        }
    }
}
