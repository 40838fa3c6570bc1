/*
 * Reads the alarm display block, using command code 0x26.
 */
namespace ShiftLightEngine
{
    internal class ReadDisplayAlarmCommand : ReadDisplayCommand
    {
        public ReadDisplayAlarmCommand()
            : base(0x26)
        {
        }
    }
}
