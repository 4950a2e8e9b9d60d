/*
 * Runs the master end to end, joining option parsing and CanBenchmark.Run, for one second into a
 * fresh temporary results folder, then reads the single log written there. The tests cover the
 * header and summary lines, --configure through ip, the realtime report and an unknown interface.
 * The last test drives CanSender directly over a closed socket and checks its errno counts.
 */
using System.Text.RegularExpressions;
using CanCommon;
using Xunit;

// One stand-in process state (fds, PATH): the jobs run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CanMaster.Tests;

/// <summary>
/// The master's jobs, joined as Program joins them, on the SocketCAN stand-in built beside the tests.
/// </summary>
public class JobTests {
    /// <summary>Runs the master with a fresh results folder and gives its log.</summary>
    private static string RunMaster(params string[] args) {
        string results = Directory.CreateTempSubdirectory().FullName;
        // The appended options come after the caller's, so they win over any duration or results
        // folder the caller passed.
        var    opt     = BenchmarkOptions.Parse([.. args, "--duration", "1", "--results", results], "can_com3", "Master")!;
        Assert.Equal(0, new CanBenchmark(opt).Run());
        // Single() also checks that the run wrote exactly one log file.
        return File.ReadAllText(Directory.GetFiles(results).Single());
    }

    [Fact]
    public void RunSendsFramesAndLogsTheSummary() {
        string log     = RunMaster("--id", "321", "--dlc", "4", "--fill", "5A", "--tx-batch", "16");
        // [^[]* keeps the match inside one summary block. The payload_bytes line must follow
        // frames_sent directly, and tx_errors=0 must sit just before [end].
        var    summary = Regex.Match(log, @"\[summary\][^[]*frames_sent=(\d+)\npayload_bytes=(\d+)[^[]*tx_errors=0\n\[end\]");

        Assert.Contains("CAN ID          : 0x321", log);
        Assert.Contains("Payload         : 5A 5A 5A 5A", log);
        long frames = long.Parse(summary.Groups[1].Value);
        Assert.True(frames > 0);
        // With --dlc 4, every frame carries 4 payload bytes.
        Assert.Equal(frames * 4, long.Parse(summary.Groups[2].Value));
    }

    [Fact]
    public void ConfigureGoesThroughIp() {
        // Puts the test output folder first in PATH, so the ip that InterfaceConfigurator starts
        // is looked up there first.
        Environment.SetEnvironmentVariable("PATH", $"{AppContext.BaseDirectory}:{Environment.GetEnvironmentVariable("PATH")}");

        Assert.Contains("frames_sent=", RunMaster("--configure", "--bitrate", "250000"));
        // ip's captured stderr ends up in the exception message.
        var e = Assert.Throws<InvalidOperationException>(() => RunMaster("--configure", "-i", "can_nope"));
        Assert.Contains("Cannot find device \"can_nope\"", e.Message);
    }

    [Fact]
    public void RealtimeReportsItsOutcome() {
        // Either outcome passes, but the lookahead rejects a reason starting with "disabled", so
        // --realtime must have been acted on.
        Assert.Matches(@"Realtime +: (SCHED_FIFO prio 10 engaged|not engaged \((?!disabled))",
                       RunMaster("--realtime", "--rt-priority", "10"));
    }

    [Fact]
    public void UnknownInterfaceFails() {
        // Open fails at the interface-index step.
        var e = Assert.Throws<IOException>(() => RunMaster("--interface", "can_nope"));
        Assert.Contains("can_nope", e.Message);
    }

    [Fact]
    public void TxFailuresAreCountedByErrno() {
        const int EBADF = 9;
        var stats   = new Statistics();
        var channel = new SocketCanChannel("can_com3");
        channel.Open();
        using var batch = channel.CreateTxBatch(CanFrame.BuildStandard(0x123, 8, 0xAA), 4);
        // Every sendmmsg on the closed descriptor then fails with EBADF.
        channel.Dispose(); // the batch's socket is closed

        var sender = new CanSender(batch, stats, 8, false, 0);
        // The token cancels after 200 ms and ends the send loop.
        sender.Run(new CancellationTokenSource(200).Token);

        // Each counted error must be recorded under EBADF.
        Assert.Equal(stats.Take().Errors, sender.ErrnoCounts[EBADF]);
        Assert.True(stats.Take().Errors > 0);
        Assert.Equal("Bad file descriptor", SocketCanChannel.Strerror(EBADF));
    }
}
