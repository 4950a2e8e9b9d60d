/*
 * Runs the transmit side of a CAN bus-load benchmark: it optionally sets the interface bitrate,
 * opens a SocketCAN channel, builds one frame and hands a batch of it to a CanSender on a
 * high-priority background thread. The main thread waits until the sender reports its
 * realtime-scheduling outcome, then logs a progress line about once per second until the
 * configured duration passes or Ctrl-C cancels. The sender is then cancelled and joined and the
 * statistics stopped, before the summary reads the final snapshot and the sender's per-errno
 * counts. Frame rates become bus-load percentages using nominal and worst-case-stuffing bit counts
 * per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CanCommon;

namespace CanMaster;

/// <summary>
/// Master-side (transmit) CAN bus-load benchmark.
/// </summary>
public sealed class CanBenchmark {
    private readonly BenchmarkOptions _opt;

    public CanBenchmark(BenchmarkOptions opt) {
        _opt = opt;
    }

    /// <summary>
    /// Returns 0 after a completed run; exceptions are not caught here and propagate to the caller.
    /// </summary>
    public int Run() {
        if (_opt.Configure) {
            // Set the interface bitrate with a TX queue length of 1000.
            InterfaceConfigurator.SetBitrate(_opt.Interface, _opt.Bitrate, txQueueLen: 1000);
        }

        // Open the run logger for this role, interface and bitrate
        using var log = new RunLogger(RunLogger.BuildPath(_opt.ResultsDir, "master", _opt.Interface, _opt.Bitrate)); 

        var stats  = new Statistics();
        var canFrame    = CanFrame.BuildStandard(_opt.CanId, _opt.Dlc, _opt.PayloadFill);

        using var channel  = new SocketCanChannel(_opt.Interface);
        channel.Open();

        // The nominal and worst-case bit counts per frame drive every bus-load figure in the
        // progress lines and the summary.
        bool   extended   = CanFrame.IsExtended(canFrame);
        int    busBits    = CanFrame.BusBitsNominal(_opt.Dlc, extended);
        int    busBitsWc  = CanFrame.BusBitsWorstCase(_opt.Dlc, extended);

        PrintHeader(log, busBits, busBitsWc);

        using var cts = new CancellationTokenSource();
        // Ctrl-C ends the run early instead of killing the process, so the summary is still written.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        // The batch and the channel are disposed in reverse order when Run returns, after the
        // sender thread has been joined or the join has timed out.
        using var txBatch = channel.CreateTxBatch(canFrame, _opt.TxBatch);
        var sender = new CanSender(txBatch, stats, _opt.Dlc, _opt.Realtime, _opt.RtPriority);

        stats.Start();
        // A background thread does not keep the process alive, so a sender that misses the join
        // timeout cannot block exit.
        var th = new Thread(() => sender.Run(cts.Token))
            { IsBackground = true, Priority = ThreadPriority.Highest };
        th.Start();

        // Wait until the sender thread has attempted (or skipped) the realtime engage
        while (sender.RealtimeStatus == "pending") {
            // RealtimeStatus reads a volatile field, so this 5 ms poll sees the value the sender
            // thread writes.
            Thread.Sleep(5);
        }
        // Null means SCHED_FIFO was engaged; any other string, such as "disabled" when realtime is
        // off, is logged as the reason.
        log.Line(sender.RealtimeStatus == null
            ? $"Realtime        : SCHED_FIFO prio {_opt.RtPriority} engaged"
            : $"Realtime        : not engaged ({sender.RealtimeStatus})");
        log.Line("");

        // Report progress while waiting for the configured duration
        RunReportingLoop(log, stats, cts, busBits, busBitsWc);

        cts.Cancel(); // Cancel the CancellationTokenSource to stop the Sender thread
        // Waits at most 2 s; if the sender is still inside a send call, the summary is written
        // anyway.
        th.Join(2000); // Wait for the sender thread to finish

        stats.Stop(); // Stop the statistics capture
        // The summary is computed from a snapshot taken after Stop, not from the last progress
        // tick.
        PrintSummary(log, stats.Take(), busBits, busBitsWc);
        PrintErrnoBreakdown(log, sender.ErrnoCounts);

        log.Line($"\nLog written to: {log.Path}");
        return 0;
    }

    private void PrintErrnoBreakdown(RunLogger log, IReadOnlyDictionary<int, long> errnos) {
        // Nothing is logged when no errors were counted; EINTR results are never counted.
        if (errnos.Count == 0) return;
        log.Line("");
        log.Line("TX error breakdown (errno -> count):");
        // Sorted by count, descending, so the most frequent failure is listed first.
        foreach (var (errno, count) in errnos.OrderByDescending(e => e.Value)) {
            log.Line($"  {count,10}  errno {errno,3}  {SocketCanChannel.Strerror(errno)}");
        }
    }

    private void RunReportingLoop(RunLogger log, Statistics stats,
                                  CancellationTokenSource cts, int busBits, int busBitsWorst) {
        DateTime   end   = DateTime.UtcNow.AddSeconds(_opt.DurationSeconds);
        long       prevFrames = 0, prevErrors = 0;
        double     prevSeconds = 0;
        int        tick = 0;

        // Cancellation is only checked between one-second sleeps, so the run can overshoot the
        // duration or a Ctrl-C by up to one second.
        while (DateTime.UtcNow < end && !cts.IsCancellationRequested) {
            Thread.Sleep(1000);
            var s = stats.Take();

            // Rates come from the difference to the previous snapshot divided by the measured
            // interval, which absorbs sleep jitter. Example: 4000 frames in 1.0 s with DLC 8 give
            // 0.256 Mbps, and with busBits = 111 at 500000 bit/s a load of 4000*111/500000*100 =
            // 88.8 %.
            long   dFrames   = s.Frames - prevFrames;
            long   dErrors   = s.Errors - prevErrors;
            double dSeconds  = s.Seconds - prevSeconds;
            double instFps   = dSeconds > 0 ? dFrames / dSeconds : 0;
            double instMbps  = dSeconds > 0 ? dFrames * _opt.Dlc * 8.0 / dSeconds / 1e6 : 0;
            // A zero bitrate yields 0 % instead of dividing by zero.
            double instLoad  = _opt.Bitrate > 0 ? instFps * busBits / _opt.Bitrate * 100.0 : 0;
            double instLoadW = _opt.Bitrate > 0 ? instFps * busBitsWorst / _opt.Bitrate * 100.0 : 0;

            prevFrames = s.Frames;
            prevErrors = s.Errors;
            prevSeconds = s.Seconds;

            // The tick counts reports, not measured seconds, so the bracketed value can drift from
            // real elapsed time.
            log.Line($"{DateTime.Now:HH:mm:ss.fff} [{++tick,3}s] tx frames={s.Frames,-12} " +
                     $"inst {instFps,8:0} fps  {instMbps,6:0.000} Mbps  " +
                     $"bus {instLoad,5:0.0}/{instLoadW,5:0.0}%  " +
                     $"err={s.Errors} (+{dErrors})");
        }
    }

    private void PrintHeader(RunLogger log, int busBits, int busBitsWorst) {
        log.Line("========== CAN MASTER ==========");
        log.Line($"Interface       : {_opt.Interface}");
        log.Line($"Bitrate         : {_opt.BitrateLabel}");
        log.Line($"CAN ID          : 0x{_opt.CanId:X3}");
        log.Line($"DLC             : {_opt.Dlc}");
        log.Line($"Payload         : {_opt.PayloadHex}");
        log.Line($"Duration        : {_opt.DurationSeconds} s");
        log.Line($"Frame on-wire   : {busBits} bit (nominal) / {busBitsWorst} bit (worst-case stuffing)");
        log.Line($"TX batch        : {_opt.TxBatch} frame(s) / sendmmsg");
        log.Line($"Started         : {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
    }

    private void PrintSummary(RunLogger log, Statistics.Snapshot s, int busBits, int busBitsWorst) {
        // Uses the average frame rate over the whole run, not the last interval.
        double load = _opt.Bitrate > 0 ? s.FramesPerSecond * busBits / _opt.Bitrate * 100.0 : 0;
        double loadW = _opt.Bitrate > 0 ? s.FramesPerSecond * busBitsWorst / _opt.Bitrate * 100.0 : 0;

        log.Line("");
        log.Line("---------- SUMMARY (MASTER) ----------");
        log.Line($"CAN bitrate        : {_opt.BitrateLabel}");
        log.Line($"Duration (actual)  : {s.Seconds:0.000} s");
        log.Line($"Frames sent        : {s.Frames}");
        log.Line($"Payload bytes      : {s.PayloadBytes}");
        log.Line($"Average frame/s    : {s.FramesPerSecond:0.00}");
        log.Line($"Payload throughput : {s.PayloadBytesPerSecond:0} B/s  ({s.PayloadMbps:0.0000} Mbps)");
        log.Line($"Bus load           : {load:0.0} % (nominal)  /  {loadW:0.0} % (worst-case stuffing)");

        // canbusload-style line (interface@bitrate + fps/bits/bits/load) enabling direct
        // side-by-side comparison of SocketCAN bytes vs. on-wire bits.
        double busBitsPerSecond  = s.FramesPerSecond * busBitsWorst;
        // Payload bits per second, compared against the on-wire bits per second to show framing
        // overhead.
        double dataBitsPerSecond = s.FramesPerSecond * _opt.Dlc * 8.0;

        // The columns are interface@bitrate, frames/s, worst-case on-wire bits/s, payload bits/s
        // and the worst-case load rounded to a whole percent.
        log.Line($"canbusload-style   : {_opt.Interface}@{_opt.Bitrate}  {s.FramesPerSecond,7:0}  {busBitsPerSecond,9:0}  {dataBitsPerSecond,9:0}  {loadW,3:0}%");

        log.Line($"TX errors          : {s.Errors}");

        // Repeats the summary as key/value pairs; the load values keep two decimals here against
        // one in the text, and only the nominal bits per frame is recorded.
        log.Summary(new Dictionary<string, string> {
            ["role"]                   = "master",
            ["interface"]              = _opt.Interface,
            ["bitrate"]                = _opt.Bitrate.ToString(),
            ["duration_s"]             = s.Seconds.ToString("0.000"),
            ["frames_sent"]            = s.Frames.ToString(),
            ["payload_bytes"]          = s.PayloadBytes.ToString(),
            ["tx_frames_per_s"]        = s.FramesPerSecond.ToString("0.00"),
            ["payload_mbps"]           = s.PayloadMbps.ToString("0.0000"),
            ["bus_bits_per_frame"]     = busBits.ToString(),
            ["bus_load_pct"]           = load.ToString("0.00"),
            ["bus_load_pct_worstcase"] = loadW.ToString("0.00"),
            ["tx_batch"]               = _opt.TxBatch.ToString(),
            ["tx_errors"]              = s.Errors.ToString()
        });
    }
}
