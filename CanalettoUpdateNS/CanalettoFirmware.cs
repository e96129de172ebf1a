/*
 * Reads an Intel HEX text image into a list of address/payload records and can also load a binary
 * companion file, split into blocks of big-endian 16-bit words. The constructors that take file
 * names open the files and close them afterwards; the stream constructor reads streams the caller
 * supplies. When a binary input is given, it is parsed before the hex text. The hex parser fills
 * firmware, sets ProgramType and calls generateName, so Name always matches the last image loaded.
 * Callers then walk the records with getFirmwareLength and getFirmwareLine.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Ionic.Zip;

namespace CanalettoUpdateNS
{
    /// <summary>
    /// One data record from the image: its full 32-bit address, made from the extended base plus
    /// the record offset, and its payload bytes.
    /// </summary>
    public struct FirmwareLine
    {
        public uint address;
        public byte[] data;

        public FirmwareLine(uint addr, byte[] d)
        {
            address = addr;
            data = d;
        }
    }

    public class CanalettoFirmware
    {
        /// <summary>
        /// The byte value of each member is what ProgramType stores, and generateName maps it to a
        /// display name.
        /// </summary>
        public enum PROG_TYPE : byte
        {
            M3_BOOT_BLOCK = 0,
            M3_APPLICATION_CODE,
            C28_BOOT_BLOCK,
            C28_APPLICATION_CODE,
            HF_M3_BOOT_BLOCK,
            HF_M3_APPLICATION_CODE,
            HF_C28_BOOT_BLOCK,
            HF_C28_APPLICATION_CODE
        }

        /// <summary>
        /// Records are kept in file order. No sorting or merging of addresses is done.
        /// </summary>
        public FirmwareLine[] firmware;
        public ushort ProgramType { get; set; }
        public string Name;
        /// <summary>
        /// Block numbers start at 1, and each list holds up to 16 words. The dictionary is only
        /// created by the constructors that accept binary input.
        /// </summary>
        public Dictionary<int, List<ushort>> CmsDataBlock {get; set;}
        /// <summary>
        /// The byte length of the binary input before padding, so for an odd-sized input it is one
        /// less than twice the word count.
        /// </summary>
        public int CmsLength { get; set; }

        public CanalettoFirmware(PROG_TYPE program_type, FirmwareLine[] firmware_lines)
        {
            // The enum's byte value is widened into the ushort property.
            ProgramType = (byte)program_type;
            firmware = firmware_lines;
            generateName();
        }

        public CanalettoFirmware(PROG_TYPE program_type, string file_name)
        {
            // The reader is closed in the finally block even when parsing throws.
            StreamReader file = new StreamReader(file_name);
            try
            {
                CanalettoFirmware_init_from_stream((byte)program_type, file);
            }
            finally
            {
                file.Close();
            }
        }
        
        public CanalettoFirmware(PROG_TYPE program_type, string fw_name, string cms_name)
        {
            StreamReader file     = new StreamReader(fw_name);
            FileStream cmsStream = null;
            CmsDataBlock = new Dictionary<int, List<ushort>>();
            try
            {
                // FileMode.Open throws if the file is missing, and that exception reaches the
                // caller.
                cmsStream = new FileStream(cms_name, FileMode.Open);
                if (cmsStream != null)
                {
                    CanalettoFirmware_init_from_cmsbinstream(cmsStream);
                }
                CanalettoFirmware_init_from_stream((byte)program_type, file);
            }
            finally
            {
                // cmsStream is still null here if opening it failed, which is why the
                // null-conditional call is used.
                cmsStream?.Close();
                file.Close();
            }
        }
                
        /// <summary>
        /// Neither stream is closed here, so the caller keeps ownership of both.
        /// </summary>
        public CanalettoFirmware(PROG_TYPE program_type, StreamReader stream, Stream cmsStream)
        {
            CmsDataBlock = new Dictionary<int, List<ushort>>();
            if (cmsStream != null)
            {
                CanalettoFirmware_init_from_cmsbinstream(cmsStream);
            }
            CanalettoFirmware_init_from_stream((byte)program_type, stream);
        }

        private void CanalettoFirmware_init_from_cmsbinstream(Stream cmsStream)
        {
            try
            {
                // Rewinds first so that a stream already read from is parsed from its start. This
                // requires a seekable stream.
                cmsStream.Seek(0, SeekOrigin.Begin);
                BinaryReader cmsReader = new BinaryReader(cmsStream);

                var cmsBytes = cmsReader.ReadBytes((int)cmsReader.BaseStream.Length);
                // A zero byte is appended to an odd-length input so the pairwise loop below never
                // reads past the end. For example, 5 bytes become 6, and the last word is byte 4
                // shifted left by 8.
                if (cmsBytes.Length % 2 != 0)
                {
                    var paddedBytes = new byte[cmsBytes.Length + 1];
                    Array.Copy(cmsBytes, 0, paddedBytes, 0, cmsBytes.Length);
                    cmsBytes = paddedBytes;
                }
                // An empty input leaves CmsLength at 0 and adds no blocks.
                if (cmsBytes.Length != 0)
                {
                    this.CmsLength = (int)cmsReader.BaseStream.Length;
                    List<UInt16> cmsWords = new List<ushort>();
                    for ( int n = 0; n < cmsBytes.Length; n++ )
                    {
                        // The loop moves two bytes per pass, because n is also advanced inside the
                        // body. The bytes 0x12, 0x34 give the word 0x1234.
                        var tmp = (ushort)(cmsBytes[n] << 8);
                        tmp += cmsBytes[++n];
                        cmsWords.Add(tmp);
                    }

                    // Words are grouped in blocks of 16. For example, 40 words give blocks 1 and 2
                    // with 16 words each and block 3 with 8. ToList copies each block because the
                    // working list is cleared and reused.
                    int blockNumber = 1;
                    var block = new List<ushort>();
                    foreach(var word in cmsWords)
                    {
                        block.Add(word);
                        if(block.Count == 16)
                        {
                            this.CmsDataBlock.Add(blockNumber, block.ToList());
                            blockNumber++;
                            block.Clear();
                        }
                    }

                    if ( block.Count > 0 )
                    {
                        this.CmsDataBlock.Add(blockNumber, block.ToList());
                    }
                }
            }
            catch(System.Exception)
            {
                throw;
            }
        }
        public void CanalettoFirmware_init_from_stream(ushort program_type, StreamReader file)
        {
            bool done = false;
            int lineCount = 0;
            string line;
            byte chkSum = 0;
            uint baseAddr = 0;
            List<FirmwareLine> tmpFirmwareList = new List<FirmwareLine>();
            List<byte> asByteList;
            byte[] asByteArray;

            while ((line = file.ReadLine()) != null && !done)
            {
                lineCount++;
                //read the image as a bytearray
                asByteList = new List<byte>();
                // Lines without a leading colon are skipped, but they still count toward lineCount
                // in error messages.
                if (line.StartsWith(":"))
                {
                    line = line.TrimStart(':');
                    // Each pair of hex digits becomes one byte. An odd digit count makes Substring
                    // throw, and a non-hex digit makes Convert.ToByte throw.
                    while (line.Length > 0)
                    {
                        string byteAsString = line.Substring(0, 2);
                        asByteList.Add(Convert.ToByte(byteAsString, 16));
                        line = line.Substring(2);
                    }
                    asByteArray = asByteList.ToArray();

                    //checksum
                    chkSum = 0;
                    // Every byte of the record, including the trailing checksum, is summed in a
                    // byte that wraps. A valid record sums to 0 modulo 256.
                    for (int i = 0; i < asByteArray.Length; i++)
                        chkSum += asByteArray[i];
                    if (chkSum != 0)
                    {
                        Console.WriteLine("Checksum invalid for line " + lineCount);
                        throw new Exception("Checksum invalid for line " + lineCount);
                    }

                    //parse
                    switch (asByteArray[3])
                    {
                        // The layout is length, two address bytes, type, payload, then checksum,
                        // so the payload is the total minus 5. The length byte is not compared.
                        // For example, :0400100001020304E2 gives 4 payload bytes at offset 0x0010.
                        case 0x00:
                            //data record
                            byte[] recordbuf = new byte[asByteArray.Length - 5];
                            Array.Copy(asByteArray, 4, recordbuf, 0, asByteArray.Length - 5);
                            uint addr = baseAddr;
                            // Because the low 16 bits of baseAddr are zero, the OR operations act
                            // as an addition of the record offset.
                            addr |= (uint)asByteArray[1] << 8;
                            addr |= (uint)asByteArray[2];
                            tmpFirmwareList.Add(new FirmwareLine(addr, recordbuf));
                            break;
                        case 0x01:
                            //EOF, practically
                            done = true;
                            break;
                        // An extended linear address record sets the upper 16 bits for all data
                        // records that follow. For example, payload 00 20 gives a base of
                        // 0x00200000.
                        case 0x04:
                            //baseAddr segment
                            baseAddr = (uint)asByteArray[4] << 24;
                            baseAddr |= (uint)asByteArray[5] << 16;
                            break;
                        // Any other record type aborts parsing.
                        default:
                            //not implemented
                            throw new Exception();
                    }
                }
            }
            // Reaching the end of input without a type 01 record means the image is treated as
            // truncated.
            if (!done)
            {
                Console.WriteLine("Processing hex file completed without file end record.  Is the hex file incomplete?");
                throw new Exception ("Processing hex file completed without file end record.  Is the hex file incomplete?");
            }
            firmware = tmpFirmwareList.ToArray();
            ProgramType = program_type;
            generateName();
        }
        
        /// <summary>
        /// Valid indices run from 0 to getFirmwareLength() - 1. Array indexing throws for anything
        /// outside that range.
        /// </summary>
        public FirmwareLine getFirmwareLine(int index)
        {
            return firmware[index];
        }

        public int getFirmwareLength()
        {
            return firmware.Count();
        }

        /// <summary>
        /// The name is derived only from ProgramType. A value that matches no enum member gives
        /// "Unknown Image".
        /// </summary>
        private void generateName()
        {
            switch (ProgramType)
            {
                case (byte)PROG_TYPE.M3_BOOT_BLOCK:
                    Name = "Main M3 Boot Block";
                    break;
                case (byte)PROG_TYPE.M3_APPLICATION_CODE:
                    Name = "Main M3 Application";
                    break;
                case (byte)PROG_TYPE.C28_BOOT_BLOCK:
                    Name = "Main C28 Boot Block";
                    break;
                case (byte)PROG_TYPE.C28_APPLICATION_CODE:
                    Name = "Main C28 Application";
                    break;
                case (byte)PROG_TYPE.HF_M3_BOOT_BLOCK:
                    Name = "Protection DSP M3 Boot Block";
                    break;
                case (byte)PROG_TYPE.HF_M3_APPLICATION_CODE:
                    Name = "Protection DSP M3 Application";
                    break;
                case (byte)PROG_TYPE.HF_C28_BOOT_BLOCK:
                    Name = "Protection DSP C28 Boot Block";
                    break;
                case (byte)PROG_TYPE.HF_C28_APPLICATION_CODE:
                    Name = "Protection DSP C28 Application";
                    break;
                default:
                    Name = "Unknown Image";
                    break;
            }
        }
    }
}
