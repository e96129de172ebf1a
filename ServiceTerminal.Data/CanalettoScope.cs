/*
 * Models the scope's trigger settings and its four channels, keeping the values the unit reported
 * and announcing user changes through one DeviceWriteback event. Each user-settable property
 * stores a new value and calls Writeback only when the value differs. The channels share this path
 * by calling their owning scope's Writeback. updateTriggerStateMB and updateChannelStateMB write
 * the backing fields directly, so values read from the unit never raise a write back. Handlers get
 * the scope as sender and a WriteType naming which setting changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServiceTerminal.Data
{
    public static class CanalettoTriggerState
    {
        /// <summary>
        /// Values of RT_PC_SCOPE_TRIGGER_STATE.
        /// </summary>
        public enum TriggerStates
        {
            /// <summary>
            /// Cast from the raw register in updateTriggerStateMB; a number other than 0, 1 or 2 is
            /// kept as an unnamed value, not rejected.
            /// </summary>
            NotTriggered = 0,
            Triggered,
            EventTriggered
        } // enum TriggerStates
    } // class CanalettoTriggerState

    /// <summary>
    /// The args name the setting but carry no value and, for ChannelSource, no channel index.
    /// </summary>
    public class CanalettoScopeWriteEventArgs : EventArgs
    {
        public enum WriteType
        {
            HistoryLevel,
            ScopeRunning,
            TriggerChannel,
            TriggerLevel,
            TriggerMode,
            ChannelSource
        } // enum WriteType

        public WriteType WType { get; }

        public CanalettoScopeWriteEventArgs(WriteType type)
        {
            WType = type;
        }
    } // class CanalettoScopeWriteEventArgs

    /// <summary>
    /// One scope channel: the data channel it shows, the runtime params of its source select and
    /// data length, the input register its data starts at, and the samples last read.
    /// </summary>
    public class CanalettoScopeChannel
    {
        private CanalettoScope _scope;

        /// <summary>
        /// With number 2 the names become RT_PC_SCOPE_CH2_SRC and RT_PC_SCOPE_CH2_LEN.
        /// </summary>
        internal CanalettoScopeChannel(CanalettoScope scope, int number, CanalettoWaveformData.DATA_CHANNELS dataChannel, ushort dataAddressBase)
        {
            _scope = scope;
            // Sets the field, not DataChannel, so building a channel raises no write back.
            _dataChannel = dataChannel;
            ChannelSourceParamName = "RT_PC_SCOPE_CH" + number + "_SRC";
            ChannelDataLenParamName = "RT_PC_SCOPE_CH" + number + "_LEN";
            DataAddressBase = dataAddressBase;
        }

        public string ChannelSourceParamName { get; }
        public string ChannelDataLenParamName { get; }
        public ushort DataAddressBase { get; }
        public List<int> Data { get; set; } = new List<int>();

        /// <summary>
        /// Internal so that CanalettoScope.updateChannelStateMB can store a read value without
        /// going through the setter and its write back.
        /// </summary>
        internal CanalettoWaveformData.DATA_CHANNELS _dataChannel;
        public CanalettoWaveformData.DATA_CHANNELS DataChannel
        {
            get { return _dataChannel; }
            set
            {
                if (_dataChannel != value)
                {
                    _dataChannel = value;
                    // Reported through the scope's event with the scope as sender, and the args do
                    // not say which of the four channels changed.
                    _scope.Writeback(CanalettoScopeWriteEventArgs.WriteType.ChannelSource);
                }
            }
        } // DataChannel
    } // class CanalettoScopeChannel

    /// <summary>
    /// The scope's trigger settings and channels. Values read from the unit come in through the
    /// updateXxxMB methods; a user change of a setting is handed to DeviceWriteback.
    /// </summary>
    public class CanalettoScope
    {
        public event EventHandler<CanalettoScopeWriteEventArgs> DeviceWriteback;

        public List<CanalettoScopeChannel> Channels { get; }

        /// <summary>
        /// The data channels a waveform capture reads, in order.
        /// </summary>
        public List<CanalettoWaveformData.DATA_CHANNELS> HistorySources { get; set; }

        /// <summary>
        /// Stop after one triggered capture instead of re-arming.
        /// </summary>
        public bool ScopeRunSingle { get; set; }

        public CanalettoTriggerState.TriggerStates TriggerState { get; private set; }

        public CanalettoScope()
        {
            // Channel i+1 starts on data channel i (VOLTAGE_L1, VOLTAGE_L2, VOLTAGE_L3,
            // CURRENT_L1) with its data at 250 + 180·i, which gives 250, 430, 610 and 790.
            Channels = Enumerable.Range(0, 4).Select(i =>
                new CanalettoScopeChannel(this, i + 1, (CanalettoWaveformData.DATA_CHANNELS)i, (ushort)(250 + 180 * i))).ToList();
            // Every data channel except CHANNEL_GROUP_LONG, in ascending value order, which leaves
            // the six voltage and current channels 0..5.
            HistorySources = Enum.GetValues<CanalettoWaveformData.DATA_CHANNELS>()
                .Where(channel => channel != CanalettoWaveformData.DATA_CHANNELS.CHANNEL_GROUP_LONG).ToList();
        }

        private int _historyLevel;
        public int HistoryLevel
        {
            get { return _historyLevel; }
            set
            {
                if (_historyLevel != value)
                {
                    _historyLevel = value;
                    Writeback(CanalettoScopeWriteEventArgs.WriteType.HistoryLevel);
                }
            }
        } // HistoryLevel

        private bool _scopeRunning;
        public bool ScopeRunning
        {
            get { return _scopeRunning; }
            set
            {
                if (_scopeRunning != value)
                {
                    _scopeRunning = value;
                    Writeback(CanalettoScopeWriteEventArgs.WriteType.ScopeRunning);
                }
            }
        } // ScopeRunning

        private int _triggerChannel;
        public int TriggerChannel
        {
            get { return _triggerChannel; }
            set
            {
                if (_triggerChannel != value)
                {
                    _triggerChannel = value;
                    Writeback(CanalettoScopeWriteEventArgs.WriteType.TriggerChannel);
                }
            }
        } // TriggerChannel

        private int _triggerLevel;
        public int TriggerLevel
        {
            get { return _triggerLevel; }
            set
            {
                if (_triggerLevel != value)
                {
                    _triggerLevel = value;
                    Writeback(CanalettoScopeWriteEventArgs.WriteType.TriggerLevel);
                }
            }
        } // TriggerLevel

        private int _triggerMode;
        public int TriggerMode
        {
            get { return _triggerMode; }
            set
            {
                if (_triggerMode != value)
                {
                    _triggerMode = value;
                    Writeback(CanalettoScopeWriteEventArgs.WriteType.TriggerMode);
                }
            }
        } // TriggerMode

        /// <summary>
        /// Shared by the setters here and by CanalettoScopeChannel.DataChannel; with no subscriber
        /// nothing happens.
        /// </summary>
        internal void Writeback(CanalettoScopeWriteEventArgs.WriteType type)
        {
            DeviceWriteback?.Invoke(this, new CanalettoScopeWriteEventArgs(type));
        }

        public void updateTriggerStateMB(bool running, int level, ushort channel, ushort mode, ushort state, ushort history)
        {
            // Writes backing fields, not setters, so a value read from the unit never raises
            // DeviceWriteback. The ushort arguments widen to int unchanged.
            _scopeRunning = running;
            _triggerLevel = level;
            _triggerChannel = channel;
            _triggerMode = mode;
            // TriggerState has no write back at all, and this is where it changes.
            TriggerState = (CanalettoTriggerState.TriggerStates)state;
            _historyLevel = history;
        } // updateTriggerStateMB

        public void updateChannelStateMB(ushort channel1, ushort channel2, ushort channel3, ushort channel4)
        {
            // Indexes the four channels the constructor built. The cast keeps any number, so 106
            // becomes CHANNEL_GROUP_LONG and an unlisted number stays an unnamed value.
            Channels[0]._dataChannel = (CanalettoWaveformData.DATA_CHANNELS)channel1;
            Channels[1]._dataChannel = (CanalettoWaveformData.DATA_CHANNELS)channel2;
            Channels[2]._dataChannel = (CanalettoWaveformData.DATA_CHANNELS)channel3;
            Channels[3]._dataChannel = (CanalettoWaveformData.DATA_CHANNELS)channel4;
        } // updateChannelStateMB
    } // class CanalettoScope
} // namespace ServiceTerminal.Data
