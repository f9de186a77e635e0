/*
 * Starts the tool either as a console report or as the windowed editor. A first argument beginning
 * with "--" takes the console path. Cli then loads the firmware named by the second argument and
 * prints its identity, hashes, problems and every knob's stock value; with --export it also
 * applies edits to a clone and writes the result. Otherwise the GUI is prepared with DPI awareness
 * on Windows, visual styles, a scale ratio from screen DPI and fallback font names elsewhere. The
 * main form is created, and a file argument or the CALNETRO_DEMO variable schedules loading once
 * the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Calnetro
{
    public static class Program
    {
        public const string Version = "1.5.2";
        public const string BuildDate = "2026-12-09";
        public const string Name = "Robjørn";
        public const string BtcAddress = "BTC_ADDRESS_PLACEHOLDER";
        public static bool Quiet;   // automatic checks only

        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            ToolLic.Init("calnetro", Name, Version, BuildDate);
            // The console path returns 3 when EnsureConsole fails, otherwise Cli's 0 or 1.
            if (args.Length > 0 && args[0].StartsWith("--"))
            {
                if (!ToolLic.EnsureConsole()) return 3;
                return Cli(args);
            }
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            if (windows)
                try { SetProcessDPIAware(); } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The ratio of horizontal DPI to 96 is stored in Th.S, never below 1: 144 DPI gives
            // 1.5, while 96 or lower gives 1.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                Th.S = Math.Max(1f, g.DpiX / 96f);
            if (!windows)
            {
                Th.FontName = "DejaVu Sans";
                Th.Mono = "DejaVu Sans Mono";
            }

            if (!ToolLic.EnsureGui()) return 0;
            MainForm f = new MainForm();
            // Loading waits for Shown so the file loads after the window is on screen.
            if (args.Length > 0 && File.Exists(args[0]))
                f.Shown += delegate { f.LoadFirmware(args[0]); };

            // demo/automation hook
            string demo = Environment.GetEnvironmentVariable("CALNETRO_DEMO");
            if (!string.IsNullOrEmpty(demo))
            {
                Quiet = true;   // no pop-up windows while checking
                // The value is split on '|'. Part 0 is the firmware path and parts 1 and 2 go to
                // Demo as given. Part 3 becomes true only when it equals "1", and an optional part
                // 4 is passed as well. A non-empty path needs at least four parts.
                string[] a = demo.Split('|');
                f.Shown += delegate
                {
                    if (a[0].Length > 0)
                    {
                        f.LoadFirmware(a[0]);
                        f.Demo(a[1], a[2], a[3] == "1", a.Length > 4 ? a[4] : string.Empty);
                    }
                };
            }
            Application.Run(f);
            return 0;
        }

        // ---------- command line use ----------
        internal static int Cli(string[] a)
        {
            try
            {
                LoadedRom rom = Rom.Load(a[1]);
                Table t = rom.Stock;
                Console.WriteLine("Card     : {0} ({1}, {2})", rom.CardName, t.Fam.Chip, t.Fam.Arch);
                Console.WriteLine("PCI      : {0:X4}:{1:X4}   kind={2}  pp@0x{3:X}  size={4}", rom.Vendor, rom.Device, rom.Kind, rom.PpOffset, t.Data.Length);
                Console.WriteLine("File SHA : {0}", rom.FileSha);
                Console.WriteLine("Table SHA: {0}", rom.TableSha);
                foreach (string p in t.Problems) Console.WriteLine("PROBLEM  : " + p);
                foreach (Knob k in t.Fam.Knobs(t))
                {
                    string cur;
                    // A knob that cannot read its value prints ERR with the message instead of
                    // stopping the report.
                    try { cur = Editor.Num(k.Stock(t)); }
                    catch (Exception e) { cur = "ERR " + e.Message; }
                    Console.WriteLine("  {0,-32} {1,8} {2}", k.Title, cur, k.Unit);
                }
                if (a[0] == "--export")
                {
                    var edits = new List<KeyValuePair<string, double>>();
                    var knobDict = t.Fam.Knobs(t).ToDictionary(k2 => k2.Key);
                    bool force = false;
                    // Arguments after the output path are either "force" or name=value pairs.
                    // "knob.Key=v" is expanded through that knob's Sets into field edits, and any
                    // other name is taken as a field name. Parsing with the invariant culture
                    // means the decimal separator is always '.'.
                    foreach (string e in a.Skip(3))
                    {
                        if (e == "force") { force = true; continue; }
                        string[] kv = e.Split('=');
                        double v = double.Parse(kv[1], System.Globalization.CultureInfo.InvariantCulture);
                        if (kv[0].StartsWith("knob."))
                            edits.AddRange(knobDict[kv[0].Substring(5)].Sets(t, v));
                        else
                            edits.Add(new KeyValuePair<string, double>(kv[0], v));
                    }
                    // Edits go to a clone so Apply can compare against the untouched stock table
                    // t.
                    Table mod = t.Clone();
                    var ch = Editor.Apply(mod, t, edits, force, t.Fam.VoltCeil);
                    foreach (Change c in ch) Console.WriteLine("  CHANGE {0}: {1} -> {2} {3}", c.Field, Editor.Num(c.Old), Editor.Num(c.New), c.Unit);
                    var outs = Editor.Export(a[2], rom, mod, ch);
                    // Export returns a map of outputs. Only the pp_table.bin entry is printed, as
                    // the modified table's hash.
                    Console.WriteLine("Modified table SHA: " + outs["pp_table.bin"]);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Collects the messages that Msg.Show logs instead of displaying when Quiet is set.
        /// </summary>
        public static List<string> Log = new List<string>();
    }
}
