/*
 * Lays out a Navi 12 power-play table as named fields. Matches picks the family from byte 2, and
 * Build reads the driver-part length from offset 5, lays the smc field list right after it, the
 * header at 0, and the clock and OverDrive blocks counted back from the driver end. Size
 * mismatches go to t.Problems, and the layout is still built. MemFactor reads the laid-out
 * smc.MemoryType and falls back to 1 when that field is absent, so Knobs gives GDDR6 scaling only
 * after Build has added the smc fields. Knobs and Presets expose editable limits by field path,
 * and the Presets entries scale knobs by their Key.
 */
using System;
using System.Collections.Generic;

namespace Calnetro
{
    // Family for the Navi 12 driver table (V520/V540 BIOS).
    //
    // Layout:
    //   driver part : structuresize 0x1E2 - the common header, then the
    //                 power-state clock table and the OverDrive block, which
    //                 end exactly at the end of the driver part.
    //   smc part    : the raw power-play block that follows the driver part.
    public class Navi1x : Family
    {
        public override string Chip { get { return "Navi 12"; } }
        public override string Arch { get { return "RDNA 1 · SMU 11.0"; } }

        /// <summary>
        /// Expected driver-part length; Build only reports a different value and lays out with the
        /// length actually read.
        /// </summary>
        public const int DriverSize = 0x1E2;

        /// <summary>
        /// Byte 2 is the slot the header list lays out as header.format_revision; the length check
        /// keeps that index in range.
        /// </summary>
        public override bool Matches(byte[] t)
        { return t.Length > 8 && t[2] == 12; }

        /// <summary>
        /// Lays out four field groups and adds them to t; the smc group is laid first because its
        /// length is needed for the total-size check.
        /// </summary>
        public override void Build(Table t)
        {
            byte[] d = t.Data;
            // Offset 5 is where the header list places table_size (2+1+1+1 bytes precede it), and
            // this value is taken as the driver-part length that positions every other block.
            int driver = BitConverter.ToUInt16(d, 5);
            var smc = Smc();
            // The smc fields start right where the driver part ends, and every path gets the
            // "smc." prefix that MemFactor and Knobs look up; the returned value is treated as the
            // smc block's length.
            int rest = L.Lay(smc, driver, "smc.");
            // Only reported, not fatal: a different length still lays psc and od relative to it,
            // so they move with the value read.
            if (driver != DriverSize) t.Problems.Add(
                "Driver part is " + driver + " bytes, expected " + DriverSize);
            // Catches tables whose tail is longer or shorter than the smc list accounts for, e.g.
            // 482 + smc length must equal d.Length exactly.
            if (driver + rest != d.Length) t.Problems.Add("Table is " + d.Length + " bytes, layout expects " + (driver + rest));

            // With U8/U16/U32 at 1/2/4 bytes this header spans 46 bytes, which is exactly where
            // psc begins when the driver part is 0x1E2 long.
            var head = new List<Field>()
            {
                L.F("header.structuresize",     FT.U16, 1),
                L.F("header.format_revision",   FT.U8,  1),
                L.F("header.content_revision",  FT.U8,  1),
                L.F("table_revision",           FT.U8,  1),
                L.F("table_size",               FT.U16, 1),
                L.F("golden_pp_id",             FT.U32, 1),
                L.F("golden_revision",          FT.U32, 1),
                L.F("format_id",                FT.U16, 1),
                L.F("platform_caps",            FT.U32, 1),
                L.F("thermal_controller_type",  FT.U8,  1),
                L.F("small_power_limit1",       FT.U16, 1, "W"),
                L.F("small_power_limit2",       FT.U16, 1, "W"),
                L.F("boost_power_limit",        FT.U16, 1, "W"),
                L.F("od_turbo_power_limit",     FT.U16, 1, "W"),
                L.F("od_power_save_power_limit", FT.U16, 1, "W"),
                L.F("software_shutdown_temp",   FT.U16, 1, "°C"),
                L.F("reserve",                  FT.U16, 6),
            };
            // The header is laid at 0 with no prefix, so its paths are the bare names such as
            // table_size.
            L.Lay(head, 0, "");
            t.Add(head);

            // both blocks are placed back from the end of the driver part
            var psc = new List<Field>()
            {
                L.F("psc.revision", FT.U8, 1), L.F("psc.reserve", FT.U8, 3),
                L.F("psc.count", FT.U32, 1),
                L.F("psc.max", FT.U32, 16, "MHz", 1, Clk),
                L.F("psc.min", FT.U32, 16, "MHz", 1, Clk),
            };
            // The psc list is 1+3+4+64+64 = 136 = 0x88 bytes and sits just before od; for driver =
            // 0x1E2 (482) it starts at 482 - 300 - 136 = 46, right after the header.
            L.Lay(psc, driver - 300 - 0x88, "");
            t.Add(psc);

            var od = new List<Field>()
            {
                L.F("od.revision", FT.U8, 1), L.F("od.reserve", FT.U8, 3),
                L.F("od.feature_count", FT.U32, 1), L.F("od.setting_count", FT.U32, 1),
                L.F("od.cap", FT.U8, 32, "", 1, OdFeat),
                L.F("od.max", FT.U32, 32, "", 1, OdSet),
                L.F("od.min", FT.U32, 32, "", 1, OdSet),
            };
            // The od list is 1+3+4+4+32+128+128 = 300 bytes, so starting at driver - 300 (182 for
            // 482) makes it end exactly at the driver end.
            L.Lay(od, driver - 300, "");
            t.Add(od);
            // Added last even though laid first, so its fields follow the driver blocks in t.
            t.Add(smc);
        }

