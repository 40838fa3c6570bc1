namespace ShiftLightEngine
{
    /// <summary>
    /// Sets the unit's boot flag; the unit restarts in boot mode.
    /// </summary>
    internal class EnterBootCommand : Command
    {
        public EnterBootCommand()
            : base(0x12)
        {
        }
    }
}
