using System.Runtime.InteropServices;

namespace CanCommon;

/// <summary>
/// Linux's struct can_frame (16 bytes), and the bits that a classical CAN frame takes on the bus.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
public unsafe struct CanFrame {
    private const uint CAN_EFF_FLAG = 0x80000000;
    private const uint CAN_SFF_MASK = 0x7FF;

    [FieldOffset(0)] public uint       CanId;
    [FieldOffset(4)] public byte       Len;
    [FieldOffset(8)] public fixed byte Data[8];

    public static CanFrame BuildStandard(int canId, int dlc, byte fill) {
        var frame = new CanFrame { CanId = (uint)canId & CAN_SFF_MASK, Len = (byte)dlc };
        for (int i = 0; i < dlc; i++) {
            frame.Data[i] = fill;
        }
        return frame;
    }

    public static bool IsExtended(CanFrame frame) => (frame.CanId & CAN_EFF_FLAG) != 0;

    // SOF to EOF plus the 3-bit interframe space.
    public static int BusBitsNominal(int dlc, bool extended) => (extended ? 67 : 47) + 8 * dlc;

    // Worst case: a stuff bit after every 4 of the 34 (54) header and CRC bits plus the data.
    public static int BusBitsWorstCase(int dlc, bool extended) =>
        BusBitsNominal(dlc, extended) + ((extended ? 54 : 34) + 8 * dlc - 1) / 4;
}
