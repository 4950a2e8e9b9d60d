/*
 * Tests option parsing, the can_frame layout, the bus-bit arithmetic and the Statistics snapshots,
 * without opening any socket.
 */
using CanCommon;
using Xunit;

namespace CanMaster.Tests;

/// <summary>
/// The rules that need no CAN socket.
/// </summary>
public class RuleTests {
    [Fact]
    public void HelpPrintsTheUsageAndAsksForNoRun() {
        var usage = new StringWriter();
        // Redirects console output so that the usage printed by --help can be checked.
        Console.SetOut(usage);
        // --help returns null even after other valid options.
        Assert.Null(BenchmarkOptions.Parse(["-i", "can0", "--help"], "can_com3", "Master"));
        Assert.Contains("Master role", usage.ToString());
    }

    /// <summary>
    /// The rows fail in different ways: out of range, not a number, a missing value and an unknown
    /// flag.
    /// </summary>
    [Theory]
    [InlineData("--dlc", "9")]
    [InlineData("--bitrate", "fast")]
    [InlineData("--tx-batch")]
    [InlineData("--bogus")]
    public void BadOptionsThrow(params string[] args) {
        Assert.Throws<ArgumentException>(() => BenchmarkOptions.Parse(args, "can_com3", "Master"));
    }

    [Fact]
    public unsafe void StandardFrameIsAKernelCanFrame() {
        var frame = CanFrame.BuildStandard(0x321, 4, 0x5A);

        // The struct matches struct can_frame. Data bytes past Len stay zero because the frame
        // starts zero-initialized.
        Assert.Equal(16, sizeof(CanFrame));
        Assert.Equal(0x321u, frame.CanId);
        Assert.Equal(4, frame.Len);
        Assert.Equal(new byte[] { 0x5A, 0x5A, 0x5A, 0x5A, 0, 0, 0, 0 }, new Span<byte>(frame.Data, 8).ToArray());
        Assert.False(CanFrame.IsExtended(frame));
    }

    /// <summary>
    /// Standard: 47 + 64 = 111, plus (34 + 64 - 1) / 4 = 24 stuff bits, gives 135. Extended: 67 +
    /// 64 = 131, plus (54 + 64 - 1) / 4 = 29, gives 160.
    /// </summary>
    [Theory]
    [InlineData(8, false, 111, 135)]
    [InlineData(8, true, 131, 160)]
    public void BusBitsCountFrameAndStuffing(int dlc, bool extended, int nominal, int worstCase) {
        Assert.Equal(nominal, CanFrame.BusBitsNominal(dlc, extended));
        Assert.Equal(worstCase, CanFrame.BusBitsWorstCase(dlc, extended));
    }

    [Fact]
    public void StatisticsRatesRunOverTheTimeUntilStop() {
        var stats = new Statistics();
        stats.AddFrames(10, 8);
        stats.AddError();
        // Before Start, Seconds is 0, and the rates fall back to 0 instead of dividing by zero.
        Assert.Equal(0, stats.Take().FramesPerSecond); // 0 s before Start

        stats.Start();
        Thread.Sleep(50);
        stats.Stop();
        var s = stats.Take();
        Thread.Sleep(20);

        // After Stop, the elapsed time is frozen, so a later snapshot reports the same Seconds.
        Assert.Equal(s.Seconds, stats.Take().Seconds);
        // Counts added before Start still count: 10 frames of 8 bytes make 80 payload bytes.
        Assert.Equal((10, 1, 80), (s.Frames, s.Errors, s.PayloadBytes));
        Assert.Equal(10 / s.Seconds, s.FramesPerSecond, 6);
        Assert.Equal(80 * 8 / s.Seconds / 1e6, s.PayloadMbps, 6);
    }
}
