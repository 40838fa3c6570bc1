/*
 * Holds an in-memory image of a PIC's program memory, EEPROM, ID locations and config words, along
 * with the sizes HexInterpreter uses to allocate them. It can also render the image as a hex dump.
 * ToString prints each region under a heading and uses ChunkDisplayArray for the two large
 * regions.
 */
using System;

namespace HEXReader
{
    public class VirtualPIC
    {
        /// <summary>
        /// Null until loaded. A null region is omitted from both ToString and
        /// HexInterpreter.WriteHEX.
        /// </summary>
        public byte[] ProgMem;
        public byte[] EEPROM;
        public byte[] IDlocs;
        public byte[] ConfigWords;
        public byte[] DevID;

        public enum ChipType { PIC18F2455 }
        public int ProgMemCapacity;     //size in bytes
        public int EEPROMCapacity;      //size in bytes
        public int ConfigWordsNumBytes;
        public ChipType Chip;

        /// <summary>
        /// Every chip value gets the same capacities: 24576 program bytes, 256 EEPROM bytes and 14
        /// config bytes. The enum has only one member.
        /// </summary>
        public VirtualPIC(ChipType chip)
        {
            Chip = chip;
            ProgMemCapacity = 24576;
            EEPROMCapacity = 256;
            ConfigWordsNumBytes = 14;
        }

        public VirtualPIC(ChipType chip, byte[] progmem, byte[] eeprom, byte[] idlocations, byte[] configwords)
            : this(chip)
        {
            ProgMem = progmem;
            EEPROM = eeprom;
            IDlocs = idlocations;
            ConfigWords = configwords;
        }

        /// <summary>
        /// Splits the array into 16-byte rows, each labelled in brackets with the two bytes of its
        /// offset. Rows that are entirely 0xFF are left out, and a final partial row is padded with
        /// 0xFF.
        /// </summary>
        private string ChunkDisplayArray(ref byte[] array)
        {
            bool EmptyByteArray = true;
            string Line = "";
            byte[] ByteLine = new byte[16];

            for (int i = 0; i < array.Length; i += 16)
            {
                EmptyByteArray = true;
                for (int j = 0; j < 16; j++)
                {
                    if ((i + j) < array.Length)
                    {
                        ByteLine[j] = array[i + j];
                        if (array[i + j] != 0xFF)
                        {
                            EmptyByteArray = false;
                        }
                    }
                    else
                    {
                        ByteLine[j] = 0xFF;
                    }
                }
                if (EmptyByteArray == false)
                {
                    Line += "[" + HexEncoding.ToString(new byte[] { (byte)((i / 256) % 256), (byte)(i % 256) }) + "]";
                    Line += HexEncoding.ToString(ByteLine, true) + "\r\n";
                }
            }

            return Line;
        }

        /// <summary>
        /// Lines are joined with CRLF. ID locations and config words are dumped as one run without
        /// row labels, and a null region prints only its heading.
        /// </summary>
        public override string ToString()
        {
            string s = "";

            s += "Program Memory:\r\n\r\n";
            s += "      00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F\r\n";

            if (ProgMem != null)
            {
                s += ChunkDisplayArray(ref ProgMem);
            }

            s += "\r\nEEPROM:\r\n\r\n";
            if (EEPROM != null)
            {
                s += ChunkDisplayArray(ref EEPROM);
            }

            s += "\r\nID Locations:\r\n\r\n";
            if (IDlocs != null)
            {
                s += HexEncoding.ToString(IDlocs, true);
            }

            s += "\r\nConfig Words:\r\n\r\n";
            if (ConfigWords != null)
            {
                s += HexEncoding.ToString(ConfigWords, true);
            }

            return s;
        }

    }
}
