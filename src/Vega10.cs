/*
 * Describes the Vega10 PowerPlay layout. It recognises the format by a revision byte, maps named
 * Fields over the header and the sub-tables it points to, and offers the tuning knobs and presets
 * built on those Fields. Build must run before Knobs, because it stores the index of the top GFX
 * and memory state in gfxTop and mclkTop, and Knobs bakes those indices into field names.
 * Sub-table offsets come from header fields just laid out, and each sub-table begins with a
 * version byte and an entry count.
 */
using System;
using System.Collections.Generic;

namespace Calnetro
{
    public class Vega10 : Family
    {
        /// <summary>
        /// These defaults apply only if Knobs is called before Build; Build replaces them with the
        /// last entry index of each table.
        /// </summary>
        int gfxTop = 7, mclkTop = 2;

        public override string Chip { get { return "Vega 10"; } }
        public override string Arch { get { return "GCN 5 · Vega10 PowerPlay"; } }

        /// <summary>
        /// Only a length above 80 and a format revision of 8 in the third byte identify this
        /// format.
        /// </summary>
        public override bool Matches(byte[] t) { return t.Length > 80 && t[2] == 8; }

        /// <summary>
        /// Unsigned 16-bit read; callers treat the result as a byte offset from the start of the
        /// table.
        /// </summary>
        static int U16(byte[] d, int o) { return BitConverter.ToUInt16(d, o); }

