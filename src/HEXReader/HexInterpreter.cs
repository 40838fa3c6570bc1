/*
 * Loads an Intel HEX file into the memory regions of a VirtualPIC and writes such a file back out
 * from them. ReadHEX walks the records in order and keeps the byte from the latest
 * address-selection record in AddressMSB. That byte decides whether each data record lands in
 * program memory, EEPROM, ID locations or config words. When all records are read, program memory
 * is trimmed to its last non-blank 16-byte row. Bad checksums or out-of-range records do not stop
 * parsing; they clear IsValid, which callers check after ReadHEX. WriteHEX emits each non-null
 * region behind its selection record, 16 data bytes per record, through HexLine.
 */
using System;
using System.IO;

namespace HEXReader
{
    public class HexInterpreter
    {
        /// <summary>
        /// Region selector taken from the latest address-selection record. It is reset to 0x00 for
        /// each read, so data that comes before any selection goes to program memory.
        /// </summary>
        private byte AddressMSB;
        /// <summary>
        /// 16-bit offset of the current data record, high byte first; for example, address bytes
        /// 0x12 and 0x34 give 0x1234.
        /// </summary>
        private int IntAddress;
        private string FileName;
        private StreamReader hexread;
        private StreamWriter hexwrite;
        /// <summary>
        /// Reset to true at the start of each read. Any invalid line, out-of-range record or
        /// too-short selection record during ReadHEX sets it to false.
        /// </summary>
        public bool IsValid = true;

        public HexInterpreter(string filename)
        {
            FileName = filename;
        }

        /// <summary>
        /// Returns 1 whenever it reaches the end, so success has to be judged from IsValid instead.
        /// All four memory arrays on pic are replaced, so their earlier contents are lost.
        /// </summary>
        public UInt32 ReadHEX(VirtualPIC pic)
        {


            // ProgMem is rebuilt at full capacity and filled with 0xFF, the erased value, so gaps
            // in the file read as blank. The other regions are dropped, so only the file's own
            // records fill them.
            hexread = new StreamReader(FileName);
            pic.ProgMem = new byte[pic.ProgMemCapacity];
            pic.EEPROM = null;
            pic.IDlocs = null;
            pic.ConfigWords = null;

            for (int i = 0; i < pic.ProgMemCapacity; i++)
            {
                pic.ProgMem[i] = 0xFF;
            }

            IsValid = true;
            AddressMSB = 0x00;

            // A null or malformed line, such as the first line of an empty file, gives a HexLine
            // with type 0 and no data. It passes through the data case without writing anything
            // and only marks the read invalid.
            HexLine InputLine = new HexLine(hexread.ReadLine());
            if (InputLine.IsValid() == false)
            {
                IsValid = false;
            }
            // Parsing stops at the end-of-file record (type 01) or after the stream's last line.
            while (InputLine.Type != 0x01)
            {
                switch (InputLine.Type)
                {
                    case (0x00):        //data line
                        // Only program memory uses the full 16-bit offset; the other regions below
                        // index by the low address byte alone.
                        IntAddress = (256 * InputLine.Address[0] + InputLine.Address[1]);
                        if (AddressMSB == 0x00)     //globally selected address byte is 0x00 --> Program Memory
                        {
                            if (Fits(pic.ProgMem, IntAddress, InputLine.Length))
                            {
                                for (int i = 0; i < InputLine.Length; i++)
                                {
                                   pic.ProgMem[i + IntAddress] = InputLine.Data[i];
                                }
                            }
                            else
                            {
                                IsValid = false;
                            }
                        }
                        else if (AddressMSB == 0xF0)  //globally selected address byte is 0xF0 --> EEPROM
                        {
                            if (pic.EEPROM == null)
                            {
                                pic.EEPROM = new byte[pic.EEPROMCapacity];
                                for (int i = 0; i < pic.EEPROMCapacity; i++)
                                {
                                    pic.EEPROM[i] = 0xFF;
                                }
                            }
                            // Only the low address byte is used as the EEPROM offset, so the
                            // 256-byte array covers offsets 0x00 to 0xFF. A record that runs past
                            // the end is rejected as a whole.
                            if (Fits(pic.EEPROM, InputLine.Address[1], InputLine.Length))
                            {
                                for (int i = 0; i < InputLine.Length; i++)
                                {
                                    pic.EEPROM[i + InputLine.Address[1]] = InputLine.Data[i];
                                }
                            }
                            else
                            {
                                IsValid = false;
                            }

                        }
                        else if (AddressMSB == 0x20)    //globally selected address byte is 0x20 --> ID Locations
                        {
                            if (pic.IDlocs == null)
                            {
                                // Unlike program memory and EEPROM, ID locations and config words
                                // start zero-filled, so any byte the file does not set reads as
                                // 0x00.
                                pic.IDlocs = new byte[8];
                            }
                            if (Fits(pic.IDlocs, InputLine.Address[1], InputLine.Length))
                            {
                                for (int i = 0; i < InputLine.Length; i++)
                                {
                                    pic.IDlocs[i + InputLine.Address[1]] = InputLine.Data[i];
                                }
                            }
                            else
                            {
                                IsValid = false;
                            }
                        }
                        else if (AddressMSB == 0x30)    //globally selected address byte is 0x30 --> Config Words
                        {
                            if (pic.ConfigWords == null)
                            {
                                pic.ConfigWords = new byte[pic.ConfigWordsNumBytes];
                            }
                            if (Fits(pic.ConfigWords, InputLine.Address[1], InputLine.Length))
                            {
                                for (int i = 0; i < InputLine.Length; i++)
                                {
                                    pic.ConfigWords[i + InputLine.Address[1]] = InputLine.Data[i];
                                }
                            }
                            else
                            {
                                IsValid = false;
                            }
                        }
                        break;
                    case (0x01):        //end of file line
                        break;
                    // The record's second data byte becomes the region selector, and the data case
                    // compares it with 0x00, 0xF0, 0x20 and 0x30. With any other value, later data
                    // records are skipped without marking the read invalid.
                    case (0x04):        //new high order address
                        if (InputLine.Length >= 2)
                        {
                            AddressMSB = InputLine.Data[1];
                        }
                        else
                        {
                            IsValid = false;
                        }
                        break;
                }
                // The check comes after the current line is handled, so the last line is still
                // processed when the file has no end-of-file record.
                if (hexread.EndOfStream)
                {
                    break;
                }
                InputLine = new HexLine(hexread.ReadLine());
                if (InputLine.IsValid() == false)
                {
                    IsValid = false;
                }
            }

            // final processing according to memory needs
            int LastDataIndex = pic.ProgMemCapacity - 1;
            // Scans downward for the highest non-0xFF byte. If program memory is entirely blank,
            // the scan stops at index 0.
            for (; LastDataIndex > 0; LastDataIndex--)
            {
                if (pic.ProgMem[LastDataIndex] != 0xFF)
                {
                    break;
                }
            }

            // Rounds up to the end of that byte's 16-byte row. For example, last data at 0x1234
            // gives 0x1234 - 4 + 16 = 0x1240 bytes, and a blank image still keeps one row. The
            // length is always a multiple of 16, so UpdateControl.Write, which sends whole 16-byte
            // rows, covers every byte.
            int NewSize = LastDataIndex - LastDataIndex % 16 + 16;

            byte[] NewProgMem = new byte[NewSize];

            for (int i = 0; i < NewSize; i++)
            {
                NewProgMem[i] = pic.ProgMem[i];
            }
            pic.ProgMem = NewProgMem;

            

            hexread.Close();
            return 1;
        }

