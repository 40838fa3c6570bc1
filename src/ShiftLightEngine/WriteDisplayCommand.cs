/*
 * Sends a display block field by field in the layout ReadDisplayCommand reads back. Subclasses
 * choose only the command code, and no reply is read.
 */
using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Writes a display block in the order that ReadDisplayCommand reads it.
    /// </summary>
    internal abstract class WriteDisplayCommand : Command
    {
        private Display display;

        protected WriteDisplayCommand(byte code, Display display)
            : base(code)
        {
            this.display = new Display(display);
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            request.Write((byte)display.config);
            request.Write(display.color.red);
            request.Write(display.color.green);
            request.Write(display.color.blue);
            request.Write(display.secondColor.red);
            request.Write(display.secondColor.green);
            request.Write(display.secondColor.blue);
            // Actions go out in the order they are read back. The 44-byte read reply leaves 36
            // bytes after the code and the seven header bytes: six actions of six bytes each.
            foreach (Display.Action action in display.actions)
            {
                request.Write(action.state);
                request.Write(action.time);
                request.Write(action.red);
                request.Write(action.green);
                request.Write(action.blue);
            }
        }
    }
}
