using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Console capture and the window toolkit share process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calnetro.Tests
{
    public class ConsoleTests
    {
        static int Run(out string output, params string[] args)
        {
            TextWriter old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { return Program.Cli(args); }
            finally { Console.SetOut(old); output = sw.ToString(); }
        }

        [Fact]
        public void InfoShowsTheCardTableAndEveryKnob()
        {
            string rom = Firmware.Navi21Rom();
            string o;
            Assert.Equal(0, Run(out o, "--info", rom));
            Assert.Contains("Card     : Radeon Pro V620 (Navi 21, RDNA 2", o);
            Assert.Contains("PCI      : 1002:73A1   kind=rom  pp@0x400  size=2470", o);
            Assert.Contains("File SHA : " + Rom.Sha256(File.ReadAllBytes(rom)), o);
            Assert.Contains("Table SHA: " + Rom.Sha256(Firmware.Navi21Table()), o);
            Assert.DoesNotContain("PROBLEM", o);
            Assert.Matches(@"GPU clock ceiling\s+2571 MHz", o);
            Assert.Matches(@"Memory max clock\s+2000 MHz", o);
            Assert.Matches(@"Power limit\s+250 W", o);
            Assert.Matches(@"Max core voltage\s+1100 mV", o);
            Assert.Matches(@"Hotspot temp limit\s+100 °C", o);
        }

        [Fact]
        public void ExportWritesVerifiedFilesAndTheManifest()
        {
            string rom = Firmware.Navi21Rom();
            string dir = Path.Combine(Path.GetDirectoryName(rom), "out");
            string o;
            Assert.Equal(0, Run(out o, "--export", rom, dir, "knob.power=275", "smc.TemperatureLimit[MEM]=90"));
            Assert.Contains("CHANGE smc.SocketPowerLimitAc[PPT0]: 250 -> 275 W", o);
            Assert.Contains("CHANGE smc.SocketPowerLimitDc[PPT0]: 300 -> 330 W", o);
            Assert.Contains("CHANGE smc.TemperatureLimit[MEM]: 95 -> 90 °C", o);
            foreach (string n in Editor.Outputs.Concat(new[] { "SHA256SUMS", "manifest.json" }))
                Assert.True(File.Exists(Path.Combine(dir, n)), n);
            byte[] table = File.ReadAllBytes(Path.Combine(dir, "pp_table.bin"));
            Assert.Contains("Modified table SHA: " + Rom.Sha256(table), o);
            Assert.Equal(Firmware.Navi21Table(), File.ReadAllBytes(Path.Combine(dir, "pp_table_stock.bin")));

            var p = Process.Start(new ProcessStartInfo("sha256sum", "-c SHA256SUMS") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            string check = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            Assert.Equal(6, check.Split('\n').Count(l => l.EndsWith(": OK")));

            string m = File.ReadAllText(Path.Combine(dir, "manifest.json"));
            Assert.Contains("{\"field\": \"smc.SocketPowerLimitAc[PPT0]\", \"old\": 250, \"new\": 275, \"unit\": \"W\"}", m);
            Assert.Contains("\"modified_table_sha256\": \"" + Rom.Sha256(table) + "\"", m);
        }

        [Fact]
        public void ExportPastASafetyLimitNeedsForce()
        {
            string rom = Firmware.Navi21Rom();
            string dir = Path.Combine(Path.GetDirectoryName(rom), "out");
            string o;
            Assert.Equal(1, Run(out o, "--export", rom, dir, "knob.vgfx=1300"));
            Assert.Contains("ERROR: smc.MaxVoltageGfx = 1300 mV is above the 1250 mV safety ceiling", o);
            Assert.False(Directory.Exists(dir));
            Assert.Equal(0, Run(out o, "--export", rom, dir, "knob.vgfx=1300", "force"));
            Assert.Contains("CHANGE smc.MaxVoltageGfx: 1100 -> 1300 mV", o);
        }
    }
}
