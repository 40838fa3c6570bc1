/*
 * Binds mpusbapi.dll's stub_ exports so tests can set the unit's mode and tick counts, clear it,
 * and read back what it was sent or holds in program memory; the public wrappers allocate the
 * buffer that the native call fills.
 */
using System.Runtime.InteropServices;

/// <summary>
/// The test calls of the stand-in unit (stubs/mpusbapi.c), the same library that MPUSBDriver loads.
/// </summary>
internal static class StandInUnit
{
    /// <summary>
    /// Mode values passed to SetMode.
    /// </summary>
    public const int Unplugged = 0, Normal = 1, Boot = 2;

    [DllImport("mpusbapi.dll", EntryPoint = "stub_set_mode")]
    public static extern void SetMode(int mode);

    [DllImport("mpusbapi.dll", EntryPoint = "stub_set_ticks")]
    public static extern void SetTicks(ushort rpm, ushort ws);

    [DllImport("mpusbapi.dll", EntryPoint = "stub_clear")]
    public static extern void Clear();

    [DllImport("mpusbapi.dll", EntryPoint = "stub_last_sent")]
    private static extern void LastSent(byte code, byte[] data, uint length);

    [DllImport("mpusbapi.dll", EntryPoint = "stub_read_program")]
    private static extern void ReadProgram(uint offset, byte[] data, uint length);

    /// <summary>
    /// Returns the last bytes sent under code in a new buffer of the given length; a negative
    /// length throws at the allocation, before the native call.
    /// </summary>
    public static byte[] LastSent(byte code, int length)
    {
        byte[] data = new byte[length];
        LastSent(code, data, (uint)length);
        return data;
    }

    public static byte[] ReadProgram(int offset, int length)
    {
        byte[] data = new byte[length];
        ReadProgram((uint)offset, data, (uint)length);
        return data;
    }
}
