using System.Diagnostics;

namespace CanCommon;

/// <summary>
/// TX counters and run time; the TX thread counts while the main thread takes snapshots.
/// </summary>
public sealed class Statistics {
    private readonly object    _gate  = new();
    private readonly Stopwatch _clock = new();
    private long               _frames;
    private long               _errors;
    private long               _payloadBytes;

    /// <summary>The counters at one moment and the rates over the run time so far.</summary>
    public readonly record struct Snapshot(long Frames, long Errors, long PayloadBytes, double Seconds) {
        public double FramesPerSecond       => Seconds > 0 ? Frames / Seconds : 0;
        public double PayloadBytesPerSecond => Seconds > 0 ? PayloadBytes / Seconds : 0;
        public double PayloadMbps           => PayloadBytesPerSecond * 8 / 1e6;
    }

    public void Start() => _clock.Restart();
    public void Stop()  => _clock.Stop();

    public void AddFrames(int count, int payloadBytesPerFrame) {
        lock (_gate) {
            _frames       += count;
            _payloadBytes += (long)count * payloadBytesPerFrame;
        }
    }

    public void AddError() {
        lock (_gate) _errors++;
    }

    public Snapshot Take() {
        // One lock, so frames and payload bytes in a snapshot always match.
        lock (_gate) return new(_frames, _errors, _payloadBytes, _clock.Elapsed.TotalSeconds);
    }
}
