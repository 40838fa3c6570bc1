/*
 * Writes the alarm display block, using command code 0x27.
 */
namespace ShiftLightEngine
{
    internal class WriteDisplayAlarmCommand : WriteDisplayCommand
    {
        public WriteDisplayAlarmCommand(Display display)
            : base(0x27, display)
        {
        }
    }
}
