using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Reads length bytes of flash at address into DataOut.
    /// </summary>
    internal class ReadFlashCommand : BootCommand
    {
        private int length;
        public byte[] DataOut;

        public ReadFlashCommand(byte[] address, int length)
            : base(0x01, length, address)
        {
            this.length = length;
        }

        protected override uint ReplyLength
        {
            get { return (uint)(5 + length); }
        }

        protected override void ReadReply(BinaryReader reply)
        {
            // The reply repeats the request's header before the data.
            reply.ReadBytes(4);
            DataOut = reply.ReadBytes(length);
        }
    }
}
