namespace ShiftLightEngine
{
    /// <summary>
    /// Restarts the unit. It sends no reply.
    /// </summary>
    internal class ResetCommand : BootCommand
    {
        public ResetCommand()
            : base(0xFF, 0, new byte[3])
        {
        }

        protected override uint ReplyLength
        {
            get { return 0; }
        }
    }
}
