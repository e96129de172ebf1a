/*
 * Tests how CanalettoFirmware reads Intel HEX application images and the CMS signature that comes
 * with them. Record builds each hex line, and FromText makes a firmware from hex text and an
 * optional CMS stream. The firmware's addressed lines, error messages and signature blocks are
 * then checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CanalettoUpdateNS;
using Xunit;

namespace Tests
{
    public class FirmwareImageTests
    {
        // One Intel-HEX record with its checksum.
        internal static string Record(int type, int addr, params byte[] data)
        {
            byte[] rec = new byte[] { (byte)data.Length, (byte)(addr >> 8), (byte)addr, (byte)type }.Concat(data).ToArray();
            // The checksum is the two's complement of the byte sum, kept to 8 bits. For example,
            // Record(1, 0) gives bytes 00 00 00 01 with sum 1, hence ":00000001FF", the
            // end-of-file record.
            byte sum = (byte)(-rec.Sum(b => b));
            return ":" + Convert.ToHexString(rec) + sum.ToString("X2");
        }

        private static CanalettoFirmware FromText(string hex, byte[] cms = null)
        {
            return new CanalettoFirmware(CanalettoFirmware.PROG_TYPE.C28_APPLICATION_CODE,
                new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(hex))), cms == null ? null : new MemoryStream(cms));
        }

        [Fact]
        public void HexImageGivesAddressedLinesAfterExtendedLinearAddress()
        {
            string hex = string.Join("\n",
                Record(0, 0x0010, 1, 2, 3),
                Record(4, 0, 0x00, 0x08),
                Record(0, 0x1234, 0xAA, 0xBB),
                Record(1, 0));
            CanalettoFirmware fw = FromText(hex);

            Assert.Equal("Main C28 Application", fw.Name);
            // Only the two data records count as firmware lines; the address and end records do
            // not.
            Assert.Equal(2, fw.getFirmwareLength());
            Assert.Equal(0x0010u, fw.getFirmwareLine(0).address);
            Assert.Equal(new byte[] { 1, 2, 3 }, fw.getFirmwareLine(0).data);
            // The type 4 record sets the upper 16 address bits to 0x0008, so the later offset
            // 0x1234 becomes 0x00081234.
            Assert.Equal(0x00081234u, fw.getFirmwareLine(1).address);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, fw.getFirmwareLine(1).data);
        }

        [Fact]
        public void BrokenHexImagesAreRefused()
        {
            // A data record with no end-of-file record is refused, as is an image using a type 2
            // record.
            Assert.Throws<Exception>(() => FromText(Record(0, 0, 1)));
            Assert.Throws<Exception>(() => FromText(Record(2, 0, 0, 0) + "\n" + Record(1, 0)));

            string bad = Record(0, 0, 5);
            bad = bad.Substring(0, bad.Length - 2) + "00";
            Exception e = Assert.Throws<Exception>(() => FromText(string.Join("\n", Record(0, 0, 4), bad, Record(0, 1, 6), Record(1, 0))));
            Assert.Equal("Checksum invalid for line 2", e.Message);
        }

        [Fact]
        public void CmsSignatureIsSplitIntoBlocksOfSixteenBigEndianWords()
        {
            // The 35 bytes become 18 big-endian words, the last being 0x22 padded with 0x00 to
            // 0x2200. These words are cut into blocks of sixteen keyed from 1, so block 1 holds 16
            // words and block 2 holds 2.
            byte[] cms = Enumerable.Range(0, 35).Select(i => (byte)i).ToArray();
            CanalettoFirmware fw = FromText(Record(1, 0), cms);

            Assert.Equal(35, fw.CmsLength);
            Assert.Equal(new[] { 1, 2 }, fw.CmsDataBlock.Keys.ToArray());
            Assert.Equal(16, fw.CmsDataBlock[1].Count);
            Assert.Equal((ushort)0x0001, fw.CmsDataBlock[1][0]);
            Assert.Equal((ushort)0x1E1F, fw.CmsDataBlock[1][15]);
            Assert.Equal(new ushort[] { 0x2021, 0x2200 }, fw.CmsDataBlock[2]);
        }
    }
}
