using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Turns the mode on or off in which the unit shows the colour that TestColorCommand sends.
    /// </summary>
    internal class SetColorModeCommand : Command
    {
        private bool enable;

        public SetColorModeCommand(bool enable)
            : base(0x14)
        {
            this.enable = enable;
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            request.Write(enable);
        }
    }
}
