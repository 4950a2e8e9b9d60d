using CanCommon;
using CanMaster;

/// <summary>
/// SocketCAN bus-load benchmark harness – master role.
///
/// The Master transmits standard-ID (11-bit) CAN frames on the configured
/// interface (default <c>can_com3</c>) and reports frame rate and
/// on-wire bus load in a canbusload-style comparison line.
/// </summary>
internal class Program {
    static int Main(string[] args) {
        try {
            BenchmarkOptions? opt = BenchmarkOptions.Parse(args,
                defaultInterface: "can_com3",
                defaultRole: "Master");

            // A null result means no benchmark should run; the process exits with 0 rather than
            // the error code 1.
            if (opt is null) {
                return 0;
            }

            return new CanBenchmark(opt).Run();
        }
        catch (Exception ex) {
            // Any exception from parsing, configuration or the run lands here, so the process
            // reports one line and exits with 1.
            Console.Error.WriteLine($"[CanMaster] ERROR: {ex.Message}");
            return 1;
        }
    }
}