        public override void Build(Table t)
        {
            var d = t.Data;
            // List order matters: L.Lay places these fields from offset 0, and the offset fields
            // near the end are read back through the positions it assigns.
            var head = new List<Field> {
                L.F("header.structuresize", FT.U16), L.F("header.format_revision", FT.U8), L.F("header.content_revision", FT.U8),
                L.F("TableRevision", FT.U8), L.F("TableSize", FT.U16),
                L.F("GoldenPPID", FT.U32), L.F("GoldenRevision", FT.U32), L.F("FormatID", FT.U16),
                L.F("PlatformCaps", FT.U32),
                L.F("MaxODEngineClock", FT.U32, 1, "MHz", 100), L.F("MaxODMemoryClock", FT.U32, 1, "MHz", 100),
                L.F("PowerControlLimit", FT.U16, 1, "%"),
                L.F("UlvVoltageOffset", FT.U16, 1, "mV"), L.F("UlvSmnclkDid", FT.U16), L.F("UlvMp1clkDid", FT.U16), L.F("UlvGfxclkBypass", FT.U16),
                L.F("GfxclkSlewRate", FT.U16),
                L.F("VoltageModes", FT.U8, 7),
                L.F("StateArrayOffset", FT.U16), L.F("FanTableOffset", FT.U16), L.F("ThermalControllerOffset", FT.U16),
                L.F("SocclkDependencyTableOffset", FT.U16), L.F("MclkDependencyTableOffset", FT.U16),
                L.F("GfxclkDependencyTableOffset", FT.U16), L.F("DcefclkDependencyTableOffset", FT.U16),
                L.F("VddcLookupTableOffset", FT.U16), L.F("VddmemLookupTableOffset", FT.U16), L.F("MMDependencyTableOffset", FT.U16),
                L.F("VCEStateTableOffset", FT.U16), L.F("Reserve", FT.U16),
                L.F("PowerTuneTableOffset", FT.U16), L.F("HardLimitTableOffset", FT.U16)
            };
            L.Lay(head, 0); t.Add(head);
            // off reads a header field's 16-bit value by name, giving a sub-table offset measured
            // from the table start.
            Func<string, int> off = n => U16(d, t.ByName[n].Offset);

            int go = off("GfxclkDependencyTableOffset");
            // Without a GFXCLK table nothing else is mapped, and Build returns with a single
            // problem recorded.
            if (go <= 0 || go + 2 > d.Length) { t.Problems.Add("No GFXCLK table"); return; }
            int ver = d[go], gN = d[go + 1];
            int gStep = ver == 0 ? 9 : 13; // V1/Vega10 = 9 bytes, V2/Vega20+ = 13
            for (int i = 0; i < gN; i++)
            {
                // Entry i starts after the 2-byte version and count header; with 9-byte entries,
                // for example, entry 3 begins at go + 29. Only the clock at +0 and the voltage
                // index at +4 are mapped.
                int o = go + 2 + i * gStep;
                t.Add(new Field { Name = "GfxDep[" + i + "].Clk", Type = FT.U32, Unit = "MHz", Scale = 100, Offset = o },
                      new Field { Name = "GfxDep[" + i + "].VddInd", Type = FT.U8, Offset = o + 4 });
            }
            // gfxTop is the last entry's index. A count of 0 makes it -1, and the count check near
            // the end flags that case.
            gfxTop = gN - 1;

            int mo = off("MclkDependencyTableOffset");
            // The memory count is read only when it lies inside the data; otherwise the loop is
            // skipped.
            int mN = mo + 1 < d.Length ? d[mo + 1] : 0;
            for (int i = 0; i < mN; i++)
            {
                // Memory entries are 7 bytes apart and map the same clock and voltage-index pair
                // as the GFX entries.
                int o = mo + 2 + i * 7;
                t.Add(new Field { Name = "MclkDep[" + i + "].Clk", Type = FT.U32, Unit = "MHz", Scale = 100, Offset = o },
                      new Field { Name = "MclkDep[" + i + "].VddInd", Type = FT.U8, Offset = o + 4 });
            }
            mclkTop = mN - 1;

            int vo = off("VddcLookupTableOffset");
            int vN = vo + 1 < d.Length ? d[vo + 1] : 0;
            // Each entry is a 16-bit millivolt value, two bytes apart; the GFX entries' VddInd
            // picks one of them.
            for (int i = 0; i < vN; i++) t.Add(new Field { Name = "Vddc[" + i + "]", Type = FT.U16, Unit = "mV", Offset = vo + 2 + i * 2 });

            int po = off("PowerTuneTableOffset");
            var ptf = new List<Field> {
                L.F("PowerTune.RevId", FT.U8),
                L.F("PowerTune.SocketPowerLimit", FT.U16, 1, "W"),
                L.F("PowerTune.BatteryPowerLimit", FT.U16, 1, "W"),
                L.F("PowerTune.SmallPowerLimit", FT.U16, 1, "W"),
                L.F("PowerTune.TdcLimit", FT.U16, 1, "A"),
                L.F("PowerTune.EdcLimit", FT.U16, 1, "A"),
                L.F("PowerTune.SoftwareShutdownTemp", FT.U16, 1, "°C"),
                L.F("PowerTune.TemperatureLimitHotSpot", FT.U16, 1, "°C"),
                L.F("PowerTune.TemperatureLimitLiquid1", FT.U16, 1, "°C"),
                L.F("PowerTune.TemperatureLimitLiquid2", FT.U16, 1, "°C"),
                L.F("PowerTune.TemperatureLimitHBM", FT.U16, 1, "°C"),
                L.F("PowerTune.TemperatureLimitVrSoc", FT.U16, 1, "°C"),
                L.F("PowerTune.TemperatureLimitVrMem", FT.U16, 1, "°C"),
                L.F("PowerTune.TemperatureLimitPlx", FT.U16, 1, "°C"),
                L.F("PowerTune.LoadLineResistance", FT.U16)
            };
            // The PowerTune fields are laid in order starting at the sub-table's own offset.
            L.Lay(ptf, po); t.Add(ptf);

            int ho = off("HardLimitTableOffset");
            // The hard-limit table is optional; its 18-byte entries are mapped only when its
            // offset is set and inside the data.
            if (ho > 0 && ho + 2 < d.Length)
            {
                int hN = d[ho + 1];
                for (int i = 0; i < hN; i++)
                {
                    int o = ho + 2 + i * 18;
                    t.Add(new Field { Name = "HardLimit[" + i + "].SocclkLimit", Type = FT.U32, Unit = "MHz", Scale = 100, Offset = o },
                          new Field { Name = "HardLimit[" + i + "].GfxclkLimit", Type = FT.U32, Unit = "MHz", Scale = 100, Offset = o + 4 },
                          new Field { Name = "HardLimit[" + i + "].MclkLimit", Type = FT.U32, Unit = "MHz", Scale = 100, Offset = o + 8 },
                          new Field { Name = "HardLimit[" + i + "].VddcLimit", Type = FT.U16, Unit = "mV", Offset = o + 12 },
                          new Field { Name = "HardLimit[" + i + "].VddciLimit", Type = FT.U16, Unit = "mV", Offset = o + 14 },
                          new Field { Name = "HardLimit[" + i + "].VddMemLimit", Type = FT.U16, Unit = "mV", Offset = o + 16 });
                }
            }
            // Counts outside these ranges are only flagged; the fields already mapped stay in the
            // Table.
            if (gN == 0 || gN > 16 || mN == 0 || mN > 8 || vN == 0 || vN > 16) t.Problems.Add("Vega10 sub-table counts look wrong");
            // The scan stops at the first field that runs past the data, so at most one such
            // problem is added.
            foreach (var f in t.Fields) if (f.Offset + f.Size > d.Length) { t.Problems.Add(f.Name + " points outside the table"); break; }
        }

        /// <summary>
        /// Warning thresholds above stock are 7% for GFX, so 1000 MHz warns from 1070, and 4% for
        /// memory, so 945 warns from 983.
        /// </summary>
        public override double GfxWarn(double s) { return Math.Round(s * 1.07); }
        public override double MemWarn(double s) { return Math.Round(s * 1.04); }

