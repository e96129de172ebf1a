/*
 * Command-line driver that dispatches on its first argument to one of three verbs. firmware loads
 * an image, optionally with a signature, and prints its lines and CMS blocks; verify builds a
 * FirmwareChecker and reports whether a signature, optionally with a firmware file, passes.
 * terminal builds a unit state, connects the static DataSource over a serial port, loads
 * definitions, polls, writes NAME=VALUE settings, polls again and prints everything the state then
 * holds. Exit code 0 means success, 1 a refusal or no answer, and 2 a usage error.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CanalettoUpdateNS;
using Org.Zallanex.Crypto;
using Org.Zallanex.FWLib;
using ServiceTerminal.Data;

// One verb per library, doing the caller's part only.
public static class Program
{
    /// <summary>
    /// Each verb has a minimum argument count; too few, e.g. "verify a b" with length 3, falls
    /// through to usage. No arguments gives null here and also reaches usage.
    /// </summary>
    public static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "firmware" when args.Length >= 3:
                return Firmware(args);
            case "verify" when args.Length >= 4:
                return Verify(args);
            case "terminal" when args.Length >= 2:
                return Terminal(args);
            default:
                Console.Error.WriteLine("usage: firmware <PROG_TYPE> <image.hex> [<signature.cms>]");
                Console.Error.WriteLine("       verify <master.pem|-> <roll-back counter> <signature.cms> [<firmware file>]");
                Console.Error.WriteLine("       terminal <serial port> [1|2] [NAME=VALUE ...]");
                return 2;
        }
    }

    // firmware <PROG_TYPE> <image.hex> [<signature.cms>]
    private static int Firmware(string[] args)
    {
        // An unknown type name throws here uncaught, so the process ends on an exception rather
        // than with exit code 2.
        CanalettoFirmware.PROG_TYPE type = Enum.Parse<CanalettoFirmware.PROG_TYPE>(args[1]);
        // A fourth argument is passed as the signature file.
        CanalettoFirmware fw = args.Length > 3 ? new CanalettoFirmware(type, args[2], args[3]) : new CanalettoFirmware(type, args[2]);
        Console.WriteLine($"Name: {fw.Name}");
        Console.WriteLine($"Lines: {fw.getFirmwareLength()}");
        for (int i = 0; i < fw.getFirmwareLength(); i++)
        {
            FirmwareLine line = fw.getFirmwareLine(i);
            Console.WriteLine($"  0x{line.address:X8} {line.data.Length} bytes");
        }
        // The CMS part is printed only when blocks exist; each word shows as at least four
        // upper-case hex digits.
        if (fw.CmsDataBlock != null)
        {
            Console.WriteLine($"CmsLength: {fw.CmsLength}");
            foreach (var block in fw.CmsDataBlock)
            {
                Console.WriteLine($"  block {block.Key}: {string.Join(" ", block.Value.Select(w => w.ToString("X4")))}");
            }
        }
        return 0;
    }

    // verify <master.pem|-> <roll-back counter> <signature.cms> [<firmware file>]
    private static int Verify(string[] args)
    {
        // A non-numeric counter throws before any file is read.
        int counter = int.Parse(args[2]);
        ChainVerificationPolicy policy = ChainVerificationPolicy.VerificationTypeUntrustedRoot;
        // "-" selects the constructor without a master certificate, and MasterCertificate may then
        // print as "(none)".
        FirmwareChecker checker = args[1] == "-" ? new FirmwareChecker(counter, policy)
            : new FirmwareChecker(X509CertificateLoader.LoadCertificateFromFile(args[1]), counter, policy);
        // This read is outside the try, so a missing signature file ends on an exception, whereas
        // a missing firmware file inside the try is reported as "refused".
        byte[] cms = File.ReadAllBytes(args[3]);
        try
        {
            if (args.Length > 4)
            {
                checker.ValidateFirmware(File.ReadAllBytes(args[4]), cms);
            }
            else
            {
                checker.ValidateFirmware(cms);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"refused: {e.Message}");
            return 1;
        }
        Console.WriteLine("valid");
        Console.WriteLine($"RollBackCounter: {checker.RollBackCounter}");
        Console.WriteLine($"MasterCertificate: {checker.MasterCertificate?.Subject ?? "(none)"}");
        return 0;
    }

    // terminal <serial port> [1|2] [NAME=VALUE ...]
    private static int Terminal(string[] args)
    {
        // Only "1" selects V1; anything else in that place, including "2" or a NAME=VALUE, selects
        // V2.
        bool v1 = args.Length > 2 && args[2] == "1";
        CanalettoState state = v1 ? new CanalettoStateV1() : new CanalettoStateV2();
        // The sub-states are attached before the state is handed to DataSource, and all later
        // output reads from this same state object.
        state.FaultState = new CanalettoFaultState();
        state.NotificationState = new CanalettoNotificationState();
        state.ScopeState = new CanalettoScope();
        DataSource.UnitState = state;

        using SerialPort port = new SerialPort(args[1], 19200);
        port.Open();
        DataSource.Connect(port);
        DataSource.InitScope();
        // The data folder is resolved next to the executable, not the working directory.
        string data = Path.Combine(AppContext.BaseDirectory, "data");
        using (Stream paramStream = File.OpenRead(Path.Combine(data, "ParamDefinitions.xml")))
        using (Stream eventStream = File.OpenRead(Path.Combine(data, "EventDefinitions.xml")))
        {
            // Both streams are disposed when this call returns.
            DataSource.GenerateDataList(paramStream, eventStream);
        }
        DataSource.InitVersion(out string dsp, out string protDsp, out string hmi);
        DataSource.GetBootVersionInfo(out string dspBoot, out string protDspBoot);
        Console.WriteLine($"Commission version {state.CommissionVersion}: DSP {dsp}, protection DSP {protDsp}, HMI {hmi}, DSP boot {dspBoot}, protection DSP boot {protDspBoot}");

        // A false return ends with exit code 1 before any setting is written.
        if (!DataSource.UpdateData())
        {
            Console.WriteLine("no answer from the unit");
            return 1;
        }
        // Skips 3 arguments when the third is "1" or "2", else 2; e.g. "terminal COM3 Speed=5"
        // applies Speed=5, and "terminal COM3 2 Speed=5" applies it too.
        foreach (string setting in args.Skip(v1 || (args.Length > 2 && args[2] == "2") ? 3 : 2))
        {
            // A setting without '=' fails on nameValue[1]; text after a second '=' is ignored.
            string[] nameValue = setting.Split('=');
            // Names are looked up in setup, then runtime, then bool parameters; a name in none of
            // them throws KeyNotFoundException from BoolParamDict. The Value setter raises
            // WriteToDeviceEvent only when the value differs, so repeating the current value
            // writes nothing.
            if (state.SetupParamDict.ContainsKey(nameValue[0]))
            {
                state.SetupParamDict[nameValue[0]].Value = int.Parse(nameValue[1]);
            }
            else if (state.RuntimeParamDict.ContainsKey(nameValue[0]))
            {
                state.RuntimeParamDict[nameValue[0]].Value = int.Parse(nameValue[1]);
            }
            else
            {
                // Only "1" or "true" give true; anything else, including "True", sets false.
                state.BoolParamDict[nameValue[0]].Value = nameValue[1] == "1" || nameValue[1] == "true";
            }
        }
        // The capture flags are set only now, so the first poll runs without them.
        DataSource.WaveformCaptureState.UpdateLiveWaveformState = true;
        DataSource.WaveformCaptureState.UpdateWaveformState = true;
        if (!DataSource.UpdateData())
        {
            Console.WriteLine("no answer from the unit");
            return 1;
        }

        foreach (SetupParam p in state.SetupParamList)
        {
            Console.WriteLine($"{p.VarName} = {p.Value} (min {p.Min}, max {p.Max})");
        }
        foreach (DisplayParam p in state.DisplayParamList)
        {
            // RawValue and fValue are the same 32 bits shown as an integer and as a float.
            Console.WriteLine($"{p.VarName} = {p.RawValue} ({p.fValue})");
        }
        foreach (DisplayParam16Bit p in state.DisplayParam16List)
        {
            Console.WriteLine($"{p.VarName} = {p.Value}");
        }
        foreach (RuntimeParam p in state.RuntimeParamList)
        {
            Console.WriteLine($"{p.VarName} = {p.Value}");
        }
        foreach (BoolParam p in state.BoolParamList)
        {
            Console.WriteLine($"{p.VarName} = {p.Value}");
        }
        foreach (EventLogData e in state.EventLogList)
        {
            // Newlines in Details become commas; null Details prints empty brackets.
            Console.WriteLine($"Event {e.Number}: {e.Time:yyyy-MM-dd HH:mm:ss} {e.Name} [{e.Details?.Replace("\n", ", ")}] index {e.Index} value {e.Units}");
        }
        Console.WriteLine($"Active faults: {string.Join(", ", state.FaultState.ActiveFaults)}; line fault {state.FaultState.LineFaultPresent}, fault timer {state.FaultState.FaultTimer}");
        Console.WriteLine($"Active notifications: {string.Join(", ", state.NotificationState.ActiveNotificationNames)}; unacknowledged mask 0x{state.NotificationState.UnackedNotifications:X8}");
        // Each connection value indexes the string table directly, so a value with no entry
        // throws.
        Console.WriteLine($"CT connections: CT1 {CanalettoState.CTConnStrings[state.CT1Connection]}, CT2 {CanalettoState.CTConnStrings[state.CT2Connection]}, CT3 {CanalettoState.CTConnStrings[state.CT3Connection]}");
        Console.WriteLine($"CT check: {CanalettoState.CTCheckResultStrings[state.CTCheckResult]} PF {state.CTCheckDPFL1} {state.CTCheckDPFL1Type}, {state.CTCheckDPFL2} {state.CTCheckDPFL2Type}, {state.CTCheckDPFL3} {state.CTCheckDPFL3Type}");
        Console.WriteLine($"Clock: {state.CbDate:yyyy-MM-dd} {state.CbHour:00}:{state.CbMin:00}:{state.CbSec:00}");
        foreach (CanalettoParallelStatus u in state.ParallelStatusList.Values)
        {
            // This unit is marked by reference equality with ThisUnitStatus.
            Console.WriteLine($"Unit {u.ID}{(u == state.ThisUnitStatus ? " (this unit)" : "")}: status {u.Status}, rating {u.Rating}, last contact {u.LastContact}, output {u.Output}, group {u.Group}, outputs {u.OutA}/{u.OutB}/{u.OutC}, IGBT {u.IgbtATemp}/{u.IgbtBTemp}/{u.IgbtCTemp}, inlet {u.InletTemp}, product type {u.ProductType}, identify {u.Identify}");
        }
        Console.WriteLine($"Current fan product type {state.CurFanSelectedProdType}, remote fan supported {state.RemoteFanSupported}");
        CanalettoScope scope = state.ScopeState;
        Console.WriteLine($"Scope: running {scope.ScopeRunning}, trigger {scope.TriggerState} on channel {scope.TriggerChannel} at {scope.TriggerLevel}, mode {scope.TriggerMode}, history {scope.HistoryLevel}");
        foreach (CanalettoScopeChannel c in scope.Channels)
        {
            // Only the first five samples of each channel are shown.
            Console.WriteLine($"  {c.DataChannel}: {c.Data.Count} samples {string.Join(" ", c.Data.Take(5))}");
        }
        CanalettoWaveformCaptureState captures = DataSource.WaveformCaptureState;
        // Stored captures are named by list position from 0, with the live one last; two stored
        // give "stored 0", "stored 1", "live".
        foreach (var (name, w) in captures.Waveforms.Select((w, i) => ("stored " + i, w)).Append(("live", captures.LiveDataWaveform)))
        {
            // A null event time prints "no time", and samples lists each data channel's length
            // separated by '/'.
            Console.WriteLine($"Capture {name}: {w.event_time?.ToString("yyyy-MM-dd HH:mm:ss") ?? "no time"}, faults {string.Join(" ", w.fault_data.Select(f => f.ToString("X4")))}, samples {string.Join("/", w.data_channels.Select(d => d.Length))}");
        }
        return 0;
    }
}
