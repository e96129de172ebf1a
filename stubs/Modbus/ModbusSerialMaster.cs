// Stand-in for the NModbus4 library (Modbus.Device), which NuGet here does not serve: only the
// members this project calls, speaking Modbus RTU on the caller's open SerialPort.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace Modbus.Device
{
    /// <summary>
    /// Unlike NModbus4, whose read methods reject a count of zero or above the per-request maximum
    /// with an ArgumentException, this stub sends whatever count it is given.
    /// </summary>
    public class ModbusTransport
    {
        private readonly SerialPort port;

        internal ModbusTransport(SerialPort port)
        {
            this.port = port;
        }

        /// <summary>
        /// Milliseconds to wait for each part of an answer before TimeoutException.
        /// </summary>
        public int ReadTimeout
        {
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }
    }

    public class ModbusSerialMaster
    {
        private readonly SerialPort port;

        public ModbusTransport Transport { get; }

        private ModbusSerialMaster(SerialPort port)
        {
            this.port = port;
            Transport = new ModbusTransport(port);
        }

        public static ModbusSerialMaster CreateRtu(SerialPort port)
        {
            return new ModbusSerialMaster(port);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ToRegisters(Request(slaveAddress, 3, startAddress, numberOfPoints), numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ToRegisters(Request(slaveAddress, 4, startAddress, numberOfPoints), numberOfPoints);
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] data = Request(slaveAddress, 1, startAddress, numberOfPoints);
            return Enumerable.Range(0, numberOfPoints).Select(i => (data[i / 8] & (1 << (i % 8))) != 0).ToArray();
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Request(slaveAddress, 6, registerAddress, value);
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] values = data.SelectMany(v => new[] { (byte)(v >> 8), (byte)v }).ToArray();
            Request(slaveAddress, 16, startAddress, (ushort)data.Length, values);
        }

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            byte[] values = new byte[(data.Length + 7) / 8];
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i])
                {
                    values[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            Request(slaveAddress, 15, startAddress, (ushort)data.Length, values);
        }

        /// <summary>
        /// Sends one request (address and count or value, then for the multiple writes the byte
        /// count and values) and returns the answer's data: the bytes after the byte count for
        /// reads, the echoed address and count or value for writes.
        /// </summary>
        private byte[] Request(byte slave, byte function, ushort address, ushort countOrValue, byte[] values = null)
        {
            byte[] pdu = { slave, function, (byte)(address >> 8), (byte)address, (byte)(countOrValue >> 8), (byte)countOrValue };
            if (values != null)
            {
                pdu = pdu.Append((byte)values.Length).Concat(values).ToArray();
            }
            // NModbus4 repeats a failed request up to Transport.Retries times, three by default.
            // This stub sends each request once and lets a timeout or a bad answer propagate to
            // the caller.
            port.DiscardInBuffer();
            byte[] frame = WithCrc(pdu);
            port.Write(frame, 0, frame.Length);

            byte[] head = ReadExactly(2);
            byte[] rest;
            if ((head[1] & 0x80) != 0)
            {
                rest = ReadExactly(3);
                Check(head, rest, slave, function);
                // NModbus4 reports a slave's exception answer as a SlaveException. This stub
                // throws an IOException instead.
                throw new IOException($"Modbus exception {rest[0]} from slave {slave} for function {function}");
            }
            if (function <= 4)
            {
                byte[] count = ReadExactly(1);
                rest = count.Concat(ReadExactly(count[0] + 2)).ToArray();
                Check(head, rest, slave, function);
                return rest.Skip(1).Take(count[0]).ToArray();
            }
            rest = ReadExactly(6);
            Check(head, rest, slave, function);
            return rest.Take(4).ToArray();
        }

        private static void Check(byte[] head, byte[] rest, byte slave, byte function)
        {
            byte[] frame = head.Concat(rest).ToArray();
            if (!WithCrc(frame.Take(frame.Length - 2).ToArray()).SequenceEqual(frame))
            {
                throw new IOException("Modbus answer with a bad CRC");
            }
            if (head[0] != slave || (head[1] & 0x7F) != function)
            {
                throw new IOException($"Modbus answer from slave {head[0]} function {head[1]} to a request to slave {slave} function {function}");
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count;)
            {
                done += port.Read(buffer, done, count - done);
            }
            return buffer;
        }

        private static ushort[] ToRegisters(byte[] data, int count)
        {
            return Enumerable.Range(0, count).Select(i => (ushort)((data[2 * i] << 8) | data[2 * i + 1])).ToArray();
        }

        /// <summary>
        /// The frame followed by its Modbus CRC-16, low byte first.
        /// </summary>
        public static byte[] WithCrc(byte[] frame)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in frame)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }
    }
}
