using System;
using System.Text;

namespace HEXReader
{
    /// <summary>
    /// One Intel HEX record: byte count, 16-bit address, record type, data and checksum.
    /// </summary>
    internal class HexLine
    {
        public byte Length;
        public byte[] Address = new byte[2];
        public byte Type;
        public byte Checksum;
        public byte[] Data;
        private byte[] ByteLine = new byte[] {};
        private bool Malformed;

        /// <summary>
        /// Fill a HexLine with data based on a passed caller buffer
        /// </summary>
        /// <param name="MemArray">The array that represents memory that needs to be read from</param>
        /// <param name="StartIndex">The index in memory that the first byte should be read from</param>
        /// <param name="DataLen">The number of bytes to read</param>
        public HexLine(ref byte[] MemArray, int StartIndex, int DataLen)
        {
            // Builds a data record (type 00) addressed by the low 16 bits of StartIndex.
            Length = (byte)DataLen;
            Type = 0x00;

            Data = new byte[DataLen];
            Address[0] = (byte)((StartIndex / 256) % 256);
            Address[1] = (byte)(StartIndex % 256);

            // The checksum covers count, address and data; type 00 adds nothing. Byte arithmetic
            // wraps, and 0x100 minus the sum gives the two's complement.
            Checksum = (byte)(DataLen + Address[0] + Address[1]);
            for (int i = 0; i < DataLen; i++)
            {
                Data[i] = MemArray[i + StartIndex];
                Checksum += Data[i];
            }
            Checksum = (byte)(0x100 - Checksum);
        }

        /// <summary>
        /// Instantiate a Hex Line from a string
        /// </summary>
        /// <param name="line">The string that contains the Hex Line</param>
        public HexLine(string line)
        {
            if (line == null || line.Length < 1)
            {
                Malformed = true;
                Data = new byte[0];
                return;
            }
            // Skips the first character, the ':' start code, without checking it.
            ByteLine = HexEncoding.GetBytes(line.Substring(1), out _);
            // A record needs 5 bytes (count, two address bytes, type, checksum) plus the data
            // bytes given by the count. The checksum is taken from the last byte, so any extra
            // bytes sit between data and checksum.
            if (ByteLine == null || ByteLine.Length < 5 || ByteLine.Length < ByteLine[0] + 5)
            {
                Malformed = true;
                Data = new byte[0];
                return;
            }
            Length = ByteLine[0];
            Address[0] = ByteLine[1];
            Address[1] = ByteLine[2];

            Type = ByteLine[3];
            Data = new byte[Length];
            for (int i = 0; i < Length; i++)
            {
                Data[i] = ByteLine[i + 4];
            }
            Checksum = ByteLine[ByteLine.Length - 1];
        }

        /// <summary>
        /// Create a string in the standard HEX format
        /// </summary>
        public override string ToString()
        {
            // The type is always written as 00, so only data records round-trip.
            return ":" + HexEncoding.ToString(new byte[1] { (byte)Data.Length }) + HexEncoding.ToString(Address) + "00" + 
                HexEncoding.ToString(Data) + HexEncoding.ToString(new byte[1] { Checksum });
        }

        /// <summary>
        /// Verify checksum
        /// </summary>
        public bool IsValid()
        {
            if (Malformed)
                return false;
            // If the sum is a multiple of 0x100, this yields 0x100, which truncates to 0 as a byte
            // and so matches a zero checksum.
            int LineSum = this.Length + this.Address[0] + this.Address[1] + this.Type;
            for (int i = 0; i < this.Length; i++)
            {
                LineSum += this.Data[i];
            }
            LineSum = (0x100 - LineSum % 0x100);
            byte NewChecksum = (byte)LineSum;
            if (NewChecksum != this.Checksum)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Check if there is no data in the line, used to discard empty memory
        /// </summary>
        public bool IsEmpty()
        {
            // A line with no data counts as empty.
            for (int i = 0; i < this.Data.Length; i++)
            {
                if (this.Data[i] != 0xFF)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
