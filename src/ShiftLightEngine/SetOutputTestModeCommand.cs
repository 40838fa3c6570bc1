using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Turns the mode on or off in which the unit sets its outputs as SetOutputsCommand sends.
    /// </summary>
    internal class SetOutputTestModeCommand : Command
    {
        private bool enable;

        public SetOutputTestModeCommand(bool enable)
            : base(0x16)
        {
            this.enable = enable;
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            request.Write(enable);
        }
    }
}