        public override List<Knob> Knobs(Table t)
        {
            // The top-state indices are copied now, so the field names below follow the layout of
            // the last Table built.
            int gt = gfxTop, mt = mclkTop;
            string gfx = "GfxDep[" + gt + "].Clk", mem = "MclkDep[" + mt + "].Clk";
            // The core voltage is found indirectly: the top GFX state's VddInd picks the Vddc
            // entry, so an index of 7 selects Vddc[7]. It is re-read on each call, so a changed
            // index is followed.
            Func<Table, string> vddName = s => "Vddc[" + (int)s.Get("GfxDep[" + gt + "].VddInd") + "]";
            return new List<Knob>
            {
                new Knob
                {
                    // Normal allows 60% to 120% of stock, with the low end rounded down to a 5 MHz
                    // step; stock 1600 gives 960 to 1920. Unlocked spans 300 to 150% of stock.
                    Key = "gfx", Group = "Clocks", Title = "GPU max clock", Unit = "MHz", Step = 5,
                    Hint = "Top GFX state (P" + gt + "). Raises the overdrive and hard-limit ceilings too if needed.",
                    Stock = s => s.Get(gfx),
                    Sets = (s, v) => {
                        // Besides the top state, the overdrive cap and the first hard-limit entry
                        // are raised to v, but only when they exist and are lower; they are never
                        // lowered.
                        var kv = KV(gfx, v);
                        foreach (var n in new[] { "MaxODEngineClock", "HardLimit[0].GfxclkLimit" })
                            if (s.Has(n) && s.Get(n) < v) kv.Add(new KeyValuePair<string, double>(n, v));
                        return kv;
                    },
                    Normal = s => R(Math.Floor(s * 0.6 / 5) * 5, Math.Round(s * 1.2)),
                    Unlocked = s => R(300, Math.Round(s * 1.5))
                },
                new Knob
                {
                    Key = "mem", Group = "Clocks", Title = "Memory max clock", Unit = "MHz", Step = 5,
                    Hint = "HBM2 clock (stock V320: 945 MHz). Little headroom - 10-20 MHz steps.",
                    Stock = s => s.Get(mem),
                    Sets = (s, v) => {
                        // Same pattern as the GFX knob, using the memory overdrive cap and the
                        // hard-limit memory clock. Stock 945 gives a Normal span of 756 to 1039.5,
                        // with no rounding.
                        var kv = KV(mem, v);
                        foreach (var n in new[] { "MaxODMemoryClock", "HardLimit[0].MclkLimit" })
                            if (s.Has(n) && s.Get(n) < v) kv.Add(new KeyValuePair<string, double>(n, v));
                        return kv;
                    },
                    Normal = s => R(s * 0.8, s * 1.1),
                    Unlocked = s => R(s * 0.5, s * 1.25)
                },
                new Knob
                {
                    Key = "power", Group = "Power", Title = "Power limit", Unit = "W",
                    Hint = "Socket power limit. Clocks above stock usually need more of this.",
                    Stock = s => s.Get("PowerTune.SocketPowerLimit"),
                    Sets = (s, v) => KV("PowerTune.SocketPowerLimit", v),
                    Normal = s => R(Math.Round(s * 0.5), Math.Round(s * 1.5)),
                    Unlocked = s => R(Math.Round(s * 0.3), Math.Round(s * 2.0))
                },
                Navi21.SimpleKnob("tdc_gfx", "Power", "Core current limit (TDC)", "A", "PowerTune.TdcLimit", "Max current on the GPU core rail.", 0.5, 1.5, 0.3, 2.0),
                Navi21.AbsKnob("odpct", "Power", "Driver power slider max", "%", "PowerControlLimit", "How far the driver's own power % slider may go.", 0, 50, 0, 100, 1),
                new Knob
                {
                    Key = "vgfx", Group = "Voltage", Title = "Top-state core voltage", Unit = "mV", Step = 5,
                    Hint = "Voltage used by the top GFX state (from the VDDC lookup table). Also raises the hard limit if needed.",
                    Stock = s => s.Get(vddName(s)),
                    Sets = (s, v) => {
                        // Writes to the Vddc entry the top state points at, so any other state
                        // with the same index gets the new voltage too.
                        var kv = KV(vddName(s), v);
                        // Only the first hard-limit entry is raised, and it is never lowered.
                        if (s.Has("HardLimit[0].VddcLimit") && s.Get("HardLimit[0].VddcLimit") < v) kv.Add(new KeyValuePair<string, double>("HardLimit[0].VddcLimit", v));
                        return kv;
                    },
                    Normal = s => R(800, 1250),
                    Unlocked = s => R(700, 1300)
                },
                Navi21.AbsKnob("hotspot", "Thermal", "Hotspot temp limit", "°C", "PowerTune.TemperatureLimitHotSpot", "Throttle point. Passive card - airflow matters most.", 70, 110, 60, 120, 1),
                Navi21.AbsKnob("memtemp", "Thermal", "HBM temp limit", "°C", "PowerTune.TemperatureLimitHBM", "Throttle point for the HBM2.", 70, 100, 60, 110, 1)
            };
        }

        public override List<Preset> Presets()
        {
            // Starts from the shared base presets and adds one marked Hot that scales GFX clock by
            // 1.10, power by 1.20 and core current by 1.15; a 230 W stock limit becomes 276 W.
            // Keys match the Knob keys above.
            var p = BasePresets();
            var strong = new Preset { Name = "Strong OC", Hot = true };
            strong.Mult["gfx"] = 1.10;
            strong.Mult["power"] = 1.20;
            strong.Mult["tdc_gfx"] = 1.15;
            p.Add(strong);
            return p;
        }
    }
}
