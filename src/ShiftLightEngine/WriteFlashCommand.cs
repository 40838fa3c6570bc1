/*
 * Sends flash data with command 0x02; the data follows the header that BootCommand writes.
 */
using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// Writes data to flash at address.
    /// </summary>
    internal class WriteFlashCommand : BootCommand
    {
        private byte[] data;

        /// <summary>
        /// BootCommand stores data.Length in one byte, so a packet describes at most 255 data
        /// bytes.
        /// </summary>
        public WriteFlashCommand(byte[] address, byte[] data)
            : base(0x02, data.Length, address)
        {
            this.data = (byte[])data.Clone();
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            base.WriteArguments(request);
            request.Write(data);
        }
    }
}
