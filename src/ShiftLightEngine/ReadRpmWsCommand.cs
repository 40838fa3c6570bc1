using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Reads the counter ticks of one engine and one wheel revolution; 65535 means no signal.
    /// </summary>
    internal class ReadRpmWsCommand : Command
    {
        public ushort RpmTicks;
        public ushort WsTicks;

        public ReadRpmWsCommand()
            : base(0x11)
        {
        }

        protected override uint ReplyLength
        {
            get { return 5; }
        }

        protected override void ReadReply(BinaryReader reply)
        {
            RpmTicks = reply.ReadUInt16();
            WsTicks = reply.ReadUInt16();
        }
    }
}
