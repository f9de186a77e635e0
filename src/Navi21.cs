/*
 * Lays out one family's binary table and exposes parts of it as tunable knobs. Matches picks
 * tables by a header byte. Build reads the driver-part length from the header and records size
 * mismatches in t.Problems without stopping. It then places four field lists (header, psc, od,
 * smc) at offsets derived from that length. Knobs and Presets refer to those fields and knobs by
 * exact name strings, such as smc.FreqTableGfx or od.max[UCLKFMAX], so renaming a field or knob
 * key breaks whatever refers to it.
 */
using System;
using System.Collections.Generic;

namespace Calnetro
{
    public class Navi21 : Family
    {
        /// <summary>
        /// Expected byte count after the driver part; with DriverSize the whole table should be 802
        /// + 1668 = 2470 bytes, the sum Build checks.
        /// </summary>
        public const int SmcSize = 1668;
        /// <summary>
        /// 802 equals the header (46), psc (136) and od (620) blocks end to end, counting U8 as 1
        /// byte, U16 and I16 as 2, and U32 as 4.
        /// </summary>
        public const int DriverSize = 802;

        public override string Chip { get { return "Navi 21"; } }
        public override string Arch { get { return "RDNA 2 \u00B7 SMU 11.0.7"; } }
        /// <summary>
        /// Byte 2 is the header's format_revision. Requiring more than 8 bytes keeps that index in
        /// range, and means a matching table also holds bytes 5 and 6 for the read in Build.
        /// </summary>
        public override bool Matches(byte[] t) { return t.Length > 8 && t[2] == 15; }

        public override void Build(Table t)
        {
            byte[] d = t.Data;
            // Offset 5 is table_size in the header (structuresize 0–1, format_revision 2,
            // content_revision 3, table_revision 4). Its value is used as the driver part's length
            // and is read by BitConverter in the platform's byte order.
            int drv = BitConverter.ToUInt16(d, 5);
            // Mismatches are only recorded in Problems. Build still lays out every list from the
            // value read, so an unexpected size shifts the psc, od and smc offsets.
            if (drv != DriverSize)
                t.Problems.Add(string.Format("Driver part is {0} bytes, expected {1}. This may be an RDNA 3 card, which is not supported.", drv, DriverSize));
            // Example: drv 802 with a 2470-byte table passes; a 2400-byte table is reported as
            // expecting 2470.
            if (drv + SmcSize != d.Length)
                t.Problems.Add(string.Format("Table is {0} bytes, layout expects {1}. This may be a Navi 24 or RDNA 3 card, which isn't a supported layout.", d.Length, drv + SmcSize));

            List<Field> head = new List<Field>
            {
                L.F("header.structuresize",   FT.U16, 1), L.F("header.format_revision", FT.U8, 1),
                L.F("header.content_revision",FT.U8, 1), L.F("table_revision", FT.U8, 1),
                L.F("table_size",             FT.U16, 1), L.F("golden_pp_id", FT.U32, 1),
                L.F("golden_revision",        FT.U32, 1), L.F("format_id",    FT.U16, 1),
                L.F("platform_caps",          FT.U32, 1), L.F("thermal_controller_type", FT.U8, 1),
                L.F("small_power_limit1",     FT.U16, 1, "W"),
                L.F("small_power_limit2",     FT.U16, 1, "W"),
                L.F("boost_power_limit",      FT.U16, 1, "W"),
                L.F("software_shutdown_temp", FT.U16, 1, "\u00B0C"),
                L.F("reserve",                FT.U16, 8),
            };
            // The header starts at offset 0, and its widths sum to 46 bytes, which is where psc
            // starts when drv is 802.
            L.Lay(head, 0); t.Add(head);

            // od totals 620 bytes (1+3+4+4+32+64×4+64×4+32×2) and ends where the driver part ends,
            // so its start is counted back from drv: 802 − 620 = 182.
            int osOd = drv - 620;
            // psc totals 136 bytes (1+3+4+16×4+16×4) and sits just before od: 182 − 136 = 46.
            // Changing a width or count in either list needs 620 or 136 changed to match.
            int osPsc = osOd - 136;

            List<Field> psc = new List<Field>
            {
                L.F("psc.revision", FT.U8, 1), L.F("psc.reserve", FT.U8, 3),
                L.F("psc.count",    FT.U32, 1),
                L.F("psc.max",      FT.U32, 16, "MHz", 1, Clk),
                L.F("psc.min",      FT.U32, 16, "MHz", 1, Clk),
            };
            L.Lay(psc, osPsc); t.Add(psc);

            List<Field> od = new List<Field>
            {
                L.F("od.revision", FT.U8, 1), L.F("od.reserve", FT.U8, 3),
                L.F("od.feature_count", FT.U32, 1), L.F("od.setting_count", FT.U32, 1),
                L.F("od.cap", FT.U8, 32, "", 1, OdFeat),
                L.F("od.max", FT.U32, 64, "", 1, OdSet),
                L.F("od.min", FT.U32, 64, "", 1, OdSet),
                L.F("od.pm_setting", FT.I16, 32),
            };
            L.Lay(od, osOd); t.Add(od);

            List<Field> smc = Smc();
            // Smc names carry no prefix; "smc." is passed here, which is why knobs use keys like
            // smc.FreqTableGfx. The block starts at drv, right after od.
            L.Lay(smc, drv, "smc."); t.Add(smc);

            // od.setting_count sits 8 bytes into od, after the 1-byte revision, 3-byte reserve and
            // 4-byte feature_count. More than 64 settings cannot fit the 64-entry od.max/od.min
            // arrays. The offset and length checks keep the 4-byte read inside the buffer.
            if (osOd >= 0 && d.Length >= osOd + 12 && BitConverter.ToUInt32(d, osOd + 8) > 64)
                t.Problems.Add("Overdrive table looks wrong");
        }