        /// <summary>
        /// Index names for od.cap; 14 names cover the first 14 of its 32 entries, and Knobs does
        /// not address od.cap.
        /// </summary>
        static readonly string[] OdFeat = new string[]
        { "GFXCLK_LIMITS","GFXCLK_CURVE","UCLK_MAX","POWER_LIMIT","FAN_ACOUSTIC_LIMIT","FAN_SPEED_MIN",
          "TEMPERATURE_FAN","TEMPERATURE_SYSTEM","MEMORY_TIMING_TUNE","FAN_ZERO_RPM_CONTROL",
          "AUTO_UV_ENGINE","AUTO_OC_ENGINE","AUTO_OC_MEMORY","FAN_CURVE" };
        /// <summary>
        /// Index names for od.max and od.min; Knobs addresses entries by these names, such as
        /// od.max[GFXCLKFMAX] and od.max[POWERPERCENTAGE].
        /// </summary>
        static readonly string[] OdSet = new string[]
        { "GFXCLKFMAX","GFXCLKFMIN","VDDGFXCURVEFREQ_P1","VDDGFXCURVEVOLTAGE_P1",
          "VDDGFXCURVEFREQ_P2","VDDGFXCURVEVOLTAGE_P2","VDDGFXCURVEFREQ_P3","VDDGFXCURVEVOLTAGE_P3",
          "UCLKFMAX","POWERPERCENTAGE","FANRPMMIN","FANRPMACOUSTICLIMIT","FANTARGETTEMPERATURE",
          "OPERATINGTEMPMAX","ACTIMING","FAN_ZERO_RPM_CONTROL","AUTOUVENGINE","AUTOOCENGINE","AUTOOCMEMORY" };
        /// <summary>
        /// Index names for the 16-entry psc.max and psc.min arrays; 10 names are given.
        /// </summary>
        static readonly string[] Clk = new string[]
        { "GFXCLK","VCLK","DCLK","ECLK","SOCCLK","UCLK","DCEFCLK","DISPCLK","PIXCLK","PHYCLK" };
        /// <summary>
        /// Index names for the four-entry socket power limit arrays; the power knob addresses the
        /// first entry as [PPT0].
        /// </summary>
        static readonly string[] PPT = new string[] { "PPT0", "PPT1", "PPT2", "PPT3" };

