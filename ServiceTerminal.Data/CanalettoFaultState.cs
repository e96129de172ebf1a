using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServiceTerminal.Data
{
    /// <summary>
    /// The unit's faults: bit n of the 64-bit fault code set means fault id n is active.
    /// </summary>
    public class CanalettoFaultState
    {
        private Dictionary<ushort, string> _faultNames = new Dictionary<ushort, string>();

        public List<string> ActiveFaults { get; private set; } = new List<string>();
        public bool LineFaultPresent { get; private set; }
        public ushort FaultTimer { get; private set; }

        public void GenerateFaultsFromXml(Stream docStream)
        {
            _faultNames = XmlEventReader.generateFaultNameList(docStream);
        }

        public void updateFaultState(ulong code, bool lineFault, ushort timer)
        {
            ActiveFaults = ActiveNames(code, 64, _faultNames, "Fault ");
            LineFaultPresent = lineFault;
            FaultTimer = timer;
        } // updateFaultState

        // Names of the set bits below bits, in bit order; an id with no name gets fallback + id.
        internal static List<string> ActiveNames(ulong mask, int bits, Dictionary<ushort, string> names, string fallback)
        {
            return Enumerable.Range(0, bits).Where(bit => (mask & (1UL << bit)) != 0)
                .Select(bit => names.TryGetValue((ushort)bit, out string name) ? name : fallback + bit).ToList();
        }
    } // class CanalettoFaultState

    /// <summary>
    /// The unit's notifications: bit n of the active and unacknowledged masks is notification id n.
    /// </summary>
    public class CanalettoNotificationState
    {
        private Dictionary<ushort, string> _notificationNames = new Dictionary<ushort, string>();

        public uint ActiveNotifications { get; private set; }
        public uint UnackedNotifications { get; private set; }
        public List<string> ActiveNotificationNames { get; private set; } = new List<string>();

        public void GenerateNotificationsFromXml(Stream docStream)
        {
            _notificationNames = XmlEventReader.generateNotificationNameList(docStream);
        }

        public void updateNotificationState(uint active, uint unacked)
        {
            ActiveNotifications = active;
            UnackedNotifications = unacked;
            ActiveNotificationNames = CanalettoFaultState.ActiveNames(active, 32, _notificationNames, "Notification ");
        } // updateNotificationState
    } // class CanalettoNotificationState
} // namespace ServiceTerminal.Data
