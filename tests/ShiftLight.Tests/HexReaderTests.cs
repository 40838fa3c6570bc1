/*
 * Tests HexInterpreter and VirtualPIC through temporary files. One sample image is read into a
 * PIC18F2455 model and checked region by region. Damaged records must leave IsValid false, writing
 * and reading back must keep each region, and ToString must list only non-blank rows under their
 * offsets.
 */
using System.IO;
using HEXReader;
using Xunit;

public class HexReaderTests
{
    /// <summary>
    /// Program bytes at 0x0000 to 0x0013 come first. Extended-address records then send two bytes
    /// to EEPROM, four to the ID locations and two to the configuration words, before an
    /// end-of-file record.
    /// </summary>
    private const string Image =
        ":020000040000FA\n:100000000102030405060708090A0B0C0D0E0F1068\n:04001000AABBCCDDDE\n" +
        ":0200000400F00A\n:020000001122CB\n:020000040020DA\n:0400000001020304F2\n" +
        ":020000040030CA\n:020000000E3CB4\n:00000001FF\n";

    private static VirtualPIC Read(string text, out HexInterpreter reader)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        VirtualPIC pic = new VirtualPIC(VirtualPIC.ChipType.PIC18F2455);
        reader = new HexInterpreter(path);
        reader.ReadHEX(pic);
        return pic;
    }

    [Fact]
    public void ReadHEXPutsEachRecordInItsRegionAndTrimsProgramMemoryToWholeRows()
    {
        VirtualPIC pic = Read(Image, out HexInterpreter reader);

        Assert.True(reader.IsValid);
        // The records fill 0x14 bytes, and memory is rounded up to 0x20; gaps and padding read as
        // 0xFF.
        Assert.Equal(0x20, pic.ProgMem.Length);
        Assert.Equal(new byte[] { 0x0F, 0x10, 0xAA, 0xBB, 0xCC, 0xDD, 0xFF }, pic.ProgMem[14..21]);
        Assert.Equal(new byte[] { 0x11, 0x22, 0xFF }, pic.EEPROM[0..3]);
        Assert.Equal(256, pic.EEPROM.Length);
        // ID locations that the file leaves out stay 0, not 0xFF.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 }, pic.IDlocs);
        Assert.Equal(new byte[] { 0x0E, 0x3C }, pic.ConfigWords[0..2]);
        Assert.Equal(14, pic.ConfigWords.Length);

        string programOnly = Path.GetTempFileName();
        File.WriteAllText(programOnly, ":04001000AABBCCDDDE\n:00000001FF\n");
        new HexInterpreter(programOnly).ReadHEX(pic);
        // Reading a file with no EEPROM, ID or configuration records into the same model leaves
        // those regions null.
        Assert.Equal(((byte[])null, (byte[])null, (byte[])null), (pic.EEPROM, pic.IDlocs, pic.ConfigWords));
    }

    [Theory]
    [InlineData(":0400000001020304F3")]   // bad checksum
    [InlineData(":0400060001020304EC")]   // ID record past the 8 ID locations
    public void ReadHEXOfABadRecordLeavesIsValidFalse(string record)
    {
        // Only the ID-location record is replaced, so any failure comes from that record.
        Read(Image.Replace(":0400000001020304F2", record), out HexInterpreter reader);

        Assert.False(reader.IsValid);
    }

    [Fact]
    public void WriteHEXThenReadHEXGivesTheSameImage()
    {
        VirtualPIC pic = Read(Image, out _);
        string path = Path.GetTempFileName();
        new HexInterpreter(path).WriteHEX(pic);

        VirtualPIC again = Read(File.ReadAllText(path), out HexInterpreter reader);

        Assert.True(reader.IsValid);
        Assert.Equal(pic.ProgMem, again.ProgMem);
        Assert.Equal(pic.EEPROM, again.EEPROM);
        Assert.Equal(pic.IDlocs, again.IDlocs);
        Assert.Equal(pic.ConfigWords, again.ConfigWords);
    }

    [Fact]
    public void ToStringShowsTheNonBlankRowsUnderTheirOffsets()
    {
        string[] lines = Read(Image, out _).ToString().Split("\r\n");

        Assert.Equal("      00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F", lines[2]);
        Assert.Equal("[0000]01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F 10", lines[3]);
        Assert.Equal("[0010]AA BB CC DD FF FF FF FF FF FF FF FF FF FF FF FF", lines[4]);
        Assert.Equal("[0000]11 22 FF FF FF FF FF FF FF FF FF FF FF FF FF FF", lines[8]);
        // All-0xFF EEPROM rows are left out, so the line after the one EEPROM row is empty.
        Assert.Equal("", lines[9]);
        Assert.Equal("01 02 03 04 00 00 00 00", lines[12]);
        Assert.StartsWith("Program Memory:\r\n", new VirtualPIC(VirtualPIC.ChipType.PIC18F2455).ToString());
    }
}
