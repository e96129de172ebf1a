/*
 * Connects a Modbus RTU master to a register cache and keeps the shared UnitState and
 * WaveformCaptureState in step with the device. After Connect, GenerateDataList parses parameter
 * and event XML into lists and VarName-keyed dictionaries, registers the polled addresses with
 * MbPort, and hooks parameter write events to the handlers that send register and coil writes.
 * UpdateData is then called repeatedly: it refreshes the cache, reads the firmware major number
 * from the DSP version string, copies registers into the parameters, and derives event log, scope,
 * fault, CT, clock, parallel-unit and waveform state, choosing protocol variants by that number.
 * UnitState is assigned elsewhere and must exist first.
 */
using System;
using System.IO.Ports;
using Modbus.Device;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using ActiveFilterModbus;

namespace ServiceTerminal.Data
{
    /// <summary>
    /// All state is static, so one connection and one UnitState serve the whole process, and every
    /// method after Connect goes through the shared MbPort.
    /// </summary>
    public static class DataSource
    {
        /// <summary>
        /// Register cache wrapping the master; addresses are added with addRegsToCache or
        /// addCoilsToCache before updateCache refreshes them, and all reads and writes here go
        /// through it. It is null until Connect has run.
        /// </summary>
        private static ModbusCache MbPort;
        /// <summary>
        /// RTU master created by Connect on the given serial port; Disconnect sets it to null
        /// without touching MbPort.
        /// </summary>
        private static ModbusSerialMaster master;

        /// <summary>
        /// Shared device model; it is not created in this class, so it must be assigned before
        /// InitScope, GenerateDataList or UpdateData run.
        /// </summary>
        public static CanalettoState UnitState;
        /// <summary>
        /// Replaced with a fresh instance by each InitScope call; the waveform update methods read
        /// its request flags and fill its Waveforms and LiveDataWaveform.
        /// </summary>
        public static CanalettoWaveformCaptureState WaveformCaptureState;

        private static object _eventLogLock = new object();

        /// <summary>
        /// Subscribes the CT-configuration and scope writeback handlers on UnitState. Each call
        /// adds another subscription, so a second call makes every change run its handler twice,
        /// while the capture state is simply replaced.
        /// </summary>
        public static void InitScope()
        {
            WaveformCaptureState = new CanalettoWaveformCaptureState();
            UnitState.WriteCTConnToDeviceEvent +=
                new CanalettoState.WriteToDeviceEventHandler(CTCfgChangedEventHandler);
            UnitState.ScopeState.DeviceWriteback +=
                ScopeState_DeviceWriteback;
        }

        #region Modbus Register Constants
        /* Register Locations from HIL_DEMO ICD and HIL App Code*/
        private const UInt16 HMI_VERSION_ADDR = 9899;
        private const UInt16 DSP_VERSION_ADDR = 100;
        private const UInt16 PROT_DSP_VERSION_ADDR = 116;

        private const UInt16 DSP_BOOT_VERSION_ADDR = 132;
        private const UInt16 PROT_BOOT_VERSION_ADDR = 148;

        /// <summary>
        /// Each version string spans 16 registers at two characters per register, so at most 32
        /// characters are read.
        /// </summary>
        private const UInt16 VERSION_LENGTH = (16);
        #endregion

        #region General Functions
        /// <summary>
        /// Order matters: the version registers are added to the cache, the cache is refreshed so
        /// they hold device values, and only then are they decoded into strings.
        /// </summary>
        public static void InitVersion(out string DSPVersion,
            out string ProtDSPVersion, out string HMIVersion)
        {
            addVerInfoToCache();
            UpdateMBCache();
            UpdateVersionInfo(out DSPVersion,
            out ProtDSPVersion, out HMIVersion);
        }

        public static void Disconnect()
        {
            master = null;
        }