        /// <summary>
        /// Returns the smc fields in layout order, so inserting, removing or resizing an entry
        /// moves every later field. Entries given a name array have as many elements as that array
        /// has names, e.g. TemperatureLimit and FanGain have 10, like TEMP.
        /// </summary>
        static List<Field> Smc()
        {
            return new List<Field>
            {
                L.F("Version", FT.U32, 1), L.F("FeaturesToRun", FT.U32, 2),

                L.F("SocketPowerLimitAc",    FT.U16, 4, "W",  1, PPT), L.F("SocketPowerLimitAcTau", FT.U16, 4, "ms", 1, PPT),
                L.F("SocketPowerLimitDc",    FT.U16, 4, "W",  1, PPT), L.F("SocketPowerLimitDcTau", FT.U16, 4, "ms", 1, PPT),
                L.F("TdcLimit",              FT.U16, 2, "A",  1, TDC), L.F("TdcLimitTau",           FT.U16, 2, "ms", 1, TDC),
                L.F("TemperatureLimit",      FT.U16, 10, "\u00B0C", 1, TEMP), L.F("FitLimit", FT.U32, 1),

                L.F("TotalPowerConfig", FT.U8, 1), L.F("TotalPowerPadding", FT.U8, 3),
                L.F("ApccPlusResidencyLimit", FT.U32, 1), L.F("SmnclkDpmFreq", FT.U16, 2, "MHz"), L.Q2("SmnclkDpmVoltage", 2),
                L.F("PaddingAPCC", FT.U32, 1), L.Q2("PerPartDroopVsetGfxDfll", 5), L.F("PaddingPerPartDroop", FT.U16, 1),
                L.F("ThrottlerControlMask", FT.U32, 1), L.F("FwDStateMask", FT.U32, 1),

                L.Q2("UlvVoltageOffsetSoc", 1), L.Q2("UlvVoltageOffsetGfx", 1),
                L.Q2("MinVoltageUlvGfx", 1), L.Q2("MinVoltageUlvSoc", 1), L.Q2("SocLIVmin", 1),
                L.F("PaddingLIVmin", FT.U16, 1), L.F("GceaLinkMgrIdleThreshold", FT.U8, 1), L.F("paddingRlcUlvParams", FT.U8, 3),

                L.Q2("MinVoltageGfx", 1), L.Q2("MinVoltageSoc", 1), L.Q2("MaxVoltageGfx", 1), L.Q2("MaxVoltageSoc", 1),
                L.F("LoadLineResistanceGfx", FT.U16, 1), L.F("LoadLineResistanceSoc", FT.U16, 1),
                L.F("VDDGFX_TVmin", FT.U16, 1, "\u00B0C"), L.F("VDDSOC_TVmin", FT.U16, 1, "\u00B0C"),
                L.Q2("VDDGFX_Vmin_HiTemp", 1), L.Q2("VDDGFX_Vmin_LoTemp", 1), L.Q2("VDDSOC_Vmin_HiTemp", 1), L.Q2("VDDSOC_Vmin_LoTemp", 1),
                L.F("VDDGFX_TVminHystersis", FT.U16, 1), L.F("VDDSOC_TVminHystersis", FT.U16, 1),

                L.B("DpmDescriptor", 364),
                L.F("FreqTableGfx",    FT.U16, 16, "MHz"),        L.F("FreqTableVclk",   FT.U16, 8, "MHz"),
                L.F("FreqTableDclk",   FT.U16, 8,  "MHz"),        L.F("FreqTableSocclk", FT.U16, 8, "MHz"),
                L.F("FreqTableUclk",   FT.U16, 4,  "MHz"),        L.F("FreqTableDcefclk",FT.U16, 8, "MHz"),
                L.F("FreqTableDispclk",FT.U16, 8,  "MHz"),        L.F("FreqTablePixclk", FT.U16, 8, "MHz"),
                L.F("FreqTablePhyclk", FT.U16, 8,  "MHz"),        L.F("FreqTableDtbclk", FT.U16, 8, "MHz"),
                L.F("FreqTableFclk",   FT.U16, 8,  "MHz"),
                L.F("Paddingclks",     FT.U32, 1),
                L.B("PerPartDroopModelGfxDfll", 60),
                L.F("DcModeMaxFreq", FT.U32, 13, "MHz", 1, Clk),
                L.F("FreqTableUclkDiv", FT.U8, 4),
                L.F("FclkBoostFreq",    FT.U16, 1, "MHz"), L.F("FclkParamPadding", FT.U16, 1),

                L.F("Mp0clkFreq", FT.U16, 2, "MHz"), L.Q2("Mp0DpmVoltage", 2),
                L.Q2("MemVddciVoltage", 4), L.Q2("MemMvddVoltage", 4),

                L.F("GfxclkFgfxoffEntry", FT.U16, 1, "MHz"), L.F("GfxclkFinit", FT.U16, 1, "MHz"), L.F("GfxclkFidle", FT.U16, 1, "MHz"),
                L.F("GfxclkSource", FT.U8, 1), L.F("GfxclkPadding", FT.U8, 1),
                L.F("GfxGpoSubFeatureMask", FT.U8, 1), L.F("GfxGpoEnabledWorkPolicyMask", FT.U8, 1), L.F("GfxGpoDisabledWorkPolicyMask", FT.U8, 1), L.F("GfxGpoPadding", FT.U8, 1),
                L.F("GfxGpoVotingAllow", FT.U32, 1), L.F("GfxGpoPadding32", FT.U32, 4),
                L.F("GfxDcsFopt", FT.U16, 1, "MHz"), L.F("GfxDcsFclkFopt", FT.U16, 1, "MHz"), L.F("GfxDcsUclkFopt", FT.U16, 1, "MHz"),
                L.Q2("DcsGfxOffVoltage", 1),
                L.F("DcsMinGfxOffTime", FT.U16, 1), L.F("DcsMaxGfxOffTime", FT.U16, 1), L.F("DcsMinCreditAccum", FT.U32, 1),
                L.F("DcsExitHysteresis", FT.U16, 1), L.F("DcsTimeout", FT.U16, 1), L.F("DcsParamPadding", FT.U32, 5),

                L.F("FlopsPerByteTable", FT.U16, 16),
                L.F("LowestUclkReservedForUlv", FT.U8, 1), L.F("PaddingMem", FT.U8, 3),
                L.F("UclkDpmPstates", FT.U8, 4), L.F("UclkDpmSrcFreqRange", FT.U16, 2, "MHz"),
                L.F("UclkDpmTargFreqRange", FT.U16, 2, "MHz"), L.F("UclkDpmMidstepFreq", FT.U16, 1, "MHz"), L.F("UclkMidstepPadding", FT.U16, 1),
                L.F("PcieGenSpeed", FT.U8, 2), L.F("PcieLaneCount", FT.U8, 2), L.F("LclkFreq", FT.U16, 2, "MHz"),

                L.F("FanStopTemp", FT.U16, 1, "\u00B0C"), L.F("FanStartTemp", FT.U16, 1, "\u00B0C"),
                L.F("FanGain", FT.U16, 10, "", 1, TEMP),
                L.F("FanPwmMin", FT.U16, 1), L.F("FanAcousticLimitRpm", FT.U16, 1, "RPM"), L.F("FanThrottlingRpm", FT.U16, 1, "RPM"),
                L.F("FanMaximumRpm", FT.U16, 1, "RPM"), L.F("MGpuFanBoostLimitRpm", FT.U16, 1, "RPM"),
                L.F("FanTargetTemperature", FT.U16, 1, "\u00B0C"), L.F("FanTargetGfxclk", FT.U16, 1, "MHz"), L.F("FanPadding16", FT.U16, 1),
                L.F("FanTempInputSelect", FT.U8, 1), L.F("FanPadding", FT.U8, 1), L.F("FanZeroRpmEnable", FT.U8, 1), L.F("FanTachEdgePerRev", FT.U8, 1),
                L.F("FuzzyFan_ErrorSetDelta", FT.I16, 1), L.F("FuzzyFan_ErrorRateSetDelta", FT.I16, 1),
                L.F("FuzzyFan_PwmSetDelta", FT.I16, 1), L.F("FuzzyFan_Reserved", FT.U16, 1),

                L.F("OverrideAvfsGb", FT.U8, 2), L.F("dBtcGbGfxDfllModelSelect", FT.U8, 1), L.F("Padding8_Avfs", FT.U8, 1),
                L.B("qAvfsGb", 24), L.B("dBtcGbGfxPll", 12), L.B("dBtcGbGfxDfll", 12), L.B("dBtcGbSoc", 12),
                L.B("qAgingGb", 16), L.B("PiecewiseLinearDroopIntGfxDfll", 40), L.B("qStaticVoltageOffset", 24),
                L.Q2("DcTol", 2), L.F("DcBtcEnabled", FT.U8, 2), L.F("Padding8_GfxBtc", FT.U8, 2),
                L.Q2("DcBtcMin", 2), L.Q2("DcBtcMax", 2), L.Q2("DcBtcGb", 2),
                L.F("XgmiDpmPstates", FT.U8, 2), L.F("XgmiDpmSpare", FT.U8, 2),
                L.F("DebugOverrides", FT.U32, 1), L.B("ReservedEquation", 48),

                L.F("CustomerVariant", FT.U8, 1), L.F("VcBtcEnabled", FT.U8, 1), L.F("VcBtcVminT0", FT.U16, 1),
                L.F("VcBtcFixedVminAgingOffset", FT.U16, 1), L.F("VcBtcVmin2PsmDegrationGb", FT.U16, 1),
                L.F("VcBtcPsmA", FT.U32, 1), L.F("VcBtcPsmB", FT.U32, 1), L.F("VcBtcVminA", FT.U32, 1), L.F("VcBtcVminB", FT.U32, 1),

                L.F("LedGpio", FT.U16, 1), L.F("GfxPowerStagesGpio", FT.U16, 1), L.F("SkuReserved", FT.U32, 8),
                L.F("GamingClk", FT.U32, 6, "MHz"), L.B("I2cControllers", 128),
                L.F("GpioScl", FT.U8, 1), L.F("GpioSda", FT.U8, 1), L.F("FchUsbPdSlaveAddr", FT.U8, 1), L.F("I2cSpare", FT.U8, 1),
                L.F("VddGfxVrMapping", FT.U8, 1), L.F("VddSocVrMapping", FT.U8, 1), L.F("VddMem0VrMapping", FT.U8, 1), L.F("VddMem1VrMapping", FT.U8, 1),
                L.F("GfxUlvPhaseSheddingMask", FT.U8, 1), L.F("SocUlvPhaseSheddingMask", FT.U8, 1), L.F("VddciUlvPhaseSheddingMask", FT.U8, 1), L.F("MvddUlvPhaseSheddingMask", FT.U8, 1),
                L.F("GfxMaxCurrent", FT.U16, 1, "A"), L.F("GfxOffset", FT.I8, 1, "A"), L.F("Padding_TelemetryGfx", FT.U8, 1),
                L.F("SocMaxCurrent", FT.U16, 1, "A"), L.F("SocOffset", FT.I8, 1, "A"), L.F("Padding_TelemetrySoc", FT.U8, 1),
                L.F("Mem0MaxCurrent", FT.U16, 1, "A"), L.F("Mem0Offset", FT.I8, 1, "A"), L.F("Padding_TelemetryMem0", FT.U8, 1),
                L.F("Mem1MaxCurrent", FT.U16, 1, "A"), L.F("Mem1Offset", FT.I8, 1, "A"), L.F("Padding_TelemetryMem1", FT.U8, 1),
                L.F("MvddRatio", FT.U32, 1),
                L.F("GpioMisc", FT.U8, 8), L.F("LedMisc", FT.U8, 8),
                L.F("PllGfxclkSpreadEnabled", FT.U8, 1), L.F("PllGfxclkSpreadPercent", FT.U8, 1), L.F("PllGfxclkSpreadFreq", FT.U16, 1),
                L.F("DfllGfxclkSpreadEnabled", FT.U8, 1), L.F("DfllGfxclkSpreadPercent", FT.U8, 1), L.F("DfllGfxclkSpreadFreq", FT.U16, 1),
                L.F("UclkSpreadPadding", FT.U16, 1), L.F("UclkSpreadFreq", FT.U16, 1),
                L.F("FclkSpreadEnabled", FT.U8, 1), L.F("FclkSpreadPercent", FT.U8, 1), L.F("FclkSpreadFreq", FT.U16, 1),
                L.F("MemoryChannelEnabled", FT.U32, 1), L.F("DramBitWidth", FT.U8, 1), L.F("PaddingMem1", FT.U8, 3),
                L.F("TotalBoardPower", FT.U16, 1, "W"), L.F("BoardPowerPadding", FT.U16, 1),
                L.F("XgmiLinkSpeed", FT.U8, 4), L.F("XgmiLinkWidth", FT.U8, 4), L.F("XgmiFclkFreq", FT.U16, 4, "MHz"), L.Q2("XgmiSocVoltage", 4),
                L.F("HsrEnabled", FT.U8, 1), L.F("VddqOffEnabled", FT.U8, 1), L.F("PaddingUmcFlags", FT.U8, 2),
                L.F("UclkSpreadPercent", FT.U8, 16), L.F("BoardReserved", FT.U32, 11), L.F("MmHubPadding", FT.U32, 8),
            };
        }

