/*
 * Reads the warning display block, using command code 0x24.
 */
namespace ShiftLightEngine
{
    internal class ReadDisplayWarningCommand : ReadDisplayCommand
    {
        public ReadDisplayWarningCommand()
            : base(0x24)
        {
        }
    }
}
