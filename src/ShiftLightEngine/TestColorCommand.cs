/*
 * Sends one colour after code 0x15 as red, green and blue bytes, and reads no reply; the unit
 * shows it while SetColorModeCommand has colour mode on.
 */
using System.IO;

namespace ShiftLightEngine
{
    internal class TestColorCommand : Command
    {
        private RgbColor color;

        public TestColorCommand(RgbColor color)
            : base(0x15)
        {
            this.color = new RgbColor(color);
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            request.Write(color.red);
            request.Write(color.green);
            request.Write(color.blue);
        }
    }
}
