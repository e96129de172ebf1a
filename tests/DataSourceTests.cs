/*
 * Drives the static DataSource against a simulated unit. Each test builds a Unit, optionally with
 * a script of register contents, a second argument and a rewrite of the parameter XML. It polls
 * the unit, then asserts on the resulting CanalettoState or on the Modbus writes the unit
 * recorded. Most tests poll once to load values, change something on the state, poll again and
 * check what reached the unit. DataSource and its WaveformCaptureState are static, so the class is
 * placed in the xUnit "DataSource" collection, which keeps its tests from running in parallel with
 * one another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServiceTerminal.Data;
using Xunit;
using static ServiceTerminal.Data.CanalettoState;

namespace Tests
{
    [Collection("DataSource")]
    public class DataSourceTests
    {
        /// <summary>
        /// The values -65 through 64, 130 of them, which matches the channel length of 130 read
        /// into RT_PC_SCOPE_CH1_LEN. The scope and capture tests compare their ramp channel against
        /// this list.
        /// </summary>
        private static readonly List<int> Ramp = Enumerable.Range(-65, 130).ToList();

        [Fact]
        public void ConnectReadsVersionsAndBootVersions()
        {
            using Unit unit = new Unit();
            // The three versions are already set once the Unit is constructed, before any Poll.
            Assert.Equal(("3.1.0", "3.0.2", "2.1.0"), (unit.DspVersion, unit.ProtDspVersion, unit.HmiVersion));
            // The boot versions are only reachable through the out parameters of
            // GetBootVersionInfo.
            DataSource.GetBootVersionInfo(out string dspBoot, out string protDspBoot);
            Assert.Equal(("1.4.0", "1.2.0"), (dspBoot, protDspBoot));
        }

        [Fact]
        public void GenerateDataListBuildsParamsWithoutUnusedAndNamesEvents()
        {
            using Unit unit = new Unit();
            CanalettoState state = unit.State;
            Assert.Equal(new[] { "S_CT_CONNECTIONS", "S_CT_CONFIG", "S_PARALLEL_ID" }, state.SetupParamList.Select(p => p.VarName));
            Assert.Equal(4, state.DisplayParamDict.Count);
            Assert.Equal(new[] { "D_HEATSINK_TEMP" }, state.DisplayParam16Dict.Keys);
            Assert.Equal(35, state.RuntimeParamDict.Count);
            Assert.Equal(6, state.BoolParamDict.Count);
            Assert.Equal(new ushort[] { 1, 2, 18 }, state.ParallelStatusList.Keys);
            Assert.False(state.RemoteFanSupported);

            Assert.Equal("Fan Speed Low", EventLogData.GetEventName(65));
            Assert.Equal("Unit Started", EventLogData.GetEventName(100));
            // The second argument is a bit mask: 5 is binary 101, so bits 0 and 2 give L1 and L3,
            // one per line.
            Assert.Equal("Phase L1\nPhase L3", EventLogData.GetSubEventDetail(0, 5));
            using Stream events = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "data", "EventDefinitions.xml"));
            Assert.Equal(new ushort[] { 0, 3, 17, 40 }, XmlEventReader.generateFaultNameList(events).Keys);
            // The first reader consumes the stream, so it is rewound before the notification list
            // is read from the same file.
            events.Position = 0;
            Assert.Equal("Clock Not Set", XmlEventReader.generateNotificationNameList(events)[17]);
        }

        [Fact]
        public void UpdateDataPollsEveryKindOfParam()
        {
            using Unit unit = new Unit();
            unit.Poll();
            CanalettoState state = unit.State;
            SetupParam ct = state.SetupParamDict["S_CT_CONNECTIONS"];
            Assert.Equal((4160, 32767, 0), (ct.Value, ct.Max, ct.Min));
            Assert.Equal(3, state.DisplayParamDict["D_CTCHECK_RESULT"].RawValue);
            Assert.Equal(-45.0f, state.DisplayParamDict["D_CTCHECK_CT2_PFANG"].fValue);
            Assert.Equal(451, state.DisplayParam16Dict["D_HEATSINK_TEMP"].Value);
            Assert.Equal(130, state.RuntimeParamDict["RT_PC_SCOPE_CH1_LEN"].Value);
            Assert.Equal(120, state.RuntimeParamDict["RT_FAULT_TIMER"].Value);
            Assert.Equal(new[] { true, false, false, true, true, false }, state.BoolParamList.Select(p => p.Value));
        }

        [Fact]
        public void LongRunsOfCachedRegistersAreReadInSeveralRequests()
        {
            // The 130 params sit at contiguous input registers 500 to 629, more than the 125
            // registers a single Modbus read may return, so the poll has to split the run.
            string longRun = string.Concat(Enumerable.Range(0, 130).Select(i =>
                $"<runtime_param><var_name>RT_X{i}</var_name><address>{500 + i}</address><reg_type>INPUT_REG</reg_type></runtime_param>"));
            using Unit unit = new Unit("input 629 77", 2, xml => xml.Replace("</runtime_params>", longRun + "</runtime_params>"));
            unit.Poll();
            Assert.Equal(77, unit.State.RuntimeParamDict["RT_X129"].Value);
        }

        [Fact]
        public void UpdateDataFailsWithoutAUnit()
        {
            using Unit unit = new Unit();
            unit.StopDevice();
            // After StopDevice, UpdateData reports the failure by returning false rather than
            // throwing.
            Assert.False(DataSource.UpdateData());
        }

        [Fact]
        public void EventLogOfCommission2IsReadNewestFirstAndKept()
        {
            // While 9504 (RT_PC_SCOPE_HISTORY_SEL) holds 1, the unit has logged one event more.
            using Unit unit = new Unit("when 9504=1\ninput 1000 13 12 2026 9 0 0 101 0 0 0 43 0 0  12 12 2026 8 30 0 0 3 230 1 42 0 250");
            unit.Poll();
            List<EventLogData> log = unit.State.EventLogList.ToList();
            // Number counts from 1 in list order, while Index is the unit's own event index. The
            // descending 42, 40, 39 shows the newest entry comes first.
            Assert.Equal(new ushort[] { 1, 2, 3 }, log.Select(e => e.Number));
            Assert.Equal(new ushort[] { 42, 40, 39 }, log.Select(e => e.Index));
            Assert.Equal(new[] { "Over Voltage", "Fan Speed Low", "Unit Started" }, log.Select(e => e.Name));
            // The details come from the mask 3, binary 11, whose bits 0 and 1 give L1 and L2.
            Assert.Equal("Phase L1\nPhase L2", log[0].Details);
            Assert.Equal(new DateTime(2026, 12, 12, 8, 30, 0), log[0].Time);
            Assert.Equal((230, 1, 250u), (log[0].Data1, log[0].Data2, log[0].Units));

            var kept = unit.State.EventLogList;
            unit.Poll();
            unit.Poll();
            // With nothing new logged, later polls leave the very same list instance in place
            // rather than rebuilding it.
            Assert.Same(kept, unit.State.EventLogList);

            // HistoryLevel goes to register 9504, the RT_PC_SCOPE_HISTORY_SEL register whose write
            // shows up in the user-change test. By the script, 9504 holding 1 adds the entry with
            // index 43, which then heads the list, and numbering restarts at 1 from that new head.
            unit.State.ScopeState.HistoryLevel = 1;
            unit.Poll();
            unit.Poll();
            Assert.Equal(new ushort[] { 43, 42, 40, 39 }, unit.State.EventLogList.Select(e => e.Index));
            Assert.Equal(new ushort[] { 1, 2, 3, 4 }, unit.State.EventLogList.Select(e => e.Number));
            Assert.Equal("Unit Stopped", unit.State.EventLogList[0].Name);
        }

        [Fact]
        public void EventLogOfCommission1HasNoMeasuredValue()
        {
            using Unit unit = new Unit("when 9046=0\ninput 1000 0*117\ninput 1000 12 12 2026 8 30 0 0 3 230 1 42  1 1 65535 0 0 0 0 0 0 0 41  10 12 2026 6 0 0 100 0 0 0 39", 1);
            unit.Poll();
            List<EventLogData> log = unit.State.EventLogList.ToList();
            Assert.Equal(new ushort[] { 1, 2 }, log.Select(e => e.Number));
            Assert.Equal(new[] { "Over Voltage", "Unit Started" }, log.Select(e => e.Name));
            Assert.Equal("Phase L1\nPhase L2", log[0].Details);
            // A commission 1 entry carries no measured value, so Units stays at zero even though
            // its name and details are decoded.
            Assert.Equal(0u, log[0].Units);
        }

        [Fact]
        public void FaultAndNotificationWordsAreDecoded()
        {
            using Unit unit = new Unit();
            unit.Poll();
            CanalettoFaultState faults = unit.State.FaultState;
            Assert.Equal(new[] { "Over Voltage", "Over Temperature", "CT Fault", "DC Bus Fault" }, faults.ActiveFaults);
            // FaultTimer is the same 120 that the poll stores in RT_FAULT_TIMER.
            Assert.Equal((true, (ushort)120), (faults.LineFaultPresent, faults.FaultTimer));
            CanalettoNotificationState notifications = unit.State.NotificationState;
            Assert.Equal(new[] { "Filter Maintenance Due", "Fan Speed Low", "Clock Not Set" }, notifications.ActiveNotificationNames);
            // 0x00020003 has bits 0, 1 and 17 set, which give the three names above; bit 17 is
            // "Clock Not Set" as in the notification list. The unacknowledged mask 2 leaves only
            // bit 1.
            Assert.Equal((0x00020003u, 2u), (notifications.ActiveNotifications, notifications.UnackedNotifications));
        }

        [Fact]
        public void ClearFaultsAndAcknowledgeNotificationsWriteTheUnit()
        {
            using Unit unit = new Unit();
            unit.Poll();
            DataSource.ClearFaults();
            DataSource.AcknowledgeNotifications();
            unit.Poll();
            // ClearFaults shows up as coil 5 set to 1. Acknowledging writes the active mask
            // 0x00020003 split into words: the low word 3 to 9519 and the high word 2 to 9520.
            unit.Expect("write coil 5: 1", "write holding 9519: 3", "write holding 9520: 2");
            Assert.Equal(0x00020003u, unit.State.NotificationState.UnackedNotifications);
        }

        [Fact]
        public void UserChangesOfParamsReachTheUnitAndPollsWriteNothingBack()
        {
            using Unit unit = new Unit("input 42 0");
            unit.Poll();
            // A plain poll writes only to holding register 9046, so values read from the unit are
            // never echoed back.
            Assert.All(unit.Writes, line => Assert.StartsWith("write holding 9046:", line));

            unit.State.SetupParamDict["S_PARALLEL_ID"].Value = 18;
            unit.State.RuntimeParamDict["RT_PC_SCOPE_HISTORY_SEL"].Value = 4;
            unit.State.BoolParamDict["B_ENC_FAN_EN"].Value = true;
            unit.Poll();
            // Each user change becomes one write to that param's register, and the bool param
            // becomes a coil write with 1 for true.
            unit.Expect("write holding 9106: 18", "write holding 9504: 4", "write coil 1: 1");
            Assert.Equal(18, unit.State.SetupParamDict["S_PARALLEL_ID"].Value);
            // Changing S_PARALLEL_ID to 18 also moves ThisUnitStatus to the parallel slot with
            // that id.
            Assert.Same(unit.State.ParallelStatusList[18], unit.State.ThisUnitStatus);
            Assert.False(unit.State.FansOff);
        }

        [Fact]
        public void CtConnectionsAndCtCheckAreReadAndWritten()
        {
            using Unit unit = new Unit();
            unit.Poll();
            CanalettoState state = unit.State;
            Assert.Equal((CTConnEnum.L1P, CTConnEnum.L2P, CTConnEnum.L3P), (state.CT1Connection, state.CT2Connection, state.CT3Connection));
            Assert.Equal(CTCheckResultDef.VALID_GRID_CT, state.CTCheckResult);
            Assert.Equal((0.866f, "Lead"), (state.CTCheckDPFL1, state.CTCheckDPFL1Type));
            Assert.Equal((0.707f, "Lag"), (state.CTCheckDPFL2, state.CTCheckDPFL2Type));

            state.CT2Connection = CTConnEnum.L3M;
            state.CT3Connection = CTConnEnum.NONE;
            unit.Poll();
            // Only writes to 9100 through 9109 are kept. Each of the two connection changes
            // produces its own write to 9100, then a write of 1 to 9103 follows, and the assert
            // fixes this order.
            Assert.Equal(new[] { "write holding 9100: 4256", "write holding 9100: 31904", "write holding 9103: 1" },
                unit.Writes.Where(line => line.StartsWith("write holding 910")));
            Assert.Equal((CTConnEnum.L1P, CTConnEnum.L3M, CTConnEnum.NONE), (state.CT1Connection, state.CT2Connection, state.CT3Connection));
        }

        [Fact]
        public void ClockIsReadAndSet()
        {
            using Unit unit = new Unit();
            unit.Poll();
            CanalettoState state = unit.State;
            Assert.Equal((new DateTime(2026, 12, 14), 13, 45, 30), (state.CbDate, state.CbHour, state.CbMin, state.CbSec));

            state.CbDate = new DateTime(2027, 3, 5);
            state.CbHour = 7;
            state.CbMin = 8;
            state.CbSec = 9;
            unit.Poll();
            Assert.Equal((new DateTime(2027, 3, 5), 7, 8, 9), (state.CbDate, state.CbHour, state.CbMin, state.CbSec));
            // Setting the clock fields only changes the state; nothing reaches registers 999x
            // until DateTimeChangedEventHandler is raised.
            Assert.DoesNotContain(unit.Writes, line => line.StartsWith("write holding 999"));

            DataSource.DateTimeChangedEventHandler(null, EventArgs.Empty);
            unit.Poll();
            // In hex the values are 0x0900, 0x0708, 0x0305 and 0x141B. These match the bytes of
            // the time and date set above: 9 seconds, then 7 and 8, then 3 and 5, then 20 and 27
            // for the year 2027.
            Assert.Equal(new[] { "write holding 9991: 2304", "write holding 9992: 1800", "write holding 9993: 773", "write holding 9994: 5147" },
                unit.Writes.Where(line => line.StartsWith("write holding 999")));
            unit.Expect("write coil 2: 1");
            state.CbHour = 8;
            unit.Poll();
            // After the clock write, a changed hour and the date survive the next poll instead of
            // being replaced.
            Assert.Equal((new DateTime(2027, 3, 5), 8), (state.CbDate, state.CbHour));
        }
    
        [Fact]
        public void ParallelUnitsAreReadAndIdentified()
        {
            using Unit unit = new Unit();
            unit.Poll();
            CanalettoState state = unit.State;
            CanalettoParallelStatus first = state.ParallelStatusList[1], second = state.ParallelStatusList[2], last = state.ParallelStatusList[18];
            Assert.Equal((1, 100, 0, 55, 1, 50, 53, 40, 25, 35, 51, 17, 3), (first.Status, first.Rating, first.LastContact, first.Output, first.Group,
                first.AvgOut3ph, first.OutC, first.IgbtATemp, first.InletTemp, first.StopInletTemp, first.AvgOutC, first.TempRiseC, first.ProductType));
            Assert.Equal((2, 50, 5, 0, 0, 0), (second.Status, second.Rating, second.LastContact, second.Output, second.Group, second.ProductType));
            Assert.Equal((150, 4), (last.Rating, last.ProductType));
            Assert.Same(first, state.ThisUnitStatus);
            Assert.Equal(4, state.CurFanSelectedProdType);

            first.Identify = true;
            last.Identify = true;
            unit.Poll();
            // Id 1 sets bit 0 of LOWER, giving 1, and id 18 sets bit 1 of UPPER, giving 2. This is
            // consistent with sixteen ids per word.
            Assert.Equal((1, 2), (state.RuntimeParamDict["RT_PARALLEL_IDENT_LIST_LOWER"].Value, state.RuntimeParamDict["RT_PARALLEL_IDENT_LIST_UPPER"].Value));
            unit.Expect("write holding 9517: 1", "write holding 9518: 2");
            first.Identify = false;
            unit.Poll();
            // Clearing id 1 brings LOWER back to 0 while UPPER keeps id 18.
            Assert.Equal((0, 2), (state.RuntimeParamDict["RT_PARALLEL_IDENT_LIST_LOWER"].Value, state.RuntimeParamDict["RT_PARALLEL_IDENT_LIST_UPPER"].Value));
            Assert.Equal((false, true), (first.Identify, last.Identify));
        }

        [Fact]
        public void ThisUnitAndCurrentFanFollowTheirRuntimeParams()
        {
            using Unit unit = new Unit("input 43 1\ninput 44 18", 2, xml => xml.Replace("</runtime_params>",
                "<runtime_param><var_name>RT_PARALLEL_ID</var_name><address>44</address><reg_type>INPUT_REG</reg_type></runtime_param></runtime_params>"));
            unit.Poll();
            Assert.Same(unit.State.ParallelStatusList[18], unit.State.ThisUnitStatus);
            Assert.Equal(3, unit.State.CurFanSelectedProdType);
        }

        [Fact]
        public void ScopeV3ReadsTriggeredChannelsSelectedByTheUnitAndReArms()
        {
            using Unit unit = new Unit("holding 9505 5 4 3 2");
            unit.Poll();
            CanalettoScope scope = unit.State.ScopeState;
            Assert.Equal((true, -1000, 2, 1, 0, CanalettoTriggerState.TriggerStates.Triggered),
                (scope.ScopeRunning, scope.TriggerLevel, scope.TriggerChannel, scope.TriggerMode, scope.HistoryLevel, scope.TriggerState));
            Assert.Equal(new[] { 5, 4, 3, 2 }, scope.Channels.Select(c => (int)c.DataChannel));
            Assert.Equal(Ramp, scope.Channels[0].Data);
            Assert.Equal(new[] { 30, -30, 3 }, scope.Channels[3].Data);
            Assert.DoesNotContain(unit.Writes, line => line.StartsWith("write holding 95"));
            unit.Poll();
            // The second poll re-arms the triggered scope by writing coil 4 to 0 and then to 1.
            // These are the first two writes once the 9046 ones are left out.
            Assert.Equal(new[] { "write coil 4: 0", "write coil 4: 1" }, unit.Writes.Where(line => !line.Contains("9046")).Take(2));
        }

        [Fact]
        public void ScopeV3WritesEachChannelSourceWithoutTheWaveformChannelParams()
        {
            using Unit unit = new Unit("", 2, xml => xml.Replace("RT_EVENT_WAVEFORM_DATA_CHNL_4", "RT_SPARE"));
            unit.State.ScopeState.Channels[1].DataChannel = CanalettoWaveformData.DATA_CHANNELS.CURRENT_L3;
            unit.Poll();
            unit.Expect("write holding 9509: 0", "write holding 9510: 5", "write holding 9511: 2", "write holding 9512: 3");
            Assert.Equal(Ramp, unit.State.ScopeState.Channels[0].Data);
        }

        [Fact]
        public void ScopeV1ReadsTheSharedDataWindowAndStopsAfterASingleRun()
        {
            using Unit unit = new Unit("input 100 \"2.0.0\"");
            CanalettoScope scope = unit.State.ScopeState;
            scope.ScopeRunSingle = true;
            unit.Poll();
            Assert.Equal(Ramp, scope.Channels[0].Data);
            Assert.Equal(new[] { 30, -30, 3 }, scope.Channels[3].Data);
            // A single run leaves the scope stopped after one capture; the next poll writes coil 3
            // to 0 and never re-arms through coil 4.
            Assert.False(scope.ScopeRunning);
            unit.Poll();
            unit.Expect("write coil 3: 0");
            Assert.DoesNotContain("write coil 4: 0", unit.Writes);
        }

        [Fact]
        public void ScopeSettingsAreWrittenAndReadBack()
        {
            using Unit unit = new Unit();
            unit.Poll();
            CanalettoScope scope = unit.State.ScopeState;
            scope.TriggerLevel = -70000;
            scope.TriggerMode = 2;
            scope.TriggerChannel = 3;
            scope.HistoryLevel = 1;
            scope.ScopeRunning = false;
            scope.Channels[2].DataChannel = CanalettoWaveformData.DATA_CHANNELS.VOLTAGE_L1;
            unit.Poll();
            unit.Poll();
            Assert.Equal((-70000, 2, 3, 1, false), (scope.TriggerLevel, scope.TriggerMode, scope.TriggerChannel, scope.HistoryLevel, scope.ScopeRunning));
            // Channel 2 set to VOLTAGE_L1 leaves RT_EVENT_WAVEFORM_DATA_CHNL_3 at 0, the same
            // source value that channel 0 writes to 9509 in the earlier test.
            Assert.Equal(0, unit.State.RuntimeParamDict["RT_EVENT_WAVEFORM_DATA_CHNL_3"].Value);
            Assert.Equal(CanalettoWaveformData.DATA_CHANNELS.VOLTAGE_L1, scope.Channels[2].DataChannel);
            // The trigger level -70000 as a 32-bit two's complement value is 0xFFFEEE90. Its low
            // word 0xEE90 (61072) goes to 9500 and its high word 0xFFFE (65534) to 9501.
            unit.Expect("write holding 9500: 61072", "write holding 9501: 65534", "write coil 3: 0");
        }

        [Fact]
        public void LiveCaptureIsReadOnRequest()
        {
            using Unit unit = new Unit("holding 9012 2");
            // The flag requests one live capture, and the poll clears it once the capture is read.
            DataSource.WaveformCaptureState.UpdateLiveWaveformState = true;
            unit.Poll();
            CanalettoWaveformData live = DataSource.WaveformCaptureState.LiveDataWaveform;
            Assert.False(DataSource.WaveformCaptureState.UpdateLiveWaveformState);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 20, 30), live.event_time);
            Assert.Equal(new ushort[] { 9, 2, 256, 0 }, live.fault_data);
            // Of the six channels, the first holds the 130-value ramp and the rest three samples
            // each.
            Assert.Equal(new[] { 130, 3, 3, 3, 3, 3 }, live.data_channels.Select(d => d.Length));
            Assert.Equal(Ramp, live.data_channels[0].Select(v => (int)v));
            // A live capture leaves the stored slots, such as slot 6, unread.
            Assert.Null(DataSource.WaveformCaptureState.Waveforms[6].event_time);
        }

        [Fact]
        public void StoredCapturesAreReadAndTheLiveSlotReselected()
        {
            using Unit unit = new Unit();
            DataSource.WaveformCaptureState.UpdateWaveformState = true;
            unit.Poll();
            CanalettoWaveformData[] stored = DataSource.WaveformCaptureState.Waveforms;
            Assert.False(DataSource.WaveformCaptureState.UpdateWaveformState);
            Assert.Equal(new DateTime(2026, 12, 13, 8, 15, 0), stored[6].event_time);
            Assert.Equal(new DateTime(2026, 11, 12, 7, 0, 0), stored[0].event_time);
            // Slots 3 and 1 hold no capture, so their event_time stays null.
            Assert.Null(stored[3].event_time);
            Assert.Null(stored[1].event_time);
            Assert.All(stored, w => Assert.Equal(6, w.data_channels.Count));
            // Stored slots are selected 6 down to 0; only the closing write selects 7 again.
            unit.Expect("write holding 9017: 7");
        }

        [Fact]
        public void CaptureRoutinesOfFirmware1And2()
        {
            using (Unit unit = new Unit("input 100 \"1.0.0\""))
            {
                DataSource.WaveformCaptureState.UpdateLiveWaveformState = true;
                unit.Poll();
                CanalettoWaveformData live = DataSource.WaveformCaptureState.LiveDataWaveform;
                Assert.Equal(new DateTime(2026, 11, 14, 10, 20, 30), live.event_time);
                // With firmware 1.0.0 the live capture has one data channel per V1 label.
                Assert.Equal(CanalettoWaveformData.DATA_CHANNEL_LABELS_V1.Length, live.data_channels.Count);
            }
            using (Unit unit = new Unit("input 100 \"2.0.0\""))
            {
                // With 2.0.0, HistorySources picks which channels the live capture reads, and
                // their data comes back in that order: CURRENT_L3 first, then VOLTAGE_L1 as the
                // ramp.
                unit.State.ScopeState.HistorySources = new List<CanalettoWaveformData.DATA_CHANNELS>
                {
                    CanalettoWaveformData.DATA_CHANNELS.CURRENT_L3, CanalettoWaveformData.DATA_CHANNELS.VOLTAGE_L1
                };
                DataSource.WaveformCaptureState.UpdateLiveWaveformState = true;
                unit.Poll();
                CanalettoWaveformData live = DataSource.WaveformCaptureState.LiveDataWaveform;
                Assert.Equal(new DateTime(2026, 12, 14, 10, 20, 30), live.event_time);
                Assert.Equal(new[] { new short[] { 50, -50, 5 }, Ramp.Select(v => (short)v).ToArray() }, live.data_channels);
            }
        }
    }
}

