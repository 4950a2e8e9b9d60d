using System.Diagnostics;

namespace CanCommon;

/// <summary>
/// Sets a CAN interface's bitrate and TX queue length with iproute2's `ip link`.
/// </summary>
public static class InterfaceConfigurator {
    public static void SetBitrate(string iface, int bitrate, int txQueueLen) {
        // The bitrate can only be changed while the interface is down.
        Ip("link", "set", iface, "down");
        Ip("link", "set", iface, "type", "can", "bitrate", bitrate.ToString());
        Ip("link", "set", iface, "txqueuelen", txQueueLen.ToString());
        Ip("link", "set", iface, "up");
    }

    private static void Ip(params string[] args) {
        using var ip = Process.Start(new ProcessStartInfo("ip", args) { RedirectStandardError = true })!;
        string error = ip.StandardError.ReadToEnd();
        ip.WaitForExit();
        if (ip.ExitCode != 0) {
            throw new InvalidOperationException($"ip {string.Join(' ', args)} failed: {error.Trim()}");
        }
    }
}