        /// <summary>
        /// Fixed at 2 regardless of the table. The mem knob multiplies stored FreqTableUclk values
        /// by it for Stock and divides entered values by it in Sets.
        /// </summary>
        public override int MemFactor(Table t) { return 2; }

        /// <summary>
        /// GfxWarn and MemWarn both ignore their argument and return fixed thresholds, 2300 for the
        /// GPU clock and 2150 for memory.
        /// </summary>
        public override double GfxWarn(double s) { return 2300; }
        public override double MemWarn(double s) { return 2150; }

        public override List<Knob> Knobs(Table t)
        {
            // mf is captured by the mem knob: a top FreqTableUclk entry of 1000 gives a Stock of
            // 2000, and an entered 2015 is written as Math.Round(1007.5) = 1008, since Math.Round
            // rounds halves to even.
            int mf = MemFactor(t);
            // Stock and Sets receive the table state (they call Get, MaxOf or Has), while Normal
            // and Unlocked receive a number. For gfx with 2571, Normal passes R a low of
            // floor(2571×0.6/5)×5 = 1540 and a high of max(2600, 2956.65) = 2956.65. The gfx
            // setter hands RaiseList both the frequency table and the od.max[GFXCLKFMAX] key.
            return new List<Knob>
            {
                new Knob { Key="gfx", Group="Clocks", Title="GPU clock ceiling", Unit="MHz", Step=5,
                    Hint="Highest clock the GPU may boost to. On V620 firmware this is 2571 MHz, but stock voltage (1100 mV) and power (250 W) hold the card near its 2200 MHz rated boost. To go faster, raise power and voltage; lowering this ceiling caps the clock.",
                    Stock   = s => s.MaxOf("smc.FreqTableGfx"),
                    Sets    = (s,v) => RaiseList(s, "smc.FreqTableGfx", v, "od.max[GFXCLKFMAX]"),
                    Normal  = s => R(Math.Floor(s*0.6/5)*5, Math.Max(2600, s*1.15)),
                    Unlocked= s => R(500, 3000) },
                new Knob { Key="mem", Group="Clocks", Title="Memory max clock", Unit="MHz", Step=10,
                    Hint="VRAM clock in the MHz the AMD driver shows (2000 = stock 16 Gbps GDDR6). Small steps; unstable memory can give wrong results.",
                    Stock   = s => s.MaxOf("smc.FreqTableUclk")*mf,
                    Sets    = (s,v) => RaiseList(s, "smc.FreqTableUclk", Math.Round(v/mf), "od.max[UCLKFMAX]"),
                    Normal  = s => R(s*0.8, s*1.1),
                    Unlocked= s => R(s*0.5, Math.Max(2400, s*1.25)) },
                PowerKnob("smc.SocketPowerLimitAc[PPT0]", "smc.SocketPowerLimitDc[PPT0]"),
                SimpleKnob("tdc_gfx","Power","Core current limit (TDC GFX)","A","smc.TdcLimit[GFX]","Max current on the GPU core rail.", .5,1.5, .3,2.0),
                SimpleKnob("tdc_soc","Power","SOC current limit (TDC SOC)","A","smc.TdcLimit[SOC]","Max current on the SOC rail.", .5,1.5, .3,2.0),
                AbsKnob("odpct","Power","Driver power slider max","%","od.max[POWERPERCENTAGE]","How far the driver's own power % slider may go.", 0,50, 0,100),
                AbsKnob("vgfx","Voltage","Max core voltage","mV","smc.MaxVoltageGfx","Hard ceiling for VDDGFX. Raise only if a clock won't hold - heat rises fast.", 700,1250, 600,1350,5),
                AbsKnob("vsoc","Voltage","Max SOC voltage","mV","smc.MaxVoltageSoc","Hard ceiling for VDDSOC.", 700,1250, 600,1350,5),
                AbsKnob("hotspot","Thermal","Hotspot temp limit","°C","smc.TemperatureLimit[HOTSPOT]","Throttle point. These are passive cards - airflow matters most.", 70,110, 60,120),
                AbsKnob("memtemp","Thermal","Memory temp limit","°C","smc.TemperatureLimit[MEM]","Throttle point for the VRAM.", 70,110, 60,120),
            };
        }

