using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Ionic.Zip;

namespace CanalettoUpdateNS
{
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

        public FirmwareLine[] firmware;
        public ushort ProgramType { get; set; }
        public string Name;
        public Dictionary<int, List<ushort>> CmsDataBlock {get; set;}
        public int CmsLength { get; set; }

        public CanalettoFirmware(PROG_TYPE program_type, FirmwareLine[] firmware_lines)
        {
            ProgramType = (byte)program_type;
            firmware = firmware_lines;
            generateName();
        }

        public CanalettoFirmware(PROG_TYPE program_type, string file_name)
        {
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
            FileStream __cmsreader = null;
            CmsDataBlock = new Dictionary<int, List<ushort>>();
            try
            {
                __cmsreader = new FileStream(cms_name, FileMode.Open);
                if (__cmsreader != null)
                {
                    CanalettoFirmware_init_from_cmsbinstream(__cmsreader);
                }
                CanalettoFirmware_init_from_stream((byte)program_type, file);
            }
            finally
            {
                __cmsreader?.Close();
                file.Close();
            }
        }
                
        public CanalettoFirmware(PROG_TYPE program_type, StreamReader stream, Stream _cmsreader)
        {
            CmsDataBlock = new Dictionary<int, List<ushort>>();
            if (_cmsreader != null)
            {
                CanalettoFirmware_init_from_cmsbinstream(_cmsreader);
            }
            CanalettoFirmware_init_from_stream((byte)program_type, stream);
        }

        private void CanalettoFirmware_init_from_cmsbinstream(Stream _cmsreader)
        {
            try
            {
                _cmsreader.Seek(0, SeekOrigin.Begin);
                BinaryReader _cms_ = new BinaryReader(_cmsreader);

                var _input = _cms_.ReadBytes((int)_cms_.BaseStream.Length);
                if (_input.Length % 2 != 0)
                {
                    var _input_new = new byte[_input.Length + 1];
                    Array.Copy(_input, 0, _input_new, 0, _input.Length);
                    _input = _input_new;
                }
                if (_input.Length != 0)
                {
                    this.CmsLength = (int)_cms_.BaseStream.Length;
                    List<UInt16> datastuff = new List<ushort>();
                    for ( int n = 0; n < _input.Length; n++ )
                    {
                        var tmp = (ushort)(_input[n] << 8);
                        tmp += _input[++n];
                        datastuff.Add(tmp);
                    }

                    int _8length = 1;
                    var _16length = new List<ushort>();
                    foreach(var _16 in datastuff)
                    {
                        _16length.Add(_16);
                        if(_16length.Count == 16)
                        {
                            this.CmsDataBlock.Add(_8length, _16length.ToList());
                            _8length++;
                            _16length.Clear();
                        }
                    }

                    if ( _16length.Count > 0 )
                    {
                        this.CmsDataBlock.Add(_8length, _16length.ToList());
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
                if (line.StartsWith(":"))
                {
                    line = line.TrimStart(':');
                    while (line.Length > 0)
                    {
                        string byteAsString = line.Substring(0, 2);
                        asByteList.Add(Convert.ToByte(byteAsString, 16));
                        line = line.Substring(2);
                    }
                    asByteArray = asByteList.ToArray();

                    //checksum
                    chkSum = 0;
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
                        case 0x00:
                            //data record
                            byte[] recordbuf = new byte[asByteArray.Length - 5];
                            Array.Copy(asByteArray, 4, recordbuf, 0, asByteArray.Length - 5);
                            uint addr = baseAddr;
                            addr |= (uint)asByteArray[1] << 8;
                            addr |= (uint)asByteArray[2];
                            tmpFirmwareList.Add(new FirmwareLine(addr, recordbuf));
                            break;
                        case 0x01:
                            //EOF, practically
                            done = true;
                            break;
                        case 0x04:
                            //baseAddr segment
                            baseAddr = (uint)asByteArray[4] << 24;
                            baseAddr |= (uint)asByteArray[5] << 16;
                            break;
                        default:
                            //not implemented
                            throw new Exception();
                    }
                }
            }
            if (!done)
            {
                Console.WriteLine("Processing hex file completed without file end record.  Is the hex file incomplete?");
                throw new Exception ("Processing hex file completed without file end record.  Is the hex file incomplete?");
            }
            firmware = tmpFirmwareList.ToArray();
            ProgramType = program_type;
            generateName();
        }
        
        public FirmwareLine getFirmwareLine(int index)
        {
            return firmware[index];
        }

        public int getFirmwareLength()
        {
            return firmware.Count();
        }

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
