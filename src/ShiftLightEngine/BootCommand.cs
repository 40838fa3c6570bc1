using System.IO;

namespace ShiftLightEngine
{
    /// <summary>
    /// A boot loader packet: [code][len][address low][address high][address upper][data ...].
    /// The address is handed over as {upper, high, low}.
    /// </summary>
    internal abstract class BootCommand : Command
    {
        private byte length;
        private byte[] address;

        protected BootCommand(byte code, int length, byte[] address)
            : base(code)
        {
            this.length = (byte)length;
            this.address = (byte[])address.Clone();
        }

        protected override uint ReplyLength
        {
            get { return 1; }
        }

        protected override void WriteArguments(BinaryWriter request)
        {
            request.Write(length);
            request.Write(address[2]);
            request.Write(address[1]);
            request.Write(address[0]);
        }
    }
}
