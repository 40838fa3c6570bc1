/*
 * Writes the redline display block, using command code 0x29.
 */
namespace ShiftLightEngine
{
    internal class WriteDisplayRedlineCommand : WriteDisplayCommand
    {
        public WriteDisplayRedlineCommand(Display display)
            : base(0x29, display)
        {
        }
    }
}
