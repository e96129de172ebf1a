using System;
using System.Collections.Generic;
using System.Linq;

namespace ServiceTerminal.Data
{
    /// <summary>
    /// One waveform capture: when it was taken, the fault words then, and one sample array per
    /// data channel read.
    /// </summary>
    public class CanalettoWaveformData
    {
        /// <summary>
        /// The unit's data channel numbers, as written to the channel select register.
        /// </summary>
        public enum DATA_CHANNELS : ushort
        {
            VOLTAGE_L1 = 0,
            VOLTAGE_L2,
            VOLTAGE_L3,
            CURRENT_L1,
            CURRENT_L2,
            CURRENT_L3,
            CHANNEL_GROUP_LONG = 106
        } // enum DATA_CHANNELS

        /// <summary>
        /// Firmware major 1 captures channels 0 up to this length, labelled in that order.
        /// </summary>
        public static string[] DATA_CHANNEL_LABELS_V1 = new string[]
        {
            "Voltage L1", "Voltage L2", "Voltage L3", "Current L1", "Current L2", "Current L3"
        };

        public DateTime? event_time { get; set; }
        public ushort[] fault_data { get; set; }
        public List<short[]> data_channels { get; set; } = new List<short[]>();
    } // class CanalettoWaveformData

    /// <summary>
    /// The seven stored captures (slots 0..6) and the live one (slot 7), and the caller's requests
    /// to read them on the next poll.
    /// </summary>
    public class CanalettoWaveformCaptureState
    {
        public CanalettoWaveformData[] Waveforms { get; } =
            Enumerable.Range(0, 7).Select(i => new CanalettoWaveformData()).ToArray();
        public CanalettoWaveformData LiveDataWaveform { get; } = new CanalettoWaveformData();
        public bool UpdateWaveformState { get; set; }
        public bool UpdateLiveWaveformState { get; set; }
    } // class CanalettoWaveformCaptureState
} // namespace ServiceTerminal.Data