        public override List<Preset> Presets()
        {
            // The dictionary keys (power, tdc_gfx, gfx, vgfx) are the Key strings given to knobs
            // in Knobs. Mult and Abs use collection initializers without new, which call Add on
            // dictionaries the Preset must already hold.
            return new List<Preset>
            {
                new Preset { Name = "Stock" },
                new Preset { Name = "Efficient", Mult = { {"power",0.85} } },
                new Preset { Name = "Mild OC",   Mult = { {"power",1.10},{"tdc_gfx",1.10} } },
                new Preset { Name = "2350 MHz",  Abs = { {"gfx",2350},{"vgfx",1150} },
                             Mult = { {"power",1.20},{"tdc_gfx",1.15} }, Hot = true },
            };
        }

        /// <summary>
        /// The AC field takes the knob's value. When the DC field exists and both DC and the
        /// current AC are positive, DC is scaled by the same ratio, and the check keeps a zero AC
        /// from being a divisor. Example: AC 250, DC 200, new value 300 gives DC
        /// Math.Round(200×300/250) = 240. With 250, Normal bounds are 125–375 and Unlocked bounds
        /// are 75–500.
        /// </summary>
        internal static Knob PowerKnob(string ac, string dc)
        {
            return new Knob { Key="power", Group="Power", Title="Power limit", Unit="W", Step=1,
                Hint="Board power limit (PPT0). Clocks above stock usually need more of this.",
                Stock   = s => s.Get(ac),
                Sets    = (s,v) => { var l = KV(ac,v); double cur = s.Get(ac), ndc = s.Has(dc)?s.Get(dc):0; if (cur>0 && ndc>0) l.Add(new KeyValuePair<string,double>(dc, Math.Round(ndc*v/cur))); return l; },
                Normal  = s => R(Math.Round(s*0.5), Math.Round(s*1.5)),
                Unlocked= s => R(Math.Round(s*0.3), Math.Round(s*2.0)) };
        }
        /// <summary>
        /// Bounds scale with the number passed in and are rounded: with 320, factors .5 and 1.5
        /// give 160–480, and .3 and 2.0 give 96–640. No Step is set here, unlike AbsKnob.
        /// </summary>
        internal static Knob SimpleKnob(string key, string grp, string title, string unit, string field, string hint, double nlo,double nhi,double ulo,double uhi)
        {
            return new Knob { Key=key, Group=grp, Title=title, Unit=unit, Hint=hint,
                Stock=s=>s.Get(field), Sets=(s,v)=>KV(field,v),
                Normal=s=>R(Math.Round(s*nlo),Math.Round(s*nhi)), Unlocked=s=>R(Math.Round(s*ulo),Math.Round(s*uhi)) };
        }
        /// <summary>
        /// Bounds are fixed values that ignore the number passed in. Step defaults to 1, and the
        /// two voltage knobs pass 5.
        /// </summary>
        internal static Knob AbsKnob(string key, string grp, string title, string unit, string field, string hint, double nlo,double nhi,double ulo,double uhi, double step = 1)
        {
            return new Knob { Key=key, Group=grp, Title=title, Unit=unit, Hint=hint, Step=step,
                Stock=s=>s.Get(field), Sets=(s,v)=>KV(field,v),
                Normal=s=>R(nlo,nhi), Unlocked=s=>R(ulo,uhi) };
        }

