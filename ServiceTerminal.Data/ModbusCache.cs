using System;
using System.Collections.Generic;
using System.Linq;
using Modbus.Device;

namespace ActiveFilterModbus
{
    /// <summary>
    /// Cache of the unit's registers and coils. The addresses added are read from the unit by
    /// updateCache, after the writes queued since the last one have been sent, and read back from
    /// the cache in between. An address never added is read from the unit at once.
    /// </summary>
    public class ModbusCache
    {
        public enum RegType
        {
            HOLDING,
            INPUT
        } // enum RegType

        private const byte UNIT_ID = 1;
        private const int MAX_REGS_PER_READ = 125;
        private const int MAX_COILS_PER_READ = 2000;

        private ModbusSerialMaster master;
        private SortedSet<ushort> holdingAddrs = new SortedSet<ushort>();
        private SortedSet<ushort> inputAddrs = new SortedSet<ushort>();
        private SortedSet<ushort> coilAddrs = new SortedSet<ushort>();
        private Dictionary<ushort, ushort> holdingRegs = new Dictionary<ushort, ushort>();
        private Dictionary<ushort, ushort> inputRegs = new Dictionary<ushort, ushort>();
        private Dictionary<ushort, bool> coils = new Dictionary<ushort, bool>();
        private Queue<Action> writes = new Queue<Action>();

        public ModbusCache(ModbusSerialMaster master)
        {
            this.master = master;
        }

        public void addRegsToCache(uint[] addrs, RegType type)
        {
            (type == RegType.HOLDING ? holdingAddrs : inputAddrs).UnionWith(addrs.Select(addr => (ushort)addr));
        }

        public void addCoilsToCache(uint[] addrs)
        {
            coilAddrs.UnionWith(addrs.Select(addr => (ushort)addr));
        }

        /// <summary>
        /// Sends the queued writes in order, then reads every cached address in contiguous runs.
        /// Returns false when the unit fails to answer; writes not yet sent stay queued.
        /// </summary>
        public bool updateCache()
        {
            try
            {
                while (writes.Count > 0)
                {
                    writes.Peek()();
                    writes.Dequeue();
                }
                foreach (var run in Runs(holdingAddrs, MAX_REGS_PER_READ))
                {
                    Store(holdingRegs, run.Key, master.ReadHoldingRegisters(UNIT_ID, run.Key, run.Value));
                }
                foreach (var run in Runs(inputAddrs, MAX_REGS_PER_READ))
                {
                    Store(inputRegs, run.Key, master.ReadInputRegisters(UNIT_ID, run.Key, run.Value));
                }
                foreach (var run in Runs(coilAddrs, MAX_COILS_PER_READ))
                {
                    Store(coils, run.Key, master.ReadCoils(UNIT_ID, run.Key, run.Value));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        } // updateCache

        // Start address and count of each run of consecutive addresses, at most max long.
        private static IEnumerable<KeyValuePair<ushort, ushort>> Runs(SortedSet<ushort> addrs, int max)
        {
            ushort start = 0;
            ushort count = 0;
            foreach (ushort addr in addrs)
            {
                if (count > 0 && (addr != start + count || count == max))
                {
                    yield return new KeyValuePair<ushort, ushort>(start, count);
                    count = 0;
                }
                if (count == 0)
                {
                    start = addr;
                }
                count++;
            }
            if (count > 0)
            {
                yield return new KeyValuePair<ushort, ushort>(start, count);
            }
        } // Runs

        private static void Store<T>(Dictionary<ushort, T> cache, ushort start, T[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                cache[(ushort)(start + i)] = values[i];
            }
        }

        public ushort ReadHoldingDataReg(ushort addr)
        {
            return ReadHoldingDataRegs(addr, 1)[0];
        }

        public ushort ReadInputDataReg(ushort addr)
        {
            return ReadInputDataRegs(addr, 1)[0];
        }

        public bool ReadCoil(ushort addr)
        {
            if (coilAddrs.Contains(addr))
            {
                return coils.GetValueOrDefault(addr);
            }
            return master.ReadCoils(UNIT_ID, addr, 1)[0];
        }

        public ushort[] ReadHoldingDataRegs(ushort start, ushort count)
        {
            if (Cached(holdingAddrs, start, count))
            {
                return Enumerable.Range(start, count).Select(addr => holdingRegs.GetValueOrDefault((ushort)addr)).ToArray();
            }
            return master.ReadHoldingRegisters(UNIT_ID, start, count);
        }

        public ushort[] ReadInputDataRegs(ushort start, ushort count)
        {
            if (Cached(inputAddrs, start, count))
            {
                return Enumerable.Range(start, count).Select(addr => inputRegs.GetValueOrDefault((ushort)addr)).ToArray();
            }
            return master.ReadInputRegisters(UNIT_ID, start, count);
        }

        private static bool Cached(SortedSet<ushort> addrs, ushort start, ushort count)
        {
            return Enumerable.Range(start, count).All(addr => addrs.Contains((ushort)addr));
        }

        /// <summary>
        /// Queued for the next updateCache; the cache holds the new value at once.
        /// </summary>
        public void WriteHoldingDataReg(ushort addr, ushort value)
        {
            holdingRegs[addr] = value;
            writes.Enqueue(() => master.WriteSingleRegister(UNIT_ID, addr, value));
        }

        public void WriteHoldingDataRegs(ushort addr, ushort[] values)
        {
            Store(holdingRegs, addr, values);
            writes.Enqueue(() => master.WriteMultipleRegisters(UNIT_ID, addr, values));
        }

        public void WriteCoils(ushort addr, bool[] values)
        {
            Store(coils, addr, values);
            writes.Enqueue(() => master.WriteMultipleCoils(UNIT_ID, addr, values));
        }

        /// <summary>
        /// Sent at once; the cache holds the new value too.
        /// </summary>
        public void WriteHoldingDataRegImmediate(ushort addr, ushort value)
        {
            master.WriteSingleRegister(UNIT_ID, addr, value);
            holdingRegs[addr] = value;
        }

        public ushort ReadHoldingDataRegImmediate(ushort addr)
        {
            return master.ReadHoldingRegisters(UNIT_ID, addr, 1)[0];
        }

        public ushort[] ReadInputDataRegsImmediate(ushort start, ushort count)
        {
            return master.ReadInputRegisters(UNIT_ID, start, count);
        }
    } // class ModbusCache
} // namespace ActiveFilterModbus
