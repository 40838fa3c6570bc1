/*
 * Writes the warning display block, using command code 0x25.
 */
namespace ShiftLightEngine
{
    internal class WriteDisplayWarningCommand : WriteDisplayCommand
    {
        public WriteDisplayWarningCommand(Display display)
            : base(0x25, display)
        {
        }
    }
}