        /// <summary>
        /// Names for od.cap entries: 17 names for a 32-entry field. Knob keys join a field name
        /// with one of these names, as in od.max[POWERPERCENTAGE] from OdSet.
        /// </summary>
        static readonly string[] OdFeat = { "GFXCLK_LIMITS","GFXCLK_CURVE","UCLK_LIMITS","POWER_LIMIT","FAN_ACOUSTIC_LIMIT",
            "FAN_SPEED_MIN","TEMPERATURE_FAN","TEMPERATURE_SYSTEM","MEMORY_TIMING_TUNE","FAN_ZERO_RPM_CONTROL",
            "AUTO_UV_ENGINE","AUTO_OC_ENGINE","AUTO_OC_MEMORY","FAN_CURVE","AUTO_FAN_ACOUSTIC_LIMIT","POWER_MODE","PER_ZONE_GFX_VOLTAGE_OFFSET" };
        /// <summary>
        /// Names for od.max and od.min entries: 18 names for 64-entry fields. Knobs uses
        /// GFXCLKFMAX, UCLKFMAX and POWERPERCENTAGE.
        /// </summary>
        static readonly string[] OdSet = { "GFXCLKFMAX","GFXCLKFMIN","CUSTOM_GFX_VF_CURVE_A","CUSTOM_GFX_VF_CURVE_B","CUSTOM_GFX_VF_CURVE_C",
            "CUSTOM_CURVE_VFT_FMIN","UCLKFMIN","UCLKFMAX","POWERPERCENTAGE","FANRPMMIN","FANRPMACOUSTICLIMIT","FANTARGETTEMPERATURE",
            "OPERATINGTEMPMAX","ACTIMING","FAN_ZERO_RPM_CONTROL","AUTOUVENGINE","AUTOOCENGINE","AUTOOCMEMORY" };
        /// <summary>
        /// 13 names, matching DcModeMaxFreq's 13 entries, while psc.max and psc.min have 16 entries
        /// each.
        /// </summary>
        static readonly string[] Clk = { "GFXCLK","SOCCLK","UCLK","FCLK","DCLK_0","VCLK_0","DCLK_1","VCLK_1","DCEFCLK","DISPCLK","PIXCLK","PHYCLK","DTBCLK" };
        /// <summary>
        /// PPT, TDC and TEMP hold 4, 2 and 10 names. These are the element counts of the
        /// SocketPowerLimit fields, the TdcLimit fields, and TemperatureLimit and FanGain.
        /// </summary>
        static readonly string[] PPT = { "PPT0","PPT1","PPT2","PPT3" };
        static readonly string[] TDC = { "GFX","SOC" };
        static readonly string[] TEMP = { "EDGE","HOTSPOT","MEM","VR_GFX","VR_MEM0","VR_MEM1","VR_SOC","LIQUID0","LIQUID1","PLX" };
    }
}
