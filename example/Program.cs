using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CanalettoUpdateNS;
using Org.Zallanex.Crypto;
using Org.Zallanex.FWLib;

// One verb per library, doing the caller's part only.
public static class Program
{
    public static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "firmware" when args.Length >= 3:
                return Firmware(args);
            case "verify" when args.Length >= 4:
                return Verify(args);
            default:
                Console.Error.WriteLine("usage: firmware <PROG_TYPE> <image.hex> [<signature.cms>]");
                Console.Error.WriteLine("       verify <master.pem|-> <roll-back counter> <signature.cms> [<firmware file>]");
                return 2;
        }
    }

    // firmware <PROG_TYPE> <image.hex> [<signature.cms>]
    private static int Firmware(string[] args)
    {
        CanalettoFirmware.PROG_TYPE type = Enum.Parse<CanalettoFirmware.PROG_TYPE>(args[1]);
        CanalettoFirmware fw = args.Length > 3 ? new CanalettoFirmware(type, args[2], args[3]) : new CanalettoFirmware(type, args[2]);
        Console.WriteLine($"Name: {fw.Name}");
        Console.WriteLine($"Lines: {fw.getFirmwareLength()}");
        for (int i = 0; i < fw.getFirmwareLength(); i++)
        {
            FirmwareLine line = fw.getFirmwareLine(i);
            Console.WriteLine($"  0x{line.address:X8} {line.data.Length} bytes");
        }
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
        int counter = int.Parse(args[2]);
        ChainVerificationPolicy policy = ChainVerificationPolicy.VerificationTypeUntrustedRoot;
        FirmwareChecker checker = args[1] == "-" ? new FirmwareChecker(counter, policy)
            : new FirmwareChecker(X509CertificateLoader.LoadCertificateFromFile(args[1]), counter, policy);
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
}
