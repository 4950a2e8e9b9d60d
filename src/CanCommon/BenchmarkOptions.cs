/*
 * Turns a role's command-line arguments into an options object. It starts from the property
 * defaults and overwrites one property for each recognized flag, in order, so a repeated flag
 * keeps its last value. Value and Number share the loop index, which they advance past each value
 * they consume. Number builds on Value to parse and range-check integers, in decimal or hex.
 * --help prints the usage and returns null at once, without looking at later arguments, and any
 * unknown flag, missing value or out-of-range number throws ArgumentException.
 */
using System.Globalization;

namespace CanCommon;

/// <summary>
/// Command-line options of a benchmark role.
/// </summary>
public sealed class BenchmarkOptions {
    public string Interface       { get; private set; } = "";
    public int    Bitrate         { get; private set; } = 500000;
    public int    CanId           { get; private set; } = 0x123;
    public int    Dlc             { get; private set; } = 8;
    public byte   PayloadFill     { get; private set; } = 0xAA;
    public int    DurationSeconds { get; private set; } = 10;
    public int    TxBatch         { get; private set; } = 32;
    public bool   Realtime        { get; private set; }
    public int    RtPriority      { get; private set; } = 80;
    public bool   Configure       { get; private set; }
    public string ResultsDir      { get; private set; } = "results";

    /// <summary>
    /// The "0.###" format drops trailing zeros: 500000 gives "500 kbit/s", and 33333 gives "33.333
    /// kbit/s".
    /// </summary>
    public string BitrateLabel => $"{Bitrate / 1000.0:0.###} kbit/s";
    /// <summary>
    /// Dlc copies of the fill byte as two-digit hex, joined by spaces: fill 0x5A with Dlc 4 gives
    /// "5A 5A 5A 5A", and Dlc 0 gives an empty string.
    /// </summary>
    public string PayloadHex   => string.Join(" ", Enumerable.Repeat(PayloadFill.ToString("X2"), Dlc));

    /// <summary>Null when only the usage was asked for; a bad option throws.</summary>
    public static BenchmarkOptions? Parse(string[] args, string defaultInterface, string defaultRole) {
        // The interface default comes from the caller, and every other default comes from the
        // property initializers.
        var o = new BenchmarkOptions { Interface = defaultInterface };
        for (int i = 0; i < args.Length; i++) {
            switch (args[i]) {
                case "-h": case "--help":
                    Console.WriteLine(Usage(defaultInterface, defaultRole));
                    return null;
                case "-i": case "--interface": o.Interface       = Value(args, ref i); break;
                case "-b": case "--bitrate":   o.Bitrate         = Number(args, ref i, 1, 1_000_000); break;
                // Read as bare hex digits, so "321" means 0x321, and a "0x" prefix fails to parse;
                // the range keeps the ID within 11 bits.
                case "--id":                   o.CanId           = Number(args, ref i, 0, 0x7FF, NumberStyles.HexNumber); break;
                case "--dlc":                  o.Dlc             = Number(args, ref i, 0, 8); break;
                // The cast cannot lose bits, because Number has already limited the value to
                // 0..0xFF.
                case "--fill":                 o.PayloadFill     = (byte)Number(args, ref i, 0, 0xFF, NumberStyles.HexNumber); break;
                case "-d": case "--duration":  o.DurationSeconds = Number(args, ref i, 1, int.MaxValue); break;
                case "--tx-batch":             o.TxBatch         = Number(args, ref i, 1, int.MaxValue); break;
                case "--realtime":             o.Realtime        = true; break;
                case "--rt-priority":          o.RtPriority      = Number(args, ref i, 1, 99); break;
                case "--configure":            o.Configure       = true; break;
                case "--results":              o.ResultsDir      = Value(args, ref i); break;
                default: throw new ArgumentException($"unknown option '{args[i]}' (see --help)");
            }
        }
        return o;
    }

    /// <summary>
    /// The pre-increment moves the caller's index onto the value, so the loop resumes after it. If
    /// the flag was the last argument, i equals args.Length and args[i - 1] names that flag in the
    /// error.
    /// </summary>
    private static string Value(string[] args, ref int i) =>
        ++i < args.Length ? args[i] : throw new ArgumentException($"{args[i - 1]} needs a value");

    private static int Number(string[] args, ref int i, int min, int max,
                              NumberStyles style = NumberStyles.None) {
        string v     = Value(args, ref i);
        // With NumberStyles.None only plain digits parse, so "-5", "+5" and " 5" are rejected, and
        // hex flags report their range in hex, as in "hex 0 to 7FF".
        string range = style == NumberStyles.None ? $"{min} to {max}" : $"hex {min:X} to {max:X}";
        // A parse failure, including a value too large for int, and an out-of-range value give the
        // same message, for example "--dlc 9: expected 0 to 8".
        return int.TryParse(v, style, CultureInfo.InvariantCulture, out int n) && n >= min && n <= max
            ? n
            : throw new ArgumentException($"{args[i - 1]} {v}: expected {range}");
    }

    /// <summary>
    /// The defaults shown in this text are written out by hand and must be kept in step with the
    /// property initializers above.
    /// </summary>
    private static string Usage(string iface, string role) => $"""
        SocketCAN bus-load benchmark, {role} role. Options:
          -i, --interface NAME  CAN interface (default {iface})
          -b, --bitrate BIT/S   bitrate (default 500000)
              --id HEX          11-bit CAN ID (default 123)
              --dlc N           payload length 0..8 (default 8)
              --fill HEX        payload byte (default AA)
          -d, --duration S      run time in seconds (default 10)
              --tx-batch N      frames per sendmmsg (default 32)
              --realtime        run the TX thread under SCHED_FIFO
              --rt-priority N   its priority 1..99 (default 80)
              --configure       set bitrate and TX queue with ip link first
              --results DIR     log folder (default results)
          -h, --help            this text
        """;
}
