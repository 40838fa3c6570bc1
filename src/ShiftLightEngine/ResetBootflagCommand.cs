using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Clears the boot flag (EEPROM address 0xFF), so the unit restarts in normal mode.
    /// </summary>
    internal class ResetBootflagCommand : BootCommand
    {
        public ResetBootflagCommand()
            : base(0x05, 1, new byte[] { 0x00, 0x00, 0xFF })
        {
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            base.WriteArguments(request);
            request.Write((byte)0x00);
        }
    }
}