        /// <summary>
        /// True when count bytes starting at offset lie inside target. A zero count at an offset
        /// equal to the length still fits, and a null target never does.
        /// </summary>
        private bool Fits(byte[] target, int offset, int count)
        {
            return target != null && offset >= 0 && offset + count <= target.Length;
        }

        /// <summary>
        /// Overwrites FileName. ProgMem must be set because it is written unconditionally. Null
        /// EEPROM, ID or config arrays are left out, which matches what ReadHEX leaves null when a
        /// file lacks those regions.
        /// </summary>
        public void WriteHEX(VirtualPIC pic)
        {
            hexwrite = new StreamWriter(FileName);

            // Each region is preceded by its address-selection record, so a reader such as ReadHEX
            // switches region before reaching that region's data records.
            hexwrite.WriteLine(":020000040000FA");                          //program memory adress selection
            ChunkWriteArray(ref pic.ProgMem, ref hexwrite);
           
            if (pic.EEPROM != null)
            {
                hexwrite.WriteLine(":0200000400F00A");                      //eeprom adress selection
                ChunkWriteArray(ref pic.EEPROM, ref hexwrite);
            }

            if (pic.IDlocs != null)                                         //id location adress selection
            {
                hexwrite.WriteLine(":020000040020DA");
                ChunkWriteArray(ref pic.IDlocs, ref hexwrite);
            }

            if (pic.ConfigWords != null)                                    //config words memory adress selection
            {
                hexwrite.WriteLine(":020000040030CA");
                ChunkWriteArray(ref pic.ConfigWords, ref hexwrite);
            }

            // End-of-file record, which ends ReadHEX's loop.
            hexwrite.WriteLine(":00000001FF");                              //end of file

            hexwrite.Close();
        }

        // writes arrays with 16 bytes per Line (standard HEX format)
        private void ChunkWriteArray(ref byte[] array, ref StreamWriter outfile)
        {
            // Record length. It shrinks once for a final partial chunk; for example, 14 config
            // bytes make a single 14-byte record.
            int DefLength = 16;
            HexLine WriteLine;
            for (int i = 0; i < array.Length; )
            {
                if (((array.Length - i)) < DefLength)
                {
                    DefLength = (array.Length - i);
                }
                // The record address is the index within this array, so each region's records
                // start at offset 0 under its own selection record.
                WriteLine = new HexLine(ref array, i, DefLength);
                // Rows that are all 0xFF are not written, since they match the erased value
                // ReadHEX fills gaps with. Zero-filled ID or config bytes are still written.
                if (WriteLine.IsEmpty() != true)
                {
                    outfile.WriteLine(WriteLine.ToString());
                }
                i += DefLength;
            }
        }
    }
}
