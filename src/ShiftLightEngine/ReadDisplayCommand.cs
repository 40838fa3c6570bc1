using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Reads a display block: config, color, secondColor, then state, time, red, green and blue
    /// of each action. The warning, alarm and redline displays differ only in their code.
    /// </summary>
    internal abstract class ReadDisplayCommand : Command
    {
        public Display display;

        protected ReadDisplayCommand(byte code)
            : base(code)
        {
        }

        protected override uint ReplyLength
        {
            get { return 44; }
        }

        protected override void ReadReply(BinaryReader reply)
        {
            display = new Display();
            display.config = (Display.Config)reply.ReadByte();
            display.color.red = reply.ReadByte();
            display.color.green = reply.ReadByte();
            display.color.blue = reply.ReadByte();
            display.secondColor.red = reply.ReadByte();
            display.secondColor.green = reply.ReadByte();
            display.secondColor.blue = reply.ReadByte();
            foreach (Display.Action action in display.actions)
            {
                action.state = reply.ReadBoolean();
                action.time = reply.ReadUInt16();
                action.red = reply.ReadByte();
                action.green = reply.ReadByte();
                action.blue = reply.ReadByte();
            }
        }
    }
}
