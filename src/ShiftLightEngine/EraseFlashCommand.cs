namespace ShiftLightEngine
{
    /// <summary>
    /// Erases the 64-byte row of flash at address.
    /// </summary>
    internal class EraseFlashCommand : BootCommand
    {
        public EraseFlashCommand(byte[] address)
            : base(0x03, 1, address)
        {
        }
    }
}
