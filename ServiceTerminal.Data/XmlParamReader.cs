/*
 * Builds the parameter collections for a unit from an XML definition stream. Each public generator
 * asks readEntries for every entry at a fixed section/entry path, gets one name-to-text dictionary
 * per entry, and maps the named fields onto a new object, parsing addresses as numbers. Each call
 * loads the whole document again from the stream it is given. A missing required field throws
 * KeyNotFoundException, and a non-numeric or out-of-range number throws from the Parse call. The
 * objects carry only definitions: their values, limits and readings stay at zero until something
 * sets them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;

namespace ServiceTerminal.Data
{
    /// <summary>
    /// Reads the parameter definitions: one section per kind (setup_params, display_params,
    /// display_16bit_params, runtime_params, bool_params, parallel_units), one element per entry,
    /// one child element per field.
    /// </summary>
    public static class XmlParamReader
    {
        /// <summary>
        /// Needs var_name, category, address, max_addr and min_addr in every entry; Max and Min
        /// themselves are left at 0 here.
        /// </summary>
        public static ObservableCollection<SetupParam> generateSetupParamList(Stream docStream)
        {
            // The collection keeps document order, so the list order is the order of the entries
            // in the file.
            return new ObservableCollection<SetupParam>(readEntries(docStream, "setup_params/setup_param").Select(fields =>
                new SetupParam
                {
                    VarName = fields["var_name"],
                    Category = fields["category"],
                    Address = uint.Parse(fields["address"]),
                    MaxAddr = uint.Parse(fields["max_addr"]),
                    MinAddr = uint.Parse(fields["min_addr"])
                }));
        }

        /// <summary>
        /// Only the first register address is read; the second register of the pair is not listed
        /// in the file.
        /// </summary>
        public static ObservableCollection<DisplayParam> generateDisplayParamList(Stream docStream)
        {
            return new ObservableCollection<DisplayParam>(readEntries(docStream, "display_params/display_param").Select(fields =>
                new DisplayParam
                {
                    VarName = fields["var_name"],
                    Category = fields["category"],
                    Address = uint.Parse(fields["address"])
                }));
        }

        /// <summary>
        /// Same fields as the 32-bit display entries, on a different section path.
        /// </summary>
        public static ObservableCollection<DisplayParam16Bit> generate16BitDisplayParamList(Stream docStream)
        {
            return new ObservableCollection<DisplayParam16Bit>(readEntries(docStream, "display_16bit_params/display_16bit_param").Select(fields =>
                new DisplayParam16Bit
                {
                    VarName = fields["var_name"],
                    Category = fields["category"],
                    Address = uint.Parse(fields["address"])
                }));
        }

        /// <summary>
        /// reg_type must name an enum member with exact case, e.g. "INPUT_REG"; "input_reg" throws,
        /// while a numeric string such as "1" parses to INPUT_REG.
        /// </summary>
        public static ObservableCollection<RuntimeParam> generateRuntimeParamList(Stream docStream)
        {
            return new ObservableCollection<RuntimeParam>(readEntries(docStream, "runtime_params/runtime_param").Select(fields =>
                new RuntimeParam
                {
                    VarName = fields["var_name"],
                    Address = uint.Parse(fields["address"]),
                    regType = Enum.Parse<RuntimeParam.ParamRegSet>(fields["reg_type"])
                }));
        }

        /// <summary>
        /// Bool entries have no category, so only var_name and address are needed.
        /// </summary>
        public static ObservableCollection<BoolParam> generateBoolParamList(Stream docStream)
        {
            return new ObservableCollection<BoolParam>(readEntries(docStream, "bool_params/bool_param").Select(fields =>
                new BoolParam
                {
                    VarName = fields["var_name"],
                    Address = uint.Parse(fields["address"])
                }));
        }

        /// <summary>
        /// Keyed by unit ID. An address element left out is 0, which means absent.
        /// </summary>
        public static Dictionary<UInt16, CanalettoParallelStatus> generateParallelStatusList(Stream docStream)
        {
            Dictionary<UInt16, CanalettoParallelStatus> statusList = new Dictionary<UInt16, CanalettoParallelStatus>();
            foreach (Dictionary<string, string> fields in readEntries(docStream, "parallel_units/parallel_unit"))
            {
                // A field left out gives 0, but a field present with empty text fails in
                // ushort.Parse; e.g. an entry with only id and status_addr gets StatusAddr parsed
                // and every other address 0.
                Func<string, ushort> addr = name => fields.ContainsKey(name) ? ushort.Parse(fields[name]) : (ushort)0;
                CanalettoParallelStatus status = new CanalettoParallelStatus
                {
                    ID = ushort.Parse(fields["id"]),
                    ExtendedStatusSupported = fields.ContainsKey("extended_status_supported") && bool.Parse(fields["extended_status_supported"]),
                    StatusAddr = addr("status_addr"),
                    RatingAddr = addr("rating_addr"),
                    LastContactAddr = addr("last_contact_addr"),
                    OutputAddr = addr("output_addr"),
                    GroupAddr = addr("group_addr"),
                    avgOut3phAddr = addr("avg_out_3ph_addr"),
                    outAAddr = addr("out_a_addr"),
                    outBAddr = addr("out_b_addr"),
                    outCAddr = addr("out_c_addr"),
                    igbtATempAddr = addr("igbt_a_temp_addr"),
                    igbtBTempAddr = addr("igbt_b_temp_addr"),
                    igbtCTempAddr = addr("igbt_c_temp_addr"),
                    inletTempAddr = addr("inlet_temp_addr"),
                    startInletTempAddr = addr("start_inlet_temp_addr"),
                    stopInletTempAddr = addr("stop_inlet_temp_addr"),
                    avgOutAAddr = addr("avg_out_a_addr"),
                    avgOutBAddr = addr("avg_out_b_addr"),
                    avgOutCAddr = addr("avg_out_c_addr"),
                    tempRiseAAddr = addr("temp_rise_a_addr"),
                    tempRiseBAddr = addr("temp_rise_b_addr"),
                    tempRiseCAddr = addr("temp_rise_c_addr"),
                    prodTypeAddr = addr("prod_type_addr")
                };
                // Add throws ArgumentException when two entries share an id, so ids must be
                // unique.
                statusList.Add(status.ID, status);
            }
            return statusList;
        }

        // The field elements of each entry on the path, by element name.
        private static List<Dictionary<string, string>> readEntries(Stream docStream, string path)
        {
            // With no resolver, loading fetches no external DTDs or entities.
            XmlDocument doc = new XmlDocument
            {
                XmlResolver = null
            };
            doc.Load(docStream);
            List<Dictionary<string, string>> entries = new List<Dictionary<string, string>>();
            // "descendant::" lets the section sit at any depth, and entries from several sections
            // of the same name are all collected.
            foreach (XmlNode node in doc.SelectNodes("descendant::" + path))
            {
                // Only child elements count; text and comment nodes and attributes are skipped,
                // InnerText includes nested text, and two children with the same name throw
                // ArgumentException.
                entries.Add(node.ChildNodes.OfType<XmlElement>().ToDictionary(field => field.Name, field => field.InnerText.Trim()));
            }
            return entries;
        }
    } // class XmlParamReader
} // namespace ServiceTerminal.Data