        // the raw power-play block, byte for byte
        static List<Field> Smc()
        {
            // Order is the layout: when L.Lay places this list, each field lands after the
            // previous one, so inserting, removing or resizing an entry shifts every later smc
            // field and changes the length checked against the table size.
            return new List<Field>()
            {
                L.F("Version", FT.U32, 1),
                L.F("FeaturesToRun", FT.U32, 2),
                L.F("SocketPowerLimitAc", FT.U16, 4, "W", 1, PPT),
                L.F("SocketPowerLimitAcTau", FT.U16, 4, "ms", 1, PPT),
                L.F("SocketPowerLimitDc", FT.U16, 4, "W", 1, PPT),
                L.F("SocketPowerLimitDcTau", FT.U16, 4, "ms", 1, PPT),
                L.F("TdcLimitSoc", FT.U16, 1, "A"), L.F("TdcLimitSocTau", FT.U16, 1, "ms"),
                L.F("TdcLimitGfx", FT.U16, 1, "A"), L.F("TdcLimitGfxTau", FT.U16, 1, "ms"),
                L.F("TedgeLimit", FT.U16, 1, "°C"), L.F("ThotspotLimit", FT.U16, 1, "°C"),
                L.F("TmemLimit", FT.U16, 1, "°C"), L.F("Tvr_gfxLimit", FT.U16, 1, "°C"),
                L.F("Tvr_mem0Limit", FT.U16, 1, "°C"), L.F("Tvr_mem1Limit", FT.U16, 1, "°C"),
                L.F("Tvr_socLimit", FT.U16, 1, "°C"), L.F("Tliquid0Limit", FT.U16, 1, "°C"),
                L.F("Tliquid1Limit", FT.U16, 1, "°C"), L.F("TplxLimit", FT.U16, 1, "°C"),
                L.F("FitLimit", FT.U32, 1),
                L.F("PpmPowerLimit", FT.U16, 1, "W"), L.F("PpmTemperatureThreshold", FT.U16, 1),
                L.F("ThrottlerControlMask", FT.U32, 1), L.F("FwDStateMask", FT.U32, 1),
                L.Q2("UlvVoltageOffsetSoc", 1), L.Q2("UlvVoltageOffsetGfx", 1),
                L.F("GceaLinkMgrIdleThreshold", FT.U8, 1), L.F("paddingRlcUlvParams", FT.U8, 3),
                L.F("UlvSmnclkDid", FT.U8, 1), L.F("UlvMp1clkDid", FT.U8, 1),
                L.F("UlvGfxclkBypass", FT.U8, 1), L.F("Padding234", FT.U8, 1),
                L.Q2("MinVoltageUlvGfx", 1), L.Q2("MinVoltageUlvSoc", 1),
                L.Q2("MinVoltageGfx", 1), L.Q2("MinVoltageSoc", 1),
                L.Q2("MaxVoltageGfx", 1), L.Q2("MaxVoltageSoc", 1),
                L.F("LoadLineResistanceGfx", FT.U16, 1), L.F("LoadLineResistanceSoc", FT.U16, 1),

                L.B("DpmDescriptor", 9 * 24),
                L.F("FreqTableGfx", FT.U16, 16, "MHz"),
                L.F("FreqTableVclk", FT.U16, 8, "MHz"),
                L.F("FreqTableDclk", FT.U16, 8, "MHz"),
                L.F("FreqTableSocclk", FT.U16, 8, "MHz"),
                L.F("FreqTableUclk", FT.U16, 4, "MHz"),
                L.F("FreqTableDcefclk", FT.U16, 8, "MHz"),
                L.F("FreqTableDispclk", FT.U16, 8, "MHz"),
                L.F("FreqTablePixclk", FT.U16, 8, "MHz"),
                L.F("FreqTablePhyclk", FT.U16, 8, "MHz"),
                L.F("Paddingclks", FT.U32, 16),

                L.F("DcModeMaxFreq", FT.U16, 9, "MHz"),   // Gfxclk..Phyclk max in DC mode
                L.F("Padding8_Clks", FT.U16, 1),
                L.F("FreqTableUclkDiv", FT.U8, 4),
                L.F("Mp0clkFreq", FT.U16, 2, "MHz"),
                L.Q2("Mp0DpmVoltage", 2),

                L.Q2("MemVddciVoltage", 4), L.Q2("MemMvddVoltage", 4),
                L.F("GfxclkFgfxoffEntry", FT.U16, 1, "MHz"), L.F("GfxclkFinit", FT.U16, 1, "MHz"),
                L.F("GfxclkFidle", FT.U16, 1, "MHz"), L.F("GfxclkSlewRate", FT.U16, 1),
                L.F("GfxclkFopt", FT.U16, 1, "MHz"), L.F("Padding567", FT.U8, 2),
                L.F("GfxclkDsMaxFreq", FT.U16, 1, "MHz"), L.F("GfxclkSource", FT.U8, 1),
                L.F("Padding456", FT.U8, 1), L.F("LowestUclkReservedForUlv", FT.U8, 1),
                L.F("paddingUclk", FT.U8, 3),
                L.F("MemoryType", FT.U8, 1, "", 1, null, "0 = GDDR6, 1 = HBM"),
                L.F("MemoryChannels", FT.U8, 1), L.F("PaddingMem", FT.U8, 2),
                L.F("PcieGenSpeed", FT.U8, 2), L.F("PcieLaneCount", FT.U8, 2),
                L.F("LclkFreq", FT.U16, 2, "MHz"),

                L.F("EnableTdpm", FT.U16, 1), L.F("TdpmHighHystTemperature", FT.U16, 1),
                L.F("TdpmLowHystTemperature", FT.U16, 1), L.F("GfxclkFreqHighTempLimit", FT.U16, 1, "MHz"),
                L.F("FanStopTemp", FT.U16, 1, "°C"), L.F("FanStartTemp", FT.U16, 1, "°C"),
                L.F("FanGainEdge", FT.U16, 1), L.F("FanGainHotspot", FT.U16, 1),
                L.F("FanGainLiquid0", FT.U16, 1), L.F("FanGainLiquid1", FT.U16, 1),
                L.F("FanGainVrGfx", FT.U16, 1), L.F("FanGainVrSoc", FT.U16, 1),
                L.F("FanGainVrMem0", FT.U16, 1), L.F("FanGainVrMem1", FT.U16, 1), L.F("FanGainPlx", FT.U16, 1),
                L.F("FanGainMem", FT.U16, 1),
                L.F("FanPwmMin", FT.U16, 1), L.F("FanAcousticLimitRpm", FT.U16, 1, "RPM"),
                L.F("FanThrottlingRpm", FT.U16, 1, "RPM"), L.F("FanMaximumRpm", FT.U16, 1, "RPM"),
                L.F("FanTargetTemperature", FT.U16, 1, "°C"), L.F("FanTargetGfxclk", FT.U16, 1, "MHz"),
                L.F("FanTempInputSelect", FT.U8, 1), L.F("FanPadding", FT.U8, 1),
                L.F("FanZeroRpmEnable", FT.U8, 1), L.F("FanTachEdgePerRev", FT.U8, 1),
                L.F("FuzzyFan_ErrorSetDelta", FT.I16, 1), L.F("FuzzyFan_ErrorRateSetDelta", FT.I16, 1),
                L.F("FuzzyFan_PwmSetDelta", FT.I16, 1), L.F("FuzzyFan_Reserved", FT.U16, 1),

                L.F("OverrideAvfsGb", FT.U8, 2), L.F("Padding8_Avfs", FT.U8, 2),
                L.B("qAvfsGb", 24), L.B("dBtcGbGfxPll", 12), L.B("dBtcGbGfxDfll", 12),
                L.B("dBtcGbSoc", 12), L.B("qAgingGb", 16), L.B("qStaticVoltageOffset", 24),
                L.Q2("DcTol", 2), L.F("DcBtcEnabled", FT.U8, 2), L.F("Padding8_GfxBtc", FT.U8, 2),
                L.Q2("DcBtcMin", 2), L.Q2("DcBtcMax", 2),
                L.F("DebugOverrides", FT.U32, 1), L.B("ReservedEquation", 48),

                L.F("TotalPowerConfig", FT.U8, 1), L.F("TotalPowerSpare1", FT.U8, 1), L.F("TotalPowerSpare2", FT.U16, 1),
                L.F("PccThresholdLow", FT.U16, 1), L.F("PccThresholdHigh", FT.U16, 1),
                L.F("MGpuFanBoostLimitRpm", FT.U32, 1), L.F("PaddingAPCC", FT.U32, 5),
                L.F("VDDGFX_TVmin", FT.U16, 1, "°C"), L.F("VDDSOC_TVmin", FT.U16, 1, "°C"),
                L.Q2("VDDGFX_Vmin_HiTemp", 1), L.Q2("VDDGFX_Vmin_LoTemp", 1),
                L.Q2("VDDSOC_Vmin_HiTemp", 1), L.Q2("VDDSOC_Vmin_LoTemp", 1),
                L.F("VDDGFX_TVminHystersis", FT.U16, 1), L.F("VDDSOC_TVminHystersis", FT.U16, 1),
                L.F("BtcConfig", FT.U32, 1), L.F("SsFmin", FT.U16, 10), L.Q2("DcBtcGb", 2),
                L.F("Reserved", FT.U32, 8), L.B("I2cControllers", 96),
                L.Q2("MaxVoltageStepGfx", 1), L.Q2("MaxVoltageStepSoc", 1),
                L.F("VddGfxVrMapping", FT.U8, 1), L.F("VddSocVrMapping", FT.U8, 1),
                L.F("VddMem0VrMapping", FT.U8, 1), L.F("VddMem1VrMapping", FT.U8, 1),
                L.F("GfxUlvPhaseSheddingMask", FT.U8, 1), L.F("SocUlvPhaseSheddingMask", FT.U8, 1),
                L.F("ExternalSensorPresent", FT.U8, 1), L.F("Padding8_V", FT.U8, 1),
                L.F("GfxMaxCurrent", FT.U16, 1, "A"), L.F("GfxOffset", FT.I8, 1, "A"), L.F("Padding_TelemetryGfx", FT.U8, 1),
                L.F("SocMaxCurrent", FT.U16, 1, "A"), L.F("SocOffset", FT.I8, 1, "A"), L.F("Padding_TelemetrySoc", FT.U8, 1),
                L.F("Mem0MaxCurrent", FT.U16, 1, "A"), L.F("Mem0Offset", FT.I8, 1, "A"), L.F("Padding_TelemetryMem0", FT.U8, 1),
                L.F("Mem1MaxCurrent", FT.U16, 1, "A"), L.F("Mem1Offset", FT.I8, 1, "A"), L.F("Padding_TelemetryMem1", FT.U8, 1),
                L.F("GpioMisc", FT.U8, 8), L.F("LedPin", FT.U8, 3), L.F("padding8_4", FT.U8, 1),

                L.F("PllGfxclkSpreadEnabled", FT.U8, 1), L.F("PllGfxclkSpreadPercent", FT.U8, 1), L.F("PllGfxclkSpreadFreq", FT.U16, 1),
                L.F("DfllGfxclkSpreadEnabled", FT.U8, 1), L.F("DfllGfxclkSpreadPercent", FT.U8, 1), L.F("DfllGfxclkSpreadFreq", FT.U16, 1),
                L.F("UclkSpreadEnabled", FT.U8, 1), L.F("UclkSpreadPercent", FT.U8, 1), L.F("UclkSpreadFreq", FT.U16, 1),
                L.F("SoclkSpreadEnabled", FT.U8, 1), L.F("SocclkSpreadPercent", FT.U8, 1), L.F("SocclkSpreadFreq", FT.U16, 1),

                L.F("TotalBoardPower", FT.U16, 1, "W"), L.F("BoardPadding", FT.U16, 1),
                L.F("MvddRatio", FT.U32, 1), L.F("RenesesLoadLineEnabled", FT.U8, 1), L.F("GfxLoadlineResistance", FT.U8, 1),
                L.F("SocLoadlineResistance", FT.U8, 1), L.F("Padding8_Loadline", FT.U8, 1), L.F("BoardReserved", FT.U32, 8),
                L.F("MmHubPadding", FT.U32, 8),
            };
        }
        // GDDR6 memory clocks are shown at twice the table value, HBM as stored
        public override int MemFactor(Table t) { return t.Has("smc.MemoryType") && t.Get("smc.MemoryType") == 0 ? 2 : 1; }