        /// <summary>
        /// Builds an RTU master on the given port and wraps it in a new ModbusCache that replaces
        /// MbPort.
        /// </summary>
        public static bool Connect(SerialPort port)
        {
            master = ModbusSerialMaster.CreateRtu(port);

            if (master != null)
            {
                // Sets a 500 ms read timeout on the transport for each response.
                master.Transport.ReadTimeout = 500;
                MbPort = new ModbusCache(master);

                if (MbPort != null)
                {
                    return true;
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// The HMI string is read from holding registers and the two DSP strings from input
        /// registers, all through MbPort at the addresses that addVerInfoToCache registers.
        /// </summary>
        public static void UpdateVersionInfo(out string DSPVersion,
            out string ProtDSPVersion, out string HMIVersion)
        {
            HMIVersion =
                regsToString(MbPort.ReadHoldingDataRegs(HMI_VERSION_ADDR, VERSION_LENGTH));
            DSPVersion =
                regsToString(MbPort.ReadInputDataRegs(DSP_VERSION_ADDR, VERSION_LENGTH));
            ProtDSPVersion =
                regsToString(MbPort.ReadInputDataRegs(PROT_DSP_VERSION_ADDR, VERSION_LENGTH));
        }

        /// <summary>
        /// Uses the same decoding as UpdateVersionInfo for the two boot version blocks, which
        /// addVerInfoToCache also registers.
        /// </summary>
        public static void GetBootVersionInfo(out string DSPBootVersion,
            out string ProtDSPBootVersion)
        {
            DSPBootVersion =
            regsToString(MbPort.ReadInputDataRegs(DSP_BOOT_VERSION_ADDR, VERSION_LENGTH));
            ProtDSPBootVersion =
                regsToString(MbPort.ReadInputDataRegs(PROT_BOOT_VERSION_ADDR, VERSION_LENGTH));
        }

        /// <summary>
        /// Packs register bytes into characters in the order BitConverter gives them, low byte
        /// first on a little-endian host, and stops at the first zero byte. For example, registers
        /// 0x4241 and 0x0043 give "ABC": 0x41 and 0x42, then 0x43, and then the zero high byte ends
        /// the scan. An array with no zero byte yields 2 × length characters.
        /// </summary>
        private static string regsToString(ushort[] regs)
        {
            List<char> chars = new List<char>();

            foreach (ushort reg in regs)
            {
                byte[] byte_reg = BitConverter.GetBytes(reg);
                // A zero low byte ends the string even if later registers hold text, so padding
                // after the text is never included.
                if (byte_reg[0] == 0)
                {
                    break;
                }
                chars.Add((char)byte_reg[0]);
                if (byte_reg[1] == 0)
                {
                    break;
                }
                chars.Add((char)byte_reg[1]);
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// Registers all five version blocks with the cache so that InitVersion, UpdateVersionInfo
        /// and GetBootVersionInfo have data to read. The HMI block is registered as holding
        /// registers and the rest as input registers.
        /// </summary>
        public static void addVerInfoToCache()
        {
            uint[] hmi_addrs = new uint[VERSION_LENGTH];
            uint[] dsp_addrs = new uint[VERSION_LENGTH];
            uint[] prot_dsp_addrs = new uint[VERSION_LENGTH];
            uint[] bl_dsp_addrs = new uint[VERSION_LENGTH];
            uint[] prot_bl_addrs = new uint[VERSION_LENGTH];

            // Each block is 16 consecutive addresses from its base. For example, DSP covers
            // 100–115, protection DSP 116–131, DSP boot 132–147 and protection boot 148–163, so
            // the four input blocks sit back to back. The HMI block is 9899–9914.
            for (uint i = 0; i < VERSION_LENGTH; i++)
            {
                hmi_addrs[i] = HMI_VERSION_ADDR + i;
                dsp_addrs[i] = DSP_VERSION_ADDR + i;
                prot_dsp_addrs[i] = PROT_DSP_VERSION_ADDR + i;
                bl_dsp_addrs[i] = DSP_BOOT_VERSION_ADDR + i;
                prot_bl_addrs[i] = PROT_BOOT_VERSION_ADDR + i;
            }

            MbPort.addRegsToCache(hmi_addrs, ModbusCache.RegType.HOLDING);

            MbPort.addRegsToCache(dsp_addrs, ModbusCache.RegType.INPUT);
            MbPort.addRegsToCache(prot_dsp_addrs, ModbusCache.RegType.INPUT);
            MbPort.addRegsToCache(bl_dsp_addrs, ModbusCache.RegType.INPUT);
            MbPort.addRegsToCache(prot_bl_addrs, ModbusCache.RegType.INPUT);
        }

        /// <summary>
        /// Loads the parameter and event definitions from two XML streams, drops parameters in the
        /// "Unused" category, builds name lookups, and registers everything with the cache. It must
        /// run after Connect, because registration calls MbPort, and before UpdateData, which reads
        /// the dictionaries by key.
        /// </summary>
        public static void GenerateDataList(Stream paramStream, Stream eventStream)
        {
            // Each generator parses from the stream's current position, so rewinding before every
            // call lets one stream feed all six lists.
            paramStream.Position = 0;
            UnitState.SetupParamList = XmlParamReader.generateSetupParamList(paramStream);
            paramStream.Position = 0;
            UnitState.DisplayParamList = XmlParamReader.generateDisplayParamList(paramStream);
            paramStream.Position = 0;
            UnitState.RuntimeParamList = XmlParamReader.generateRuntimeParamList(paramStream);
            paramStream.Position = 0;
            UnitState.BoolParamList = XmlParamReader.generateBoolParamList(paramStream);
            paramStream.Position = 0;
            UnitState.ParallelStatusList = XmlParamReader.generateParallelStatusList(paramStream);
            paramStream.Position = 0;
            UnitState.DisplayParam16List = XmlParamReader.generate16BitDisplayParamList(paramStream);


            // Only the setup, display and 16-bit display lists are filtered, so runtime and bool
            // parameters keep any "Unused" entries. Each list is rebuilt as a new
            // ObservableCollection, and anything still holding the old collection instance keeps
            // the unfiltered one.
            IEnumerable<SetupParam> unused_setup_params =
                UnitState.SetupParamList.Where(param => "Unused".Equals(param.Category));
            if (unused_setup_params != null)
            {
                // Make new list.
                UnitState.SetupParamList =
                    new ObservableCollection<SetupParam>(
                        UnitState.SetupParamList.Except(unused_setup_params));
            }
            IEnumerable<DisplayParam> unused_display_params =
                UnitState.DisplayParamList.Where(param => "Unused".Equals(param.Category));
            if (unused_display_params != null)
            {
                // Make new list.
                UnitState.DisplayParamList =
                    new ObservableCollection<DisplayParam>(
                        UnitState.DisplayParamList.Except(unused_display_params));
            }
            IEnumerable<DisplayParam16Bit> unused_display16_params =
                UnitState.DisplayParam16List.Where(param => "Unused".Equals(param.Category));
            if (unused_display16_params != null)
            {
                // Make new list.
                UnitState.DisplayParam16List =
                    new ObservableCollection<DisplayParam16Bit>(
                        UnitState.DisplayParam16List.Except(unused_display16_params));
            }



            // The dictionaries are built after filtering, so filtered-out parameters cannot be
            // found by name and are never registered or polled.
            UnitState.SetupParamDict = new Dictionary<string, SetupParam>(UnitState.SetupParamList.Count());
            UnitState.DisplayParamDict = new Dictionary<string, DisplayParam>(UnitState.DisplayParamList.Count());
            UnitState.DisplayParam16Dict = new Dictionary<string, DisplayParam16Bit>(UnitState.DisplayParam16List.Count());
            UnitState.RuntimeParamDict = new Dictionary<string, RuntimeParam>(UnitState.RuntimeParamList.Count());
            UnitState.BoolParamDict = new Dictionary<string, BoolParam>(UnitState.BoolParamList.Count());

            // Dictionary.Add throws ArgumentException on a duplicate VarName, so each VarName must
            // be unique within its list.
            foreach (SetupParam param in UnitState.SetupParamList)
            {
                UnitState.SetupParamDict.Add(param.VarName, param);
            }
            foreach (DisplayParam param in UnitState.DisplayParamList)
            {
                UnitState.DisplayParamDict.Add(param.VarName, param);
            }
            foreach (DisplayParam16Bit param in UnitState.DisplayParam16List)
            {
                UnitState.DisplayParam16Dict.Add(param.VarName, param);
            }
            foreach (RuntimeParam param in UnitState.RuntimeParamList)
            {
                UnitState.RuntimeParamDict.Add(param.VarName, param);
            }
            foreach (BoolParam param in UnitState.BoolParamList)
            {
                UnitState.BoolParamDict.Add(param.VarName, param);
            }

            // The event XML is parsed three times from the start: for event log names, for fault
            // definitions and for notification definitions.
            eventStream.Position = 0;
            EventLogData.populateEventLogNames(eventStream);
            eventStream.Position = 0;
            UnitState.FaultState.GenerateFaultsFromXml(eventStream);
            eventStream.Position = 0;
            UnitState.NotificationState.GenerateNotificationsFromXml(eventStream);

            // Connect Writeback Event Sources
            foreach (CanalettoParallelStatus status in UnitState.ParallelStatusList.Values)
            {
                // Each parallel status raises DeviceWriteback when a property such as Identify is
                // set, and the handler turns that change into a bit in a runtime parameter.
                status.DeviceWriteback += ParallelStatus_DeviceWriteback;
            }

            // Default these to be true.
            bool remote_fan = true;
            // Find out if any of the parallel statuses contain an invalid valid.
            foreach (CanalettoParallelStatus status in UnitState.ParallelStatusList.Values.ToList())
            {
                // A single status with a zero product-type address turns remote fan support off
                // for the unit. With no statuses at all, the flag stays true.
                if (status.prodTypeAddr == 0)
                {
                    remote_fan = false;
                }
            }
            UnitState.RemoteFanSupported = remote_fan;

            // Registration runs last, so it sees the filtered lists and the writeback hooks are
            // already attached before the first poll.
            registerParamsMB();
            registerEventLogMB();
        }

        /// <summary>
        /// Yields n1 up to but not including n2, so (3, 6) gives 3, 4 and 5; it yields nothing when
        /// n1 &gt;= n2.
        /// </summary>
        private static IEnumerable<uint> Sequence(uint n1, uint n2)
        {
            while (n1 < n2)
                yield return n1++;
        }

        /// <summary>
        /// Hooks parameter write events to the write handlers, then adds to the cache every address
        /// that updateParams and updateParallelState read each cycle, grouped by register kind.
        /// </summary>
        private static void registerParamsMB()
        {
            foreach (SetupParam param in UnitState.SetupParamList)
            {
                param.WriteToDeviceEvent +=
                    new SetupParam.WriteToDeviceEventHandler(RegChangedEventHandler);
            }
            IEnumerable<uint> cache_addrs =
                from param in UnitState.SetupParamList
                select param.Address;
            IEnumerable<uint> max_addrs =
                from param in UnitState.SetupParamList
                select param.MaxAddr;
            IEnumerable<uint> min_addrs =
                from param in UnitState.SetupParamList
                select param.MinAddr;
            // A setup parameter uses three holding registers: its value plus separate maximum and
            // minimum registers, which updateParams copies into Max and Min.
            MbPort.addRegsToCache(cache_addrs.ToArray(), ModbusCache.RegType.HOLDING);
            MbPort.addRegsToCache(max_addrs.ToArray(), ModbusCache.RegType.HOLDING);
            MbPort.addRegsToCache(min_addrs.ToArray(), ModbusCache.RegType.HOLDING);

            cache_addrs =
                from param in UnitState.DisplayParamList
                select param.Address;
            MbPort.addRegsToCache(cache_addrs.ToArray(), ModbusCache.RegType.HOLDING);
            // Display parameters are 32-bit values held in two holding registers, Address and
            // Address + 1, so both words are cached; updateParams joins them.
            cache_addrs =
                from param in UnitState.DisplayParamList
                select param.Address + 1;
            MbPort.addRegsToCache(cache_addrs.ToArray(), ModbusCache.RegType.HOLDING);

            cache_addrs =
                from param in UnitState.DisplayParam16List
                select param.Address;
            MbPort.addRegsToCache(cache_addrs.ToArray(), ModbusCache.RegType.HOLDING);


            // Only holding-register runtime parameters get a write handler. Input-register ones
            // are not hooked and are cached as input registers below.
            foreach (RuntimeParam param in UnitState.RuntimeParamList)
            {
                if (param.regType == RuntimeParam.ParamRegSet.HOLDING_REG)
                {
                    param.WriteToDeviceEvent +=
                        new RuntimeParam.WriteToDeviceEventHandler(RegChangedEventHandler);
                }
            }
            cache_addrs =
                from param in UnitState.RuntimeParamList
                           where param.regType == RuntimeParam.ParamRegSet.HOLDING_REG
                           select param.Address;
            MbPort.addRegsToCache(cache_addrs.ToArray(), ModbusCache.RegType.HOLDING);
            cache_addrs =
                from param in UnitState.RuntimeParamList
                           where param.regType == RuntimeParam.ParamRegSet.INPUT_REG
                           select param.Address;
            MbPort.addRegsToCache(cache_addrs.ToArray(), ModbusCache.RegType.INPUT);


            // Bool parameters map to coils and are written through CoilChangedEventHandler.
            foreach (BoolParam param in UnitState.BoolParamList)
            {
                param.WriteToDeviceEvent +=
                    new BoolParam.WriteToDeviceEventHandler(CoilChangedEventHandler);
            }
            cache_addrs =
                from param in UnitState.BoolParamList
                select param.Address;
            MbPort.addCoilsToCache(cache_addrs.ToArray());

            // Contact Indicator Group Status
            List<uint> input_regs = new List<uint>();
            // Collects the input registers of every parallel unit. The four base registers are
            // always added, the extended set only when the status supports it, and the product
            // type only when its address is nonzero, matching the conditions in
            // updateParallelState.
            foreach (CanalettoParallelStatus status in UnitState.ParallelStatusList.Values)
            {
                input_regs.Add(status.LastContactAddr);
                input_regs.Add(status.RatingAddr);
                input_regs.Add(status.StatusAddr);
                input_regs.Add(status.OutputAddr);
                if (status.ExtendedStatusSupported)
                {
                    input_regs.Add(status.GroupAddr);

                    input_regs.Add(status.avgOut3phAddr);
                    input_regs.Add(status.outAAddr);
                    input_regs.Add(status.outBAddr);
                    input_regs.Add(status.outCAddr);
                    input_regs.Add(status.igbtATempAddr);
                    input_regs.Add(status.igbtBTempAddr);
                    input_regs.Add(status.igbtCTempAddr);
                    input_regs.Add(status.inletTempAddr);
                    input_regs.Add(status.startInletTempAddr);
                    input_regs.Add(status.stopInletTempAddr);
                    input_regs.Add(status.avgOutAAddr);
                    input_regs.Add(status.avgOutBAddr);
                    input_regs.Add(status.avgOutCAddr);
                    input_regs.Add(status.tempRiseAAddr);
                    input_regs.Add(status.tempRiseBAddr);
                    input_regs.Add(status.tempRiseCAddr);
                }
                if (status.prodTypeAddr != 0)
                {
                    input_regs.Add(status.prodTypeAddr);
                }
            }

            MbPort.addRegsToCache(input_regs.ToArray(), ModbusCache.RegType.INPUT);
        }

        /// <summary>
        /// The event log index register is the only event log address put in the cache; the log
        /// blocks themselves are read with Immediate calls in updateEventLog.
        /// </summary>
        public static void registerEventLogMB()
        {
            uint[] addrs = new uint[]
            {
                (uint)(UnitState.EVENT_CACHE_START_ADDR_I + UnitState.EVENT_CACHE_IDX_OFFSET)
            };
            MbPort.addRegsToCache(addrs, ModbusCache.RegType.INPUT);
        }

        // Center all register write values here.
        public static void RegChangedEventHandler(object sender, EventArgs e)
        {
            // Shared write path for SetupParam and RuntimeParam. The sender's current value is
            // taken as one 16-bit word and written as a single holding register at its Address.
            ushort write_addr;
            ushort[] write_values;
            // The exact runtime type is compared, so a subclass of either parameter type falls
            // into the exception branch.
            if (sender.GetType() == typeof(SetupParam))
            {
                SetupParam setupParam = sender as SetupParam;
                write_values = new ushort[]
                {
                        setupParam.getUshortValue()
                };
                // Address is cast to ushort, so only its low 16 bits are used.
                write_addr = (ushort)(setupParam.Address);
            }
            else if (sender.GetType() == typeof(RuntimeParam))
            {
                RuntimeParam runtimeParam = sender as RuntimeParam;
                write_values = new ushort[]
                {
                        runtimeParam.getUshortValue()
                };
                write_addr = (ushort)(runtimeParam.Address);
            }
            else
            {
                throw new ArgumentException("Invalid Argument Type passed to event handler");
            }

            MbPort.WriteHoldingDataRegs(write_addr, write_values);
        }

        /// <summary>
        /// Accepts only a sender whose exact type is BoolParam and writes its current value to the
        /// coil at its Address, cast to 16 bits.
        /// </summary>
        public static void CoilChangedEventHandler(object sender, EventArgs e)
        {
            if (sender.GetType() != typeof(BoolParam))
            {
                throw new ArgumentException("Invalid Argument Type passed to event handler");
            }
            BoolParam boolParam = sender as BoolParam;
            bool[] write_values = new bool[]
            {
                    (boolParam.getBoolValue())
            };
            ushort write_addr = (ushort)boolParam.Address;
            MbPort.WriteCoils(write_addr, write_values);
        }

        /// <summary>
        /// Packs the clock fields from UnitState into four registers, writes them one by one to
        /// 9991–9994, then sets B_SET_TIME and clears DateDirty. Any exception is swallowed, and in
        /// that case DateDirty keeps its previous value.
        /// </summary>
        public static void DateTimeChangedEventHandler(object sender, EventArgs e)
        {
            ushort[] write_values = new ushort[4];

            // Each word holds two byte fields: seconds in the high byte of word 0, minute low and
            // hour high in word 1, day low and month high in word 2, and the year split into year
            // % 100 and year / 100 in word 3. For example, hour 13 and minute 45 give 45 | (13 <<
            // 8) = 3373.
            write_values[0] = (ushort)(UnitState.CbSec << 8);
            write_values[1] = (ushort)(UnitState.CbMin | (UnitState.CbHour << 8));
            write_values[2] = (ushort)(UnitState.CbDate.Day | (UnitState.CbDate.Month << 8));
            write_values[3] = (ushort)((UnitState.CbDate.Year % 100) |
                ((UnitState.CbDate.Year / 100) << 8));
            try
            {
                MbPort.WriteHoldingDataRegImmediate(9991, write_values[0]);
                MbPort.WriteHoldingDataRegImmediate(9992, write_values[1]);
                MbPort.WriteHoldingDataRegImmediate(9993, write_values[2]);
                MbPort.WriteHoldingDataRegImmediate(9994, write_values[3]);

                // Runs only when all four writes succeed, since any earlier exception jumps to the
                // catch.
                UnitState.BoolParamDict["B_SET_TIME"].Value = true;
                UnitState.DateDirty = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Packs the three CT connection enums into one word, five bits each, and counts how many
        /// are not NONE. The two results are assigned to the S_CT_CONNECTIONS and S_CT_CONFIG setup
        /// parameters, whose WriteToDeviceEvent is wired to RegChangedEventHandler.
        /// </summary>
        public static void CTCfgChangedEventHandler(object sender, EventArgs e)
        {
            const int ct1Shift = 0;
            const int ct2Shift = 5;
            const int ct3Shift = 10;
            const int connMask = 0x1F;

            int cts = 0;
            int lastEnabledCT = 0;
            // CT1 uses bits 0–4, CT2 bits 5–9 and CT3 bits 10–14; connMask drops anything above
            // 31. For example, CT1 = 2, CT2 = 0 and CT3 = 3 give 2 | (0 << 5) | (3 << 10) = 3074.
            // updateUnitState reverses this with the masks 0x1F, 0x3E0 and 0x7C00.
            cts |= ((int)UnitState.CT1Connection & connMask) << ct1Shift;
            cts |= ((int)UnitState.CT2Connection & connMask) << ct2Shift;
            cts |= ((int)UnitState.CT3Connection & connMask) << ct3Shift;

            // This is a count of enabled CTs, not the position of the last one. With only CT1 and
            // CT3 enabled, it reaches 2, and the step below makes it 1.
            if (UnitState.CT1Connection != CanalettoState.CTConnEnum.NONE)
            {
                lastEnabledCT++;
            }
            if (UnitState.CT2Connection != CanalettoState.CTConnEnum.NONE)
            {
                lastEnabledCT++;
            }
            if (UnitState.CT3Connection != CanalettoState.CTConnEnum.NONE)
            {
                lastEnabledCT++;
            }

            // Subtracting one makes the value zero-based. With no CTs enabled it stays 0, the same
            // value that one enabled CT gives.
            if (lastEnabledCT > 0)
            {
                lastEnabledCT = lastEnabledCT - 1;
            }

            UnitState.SetupParamDict["S_CT_CONNECTIONS"].Value = cts;
            UnitState.SetupParamDict["S_CT_CONFIG"].Value = lastEnabledCT;
        }

        /// <summary>
        /// Translates a scope setting changed in ScopeState into the matching runtime or bool
        /// parameter, reading the new value back from ScopeState rather than from the event
        /// arguments. An unrecognised write type throws ArgumentOutOfRangeException.
        /// </summary>
        public static void ScopeState_DeviceWriteback(object sender, CanalettoScopeWriteEventArgs e)
        {
            switch (e.WType)
            {
                case CanalettoScopeWriteEventArgs.WriteType.HistoryLevel:
                    UnitState.RuntimeParamDict["RT_PC_SCOPE_HISTORY_SEL"].Value =
                       (ushort)UnitState.ScopeState.HistoryLevel;
                    break;
                case CanalettoScopeWriteEventArgs.WriteType.ScopeRunning:
                    UnitState.BoolParamDict["B_PC_SCOPE_EN"].Value =
                      UnitState.ScopeState.ScopeRunning;
                    break;
                case CanalettoScopeWriteEventArgs.WriteType.TriggerChannel:
                    UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_CHNL"].Value =
                        (ushort)UnitState.ScopeState.TriggerChannel;
                    break;
                case CanalettoScopeWriteEventArgs.WriteType.TriggerLevel:
                    // The level is split into 16-bit words by its byte representation: bytes 0–1
                    // go to the _H parameter and bytes 2–3 to the _L parameter. On a little-endian
                    // host, a level of 0x00012345 puts 0x2345 in _H and 0x0001 in _L. The scope
                    // update methods pass _L as the first and _H as the second argument of
                    // convertUshortsToInt32.
                    byte[] triggerBytes = BitConverter.GetBytes(UnitState.ScopeState.TriggerLevel);
                    UInt16 triggerWord = BitConverter.ToUInt16(triggerBytes, 0);
                    UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_LVL_H"].Value = triggerWord;
                    triggerWord = BitConverter.ToUInt16(triggerBytes, 2);
                    UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_LVL_L"].Value = triggerWord;
                    break;
                case CanalettoScopeWriteEventArgs.WriteType.TriggerMode:
                    UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_TYPE"].Value =
                        (ushort)UnitState.ScopeState.TriggerMode;
                    break;
                // Each of the four channel-source parameters is written only if it exists, so on
                // devices that lack them this case changes nothing. Channels must hold an entry
                // for every parameter that is present.
                case CanalettoScopeWriteEventArgs.WriteType.ChannelSource:
                    if (UnitState.RuntimeParamDict.ContainsKey("RT_EVENT_WAVEFORM_DATA_CHNL_1"))
                        UnitState.RuntimeParamDict["RT_EVENT_WAVEFORM_DATA_CHNL_1"].Value =
                           (ushort)UnitState.ScopeState.Channels[0].DataChannel;
                    if (UnitState.RuntimeParamDict.ContainsKey("RT_EVENT_WAVEFORM_DATA_CHNL_2"))
                        UnitState.RuntimeParamDict["RT_EVENT_WAVEFORM_DATA_CHNL_2"].Value =
                           (ushort)UnitState.ScopeState.Channels[1].DataChannel;
                    if (UnitState.RuntimeParamDict.ContainsKey("RT_EVENT_WAVEFORM_DATA_CHNL_3"))
                        UnitState.RuntimeParamDict["RT_EVENT_WAVEFORM_DATA_CHNL_3"].Value =
                           (ushort)UnitState.ScopeState.Channels[2].DataChannel;
                    if (UnitState.RuntimeParamDict.ContainsKey("RT_EVENT_WAVEFORM_DATA_CHNL_4"))
                        UnitState.RuntimeParamDict["RT_EVENT_WAVEFORM_DATA_CHNL_4"].Value =
                           (ushort)UnitState.ScopeState.Channels[3].DataChannel;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unknown Scope State Element written");
            }
        }

        /// <summary>
        /// Turns a change of a unit's Identify flag into one bit of the shared identify-list
        /// runtime parameters. Units without extended status are ignored, and any other write type
        /// throws.
        /// </summary>
        private static void ParallelStatus_DeviceWriteback(
            object sender, CanalettoParallelStatusWriteEventArgs e)
        {
            CanalettoParallelStatus status = sender as CanalettoParallelStatus;

            switch (e.WType)
            {
                case CanalettoParallelStatusWriteEventArgs.WriteType.Indentify:
                    if (status.ExtendedStatusSupported)
                    {
                        int shift;
                        string register_ref;
                        // IDs 1–16 map to bits 0–15 of the lower list and IDs 17–25 to bits 0–8 of
                        // the upper list; for example, ID 20 uses bit 3 of the upper list.
                        if (status.ID >= 1 && status.ID <= 16)
                        {
                            register_ref = "RT_PARALLEL_IDENT_LIST_LOWER";
                            shift = status.ID - 1;
                        }
                        else if (status.ID > 16 && status.ID <= 25)
                        {
                            register_ref = "RT_PARALLEL_IDENT_LIST_UPPER";
                            shift = status.ID - 17;
                        }
                        else
                        {
                            register_ref = null;
                            shift = 0;
                        }
                        int value = status.Identify ? 1 : 0;

                        // Read-modify-write keeps the other units' bits. With the lower list at
                        // 0b0101, ID 2 and Identify true, (5 & ~2) | 2 gives 7; with Identify
                        // false it gives 5.
                        UnitState.RuntimeParamDict[register_ref].Value
                      = (UnitState.RuntimeParamDict[register_ref].Value & ~(1 << shift)) | (value << shift);
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unknown Parallel Status Property written.");
            }
        }
        #endregion

        #region Fault Functions
        /// <summary>
        /// Only sets the B_ACK_FAULTS_CMD bool parameter, whose write event is wired to
        /// CoilChangedEventHandler.
        /// </summary>
        public static void ClearFaults()
        {
            UnitState.BoolParamDict["B_ACK_FAULTS_CMD"].Value = true;
        }
        #endregion

        #region Notification Functions
        /// <summary>
        /// Copies the active notification mask into the unacknowledged notification words, split
        /// into low and high 16 bits. For example, 0x00030001 on a little-endian host gives 0x0001
        /// for _L and 0x0003 for _H.
        /// </summary>
        public static void AcknowledgeNotifications()
        {
            byte[] activebytes = BitConverter.GetBytes(UnitState.NotificationState.ActiveNotifications);
            ushort[] activeWords = new ushort[2];
            activeWords[0] = BitConverter.ToUInt16(activebytes, 0);
            activeWords[1] = BitConverter.ToUInt16(activebytes, 2);

            UnitState.RuntimeParamDict["RT_UNACKED_NOTIFICATIONS_L"].Value = activeWords[0];
            UnitState.RuntimeParamDict["RT_UNACKED_NOTIFICATIONS_H"].Value = activeWords[1];
        }
        #endregion

        #region Data Update
        /// <summary>
        /// Refreshes every registered address once and returns MbPort's result without copying
        /// anything into UnitState.
        /// </summary>
        public static bool UpdateMBCache()
        {
            return MbPort.updateCache();
        }


        /// <summary>
        /// Runs one poll cycle. If the cache refresh fails, it returns false and leaves UnitState
        /// untouched. It also returns false when any step throws IOException, and true otherwise;
        /// other exception types propagate to the caller.
        /// </summary>
        public static bool UpdateData()
        {
            if (MbPort.updateCache() == true)
            {
                try
                {
                    string dspVer;
                    string pDspVer;
                    string hmiVer;

                    UpdateVersionInfo(out dspVer, out pDspVer, out hmiVer);
                    // The major version is the text before the first dot, after a "HIL " or "DEMO
                    // " prefix is removed. For example, "DEMO 3.1.0" becomes "3.1.0", then "3",
                    // then 3. Text without a leading number makes Convert.ToInt32 throw
                    // FormatException.
                    string raw = dspVer;
                    if (raw.StartsWith("HIL "))
                    {
                        raw = raw.Remove(0, 4);
                    }
                    else if (raw.StartsWith("DEMO "))
                    {
                        raw = raw.Remove(0, 5);
                    }
                    int ver = Convert.ToInt32(raw.Split('.').First());

                    // updateParams must come first, because the scope, fault, unit and parallel
                    // steps read the parameter values it has just copied from the cache.
                    updateParams();
                    updateEventLog();

                    updateScope(ver);

                    updateFaultsAndNotifications();
                    updateUnitState();
                    updateParallelState();
                    updateWaveformData(ver);

                    // HMI_Version is set only after every other step has finished, so a cycle that
                    // throws leaves the previous string in place.
                    UnitState.HMI_Version = hmiVer;
                }
                catch (IOException)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Versions 1 and 2 both use updateScopeV1, and versions 3 and higher use updateScopeV3;
        /// zero or negative values skip the scope.
        /// </summary>
        private static void updateScope(int ver)
        {
            switch (ver)
            {
                case 1:
                    updateScopeV1();
                    break;
                case 2:
                    updateScopeV1();
                    break;
                default:
                    if (ver >= 3)
                    {
                        updateScopeV3();
                    }
                    break;
            }
        }

        /// <summary>
        /// For each parallel unit, reads the base registers, plus the extended ones where
        /// supported, and hands all raw values to status.UpdateData, passing 0 for fields it did
        /// not read. It then points ThisUnitStatus at the entry keyed by this unit's ID.
        /// </summary>
        private static void updateParallelState()
        {
            ushort this_unit_id;
            foreach (CanalettoParallelStatus status in UnitState.ParallelStatusList.Values)
            {
                bool identify = false;
                ushort status_raw = MbPort.ReadInputDataReg(status.StatusAddr);
                ushort last_contact_raw = MbPort.ReadInputDataReg(status.LastContactAddr);
                ushort output_raw = MbPort.ReadInputDataReg(status.OutputAddr);
                ushort rating_raw = MbPort.ReadInputDataReg(status.RatingAddr);
                ushort group_raw = 0;
                ushort avgOut3ph_raw = 0;
                ushort out_A_raw = 0;
                ushort out_B_raw = 0;
                ushort out_C_raw = 0;
                ushort igbtA_temp_raw = 0;
                ushort igbtB_temp_raw = 0;
                ushort igbtC_temp_raw = 0;
                ushort inlet_temp_raw = 0;
                ushort start_inlet_temp_raw = 0;
                ushort stop_inlet_temp_raw = 0;
                ushort avgOut_A_raw = 0;
                ushort avgOut_B_raw = 0;
                ushort avgOut_C_raw = 0;
                ushort temp_rise_a_raw = 0;
                ushort temp_rise_b_raw = 0;
                ushort temp_rise_c_raw = 0;
                ushort prod_type_raw = 0;

                // Uses the same ID-to-bit mapping as ParallelStatus_DeviceWriteback, but here the
                // bit is read from the identify list to refresh the status's Identify flag.
                if (status.ExtendedStatusSupported)
                {
                    int shift;
                    string register_ref;
                    if (status.ID >= 1 && status.ID <= 16)
                    {
                        register_ref = "RT_PARALLEL_IDENT_LIST_LOWER";
                        shift = status.ID - 1;
                    }
                    else if (status.ID > 16 && status.ID <= 25)
                    {
                        register_ref = "RT_PARALLEL_IDENT_LIST_UPPER";
                        shift = status.ID - 17;
                    }
                    else
                    {
                        register_ref = null;
                        shift = 0;
                    }
                    group_raw = MbPort.ReadInputDataReg(status.GroupAddr);
                    // Bit test; for example, ID 20 checks bit 3 (mask 8) of the upper list.
                    identify =
                    ((UnitState.RuntimeParamDict[register_ref].Value & (1 << shift)) != 0) ?
                    true : false;

                    avgOut3ph_raw = MbPort.ReadInputDataReg(status.avgOut3phAddr);
                    out_A_raw = MbPort.ReadInputDataReg(status.outAAddr);
                    out_B_raw = MbPort.ReadInputDataReg(status.outBAddr);
                    out_C_raw = MbPort.ReadInputDataReg(status.outCAddr);
                    igbtA_temp_raw = MbPort.ReadInputDataReg(status.igbtATempAddr);
                    igbtB_temp_raw = MbPort.ReadInputDataReg(status.igbtBTempAddr);
                    igbtC_temp_raw = MbPort.ReadInputDataReg(status.igbtCTempAddr);
                    inlet_temp_raw = MbPort.ReadInputDataReg(status.inletTempAddr);
                    start_inlet_temp_raw = MbPort.ReadInputDataReg(status.startInletTempAddr);
                    stop_inlet_temp_raw = MbPort.ReadInputDataReg(status.stopInletTempAddr);
                    avgOut_A_raw = MbPort.ReadInputDataReg(status.avgOutAAddr);
                    avgOut_B_raw = MbPort.ReadInputDataReg(status.avgOutBAddr);
                    avgOut_C_raw = MbPort.ReadInputDataReg(status.avgOutCAddr);
                    temp_rise_a_raw = MbPort.ReadInputDataReg(status.tempRiseAAddr);
                    temp_rise_b_raw = MbPort.ReadInputDataReg(status.tempRiseBAddr);
                    temp_rise_c_raw = MbPort.ReadInputDataReg(status.tempRiseCAddr);
                }
                // A zero product-type address skips the read, and 0 is passed as the raw value.
                if (status.prodTypeAddr != 0)
                {
                    prod_type_raw = MbPort.ReadInputDataReg(status.prodTypeAddr);
                }

                status.UpdateData(status_raw, rating_raw, group_raw, last_contact_raw, output_raw, identify,
                    avgOut3ph_raw, out_A_raw,
                        out_B_raw, out_C_raw, igbtA_temp_raw, igbtB_temp_raw, igbtC_temp_raw, inlet_temp_raw,
                        start_inlet_temp_raw, stop_inlet_temp_raw, avgOut_A_raw,
                        avgOut_B_raw, avgOut_C_raw, temp_rise_a_raw, temp_rise_b_raw, temp_rise_c_raw, prod_type_raw);
            }
            // Set the current unit's status
            if (UnitState.RuntimeParamDict.ContainsKey("RT_PARALLEL_ID"))
            {
                // The runtime parameter is preferred; the setup parameter is the fallback when the
                // definitions lack RT_PARALLEL_ID.
                this_unit_id = UnitState.RuntimeParamDict["RT_PARALLEL_ID"].getUshortValue();
            }
            else
            {
                this_unit_id = (ushort)UnitState.SetupParamDict["S_PARALLEL_ID"].IntValue;
            }
            // If no status has that ID, ThisUnitStatus keeps its previous value.
            if (UnitState.ParallelStatusList.ContainsKey(this_unit_id))
            {
                UnitState.ThisUnitStatus = UnitState.ParallelStatusList[this_unit_id];
            }
        }

        /// <summary>
        /// Rebuilds the 64-bit fault mask and the two 32-bit notification masks from their 16-bit
        /// runtime parameters. It passes them, with the line-fault flag and fault timer, to the
        /// fault and notification states.
        /// </summary>
        private static void updateFaultsAndNotifications()
        {
            ushort[] fault_data = new ushort[4];
            List<byte> fault_bytes = new List<byte>(8);
            fault_data[0] = (ushort)UnitState.RuntimeParamDict["RT_ALARM1"].Value;
            fault_data[1] = (ushort)UnitState.RuntimeParamDict["RT_ALARM2"].Value;
            fault_data[2] = (ushort)UnitState.RuntimeParamDict["RT_ALARM3"].Value;
            fault_data[3] = (ushort)UnitState.RuntimeParamDict["RT_ALARM4"].Value;
            // Words are joined in order, so on a little-endian host RT_ALARM1 becomes bits 0–15
            // and RT_ALARM4 bits 48–63. For example, ALARM1 = 0x0001 and ALARM2 = 0x0002, with the
            // rest zero, give 0x0000000000020001.
            fault_bytes.AddRange(BitConverter.GetBytes(fault_data[0]));
            fault_bytes.AddRange(BitConverter.GetBytes(fault_data[1]));
            fault_bytes.AddRange(BitConverter.GetBytes(fault_data[2]));
            fault_bytes.AddRange(BitConverter.GetBytes(fault_data[3]));

            // Any nonzero value counts as a line fault.
            bool linefault = UnitState.RuntimeParamDict["RT_LINE_FAULT_PRESENT"].Value != 0;
            ushort faultTimer = (ushort)UnitState.RuntimeParamDict["RT_FAULT_TIMER"].Value;
            ulong faultcode = BitConverter.ToUInt64(fault_bytes.ToArray(), 0);
            UnitState.FaultState.updateFaultState(faultcode, linefault, faultTimer);

            // The L word becomes the low half and the H word the high half; for example, L =
            // 0x0004 and H = 0x0001 give 0x00010004 on a little-endian host.
            ushort[] notif_data = new ushort[4];
            notif_data[0] = (ushort)UnitState.RuntimeParamDict["RT_ACTIVE_NOTIFICATIONS_L"].Value;
            notif_data[1] = (ushort)UnitState.RuntimeParamDict["RT_ACTIVE_NOTIFICATIONS_H"].Value;
            notif_data[2] = (ushort)UnitState.RuntimeParamDict["RT_UNACKED_NOTIFICATIONS_L"].Value;
            notif_data[3] = (ushort)UnitState.RuntimeParamDict["RT_UNACKED_NOTIFICATIONS_H"].Value;
            List<byte> active_notif_bytes = new List<byte>(2);
            active_notif_bytes.AddRange(BitConverter.GetBytes(notif_data[0]));
            active_notif_bytes.AddRange(BitConverter.GetBytes(notif_data[1]));
            uint active_notifications = BitConverter.ToUInt32(active_notif_bytes.ToArray(), 0);
            List<byte> notif_bytes = new List<byte>(2);
            notif_bytes.AddRange(BitConverter.GetBytes(notif_data[2]));
            notif_bytes.AddRange(BitConverter.GetBytes(notif_data[3]));
            uint unacked_notifications = BitConverter.ToUInt32(notif_bytes.ToArray(), 0);
            UnitState.NotificationState.updateNotificationState(active_notifications, unacked_notifications);
        }

        /// <summary>
        /// Copies register values into every parameter object each cycle; each address read here
        /// was registered by registerParamsMB.
        /// </summary>
        private static void updateParams()
        {
            foreach (SetupParam param in UnitState.SetupParamList)
            {
                uint setup_max_addr = param.MaxAddr;
                uint setup_min_addr = param.MinAddr;
                uint setup_read_addr = param.Address;

                // Max and Min are refreshed every cycle, so limits changed on the device reach the
                // parameter without reloading the XML.
                ushort setupParamMax = MbPort.ReadHoldingDataReg((ushort)setup_max_addr);
                ushort setupParamMin = MbPort.ReadHoldingDataReg((ushort)setup_min_addr);
                ushort setupParamVal = MbPort.ReadHoldingDataReg((ushort)setup_read_addr);

                param.setValueFromModbus(setupParamVal);
                param.Max = setupParamMax;
                param.Min = setupParamMin;
            }

            foreach (DisplayParam param in UnitState.DisplayParamList)
            {
                uint dispParamLoc0 = param.Address;
                uint dispParamValue;

                // The word at Address is the most significant. For example, 0x0001 there and
                // 0x86A0 at Address + 1 give 0x000186A0, which is 100000.
                ushort dispParamMSW = MbPort.ReadHoldingDataReg((ushort)dispParamLoc0);
                dispParamValue = ((uint)dispParamMSW << 16) | MbPort.ReadHoldingDataReg((ushort)(dispParamLoc0 + 1));

                param.setValueFromModbus(dispParamValue);
            }

            foreach (DisplayParam16Bit param in UnitState.DisplayParam16List)
            {
                uint dispParam16Addr = param.Address;
                ushort dispParamVal = MbPort.ReadHoldingDataReg((ushort)dispParam16Addr);
                param.setValueFromModbus(dispParamVal);
            }

            // A runtime parameter whose regType is neither holding nor input is set to 0.
            foreach (RuntimeParam param in UnitState.RuntimeParamList)
            {
                uint addr;
                ushort val = 0;
                addr = param.Address;
                if (param.regType == RuntimeParam.ParamRegSet.HOLDING_REG)
                {
                    val = MbPort.ReadHoldingDataReg((ushort)addr);
                }
                else if (param.regType == RuntimeParam.ParamRegSet.INPUT_REG)
                {
                    val = MbPort.ReadInputDataReg((ushort)addr);
                }

                param.setValueFromModbus(val);
            }

            foreach (BoolParam param in UnitState.BoolParamList)
            {
                bool val;
                ushort addr = (ushort)param.Address;
                val = MbPort.ReadCoil(addr);
                param.setValueFromModbus(val);
            }
        }

        /// <summary>
        /// Pulls new event log entries from the device in blocks and places them ahead of the known
        /// entries. It compares the index register with the first known entry's Index to decide
        /// whether anything changed. Whenever entries are added, the whole list is renumbered from
        /// 1, new entries first.
        /// </summary>
        private static void updateEventLog()
        {
            ushort currentEventLogIndex = MbPort.ReadInputDataReg(
                (ushort)(UnitState.EVENT_CACHE_START_ADDR_I + UnitState.EVENT_CACHE_IDX_OFFSET));
            ObservableCollection<EventLogData> newEventData = new ObservableCollection<EventLogData>();
            ushort eventIndex = 1;

            // A nonzero block-select register is written back to 0, and this cycle returns without
            // reading the log.
            if (MbPort.ReadHoldingDataReg(UnitState.EVENT_CACHE_SELECT_START_IDX_ADDR_H) != 0)
            {
                MbPort.WriteHoldingDataReg(UnitState.EVENT_CACHE_SELECT_START_IDX_ADDR_H, 0);
                return;
            }

            // Nothing new has arrived if the first known entry already carries the device's
            // current index.
            if (UnitState.EventLogList.Count > 0 && UnitState.EventLogList[0].Index == currentEventLogIndex)
            {
                return;
            }

            // Full cache update.
            // Stop updating the event log if you get a duplicate entry.
            for (uint logCursor = 0; logCursor < UnitState.EVENT_LOG_LENGTH;)
            {
                // Reads at most nine entries per request and shortens the last block to what
                // remains, so a log of 20 entries is read as 9, 9 and 2. The register count is the
                // number of entries times EVENT_LOG_ENTRY_LENGTH.
                uint eventsInRead = 9;
                if (UnitState.EVENT_LOG_LENGTH - logCursor < eventsInRead)
                {
                    eventsInRead = UnitState.EVENT_LOG_LENGTH - logCursor;
                }
                ushort regsToRead = (ushort)(eventsInRead * UnitState.EVENT_LOG_ENTRY_LENGTH);

                // Selects the block start, then re-reads the register until the device reports the
                // same cursor, so the block read below comes from the selected position.
                MbPort.WriteHoldingDataRegImmediate(UnitState.EVENT_CACHE_SELECT_START_IDX_ADDR_H, (ushort)logCursor);
                while (MbPort.ReadHoldingDataRegImmediate(UnitState.EVENT_CACHE_SELECT_START_IDX_ADDR_H) != logCursor)
                {
                }
                ushort[] eventLogBlock = MbPort.ReadInputDataRegsImmediate(
                    UnitState.EVENT_CACHE_START_ADDR_I, regsToRead);
                for (int eventCursor = 0; eventCursor < eventsInRead; eventCursor++)
                {
                    EventLogData eventEntry = UnitState.BuildEventLogEntryFromRegs(
                        eventLogBlock.Skip(eventCursor * UnitState.EVENT_LOG_ENTRY_LENGTH).
                        Take(UnitState.EVENT_LOG_ENTRY_LENGTH).ToArray());
                    // Entries the builder cannot decode come back null and are skipped without
                    // taking a number.
                    if (eventEntry == null)
                    {
                        continue;
                    }
                    // The first entry already in the list ends the whole scan. logCursor is set to
                    // the log length, and the += below pushes it past that length, so the outer
                    // loop stops. The match uses EventLogData's own equality.
                    if (UnitState.EventLogList.Contains(eventEntry))
                    {
                        // Exit early
                        logCursor = UnitState.EVENT_LOG_LENGTH;
                        break;
                    }
                    else
                    {
                        eventEntry.Number = eventIndex++;
                        newEventData.Add(eventEntry);
                    }
                }
                logCursor += eventsInRead;
            }
            // The previously known entries are appended after the new ones and renumbered,
            // continuing the count; for example, 3 new entries get 1–3 and the old ones start at
            // 4.
            foreach (EventLogData eventEntry in UnitState.EventLogList)
            {
                eventEntry.Number = eventIndex++;
                newEventData.Add(eventEntry);
            }

            // Update the state.
            UnitState.EventLogList = newEventData;
        }

        /// <summary>
        /// Derives UnitState's CT configuration, CT check result, per-CT power factors and clock
        /// from parameters that updateParams has just refreshed.
        /// </summary>
        private static void updateUnitState()
        {
            // Decodes the three 5-bit fields packed by CTCfgChangedEventHandler; for example, 3074
            // gives CT1 = 2, CT2 = 0 and CT3 = 3.
            CanalettoState.CTConnEnum ct1 =
          (CanalettoState.CTConnEnum)(UnitState.SetupParamDict["S_CT_CONNECTIONS"].IntValue & 0x1F);
            CanalettoState.CTConnEnum ct2 =
          (CanalettoState.CTConnEnum)((UnitState.SetupParamDict["S_CT_CONNECTIONS"].IntValue & 0x3E0) >> 5);
            CanalettoState.CTConnEnum ct3 =
          (CanalettoState.CTConnEnum)((UnitState.SetupParamDict["S_CT_CONNECTIONS"].IntValue & 0x7C00) >> 10);

            UnitState.updateCtCfgState(ct1, ct2, ct3);

            // Raw values not listed here leave CTCheckResult at its previous value.
            switch (UnitState.DisplayParamDict["D_CTCHECK_RESULT"].RawValue)
            {
                case 0:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.NO_RESULT;
                    break;
                case 1:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.TERMINATED_EARLY;
                    break;
                case 2:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.RESULT_LOAD_CHANGED;
                    break;
                case 3:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.VALID_GRID_CT;
                    break;
                case 4:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.INVALID_GRID_CT;
                    break;
                case 105:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.LOAD_CT_DETECTED;
                    break;
                case 6:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.MIXED_CT_DETECTED;
                    break;
                case 7:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.LOAD_CT_LOW_CURRENT;
                    break;
                case 108:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.VALID_LOAD_CT;
                    break;
                case 109:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.INVALID_LOAD_CT;
                    break;
                case 110:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.AMBIG_LOAD_CT;
                    break;
                case 11:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.ERR_SYS_RUNNING;
                    break;
                case 12:
                    UnitState.CTCheckResult = CanalettoState.CTCheckResultDef.ERR_LOCAL_DISABLED;
                    break;
            }
            // Each factor is the cosine of the reported angle in degrees, rounded to three places:
            // 60 gives 0.5 and -30 gives 0.866.
            UnitState.CTCheckDPFL1 =
                (float)Math.Round(
                Math.Cos(DegreesToRadians(UnitState.DisplayParamDict["D_CTCHECK_CT1_PFANG"].fValue)), 3);
            UnitState.CTCheckDPFL2 =
                (float)Math.Round(Math.Cos(
                DegreesToRadians(UnitState.DisplayParamDict["D_CTCHECK_CT2_PFANG"].fValue)), 3);

            UnitState.CTCheckDPFL3 =
                (float)Math.Round(Math.Cos(
                DegreesToRadians(UnitState.DisplayParamDict["D_CTCHECK_CT3_PFANG"].fValue)), 3);

            // Negative angles are labelled "Lag", while zero and positive angles are labelled
            // "Lead".
            if (UnitState.DisplayParamDict["D_CTCHECK_CT1_PFANG"].fValue < 0)
            {
                UnitState.CTCheckDPFL1Type = "Lag";
            }
            else
            {
                UnitState.CTCheckDPFL1Type = "Lead";
            }

            if (UnitState.DisplayParamDict["D_CTCHECK_CT2_PFANG"].fValue < 0)
            {
                UnitState.CTCheckDPFL2Type = "Lag";
            }
            else
            {
                UnitState.CTCheckDPFL2Type = "Lead";
            }

            if (UnitState.DisplayParamDict["D_CTCHECK_CT3_PFANG"].fValue < 0)
            {
                UnitState.CTCheckDPFL3Type = "Lag";
            }
            else
            {
                UnitState.CTCheckDPFL3Type = "Lead";
            }

            // Real Time Clock MS register Conversion
            byte[] timerCount = new byte[8];
            timerCount[0] = (byte)(UnitState.RuntimeParamDict["RT_TIMETABLE_1"].Value & 0xFF);
            timerCount[1] = (byte)((UnitState.RuntimeParamDict["RT_TIMETABLE_1"].Value & 0xFF00) >> 8);
            timerCount[2] = (byte)(UnitState.RuntimeParamDict["RT_TIMETABLE_2"].Value & 0xFF);
            timerCount[3] = (byte)((UnitState.RuntimeParamDict["RT_TIMETABLE_2"].Value & 0xFF00) >> 8);
            timerCount[4] = (byte)(UnitState.RuntimeParamDict["RT_TIMETABLE_3"].Value & 0xFF);
            timerCount[5] = (byte)((UnitState.RuntimeParamDict["RT_TIMETABLE_3"].Value & 0xFF00) >> 8);
            // The year is the low byte plus the high byte × 100, the same split that
            // DateTimeChangedEventHandler writes. The date and time bytes used below follow that
            // same packing: day and month come from RT_TIMETABLE_3, then the high and low bytes of
            // RT_TIMETABLE_2 and the high byte of RT_TIMETABLE_1.
            int year = UnitState.RuntimeParamDict["RT_TIMETABLE_4"].Value & 0xFF;
            year += ((UnitState.RuntimeParamDict["RT_TIMETABLE_4"].Value & 0xFF00) >> 8) * 100;
            timerCount[6] = (byte)(UnitState.RuntimeParamDict["RT_TIMETABLE_4"].Value & 0xFF);
            timerCount[7] = (byte)((UnitState.RuntimeParamDict["RT_TIMETABLE_4"].Value & 0xFF00) >> 8);

            // An impossible date, such as month 0, makes the DateTime constructor throw, and the
            // clock state is then left unchanged for this cycle.
            try
            {
                UnitState.updateDateState(new DateTime(year, timerCount[5], timerCount[4]),
                timerCount[3], timerCount[2], timerCount[1]);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Pushes the trigger settings from the parameters into ScopeState. When ScopeState reports
        /// a trigger, it reads every channel's samples through one shared data window: select the
        /// channel, read its length, then read blocks from DATA_START_ADDR_I.
        /// </summary>
        private static void updateScopeV1()
        {
            ushort reg1 = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_LVL_H"].Value;
            ushort reg0 = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_LVL_L"].Value;
            // The trigger level arrives split across two 16-bit parameters, the same pair that
            // ScopeState_DeviceWriteback fills.
            int triggerLevel = Helper.convertUshortsToInt32(reg0, reg1);

            ushort triggerChannel = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_CHNL"].Value;
            ushort triggerMode = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_TYPE"].Value;
            ushort triggerState = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_TRIGGER_STATE"].Value;
            ushort historyLevel = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_HISTORY_SEL"].Value;
            bool scopeRunning = UnitState.BoolParamDict["B_PC_SCOPE_EN"].Value;
            UnitState.ScopeState.updateTriggerStateMB(
                scopeRunning,
                triggerLevel,
                triggerChannel,
                triggerMode,
                triggerState,
                historyLevel);

            // Retrieve the waveform data if we've been triggered.
            if (UnitState.ScopeState.TriggerState == CanalettoTriggerState.TriggerStates.Triggered ||
                UnitState.ScopeState.TriggerState == CanalettoTriggerState.TriggerStates.EventTriggered)
            {
                foreach (var channel in UnitState.ScopeState.Channels)
                {
                    ushort chanSelect = (ushort)channel.DataChannel;
                    // The selector register decides which channel the length register and data
                    // window refer to, so it must be written before both reads.
                    MbPort.WriteHoldingDataRegImmediate(UnitState.DATA_CHANNEL_ADDR_H, chanSelect);

                    // Get size of current data selection
                    // Get Number of bytes to be read back for data.
                    // 2 bytes per sample.

                    ushort data_len = MbPort.ReadHoldingDataRegImmediate(UnitState.DATA_CHANNEL_LEN_ADDR_H);

                    // Get the waveform data by blocks of 125.
                    ushort currentStart = UnitState.DATA_START_ADDR_I;
                    List<ushort> waveform_data = new List<ushort>();
                    // Blocks are at most 125 registers, each read from the address after the
                    // previous block; a length of 260 is read as 125, 125 and 10.
                    while (data_len > 0)
                    {
                        ushort read_len = 125;
                        if (data_len < read_len)
                        {
                            read_len = data_len;
                        }
                        ushort[] waveform_data_block = MbPort.ReadInputDataRegsImmediate(currentStart, read_len);
                        waveform_data.AddRange(waveform_data_block);
                        data_len -= read_len;
                        currentStart += read_len;
                    }

                    // Each 16-bit register is converted to a signed value by
                    // Helper.ConvertToSignedInt before it is stored.
                    List<int> waveform_data_int = new List<int>(waveform_data.Count);
                    foreach (var value in waveform_data)
                    {
                        waveform_data_int.Add(Helper.ConvertToSignedInt(value));
                    }

                    channel.Data = waveform_data_int;
                }

                // In single-shot mode, the scope is turned off after one capture. Otherwise the
                // clear-trigger coil is written false and then true, so the sequence always ends
                // on true for the next acquisition.
                if (UnitState.ScopeState.ScopeRunSingle == true)
                {
                    // Stop Running the Scope if that was the single.
                    UnitState.ScopeState.ScopeRunning = false;
                }
                else
                { // Start up another acquision.
                    UnitState.BoolParamDict["B_PC_SCOPE_CLR_TRIGGER"].Value = false;
                    UnitState.BoolParamDict["B_PC_SCOPE_CLR_TRIGGER"].Value = true;
                }
            }
        }


        /// <summary>
        /// Uses the same trigger handling as updateScopeV1, but each channel has its own length
        /// parameter and data base address. Channel sources are either read from the device or
        /// written to it, depending on which parameters exist.
        /// </summary>
        private static void updateScopeV3()
        {
          ushort reg1 = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_LVL_H"].Value;
            ushort reg0 = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_LVL_L"].Value;
            int triggerLevel = Helper.convertUshortsToInt32(reg0, reg1);

            ushort triggerChannel = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_CHNL"].Value;
            ushort triggerMode = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_TRG_TYPE"].Value;
            ushort triggerState = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_TRIGGER_STATE"].Value;
            ushort historyLevel = (ushort)UnitState.RuntimeParamDict["RT_PC_SCOPE_HISTORY_SEL"].Value;
            bool scopeRunning = UnitState.BoolParamDict["B_PC_SCOPE_EN"].Value;
            UnitState.ScopeState.updateTriggerStateMB(
                scopeRunning,
                triggerLevel,
                triggerChannel,
                triggerMode,
                triggerState,
                historyLevel);

            bool readDataChannel;

            // When all four per-channel source parameters exist, the device's choice is copied
            // into ScopeState and nothing is written. If any one is missing, each channel's source
            // is written to the device at capture time instead.
            if (
                UnitState.RuntimeParamDict.ContainsKey("RT_EVENT_WAVEFORM_DATA_CHNL_1") &&
                UnitState.RuntimeParamDict.ContainsKey("RT_EVENT_WAVEFORM_DATA_CHNL_2") &&
                UnitState.RuntimeParamDict.ContainsKey("RT_EVENT_WAVEFORM_DATA_CHNL_3") &&
                UnitState.RuntimeParamDict.ContainsKey("RT_EVENT_WAVEFORM_DATA_CHNL_4"))
            {
                ushort ch_1_ident = (ushort)UnitState.RuntimeParamDict["RT_EVENT_WAVEFORM_DATA_CHNL_1"].Value;
                ushort ch_2_ident = (ushort)UnitState.RuntimeParamDict["RT_EVENT_WAVEFORM_DATA_CHNL_2"].Value;
                ushort ch_3_ident = (ushort)UnitState.RuntimeParamDict["RT_EVENT_WAVEFORM_DATA_CHNL_3"].Value;
                ushort ch_4_ident = (ushort)UnitState.RuntimeParamDict["RT_EVENT_WAVEFORM_DATA_CHNL_4"].Value;
                UnitState.ScopeState.updateChannelStateMB(ch_1_ident, ch_2_ident, ch_3_ident, ch_4_ident);


                readDataChannel = false;
            }
            else
            {
                readDataChannel = true;
            }

            // Retrieve the waveform data if we've been triggered.
            if (UnitState.ScopeState.TriggerState == CanalettoTriggerState.TriggerStates.Triggered ||
                UnitState.ScopeState.TriggerState == CanalettoTriggerState.TriggerStates.EventTriggered)
            {
                foreach (var channel in UnitState.ScopeState.Channels)
                {
                    // Writes the selection directly to the address of the channel's source
                    // parameter, not through the parameter object.
                    if (readDataChannel)
                    {
                        ushort chanSelect = (ushort)channel.DataChannel;
                        MbPort.WriteHoldingDataRegImmediate((ushort)UnitState.RuntimeParamDict[channel.ChannelSourceParamName].Address, chanSelect);
                    }


                    // Get size of current data selection
                    // Get Number of bytes to be read back for data.
                    // 2 bytes per sample.

                    ushort data_len = MbPort.ReadHoldingDataRegImmediate((ushort)UnitState.RuntimeParamDict[channel.ChannelDataLenParamName].Address);

                    // Get the waveform data by blocks of 125.
                    ushort currentStart = channel.DataAddressBase;
                    List<ushort> waveform_data = new List<ushort>();
                    // Reads blocks of at most 125 registers starting at the channel's
                    // DataAddressBase; a length of 260 reads 125, 125 and 10.
                    while (data_len > 0)
                    {
                        ushort read_len = 125;
                        if (data_len < read_len)
                        {
                            read_len = data_len;
                        }
                        ushort[] waveform_data_block = MbPort.ReadInputDataRegsImmediate(currentStart, read_len);
                        waveform_data.AddRange(waveform_data_block);
                        data_len -= read_len;
                        currentStart += read_len;
                    }

                    List<int> waveform_data_int = new List<int>(waveform_data.Count);
                    foreach (var value in waveform_data)
                    {
                        waveform_data_int.Add(Helper.ConvertToSignedInt(value));
                    }

                    channel.Data = waveform_data_int;
                }

                if (UnitState.ScopeState.ScopeRunSingle == true)
                {
                    // Stop Running the Scope if that was the single.
                    UnitState.ScopeState.ScopeRunning = false;
                }
                else
                { // Start up another acquision.
                    UnitState.BoolParamDict["B_PC_SCOPE_CLR_TRIGGER"].Value = false;
                    UnitState.BoolParamDict["B_PC_SCOPE_CLR_TRIGGER"].Value = true;
                }
            }
        }

        /// <summary>
        /// Version 1 uses V1, version 2 uses V2, and 3 or higher uses V3. Other values do nothing,
        /// and the capture request flags then stay set.
        /// </summary>
        static void updateWaveformData(int ver)
        {
            switch (ver)
            {
                case 1:
                    updateWaveformDataV1();
                    break;
                case 2:
                    updateWaveformDataV2();
                    break;
                default:
                    if (ver >= 3)
                    {
                        updateWaveformDataV3();
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles the two pending requests in WaveformCaptureState: a live capture requested with
        /// index 7, and a capture of slots 6 down to 0. Each flag is cleared only after its
        /// captures return, so an exception leaves it set for the next cycle.
        /// </summary>
        static void updateWaveformDataV1()
        {
            if (WaveformCaptureState.UpdateLiveWaveformState == true)
            {
                captureWaveformDataV1(7);
                WaveformCaptureState.UpdateLiveWaveformState = false;
            }
            if (WaveformCaptureState.UpdateWaveformState == true)
            {
                // Stored slots are read from 6 down to 0, and register 9017 is then written back
                // to 7, the value the live capture selects.
                for (int i = 6; i >= 0; i--)
                {
                    captureWaveformDataV1((ushort)i);
                }
                MbPort.WriteHoldingDataRegImmediate(9017, 7);
                WaveformCaptureState.UpdateWaveformState = false;
            }
        }

        /// <summary>
        /// Same flow as updateWaveformDataV1, using captureWaveformDataV2.
        /// </summary>
        static void updateWaveformDataV2()
        {
            if (WaveformCaptureState.UpdateLiveWaveformState == true)
            {
                captureWaveformDataV2(7);
                WaveformCaptureState.UpdateLiveWaveformState = false;
            }
            if (WaveformCaptureState.UpdateWaveformState == true)
            {
                for (int i = 6; i >= 0; i--)
                {
                    captureWaveformDataV2((ushort)i);
                }
                MbPort.WriteHoldingDataRegImmediate(9017, 7);
                WaveformCaptureState.UpdateWaveformState = false;
            }
        }

        /// <summary>
        /// Same flow as updateWaveformDataV1, using captureWaveformDataV3.
        /// </summary>
        static void updateWaveformDataV3()
        {
            if (WaveformCaptureState.UpdateLiveWaveformState == true)
            {
                captureWaveformDataV3(7);
                WaveformCaptureState.UpdateLiveWaveformState = false;
            }
            if (WaveformCaptureState.UpdateWaveformState == true)
            {
                for (int i = 6; i >= 0; i--)
                {
                    captureWaveformDataV3((ushort)i);
                }
                MbPort.WriteHoldingDataRegImmediate(9017, 7);
                WaveformCaptureState.UpdateWaveformState = false;
            }
        }

        /// <summary>
        /// Fills one waveform record. It selects the record by writing index to register 9017,
        /// waits 300 ms, and reads a six-register timestamp and four fault registers. It then reads
        /// every channel listed in DATA_CHANNEL_LABELS_V1 through the shared data window.
        /// </summary>
        private static void captureWaveformDataV1(ushort index)
        {
            CanalettoWaveformData capturedWaveform;

            // An index inside Waveforms uses that slot. Any other index fills LiveDataWaveform and
            // is forced to 7 before it is written to the device.
            if (index < WaveformCaptureState.Waveforms.Count())
            {
                capturedWaveform = WaveformCaptureState.Waveforms[index];
            }
            else
            {
                capturedWaveform = WaveformCaptureState.LiveDataWaveform;
                index = 7;
            }

            //Read in the waveform data
            MbPort.WriteHoldingDataRegImmediate(9017, index);
            Thread.Sleep(300);

            ushort[] rawDateTime = MbPort.ReadInputDataRegsImmediate(20, 6);
            try
            {
                // The registers are taken as hour, minute, second, day, month and year at offsets
                // 0–5, with the month used as read, whereas V2 and V3 add one to it. Invalid
                // values make the constructor throw and leave event_time null.
                capturedWaveform.event_time = new DateTime(rawDateTime[5], rawDateTime[4], rawDateTime[3], rawDateTime[0], rawDateTime[1], rawDateTime[2]);
            }
            catch (Exception)
            {
                capturedWaveform.event_time = null;
            }
            ushort[] rawFaults;
            // If the fault read fails, all four words are set to 0xFFFF, so the record still gets
            // fault_data.
            try
            {
                rawFaults = MbPort.ReadInputDataRegsImmediate(30, 4);
            }
            catch (Exception)
            {
                rawFaults = new ushort[] { 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF };
            }
            capturedWaveform.fault_data = rawFaults;
            // Old channel data is cleared first, so each channel appended below lines up with its
            // position in the label list.
            capturedWaveform.data_channels.Clear();

            // Channel numbers here are the array positions, from 0 to the label count minus one,
            // written straight into the selector register.
            for (ushort i = 0; i < CanalettoWaveformData.DATA_CHANNEL_LABELS_V1.Length; i++)
            {
                List<short> waveformData = new List<short>();
                MbPort.WriteHoldingDataRegImmediate(UnitState.DATA_CHANNEL_ADDR_H, i);
                // CHANNEL_GROUP_LONG gets an extra 300 ms settle time, as in V2.
                if (i == (ushort)CanalettoWaveformData.DATA_CHANNELS.CHANNEL_GROUP_LONG)
                {
                    Thread.Sleep(300);
                }
                ushort length = MbPort.ReadHoldingDataRegImmediate(UnitState.DATA_CHANNEL_LEN_ADDR_H);

                ushort location = 0;
                while (length > 0)
                {
                    // Reads blocks of at most 125 registers, with location advancing by each
                    // block's length; 260 registers are read at offsets 0, 125 and 250.
                    ushort reading_length = ((length < 125) ? (length) : (ushort)(125));
                    length -= reading_length;

                    ushort[] temporary_array = MbPort.ReadInputDataRegsImmediate((ushort)(UnitState.DATA_START_ADDR_I + location), reading_length);
                    short[] converted_array = new short[temporary_array.Length];
                    for (int j = 0; j < temporary_array.Length; j++)
                    {
                        converted_array[j] = (short)(Helper.ConvertToSignedInt(temporary_array[j]));
                    }

                    waveformData.AddRange(converted_array);
                    location += (ushort)(temporary_array.Length);
                }

                capturedWaveform.data_channels.Add(waveformData.ToArray());
            }
        }

        /// <summary>
        /// Same as captureWaveformDataV1, except that the month register is taken as zero-based and
        /// the channels come from ScopeState.HistorySources instead of the V1 label list.
        /// </summary>
        private static void captureWaveformDataV2(ushort index)
        {
            CanalettoWaveformData capturedWaveform;

            if (index < WaveformCaptureState.Waveforms.Count())
            {
                capturedWaveform = WaveformCaptureState.Waveforms[index];
            }
            else
            {
                capturedWaveform = WaveformCaptureState.LiveDataWaveform;
                index = 7;
            }

            //Read in the waveform data
            MbPort.WriteHoldingDataRegImmediate(9017, index);
            Thread.Sleep(300);

            ushort[] rawDateTime = MbPort.ReadInputDataRegsImmediate(20, 6);
            try
            {
                // One is added to the month register, so a raw 0 becomes month 1; out-of-range
                // values leave event_time null.
                capturedWaveform.event_time = new DateTime(rawDateTime[5], rawDateTime[4] + 1, rawDateTime[3], rawDateTime[0], rawDateTime[1], rawDateTime[2]);
            }
            catch (Exception)
            {
                capturedWaveform.event_time = null;
            }
            ushort[] rawFaults;
            try
            {
                rawFaults = MbPort.ReadInputDataRegsImmediate(30, 4);
            }
            catch (Exception)
            {
                rawFaults = new ushort[] { 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF };
            }
            capturedWaveform.fault_data = rawFaults;
            capturedWaveform.data_channels.Clear();

            // Channels are read in HistorySources order, which sets their order in data_channels.
            foreach (CanalettoWaveformData.DATA_CHANNELS chan in UnitState.ScopeState.HistorySources)
            {
                List<short> waveformData = new List<short>();
                MbPort.WriteHoldingDataRegImmediate(UnitState.DATA_CHANNEL_ADDR_H, (ushort)chan);
                // This channel gets an extra pause before its length is read, in the same way as
                // in V1.
                if (chan == CanalettoWaveformData.DATA_CHANNELS.CHANNEL_GROUP_LONG)
                {
                    Thread.Sleep(300);
                }
                ushort length = MbPort.ReadHoldingDataRegImmediate(UnitState.DATA_CHANNEL_LEN_ADDR_H);

                ushort location = 0;
                while (length > 0)
                {
                    ushort reading_length = ((length < 125) ? (length) : (ushort)(125));
                    length -= reading_length;

                    ushort[] temporary_array = MbPort.ReadInputDataRegsImmediate((ushort)(UnitState.DATA_START_ADDR_I + location), reading_length);
                    short[] converted_array = new short[temporary_array.Length];
                    for (int j = 0; j < temporary_array.Length; j++)
                    {
                        converted_array[j] = (short)(Helper.ConvertToSignedInt(temporary_array[j]));
                    }

                    waveformData.AddRange(converted_array);
                    location += (ushort)(temporary_array.Length);
                }

                capturedWaveform.data_channels.Add(waveformData.ToArray());
            }
        }



        /// <summary>
        /// Uses the same record layout as captureWaveformDataV2. After selecting each channel, it
        /// polls register 9012 instead of relying on a fixed pause.
        /// </summary>
        private static void captureWaveformDataV3(ushort index)
        {
            CanalettoWaveformData capturedWaveform;

            if (index < WaveformCaptureState.Waveforms.Count())
            {
                capturedWaveform = WaveformCaptureState.Waveforms[index];
            }
            else
            {
                capturedWaveform = WaveformCaptureState.LiveDataWaveform;
                index = 7;
            }

            //Read in the waveform data
            MbPort.WriteHoldingDataRegImmediate(9017, index);
            Thread.Sleep(300);

            ushort[] rawDateTime = MbPort.ReadInputDataRegsImmediate(20, 6);
            try
            {
                capturedWaveform.event_time = new DateTime(rawDateTime[5], rawDateTime[4] + 1, rawDateTime[3], rawDateTime[0], rawDateTime[1], rawDateTime[2]);
            }
            catch (Exception)
            {
                capturedWaveform.event_time = null;
            }
            ushort[] rawFaults;
            try
            {
                rawFaults = MbPort.ReadInputDataRegsImmediate(30, 4);
            }
            catch (Exception)
            {
                rawFaults = new ushort[] { 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF };
            }
            capturedWaveform.fault_data = rawFaults;
            capturedWaveform.data_channels.Clear();

            foreach(var channel in UnitState.ScopeState.HistorySources)
            {

                List<short> waveformData = new List<short>();
                MbPort.WriteHoldingDataRegImmediate(UnitState.DATA_CHANNEL_ADDR_H, (ushort)channel);
                ushort ack_status;
                // After a channel is selected, polls register 9012 every 1 ms and reads the length
                // only once it reads 0x0005 or 0x0002.
                do
                {
                    Thread.Sleep(1);
                    ack_status = MbPort.ReadHoldingDataRegImmediate(9012);
                }
                while ( ack_status != 0x0005 && ack_status != 0x0002);
                ushort length = MbPort.ReadHoldingDataRegImmediate(UnitState.DATA_CHANNEL_LEN_ADDR_H);

                ushort location = 0;
                while (length > 0)
                {
                    ushort reading_length = ((length < 125) ? (length) : (ushort)(125));
                    length -= reading_length;

                    // The data window starts at DATA_START_ADDR_I for every channel. location
                    // moves through it in steps of at most 125 registers, so 300 samples are read
                    // as 125, 125 and 50.
                    ushort[] temporary_array = MbPort.ReadInputDataRegsImmediate((ushort)(UnitState.DATA_START_ADDR_I + location), reading_length);
                    short[] converted_array = new short[temporary_array.Length];
                    for (int j = 0; j < temporary_array.Length; j++)
                    {
                        converted_array[j] = (short)(Helper.ConvertToSignedInt(temporary_array[j]));
                    }

                    waveformData.AddRange(converted_array);
                    location += (ushort)(temporary_array.Length);
                }

                capturedWaveform.data_channels.Add(waveformData.ToArray());
            }
        }


        #endregion

        #region Utilities
        /// <summary>
        /// Multiplies by π / 180, so 180 gives π and -30 gives about -0.5236.
        /// </summary>
        public static float DegreesToRadians(float angle)
        {
            return (float)((Math.PI / 180) * angle);
        }
        #endregion
    }
}
