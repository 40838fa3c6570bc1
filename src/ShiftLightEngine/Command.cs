using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// One exchange with the unit, as ../shared/PROTOCOL.md gives it. Execute sends the command
    /// code and what WriteArguments adds, then reads a reply of ReplyLength bytes (none when 0)
    /// and hands what follows its command code to ReadReply. Driver failures reach the caller as
    /// DriverException.
    /// </summary>
    internal abstract class Command
    {
        private byte code;

        protected Command(byte code)
        {
            this.code = code;
        }

        protected virtual uint ReplyLength
        {
            get { return 0; }
        }

        protected virtual void WriteArguments(BinaryWriter request)
        {
        }

        protected virtual void ReadReply(BinaryReader reply)
        {
        }

        public void Execute()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter request = new BinaryWriter(stream);
            request.Write(code);
            WriteArguments(request);
            byte[] data = stream.ToArray();

            MPUSBDriver.Instance.SendReceive(ref data, ReplyLength);

            if (ReplyLength > 0)
            {
                ReadReply(new BinaryReader(new MemoryStream(data, 1, data.Length - 1)));
            }
        }
    }
}
