/*
 * Holds decoded event-log records and turns their numeric ids and sub-ID bitmasks into display
 * text using tables loaded from an XML definition document. EventLogData.populateEventLogNames
 * must run before any Name or Details property is read: GetEventName and GetSubEventDetail read
 * static dictionaries that stay null until generateEventNameList fills them, and ContainsKey on a
 * null dictionary throws. XmlEventReader merges the events, notifications and faults sections into
 * one id-to-description table and builds, per id, a map of bit numbers to sub-ID descriptions.
 * ScopeChannelData pairs a selected channel with its sample list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ServiceTerminal.Data {
    /// <summary>
    /// Equality uses Id, Time, SubId, Data1, Data2 and Index only, so two records that differ only
    /// in Number, Data3 or Units compare equal.
    /// </summary>
    public class EventLogData {
        public ushort Number { get; set; }
        public ushort Id { get; set; }
        public DateTime Time { get; set; }
        public ushort SubId { get; set; }
        public ushort Data1 { get; set; }
        public ushort Data2 { get; set; }
        public ushort Data3 { get; set; }
        /// <summary>
        /// Bitmask of units, where bit n (counting from 0) stands for unit n+1.
        /// </summary>
        private uint _units;
        public uint Units { get { return _units; } set { _units = value; } }
        /// <summary>
        /// Unit1 through Unit25 each test one bit from bit 0 to bit 24; for example, Units = 0x0005
        /// makes Unit1 and Unit3 true and all others false.
        /// </summary>
        public bool Unit1 { get { return ((_units & 0x0001) != 0); } }
        public bool Unit2 { get { return ((_units & 0x0002) != 0); } }
        public bool Unit3 { get { return ((_units & 0x0004) != 0); } }
        public bool Unit4 { get { return ((_units & 0x0008) != 0); } }
        public bool Unit5 { get { return ((_units & 0x0010) != 0); } }
        public bool Unit6 { get { return ((_units & 0x0020) != 0); } }
        public bool Unit7 { get { return ((_units & 0x0040) != 0); } }
        public bool Unit8 { get { return ((_units & 0x0080) != 0); } }
        public bool Unit9 { get { return ((_units & 0x0100) != 0); } }
        public bool Unit10 { get { return ((_units & 0x0200) != 0); } }
        public bool Unit11 { get { return ((_units & 0x0400) != 0); } }
        public bool Unit12 { get { return ((_units & 0x0800) != 0); } }
        public bool Unit13 { get { return ((_units & 0x1000) != 0); } }
        public bool Unit14 { get { return ((_units & 0x2000) != 0); } }
        public bool Unit15 { get { return ((_units & 0x4000) != 0); } }
        public bool Unit16 { get { return ((_units & 0x8000) != 0); } }
        public bool Unit17 { get { return ((_units & 0x00010000) != 0); } }
        public bool Unit18 { get { return ((_units & 0x00020000) != 0); } }
        public bool Unit19 { get { return ((_units & 0x00040000) != 0); } }
        public bool Unit20 { get { return ((_units & 0x00080000) != 0); } }
        public bool Unit21 { get { return ((_units & 0x00100000) != 0); } }
        public bool Unit22 { get { return ((_units & 0x00200000) != 0); } }
        public bool Unit23 { get { return ((_units & 0x00400000) != 0); } }
        public bool Unit24 { get { return ((_units & 0x00800000) != 0); } }
        public bool Unit25 { get { return ((_units & 0x01000000) != 0); } }
        public ushort Index { get; set; }
        /// <summary>
        /// Computed on every read from the static name table, so it reflects whatever
        /// populateEventLogNames loaded most recently.
        /// </summary>
        public string Name { get { return (GetEventName(Id)); } }
        public string UnitsList {
            get {
                List<string> units = new List<string>();
                // Scans all 32 bits, including bits 25 to 31, which have no UnitN property; for
                // example, Units = 0x0005 yields "1,3" and Units = 0 yields an empty string.
                for (int i = 0; i < 32; ++i) {
                    if ((_units & (1 << i)) != 0) {
                        units.Add((i + 1).ToString());
                    }
                }
                return string.Join(",", units);
            }
        }
        /// <summary>
        /// Can be null when the id has no sub-ID definitions or when none of the set SubId bits has
        /// a description.
        /// </summary>
        public string Details { get { return (GetSubEventDetail(Id, SubId)); } }


        /// <summary>
        /// The overloads differ only in how many fields they set; any field not passed keeps its
        /// default of zero.
        /// </summary>
        public EventLogData(ushort number, ushort id, DateTime time, ushort index) {
            Number = number;
            Id = id;
            Time = time;
            Index = index;
        }

        public EventLogData(ushort number, ushort id, DateTime time, ushort index, ushort subId) {
            Number = number;
            Id = id;
            Time = time;
            Index = index;
            SubId = subId;
        }

        public EventLogData(ushort number, ushort id, DateTime time, ushort index, ushort subId, ushort data1, ushort data2) {
            Number = number;
            Id = id;
            Time = time;
            Index = index;
            SubId = subId;
            Data1 = data1;
            Data2 = data2;
        }

        public EventLogData(ushort number, ushort id, DateTime time, ushort index, ushort subId, ushort data1, ushort data2, ushort data3, uint units) {
            Number = number;
            Id = id;
            Time = time;
            Index = index;
            SubId = subId;
            Data1 = data1;
            Data2 = data2;
            Data3 = data3;
            Units = units;
        }

        public override bool Equals(object obj) {
            if (obj == null) return false;
            // Exact type match, so an instance of a derived type never equals an EventLogData.
            if (obj.GetType() != typeof(EventLogData)) return false;
            var other = obj as EventLogData;
            if (Id == other.Id) {
                if (Time.Equals(other.Time) && SubId == other.SubId && Data1 == other.Data1 && Data2 == other.Data2 && Index == other.Index) return true;
            }
            return false;
        }

        public override int GetHashCode() {
            // Combines the same six fields that Equals compares, so records that are equal also
            // hash alike and behave correctly as dictionary or set keys.
            return HashCode.Combine(Id, Time, SubId, Data1, Data2, Index);
        }

        // Functions and variables for Event Log Names.
        private static Dictionary<ushort, string> _eventLogNames;
        /// <summary>
        /// Maps an event id to a dictionary from sub-ID bit number to its description; an id
        /// appears here only if its XML entry had at least one sub_id element.
        /// </summary>
        private static Dictionary<ushort, Dictionary<ushort, string>> _subIdNames;

        public static string GetEventName(int index) {
            // The int argument is truncated to ushort before lookup; an unknown id falls back to
            // generated text, for example "Event Name 5" for id 5.
            if (_eventLogNames.ContainsKey((ushort)index)) {
                return _eventLogNames[(ushort)index];
            } else {
                return "Event Name " + index.ToString();
            }
        }

        // Function to generate the Sub-ID string from a given event ID and sub-Id.  Please note, this function will JOIN the strings.
        public static string GetSubEventDetail(ushort index, ushort subId) {
            string rval = "";
            List<string> detailStrings = new List<string>();
            // For each of the 16 bits of subId that is set and has a description, that description
            // is collected in bit order, and the results are joined with newlines; for example,
            // subId 0x0005 with bits 0 and 2 defined gives "desc0\ndesc2".
            if (_subIdNames.ContainsKey(index)) {
                Dictionary<ushort, string> subIds = _subIdNames[index];
                // Set bits that have no description are skipped silently.
                for (ushort i = 0; i < 16; i++) {
                    if (((subId & (1 << i)) != 0) && subIds.ContainsKey(i)) {
                        detailStrings.Add(subIds[i]);
                    }
                }
                // Returns null rather than an empty string when nothing matched, matching the
                // result for an unknown id.
                if (detailStrings.Count == 0) {
                    return null;
                }
                rval = detailStrings[0];
                for (ushort i = 1; i < detailStrings.Count; ++i) {
                    rval += ("\n" + detailStrings[i]);
                }
                return rval;
            } else {
                return null;
            }
        }

        public static void populateEventLogNames(Stream docStream) {
            // The out argument writes _subIdNames directly, but only once the whole document has
            // parsed; if parsing throws, both tables keep their previous contents.
            _eventLogNames = XmlEventReader.generateEventNameList(docStream, out _subIdNames);
        }
    }

    /// <summary>
    /// Reads the event-definition XML, in which each entry has an id, a description and optional
    /// sub_id children that each hold a bit number and a description.
    /// </summary>
    public static class XmlEventReader {
        // Fault names only. (development only.)
        public static Dictionary<ushort, string> generateFaultNameList(Stream docStream) {
            Dictionary<ushort, string> faultNames = new Dictionary<ushort, string>();
            // A null XmlResolver stops the loader from fetching external resources such as
            // external DTDs or entities.
            XmlDocument doc = new XmlDocument {
                XmlResolver = null
            };
            XmlNode faults;
            try {
                doc.Load(docStream);
                // The document must contain a faults element, because the loop below reads its
                // ChildNodes directly.
                faults = doc.SelectSingleNode("descendant::faults");
            }
            catch (Exception) {
                throw;
            }
            // Every child must be a fault element; any other child node, including an XML comment,
            // makes parseFaultNode throw ArgumentException.
            foreach (XmlNode node in faults.ChildNodes) {
                KeyValuePair<ushort, string> entry = parseFaultNode(node);
                // Dictionary.Add throws ArgumentException if two faults share an id.
                faultNames.Add(entry.Key, entry.Value);
            }
            return faultNames;
        }

        private static KeyValuePair<ushort, string> parseFaultNode(XmlNode node) {
            if (node.Name.Equals("fault")) {
                string description;
                // Uses the overload that discards sub-ID definitions, so these lists carry
                // descriptions only.
                return (new KeyValuePair<ushort, string>(ParseEventLogNode(node, out description), description));
            } else {
                throw new ArgumentException("XML Node expected to be a fault node, but it is not.");
            }
        }

        // Notification Names Only
        public static Dictionary<ushort, string> generateNotificationNameList(Stream docStream) {
            Dictionary<ushort, string> notificationNames = new Dictionary<ushort, string>();
            XmlDocument doc = new XmlDocument {
                XmlResolver = null
            };
            XmlNode notifications;
            try {
                doc.Load(docStream);
                notifications = doc.SelectSingleNode("descendant::notifications");
            }
            catch (Exception) {
                throw;
            }
            // Every child must be a notification element, and a duplicate id makes Add throw, as
            // in the fault list.
            foreach (XmlNode node in notifications.ChildNodes) {
                KeyValuePair<ushort, string> entry = parseNotificationNode(node);
                notificationNames.Add(entry.Key, entry.Value);
            }
            return notificationNames;
        }

        private static KeyValuePair<ushort, string> parseNotificationNode(XmlNode node) {
            if (node.Name.Equals("notification")) {
                string description;
                return (new KeyValuePair<ushort, string>(ParseEventLogNode(node, out description), description));
            } else {
                throw new ArgumentException("XML Node expected to be a notification node, but it is not.");
            }
        }

        // Event log names
        //
        // This function generates a dictionary of key value pairs, with event log Ids in the key field, and
        // event description strings in the value field.
        //
        // This function also generates the Sub-ID names, returned through the second parameter.
        public static Dictionary<ushort, string> generateEventNameList(Stream docStream, out Dictionary<ushort, Dictionary<ushort, string>> subIdDefs) {
            Dictionary<ushort, string> eventNames = new Dictionary<ushort, string>();
            Dictionary<ushort, Dictionary<ushort, string>> subIdNames = new Dictionary<ushort, Dictionary<ushort, string>>();
            XmlDocument doc = new XmlDocument {
                XmlResolver = null
            };
            XmlNode eventNode, faultNode, notificationsNode;
            try {
                doc.Load(docStream);
                // All three sections must be present, since each loop below reads ChildNodes from
                // its node directly.
                eventNode = doc.SelectSingleNode("descendant::events");
                faultNode = doc.SelectSingleNode("descendant::faults");
                notificationsNode = doc.SelectSingleNode("descendant::notifications");
            }
            catch (Exception) {
                throw;
            }
            foreach (XmlNode node in eventNode.ChildNodes) {
                if (node.Name.Equals("event")) {
                    Dictionary<ushort, string> subIdStrings = new Dictionary<ushort, string>();
                    string description;
                    // The out argument replaces the dictionary created above; it comes back null
                    // when the entry had no sub_id element, so only entries with sub-IDs get a
                    // map.
                    ushort id = ParseEventLogNode(node, out description, out subIdStrings);
                    // Ids share one table across all three sections, so a repeated id anywhere
                    // makes Add throw ArgumentException.
                    eventNames.Add(id, description);
                    if (subIdStrings != null) {
                        subIdNames.Add(id, subIdStrings);
                    }
                } else {
                    // Unlike the fault-only and notification-only lists, unexpected children here
                    // are reported to the console and skipped rather than thrown on.
                    Console.WriteLine("Unexpected XML Entry in events.  Expected \"event\" entry.");
                }
            }
            foreach (XmlNode node in notificationsNode.ChildNodes) {
                if (node.Name.Equals("notification")) {
                    Dictionary<ushort, string> subIdStrings = new Dictionary<ushort, string>();
                    string description;
                    // Notification ids are shifted by 64 in the shared table; for example,
                    // notification id 3 is stored and looked up as 67.
                    ushort id = (ushort)(ParseEventLogNode(node, out description, out subIdStrings) + 64);
                    eventNames.Add(id, description);
                    if (subIdStrings != null) {
                        subIdNames.Add(id, subIdStrings);
                    }
                } else {
                    Console.WriteLine("Unexpected XML Entry in events.  Expected \"notification\" entry.");
                }
            }
            foreach (XmlNode node in faultNode.ChildNodes) {
                if (node.Name.Equals("fault")) {
                    Dictionary<ushort, string> subIdStrings = new Dictionary<ushort, string>();
                    string description;
                    ushort id = ParseEventLogNode(node, out description, out subIdStrings);
                    eventNames.Add(id, description);
                    if (subIdStrings != null) {
                        subIdNames.Add(id, subIdStrings);
                    }
                } else {
                    Console.WriteLine("Unexpected XML Entry in events.  Expected \"fault\" entry.");
                }
            }
            // The out parameter is assigned only after all three sections have parsed without
            // error.
            subIdDefs = subIdNames;
            return eventNames;
        }

        private static ushort ParseEventLogNode(XmlNode node, out string name) {
            Dictionary<ushort, string> dummy;
            return (ParseEventLogNode(node, out name, out dummy));
        }

        /// <summary>
        /// Reads id, description and sub_id children in any order; other child names are ignored,
        /// and a repeated id or description overwrites the earlier one.
        /// </summary>
        private static ushort ParseEventLogNode(XmlNode node, out string name, out Dictionary<ushort, string> subIdStrings) {
            string description = null;
            // 0xFFFF marks an id not yet seen, so an entry whose id really is 65535 is treated as
            // incomplete and rejected.
            ushort index = 0xFFFF;
            Dictionary<ushort, string> subIdDescriptions = null;
            foreach (XmlNode subNode in node.ChildNodes) {
                switch (subNode.Name) {
                    case "id":
                        // ushort.Parse throws FormatException or OverflowException for text that
                        // is not a number from 0 to 65535.
                        index = ushort.Parse(subNode.InnerText);
                        break;
                    case "description":
                        description = subNode.InnerText;
                        break;
                    case "sub_id":
                        if (subIdDescriptions == null) {
                            // Created lazily on the first sub_id element, so an entry with none
                            // returns a null map rather than an empty one.
                            subIdDescriptions = new Dictionary<ushort, string>(subNode.ChildNodes.Count);
                        }
                        ushort? bit = null;
                        string desc = null;
                        foreach (XmlNode subBitNode in subNode.ChildNodes) {
                            switch (subBitNode.Name) {
                                case "bit":
                                    bit = ushort.Parse(subBitNode.InnerText);
                                    break;
                                case "description":
                                    desc = subBitNode.InnerText;
                                    break;
                            }

                        }
                        // Each sub_id element must contain both a bit and a description.
                        if ((!bit.HasValue) || (desc == null)) {
                            throw new XmlException("Malformed Sub-ID string");
                        }
                        // Indexer assignment, so a repeated bit number replaces the earlier
                        // description without throwing; bit values above 15 are stored but never
                        // reported by GetSubEventDetail, which checks bits 0 to 15 only.
                        subIdDescriptions[bit.Value] = desc;
                        break;
                }
            }
            // Both id and description are required; a missing one raises a plain Exception, not an
            // XmlException.
            if ((description == null) || (index == 0xFFFF)) {
                throw new Exception("Incomplete XML Entry for event log entry.");
            }
            name = description;
            subIdStrings = subIdDescriptions;
            return index;
        }
    }

    /// <summary>
    /// One channel's captured samples together with the channel selection they were taken from.
    /// </summary>
    public class ScopeChannelData {
        public ushort SelectedChannel { get; set; }

        public List<double> Data { get; set; }

        public ScopeChannelData(ushort channel, List<double> data) {
            SelectedChannel = channel;
            // Stores the list reference passed in, so later changes to that list show through
            // Data.
            Data = data;
        }

        /* Scope Channel labels, in order corresponds to the order of the channels in the scope definition. */
        public static List<string> ChannelLabels { get; set; } = new List<string>(new string[] { "Channel 1", "Channel 2", "Channel3" });


    }
}