        /// <summary>
        /// Warning threshold 7 % above the given clock, rounded: 1600 MHz gives 1712.
        /// </summary>
        public override double GfxWarn(double s) { return Math.Round(s * 1.07); }
        /// <summary>
        /// Memory warning sits 4 % above: 1000 MHz gives 1040.
        /// </summary>
        public override double MemWarn(double s) { return Math.Round(s * 1.04); }

        #region presets

        /// <summary>
        /// Builds the editable limits from the current table, so stock values and ranges come from
        /// what Build laid out.
        /// </summary>
        public override List<Knob> Knobs(Table t)
        {
            // 1 for HBM or when smc.MemoryType is missing, 2 for GDDR6; it picks the hint, the
            // memory step and the display scaling below.
            int mf = MemFactor(t);
            string memhint = mf == 1
                ? "HBM2 clock (stock V520/V540: 1000 MHz). HBM has little headroom - go up 10-20 MHz at a time."
                : "VRAM clock in the MHz the AMD driver shows.";

            // Each Knob's Stock reads the current value, Sets writes a new one, and Normal and
            // Unlocked turn the stock value into a range.
            return new List<Knob>()
            {
                new Knob(){ Key = "gfx",  Group = "Clocks", Title = "GPU max clock", Unit = "MHz", Step = 5,
                    Hint = "Top boost clock. Stock V520/V540 boost is 1600 MHz. Every card differs.",
                    Stock  = s => s.MaxOf("smc.FreqTableGfx"),
                    Sets   = (s, v) => RaiseList(s, "smc.FreqTableGfx", v, "od.max[GFXCLKFMAX]"),
                    Normal = s => R(Math.Floor(s * 0.6 / 5) * 5, Math.Round(s * 1.25)),
                    Unlocked = s => R(400, Math.Round(s * 1.50)) },

                new Knob(){ Key = "mem",  Group = "Clocks", Title = "Memory max clock", Unit = "MHz", Step = mf == 1 ? 5 : 10,
                    Hint = memhint,
                    Stock  = s => s.MaxOf("smc.FreqTableUclk") * mf,
                    Sets   = (s, v) => RaiseList(s, "smc.FreqTableUclk", Math.Round(v / mf), "od.max[UCLKFMAX]"),
                    Normal = s => R(s * 0.8, s * 1.10),
                    Unlocked = s => R(s * 0.5, s * 1.25) },

                Navi21.PowerKnob("smc.SocketPowerLimitAc[PPT0]", "smc.SocketPowerLimitDc[PPT0]"),
                Navi21.SimpleKnob("tdc_gfx", "Power", "Core current limit (TDC GFX)", "A", "smc.TdcLimitGfx", "Max current on the GPU core rail.", 0.5, 1.5, 0.3, 2.0),
                Navi21.SimpleKnob("tdc_soc", "Power", "SOC current limit (TDC SOC)", "A", "smc.TdcLimitSoc", "Max current on the SOC rail.", 0.5, 1.5, 0.3, 2.0),
                Navi21.AbsKnob("odpct", "Power", "Driver power slider max", "%", "od.max[POWERPERCENTAGE]", "How far the driver's own power % slider may go.", 0, 50, 0, 100),

                Navi21.AbsKnob("vgfx", "Voltage", "Max core voltage", "mV", "smc.MaxVoltageGfx", "Hard ceiling for VDDGFX. Raise only if a clock won't hold.", 700, 1250, 600, 1350, 5),
                Navi21.AbsKnob("vsoc", "Voltage", "Max SOC voltage", "mV", "smc.MaxVoltageSoc", "Hard ceiling for VDDSOC.", 700, 1250, 600, 1350, 5),

                Navi21.AbsKnob("hotspot", "Thermal", "Hotspot temp limit", "°C", "smc.ThotspotLimit", "Throttle point. Passive card - airflow matters most.", 70, 110, 60, 120),
                Navi21.AbsKnob("memtemp", "Thermal", "Memory temp limit", "°C", "smc.TmemLimit", "Throttle point for the HBM2.", 70, 105, 60, 115),
            };
        }

        /// <summary>
        /// Base presets plus one extra; its Mult keys match knob Keys from Knobs (gfx, tdc_gfx) and
        /// power.
        /// </summary>
        public override List<Preset> Presets()
        {
            var list = Family.BasePresets();
            // Raises gfx by 12 %, power by 20 % and tdc_gfx by 15 % over stock, e.g. a 1600 MHz
            // clock becomes 1792.
            var s = new Preset() { Name = "Strong OC", Hot = true }; s.Mult["gfx"] = 1.12; s.Mult["power"] = 1.20; s.Mult["tdc_gfx"] = 1.15; list.Add(s);
            return list;
        }
        #endregion
    }
}
