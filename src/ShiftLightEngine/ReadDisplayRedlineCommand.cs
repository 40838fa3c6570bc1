/*
 * Reads the redline display block, using command code 0x28.
 */
namespace ShiftLightEngine
{
    internal class ReadDisplayRedlineCommand : ReadDisplayCommand
    {
        public ReadDisplayRedlineCommand()
            : base(0x28)
        {
        }
    }
}
