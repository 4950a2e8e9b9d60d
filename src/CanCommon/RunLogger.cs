namespace CanCommon;

/// <summary>
/// Writes a run's lines to the console and to its log file.
/// </summary>
public sealed class RunLogger : IDisposable {
    private readonly StreamWriter _writer;

    public RunLogger(string path) {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        _writer = new StreamWriter(path) { AutoFlush = true };
        Path    = path;
    }

    public string Path { get; }

    /// <summary>A new log file name for this role, interface, bitrate and start time.</summary>
    public static string BuildPath(string resultsDir, string role, string iface, int bitrate) =>
        System.IO.Path.Combine(resultsDir, $"{role}_{iface}_{bitrate}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.log");

    public void Line(string text) {
        Console.WriteLine(text);
        _writer.WriteLine(text);
    }

    /// <summary>Writes the pairs to the log only, as key=value lines between [summary] and [end].</summary>
    public void Summary(IEnumerable<KeyValuePair<string, string>> pairs) {
        _writer.WriteLine("[summary]");
        foreach (var (key, value) in pairs) {
            _writer.WriteLine($"{key}={value}");
        }
        _writer.WriteLine("[end]");
    }

    public void Dispose() => _writer.Dispose();
}
