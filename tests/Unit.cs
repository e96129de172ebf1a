/*
 * Runs a simulated device process on one end of a socat pseudo-terminal pair and connects the
 * static DataSource to the other end, so that tests can drive DataSource and check which writes
 * reached the device. The device prints one line for each write it receives, and a reader thread
 * collects those lines into a shared log. The constructor does the setup in order: pty pair,
 * device, DataSource connection, scope, data list, versions. It then clears the log, so Writes
 * holds only traffic that tests cause.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using ServiceTerminal.Data;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DataSource is static, so tests that share it must not run in parallel.
    /// </summary>
    [CollectionDefinition("DataSource", DisableParallelization = true)]
    public class DataSourceCollection
    {
    }

    /// <summary>
    /// The device stand-in on a socat pty pair, seeded by the shipped image followed by extra
    /// lines, and DataSource wired to it as a caller does (the example's terminal verb).
    /// </summary>
    public sealed class Unit : IDisposable
    {
        private static readonly string Bin = AppContext.BaseDirectory;
        private readonly string dir = Directory.CreateTempSubdirectory("canaletto").FullName;
        private readonly Process socat;
        private readonly Process device;
        private readonly SerialPort port;
        private readonly List<string> log = new List<string>();
        public readonly CanalettoState State;
        public readonly string DspVersion, ProtDspVersion, HmiVersion;

        public Unit(string image = "", int commission = 2, Func<string, string> paramXml = null)
        {
            socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/A pty,raw,echo=0,link={dir}/B");
            WaitFor(() => File.Exists($"{dir}/A") && File.Exists($"{dir}/B"));
            // The device's image is the shipped image, then an "always" line, then the test's
            // extra lines.
            File.WriteAllText($"{dir}/image", File.ReadAllText(Path.Combine(Bin, "canaletto.image")) + "\nalways\n" + image);
            device = new Process { StartInfo = new ProcessStartInfo("dotnet", $"{Bin}CanalettoDevice.dll {dir}/A {dir}/image") { RedirectStandardOutput = true } };
            device.Start();
            // A thread of its own, so that a busy thread pool never delays the stand-in's lines.
            new Thread(() =>
            {
                for (string line; (line = device.StandardOutput.ReadLine()) != null;)
                {
                    lock (log)
                    {
                        log.Add(line);
                    }
                }
            }) { IsBackground = true }.Start();
            // The device's first printed line is taken as the sign that it is ready.
            WaitFor(() => Writes.Count > 0);

            // A commission of 1 selects the V1 state; any other value selects V2.
            State = commission == 1 ? new CanalettoStateV1() : new CanalettoStateV2();
            State.FaultState = new CanalettoFaultState();
            State.NotificationState = new CanalettoNotificationState();
            State.ScopeState = new CanalettoScope();
            DataSource.UnitState = State;
            port = new SerialPort($"{dir}/B", 19200);
            port.Open();
            Assert.True(DataSource.Connect(port));
            DataSource.InitScope();
            string xml = File.ReadAllText(Path.Combine(Bin, "data", "ParamDefinitions.xml"));
            // paramXml, when given, rewrites the shipped parameter XML before it is parsed.
            DataSource.GenerateDataList(new MemoryStream(Encoding.UTF8.GetBytes(paramXml == null ? xml : paramXml(xml))),
                File.OpenRead(Path.Combine(Bin, "data", "EventDefinitions.xml")));
            DataSource.InitVersion(out DspVersion, out ProtDspVersion, out HmiVersion);
            lock (log)
            {
                // This drops the lines from setup, so tests see only the writes they cause.
                log.Clear();
            }
        }

        /// <summary>
        /// The lines the stand-in printed for the writes it received so far.
        /// </summary>
        public List<string> Writes
        {
            get
            {
                lock (log)
                {
                    return log.ToList();
                }
            }
        }

        /// <summary>
        /// Waits until the stand-in has printed each of these write lines, then asserts it did.
        /// </summary>
        public void Expect(params string[] lines)
        {
            // Compares against a fresh copy of the log each time. If the lines never appear, the
            // wait gives up and the Subset assertion reports the missing lines.
            WaitFor(() => lines.All(Writes.Contains));
            Assert.Subset(Writes.ToHashSet(), lines.ToHashSet());
        }

        public void Poll()
        {
            Assert.True(DataSource.UpdateData());
            // This gives the device time to print the lines for this poll's writes.
            Thread.Sleep(100);
        }

        public void StopDevice()
        {
            device.Kill();
            device.WaitForExit();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // This polls at most 100 times, 50 ms apart (about 5 seconds), and returns even if the
            // condition never held.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            DataSource.Disconnect();
            port.Close();
            foreach (Process process in new[] { device, socat })
            {
                // The device may already have exited through StopDevice.
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            Directory.Delete(dir, true);
        }
    }
}
