// Stand-in for the Canaletto unit, a device that can't be had here: a Modbus RTU slave (unit 1,
// functions 1, 3, 4, 5, 6, 15 and 16) on one end of a socat pty pair, answering from holding
// registers, input registers and coils seeded by a plain-text image file and printing one line
// per write it receives. It does none of the unit's own work.
//
// Image file, one statement a line, '#' starts a comment:
//   holding|input|coil <address> <value> ...   values for consecutive addresses: a number
//                                              (decimal, 0x hex, negative as two's complement),
//                                              <number>*<count> for a run of one value, or
//                                              "text" packed two ASCII characters a register,
//                                              low byte first
//   when <holding address>=<value>             the lines after it hold only while that holding
//                                              register holds that value (a selector)
//   always                                     the lines after it hold always again
// A later line overrides an earlier one at the same address.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Modbus.Device;

public static class Program
{
    private class Bank
    {
        public int Selector = -1;
        public ushort Value;
        public Dictionary<(char, int), ushort> Cells = new Dictionary<(char, int), ushort>();
    }

    private static readonly List<Bank> banks = new List<Bank> { new Bank() };

    public static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: CanalettoDevice <serial port> <image file>");
            return 2;
        }
        Load(args[1]);
        using SerialPort port = new SerialPort(args[0], 19200);
        port.Open();
        Console.WriteLine($"Canaletto stand-in: unit 1 on {args[0]}");
        while (true)
        {
            byte[] frame = Read(port, 2);
            int function = frame[1];
            if (function == 15 || function == 16)
            {
                frame = frame.Concat(Read(port, 5)).ToArray();
                frame = frame.Concat(Read(port, frame[6] + 2)).ToArray();
            }
            else if (function <= 6 && function != 2)
            {
                frame = frame.Concat(Read(port, 6)).ToArray();
            }
            else
            {
                Thread.Sleep(20);
                port.DiscardInBuffer();
                continue;
            }
            byte[] pdu = frame.Take(frame.Length - 2).ToArray();
            if (frame[0] != 1 || !ModbusSerialMaster.WithCrc(pdu).SequenceEqual(frame))
            {
                continue;
            }
            byte[] answer = ModbusSerialMaster.WithCrc(Answer(pdu));
            port.Write(answer, 0, answer.Length);
        }
    }

    private static byte[] Answer(byte[] pdu)
    {
        int function = pdu[1];
        int address = (pdu[2] << 8) | pdu[3];
        int count = (pdu[4] << 8) | pdu[5];
        byte[] head = pdu.Take(2).ToArray();
        switch (function)
        {
            case 1:
                byte[] bits = new byte[(count + 7) / 8];
                for (int i = 0; i < count; i++)
                {
                    bits[i / 8] |= (byte)(Get('c', address + i) << (i % 8));
                }
                return head.Append((byte)bits.Length).Concat(bits).ToArray();
            case 3:
            case 4:
                char kind = function == 3 ? 'h' : 'i';
                return head.Append((byte)(2 * count)).Concat(Enumerable.Range(address, count)
                    .SelectMany(a => new[] { (byte)(Get(kind, a) >> 8), (byte)Get(kind, a) })).ToArray();
            case 5:
                Write('c', address, new[] { count == 0xFF00 ? (ushort)1 : (ushort)0 });
                return pdu;
            case 6:
                Write('h', address, new[] { (ushort)count });
                return pdu;
            case 15:
                Write('c', address, Enumerable.Range(0, count).Select(i => (ushort)((pdu[7 + i / 8] >> (i % 8)) & 1)).ToArray());
                return pdu.Take(6).ToArray();
            default:
                Write('h', address, Enumerable.Range(0, count).Select(i => (ushort)((pdu[7 + 2 * i] << 8) | pdu[8 + 2 * i])).ToArray());
                return pdu.Take(6).ToArray();
        }
    }

    // The newest bank whose selector holds its value and that has the cell, else the base bank.
    private static Bank Holder(char kind, int address)
    {
        return banks.LastOrDefault(b => b.Selector >= 0 && b.Cells.ContainsKey((kind, address)) && Get('h', b.Selector) == b.Value)
            ?? banks[0];
    }

    private static ushort Get(char kind, int address)
    {
        Holder(kind, address).Cells.TryGetValue((kind, address), out ushort value);
        return value;
    }

    private static void Write(char kind, int address, ushort[] values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            Holder(kind, address + i).Cells[(kind, address + i)] = values[i];
        }
        string name = kind == 'c' ? "coil" : "holding";
        Console.WriteLine($"write {name} {address}: {string.Join(" ", values)}");
    }

    private static byte[] Read(SerialPort port, int count)
    {
        byte[] buffer = new byte[count];
        for (int done = 0; done < count;)
        {
            done += port.Read(buffer, done, count - done);
        }
        return buffer;
    }

    private static void Load(string path)
    {
        Bank bank = banks[0];
        foreach (string raw in File.ReadAllLines(path))
        {
            string[] words = Regex.Matches(raw.Split('#')[0], "\"[^\"]*\"|\\S+").Select(m => m.Value).ToArray();
            if (words.Length == 0)
            {
                continue;
            }
            if (words[0] == "when")
            {
                string[] parts = words[1].Split('=');
                bank = new Bank { Selector = Number(parts[0]), Value = (ushort)Number(parts[1]) };
                banks.Add(bank);
                continue;
            }
            if (words[0] == "always")
            {
                bank = banks[0];
                continue;
            }
            char kind = words[0][0];
            int address = Number(words[1]);
            foreach (string word in words.Skip(2))
            {
                foreach (ushort value in Values(word))
                {
                    bank.Cells[(kind, address++)] = value;
                }
            }
        }
    }

    private static IEnumerable<ushort> Values(string word)
    {
        if (word.StartsWith("\""))
        {
            string text = word.Trim('"');
            for (int i = 0; i < text.Length; i += 2)
            {
                yield return (ushort)(text[i] | (i + 1 < text.Length ? text[i + 1] << 8 : 0));
            }
            yield break;
        }
        string[] run = word.Split('*');
        int count = run.Length > 1 ? Number(run[1]) : 1;
        for (int i = 0; i < count; i++)
        {
            yield return (ushort)Number(run[0]);
        }
    }

    private static int Number(string word)
    {
        return word.StartsWith("0x") ? Convert.ToInt32(word.Substring(2), 16) : int.Parse(word);
    }
}
