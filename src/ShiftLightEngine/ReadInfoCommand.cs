/*
 * Asks the unit, with command 0x10, for four single-byte revision and product id values and four
 * raw serial number bytes, and leaves them in public fields for the caller.
 */
using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Reads the unit's firmware version, product id and serial number.
    /// </summary>
    internal class ReadInfoCommand : Command
    {
        public byte majorRevision;
        public byte minorRevision;
        public byte majorProductId;
        public byte minorProductId;
        public byte[] serialNumber;

        public ReadInfoCommand()
            : base(0x10)
        {
        }

        /// <summary>
        /// 9 is the echoed command byte, four single bytes and four serial number bytes.
        /// </summary>
        protected override uint ReplyLength
        {
            get { return 9; }
        }

        protected override void ReadReply(BinaryReader reply)
        {
            majorRevision = reply.ReadByte();
            minorRevision = reply.ReadByte();
            majorProductId = reply.ReadByte();
            minorProductId = reply.ReadByte();
            serialNumber = reply.ReadBytes(4);
        }
    }
}
