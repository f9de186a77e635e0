/*
 * Checks the firmware model without any window: loading ROM images and bare tables for each chip
 * family, resolving field names, typed reads and writes, the table writes each knob produces, and
 * the safety limits Editor.Apply keeps. Test data comes from the Firmware builders and is written
 * to a file first, because Rom.Load reads from a path. Most tests work on the Stock table of the
 * loaded result and compare it against expected values or expected field writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Calnetro.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Writes the bytes under the given name and keeps only the stock table of the result.
        /// </summary>
        static Table Load(byte[] data, string name) { return Rom.Load(Firmware.Write(data, name)).Stock; }

        /// <summary>
        /// Looks up the knob by key and returns the field writes it makes for the value, in order.
        /// </summary>
        static List<KeyValuePair<string, double>> Sets(Table t, string knob, double v)
        {
            return t.Fam.Knobs(t).First(k => k.Key == knob).Sets(t, v);
        }

        static KeyValuePair<string, double> P(string k, double v) { return new KeyValuePair<string, double>(k, v); }

        [Fact]
        public void LoadsEachFamilyFromRomOrBareTable()
        {
            LoadedRom r = Rom.Load(Firmware.Navi21Rom());
            Assert.Equal("rom", r.Kind);
            Assert.Equal(0x73A1, r.Device);
            Assert.Equal("113-D6030500-100", r.BiosPart);
            Assert.IsType<Navi21>(r.Stock.Fam);
            Assert.Empty(r.Stock.Problems);
            Assert.Equal("Radeon Pro V620", r.Spec.Model);

            // A bare table loads as kind "pp_table" with PpOffset -1, since it has no surrounding
            // image.
            r = Rom.Load(Firmware.Write(Firmware.Navi12Table(), "v520.bin"));
            Assert.Equal("pp_table", r.Kind);
            Assert.Equal(-1, r.PpOffset);
            Assert.IsType<Navi1x>(r.Stock.Fam);
            Assert.Empty(r.Stock.Problems);
            Assert.Equal("Radeon Pro V520 / V540", r.CardName);
            Assert.Equal(1000, r.Stock.Fam.Knobs(r.Stock).First(k => k.Key == "mem").Stock(r.Stock));

            r = Rom.Load(Firmware.Write(Firmware.Vega10Table(), "v320.bin"));
            Assert.IsType<Vega10>(r.Stock.Fam);
            Assert.Empty(r.Stock.Problems);
            var knobs = r.Stock.Fam.Knobs(r.Stock).ToDictionary(k => k.Key, k => k.Stock(r.Stock));
            Assert.Equal(1000, knobs["gfx"]);
            Assert.Equal(945, knobs["mem"]);
            Assert.Equal(1080, knobs["vgfx"]);
            Assert.Equal(230, knobs["power"]);
        }

        [Fact]
        public void RefusesFilesWithoutAnAtomImageOrWithAnUnknownTable()
        {
            // 4096 zero bytes hold no ATOM image, so the load throws rather than returning a
            // result.
            var e = Assert.Throws<VfException>(() => Rom.Load(Firmware.Write(new byte[4096], "zero.rom")));
            Assert.Contains("No AMD ATOM BIOS", e.Message);
            byte[] t = Firmware.Navi21Table();
            // Byte 2 of the table is its revision; setting it to 11 makes the format unsupported.
            t[2] = 11;
            e = Assert.Throws<VfException>(() => Rom.Load(Firmware.Write(Firmware.Rom(t), "rdna3.rom")));
            Assert.Contains("Unsupported PowerPlay format (revision 11)", e.Message);
        }

        [Fact]
        public void ResolvesNamedNumberedAndWholeNameFields()
        {
            Table n = Load(Firmware.Navi21Table(), "n21.bin");
            Field f; int i;
            // A bracketed name can stand for an index, here HOTSPOT resolves to index 1.
            n.Resolve("smc.TemperatureLimit[HOTSPOT]", out f, out i);
            Assert.Equal(1, i);
            Assert.Equal(100, n.Get(f, i));
            Assert.Equal(2571, n.Get("smc.FreqTableGfx[1]"));
            Assert.Equal(15, n.Get("od.max[POWERPERCENTAGE]"));
            // millivolts are stored ×4
            n.Resolve("smc.MaxVoltageGfx", out f, out i);
            // The raw stored value is 4400, and Get divides by four to return 1100.
            Assert.Equal(4400, BitConverter.ToUInt16(n.Data, f.Offset));
            Assert.Equal(1100, n.Get(f, i));

            Table v = Load(Firmware.Vega10Table(), "v10.bin");
            Assert.Equal(1000, v.Get("GfxDep[7].Clk"));
            Assert.Equal(1100, v.Get("HardLimit[0].VddcLimit"));
            // Vega 10 arrays are indexed by number, and an index past the end is reported as
            // absent.
            Assert.True(v.Has("Vddc[7]"));
            Assert.False(v.Has("Vddc[9]"));
        }

        [Fact]
        public void UnknownKeysBlobsAndOversizedValuesThrow()
        {
            Table n = Load(Firmware.Navi21Table(), "n21.bin");
            Field f; int i;
            // Unknown names, unknown index names, an index past the array's end and a whole blob
            // field all throw instead of returning a value.
            Assert.Throws<VfException>(() => n.Get("smc.NoSuchField"));
            Assert.Throws<VfException>(() => n.Get("smc.TemperatureLimit[NOSENSOR]"));
            Assert.Throws<VfException>(() => n.Get("smc.FreqTableGfx[16]"));
            Assert.Throws<VfException>(() => n.Get("smc.DpmDescriptor"));
            n.Resolve("smc.TotalPowerConfig", out f, out i);
            // Writes are range-checked per field: 256 is rejected here, while the signed field
            // takes -5 but not 128.
            Assert.Throws<VfException>(() => n.SetRaw(f, i, 256));
            n.Resolve("smc.GfxOffset", out f, out i);
            n.SetRaw(f, i, -5);
            Assert.Equal(-5, n.Get(f, i));
            Assert.Throws<VfException>(() => n.SetRaw(f, i, 128));
        }

        [Fact]
        public void ClockKnobsRaiseTheTopOfTheListAndTheDriverCeiling()
        {
            Table n = Load(Firmware.Navi21Table(), "n21.bin");
            // Above the stock ceiling the top list entry and the driver maximum both move; 2400
            // stays under it and changes only the top entry.
            Assert.Equal(new[] { P("smc.FreqTableGfx[1]", 2650), P("od.max[GFXCLKFMAX]", 2650) }, Sets(n, "gfx", 2650));
            Assert.Equal(new[] { P("smc.FreqTableGfx[1]", 2400) }, Sets(n, "gfx", 2400));
            // Below the lowest entry both entries drop to 400, so the list stays in order.
            Assert.Equal(new[] { P("smc.FreqTableGfx[0]", 400), P("smc.FreqTableGfx[1]", 400) }, Sets(n, "gfx", 400));
            // memory is shown at twice the stored clock
            Assert.Equal(new[] { P("smc.FreqTableUclk[3]", 1050), P("od.max[UCLKFMAX]", 1050) }, Sets(n, "mem", 2100));
        }

        [Fact]
        public void PowerKnobMovesTheDcLimitWithTheAcLimit()
        {
            Table n = Load(Firmware.Navi21Table(), "n21.bin");
            // The DC limit is scaled by the same ratio as AC: 275/250 is 1.1, and 300 × 1.1 is
            // 330.
            Assert.Equal(new[] { P("smc.SocketPowerLimitAc[PPT0]", 275), P("smc.SocketPowerLimitDc[PPT0]", 330) }, Sets(n, "power", 275));
        }

        [Fact]
        public void ApplyEnforcesTheThreeLimitsUnlessForced()
        {
            Table stock = Load(Firmware.Navi21Table(), "n21.bin");
            // Each call applies a single write to a fresh clone, so one case cannot affect the
            // next.
            Func<string, double, bool, List<Change>> apply = (k, v, force) =>
                Editor.Apply(stock.Clone(), stock, new List<KeyValuePair<string, double>> { P(k, v) }, force, stock.Fam.VoltCeil);
            Assert.Contains("1250 mV safety ceiling", Assert.Throws<VfException>(() => apply("smc.MaxVoltageGfx", 1255, false)).Message);
            // 450 passes and 451 fails, so the TDC limit is one and a half times a stock 300.
            Assert.Contains("more than 1.5× stock", Assert.Throws<VfException>(() => apply("smc.TdcLimit[GFX]", 451, false)).Message);
            Assert.Contains("above 110 °C", Assert.Throws<VfException>(() => apply("smc.TemperatureLimit[HOTSPOT]", 111, false)).Message);
            // A value equal to stock is no change, so the list is empty.
            Assert.Empty(apply("smc.MaxVoltageGfx", 1100, false));
            // Forcing skips all three limits and records the write.
            Change c = apply("smc.MaxVoltageGfx", 1255, true).Single();
            Assert.Equal(1255, c.New);

            Table t = stock.Clone();
            // Later writes to the same key win; ending at stock gives no change and leaves the
            // bytes equal to the stock table.
            var changes = Editor.Apply(t, stock, new List<KeyValuePair<string, double>> { P("smc.TdcLimit[GFX]", 450), P("smc.TdcLimit[GFX]", 300) }, false, 1250);
            Assert.Empty(changes);
            Assert.Equal(stock.Data, t.Data);
        }
    }
}
