/*
 * Sends command 0x13 with mode as a single byte; no reply is read.
 */
using System.IO;

namespace ShiftLightEngine
{
    internal class WriteDemoModeCommand : Command
    {
        private int mode;

        public WriteDemoModeCommand(int mode)
            : base(0x13)
        {
            this.mode = mode;
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            request.Write((byte)mode);
        }
    }
}
