/*
 * Turns raw firmware field labels into plain-language descriptions for the Advanced list. A static
 * constructor fills an ordered list of regex rules through R, each with a group, a name template,
 * two explanations, a risk level and an AI flag. For walks that list and builds a FieldDoc from
 * the first rule whose pattern matches the whole label. It fills the name template from the
 * label's trailing index, from the pattern's first capture group or from the label's own words. A
 * label that no rule matches still gets a FieldDoc, filed as Internal and marked Don't touch.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Calnetro
{
    // What each firmware field does, in plain words (for people who don't know tables).
    public class FieldDoc
    {
        public string Name;        // short readable name
        public string Group;       // where it appears in the Advanced list
        public string What;        // what it does
        public string Why;         // what you get by changing it / what happens if wrong
        /// <summary>
        /// For stores the label exactly as it was passed, with any smc., od. or psc. prefix and any
        /// index, so Raw can differ from Name.
        /// </summary>
        public string Raw;         // the firmware field name
        public Risk Risk;
        public bool AI;            // affects max clocks or memory speed
    }

    public static class FieldDocs
    {
        /// <summary>
        /// Every rule below files its field under one of these names, and For's fallback uses
        /// "Internal", so a label always lands in one of these ten groups.
        /// </summary>
        public static readonly string[] Groups = new string[] {
            "Clocks", "Power", "Voltage", "Temperature", "Memory",
            "Driver limits", "PCIe", "Fans", "Display & video", "Internal"
        };

        /// <summary>
        /// One entry of the lookup table. Name may hold the placeholders {e}, {n} or {f}, which For
        /// fills in for each label.
        /// </summary>
        class Rule
        {
            public Regex Re;
            public string Group, Name, What, Why;
            public Risk Risk;
            public bool AI;
        }
        /// <summary>
        /// Order is priority: For stops at the first match, so a specific pattern must be added
        /// before any broader one that would also match the same label.
        /// </summary>
        static readonly List<Rule> Rules = new List<Rule>();

        /// <summary>
        /// Wraps the pattern so it must match the whole label. It allows an optional smc., od. or
        /// psc. prefix in front and one optional [index] at the end. The alternation sits in its
        /// own group so both anchors apply to every alternative, and matching ignores case. For
        /// example, "FreqTableGfx\\[\\w+\\]" accepts both "smc.FreqTableGfx[3]" and
        /// "freqtablegfx[3]". Every group added here is non-capturing, so group 1 of the result is
        /// the pattern's own first capture group, which For reads for {n}.
        /// </summary>
        static void R(string pattern, string group, string name, string what, string why, Risk risk, bool ai = false)
        {
            Rules.Add(new Rule
            {
                Re = new Regex("^(?:smc\\.|od\\.|psc\\.)?(?:" + pattern + ")(?:\\[\\w+\\])?$", RegexOptions.IgnoreCase),
                Group = group, Name = name, What = what, Why = why, Risk = risk, AI = ai
            });
        }

        /// <summary>
        /// Readable names for sensor codes that appear as a label's index, such as
        /// TemperatureLimit[HOTSPOT]. Lookup ignores case.
        /// </summary>
        static readonly Dictionary<string, string> Sensor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"EDGE","GPU edge"}, {"HOTSPOT","GPU hotspot"}, {"MEM","memory"},
            {"VR_GFX","core voltage regulator"}, {"VR_MEM0","memory voltage regulator 1"},
            {"VR_MEM1","memory voltage regulator 2"}, {"VR_SOC","SOC voltage regulator"},
            {"LIQUID0","liquid loop 1"}, {"LIQUID1","liquid loop 2"}, {"PLX","PCIe switch chip"}
        };

        /// <summary>
        /// Renders a label's index for {e}. A known sensor code becomes its readable name. A number
        /// is reparsed, so "03" prints as "3". Anything else only has its underscores turned into
        /// spaces, so "FOO_BAR" becomes "FOO BAR". A null index, as on labels without brackets,
        /// gives an empty string, which For's Trim then removes from the end of the name.
        /// </summary>
        static string Pretty(string e)
        {
            if (e == null) return string.Empty;
            string s;
            if (Sensor.TryGetValue(e, out s)) return s;
            int n;
            if (int.TryParse(e, out n)) return n.ToString();   // P-state index
            return e.Replace('_', ' ');
        }

        /// <summary>
        /// Runs once, before Rules is first used, and the order of the R calls is the matching
        /// order. The first rule's lookahead keeps LowestUclkReservedForUlv out of the filler
        /// group, with or without the smc. prefix, even though the name contains "Reserved", so
        /// that label reaches the memory setup rule further down.
        /// </summary>
        static FieldDocs()
        {
            // ---------- internal plumbing (never change) ----------
            R("(?!(?:smc\\.)?LowestUclk).*(Padding|padding|Reserve|reserve|Reserved|Spare|spare|Pad)[\\w]*(\\[\\w+\\])?",
              "Internal", "Unused filler", "Empty bytes that keep the table lined up in memory. The card ignores them.",
              "There is no reason to change these.", Risk.DontTouch);

            // The \\w+\\.revision and \\w+\\.count parts accept any parent name, so layout
            // metadata inside any structure lands here.
            R("header\\..*|table_revision|table_size|TableRevision|TableSize|format_id|FormatID|golden_\\w+|Golden\\w+|Version|platform_caps|PlatformCaps|thermal_controller_type|\\w+(Table|Array|Controller)Offset|\\w+\\.revision|\\w+\\.count|od\\.feature_count|od\\.setting_count|feature_count|setting_count|PowerTune\\.RevId",
              "Internal", "Table bookkeeping", "Tells the driver how this table is laid out (sizes, versions and where each part starts).",
              "Changing it makes the driver read everything else from the wrong place. Never edit.", Risk.DontTouch);

            // ---------- power (the main speed knob) ----------
            R("SocketPowerLimitAc\\[(PPT0|0)\\]|PowerTune\\.SocketPowerLimit",
              "Power", "Board power limit", "The most power the whole card may draw under load, in watts. When the card reaches it, clocks drop.",
              "Raise it so the card can hold higher clocks for longer. This speeds up prompt processing and training, which are compute-heavy. More power means more heat.",
              Risk.Careful, true);

            // Only slot 0 of the DC array matches here. Other DC slots fall to the spare-slot rule
            // next.
            R("SocketPowerLimitDc\\[(PPT0|0)\\]",
              "Power", "Board power limit (DC mode)", "The same power limit, used when the system says it runs on DC power. Desktops and servers use the AC limit above.",
              "Keep it equal to the AC limit. The Power slider changes both together.", Risk.Careful);

            // Slots 1 to 3 of both arrays, written either PPT1 to PPT3 or 1 to 3, since slot 0 is
            // taken above. {e} comes from the bracket, so "SocketPowerLimitDc[PPT2]" is named
            // "Extra power limit PPT2".
            R("SocketPowerLimit(Ac|Dc)\\[(PPT[123]|[123])\\]",
              "Power", "Extra power limit {e}", "Spare power-limit slots. On these boards they are 0, which means not used.",
              "Leave at 0.", Risk.DontTouch);

            // Tau arrays need their own rule because the limit rules above require the bracket
            // right after Ac or Dc.
            R("SocketPowerLimit(Ac|Dc)Tau\\[\\w+\\]",
              "Power", "Power limit timing {e}", "How long (in milliseconds) the card may briefly go over a power limit before it must come back down.",
              "Leave as is. Longer windows let the card spike harder, which stresses the power delivery.", Risk.DontTouch);

            // Accepts both the indexed array form and the separate-field or PowerTune form of the
            // same limit, so tables with either layout get one description.
            R("TdcLimit\\[(GFX|0)\\]|TdcLimitGfx|PowerTune\\.TdcLimit",
              "Power", "Core current limit (TDC)", "The most current, in amps, the GPU core's power stage may deliver for a sustained time.",
              "Raise it together with the power limit, or the card hits this limit first and slows down.", Risk.Careful, true);

            R("TdcLimit\\[(SOC|1)\\]|TdcLimitSoc",
              "Power", "SOC current limit", "The most current, in amps, for the SOC rail, which feeds the memory controller, Infinity Fabric and cache.",
              "Raise it a little only if memory or fabric overclocks stop scaling.", Risk.Careful, true);

            R("TdcLimit\\w*Tau(\\[\\w+\\])?",
              "Power", "Current limit timing {e}", "How quickly the current limit reacts (milliseconds).", "Leave as is.", Risk.DontTouch);

            // {f} turns the label into words. With PowerTune. removed and camel case split,
            // "PowerTune.BatteryPowerLimit" is named "Other power limit: Battery Power Limit".
            R("PowerTune\\.(BatteryPowerLimit|SmallPowerLimit)|small_power_limit\\d|boost_power_limit|od_turbo_power_limit|od_power_save_power_limit|PpmPowerLimit",
              "Power", "Other power limit: {f}", "A power limit used only in special modes (battery, small form factor, boost or power-save profiles).",
              "Leave as is. The Power slider handles the limit that matters.", Risk.Careful);

            R("PowerTune\\.EdcLimit",
              "Power", "Peak current limit (EDC)", "The short-burst current limit, in amps, for very fast load spikes.",
              "Leave as is unless the card crashes the instant a heavy load starts.", Risk.Careful);

            R("TotalBoardPower|TotalPowerConfig",
              "Power", "Board power (reporting)", "The board power the firmware reports to tools. It does not limit anything by itself.",
              "No need to change it.", Risk.Safe);

            // Placed before the general od.(max|min) rule below, so the power-percentage bounds
            // keep this description instead of the generic range text.
            R("PowerControlLimit|od\\.(max|min)\\[POWERPERCENTAGE\\]",
              "Driver limits", "Driver power slider range", "How far AMD's own tuning page may move its power slider, in percent.",
              "Only matters if you tune with AMD Software. On V620 firmware that page is switched off.", Risk.Safe);

            R("FitLimit|ThrottlerControlMask|FwDStateMask|FeaturesToRun\\[\\w+\\]|PccThreshold\\w+|ApccPlusResidencyLimit|DebugOverrides|BtcConfig",
              "Internal", "Power-management switches", "Bit masks that turn the card's own power-management features and throttlers on or off.",
              "Wrong bits can stop the card from throttling when it overheats, or stop it from starting. Never edit.", Risk.DontTouch);

            // ---------- clocks ----------
            R("FreqTableGfx\\[\\w+\\]", "Clocks", "GPU clock level {e}", "One of the core clock steps (MHz) the GPU moves between. The highest non-zero level is the clock ceiling.",
              "The GPU clock slider edits the top level. Edit others only to change idle or low-load clocks.", Risk.Careful, true);

            // The label's trailing index fills {e}, so FreqTableUclk[3] is named "Memory clock
            // level 3".
            R("FreqTableUclk\\[\\w+\\]", "Memory", "Memory clock level {e}", "One of the memory clock steps. On GDDR6 cards AMD's tools show double this number (1000 here = 2000 MHz).",
              "Token generation in LLMs waits on memory speed, so the top level is the biggest lever for tokens per second. Raise it in small steps.",
              Risk.Careful, true);

            R("FreqTableFclk\\[\\w+\\]", "Clocks", "Infinity Fabric clock level {e}",
              "Clock steps for the Infinity Fabric, which links the GPU to its 128 MB Infinity Cache and memory controllers.",
              "Raising the top level can help memory-bound work. It's untested on these cards, so go up 20-50 MHz at a time.", Risk.Careful, true);

            R("FreqTableSocclk\\[\\w+\\]", "Clocks", "SOC clock level {e}", "Clock steps for the SOC: memory controller, display engine and other uncore parts.",
              "Usually left alone. Raising it rarely helps and adds heat.", Risk.Careful);

            R("FreqTable(Vclk|Dclk)\\[\\w+\\]", "Display & video", "Video engine clock level {e}", "Clock steps for the hardware video encoder/decoder.",
              "No effect on AI work. Leave as is.", Risk.Safe);

            R("FreqTable(Dcefclk|Dispclk|Pixclk|Phyclk|Dtbclk)\\[\\w+\\]", "Display & video", "Display clock level {e}",
              "Clock steps for the display engine and outputs. V620 firmware has no display outputs, so these do nothing there.",
              "No effect on AI work. Leave as is.", Risk.Safe);

            R("DcModeMaxFreq\\[\\w+\\]", "Clocks", "DC-mode clock cap {e}", "Highest clock allowed for this domain when the system reports DC power. Desktops and servers run in AC mode.",
              "Leave as is.", Risk.Safe);

            R("GamingClk\\[\\w+\\]", "Clocks", "Rated game clock {e}", "The clock AMD advertises (for example 2200 MHz on the V620). Reporting only, it doesn't limit anything.",
              "No need to change it.", Risk.Safe);

            // The lookaheads (?!Pstates) and (?!GfxOffVoltage) keep UclkDpmPstates and
            // DcsGfxOffVoltage out of this broad rule. Those labels then reach the memory setup
            // and minimum voltage rules that name them.
            R("GfxclkF(idle|init|gfxoffEntry)|GfxclkFopt|GfxclkDsMaxFreq|GfxclkSlewRate|GfxclkFreqHighTempLimit|SmnclkDpmFreq\\[\\w+\\]|Mp0clkFreq\\[\\w+\\]|LclkFreq\\[\\w+\\]|FclkBoostFreq|UclkDpm(?!Pstates)\\w+|GfxDcs\\w+|Dcs(?!GfxOffVoltage)\\w+|GfxGpo\\w+|GfxclkSource",
              "Clocks", "Special-purpose clock", "A clock used in one specific state: idle, power-on, low-power sleep or internal housekeeping.",
              "Leave as is. These don't set your top speed.", Risk.Careful);

            // R first tries its optional prefix and then drops it, so a label that starts with
            // psc. still matches this pattern, which spells psc. itself.
            R("psc\\.max\\[\\w+\\]", "Driver limits", "Power-saving cap: {e}",
              "Highest clock this domain may use in the driver's power-saving profiles.",
              "Only change it if a raised clock seems capped in power-saving mode.", Risk.Careful);

            R("psc\\.min\\[\\w+\\]", "Driver limits", "Power-saving floor: {e}", "Lowest clock this domain uses in the driver's power-saving profiles.", "Leave as is.", Risk.Safe);

            // ---------- driver tuning range (hidden on this firmware) ----------
            R("od\\.max\\[GFXCLKFMAX\\]|MaxODEngineClock", "Driver limits", "Driver tuning: GPU clock ceiling",
              "The highest GPU clock AMD's own tuning page (and Linux overdrive) will allow.",
              "The GPU clock slider raises it automatically when needed.", Risk.Safe, true);

            R("od\\.max\\[UCLKFMAX\\]|MaxODMemoryClock", "Driver limits", "Driver tuning: memory clock ceiling",
              "The highest memory clock AMD's tuning page (and Linux overdrive) will allow.",
              "The memory slider raises it automatically when needed.", Risk.Safe, true);

            R("od\\.(max|min)\\[\\w+\\]", "Driver limits", "Driver tuning range: {e}",
              "Upper or lower bound for one setting on AMD's own tuning page (and Linux overdrive).",
              "Only matters if you tune with AMD Software or Linux overdrive.", Risk.Safe);

            R("od\\.cap\\[\\w+\\]", "Driver limits", "Driver tuning feature: {e}",
              "1 = this control shows up on AMD's tuning page, 0 = hidden. V620 firmware ships with all of them at 0.",
              "Turning one on may expose that control in AMD Software. Untested on V620 drivers.", Risk.Careful);

            R("od\\.pm_setting\\[\\w+\\]", "Internal", "Power-mode preset value", "Values for AMD's built-in power-mode presets.", "Leave as is.", Risk.DontTouch);

            // ---------- voltage ----------
            R("MaxVoltageGfx|HardLimit\\[\\d+\\]\\.VddcLimit", "Voltage", "Core voltage ceiling",
              "The most voltage the GPU core may ever get, in millivolts. The card's own voltage curve stays below it.",
              "A higher ceiling lets the card reach higher clocks. Heat rises quickly, so raise it in 25 mV steps.", Risk.Careful, true);

            R("MaxVoltageSoc", "Voltage", "SOC voltage ceiling", "The most voltage for the SOC rail (memory controller, fabric, cache).",
              "Raise only for fabric or memory overclocks, in small steps.", Risk.Careful);

            R("MinVoltage(Gfx|Soc)|MinVoltageUlv\\w+|UlvVoltageOffset\\w*|SocLIVmin|VDD\\w+_Vmin_\\w+|VDD\\w+_TVmin\\w*|DcsGfxOffVoltage",
              "Voltage", "Minimum or idle voltage", "The lowest voltage used at idle or low load.",
              "Too low can crash the card at idle. Leave as is.", Risk.DontTouch);

            // Matches only the plain Vddc[n] array. HardLimit[n].VddcLimit is taken by the core
            // voltage ceiling rule above, because every pattern is anchored at both ends.
            R("Vddc\\[\\d+\\]", "Voltage", "Voltage table entry {e}", "One voltage step (mV) that the GPU clock states point to.",
              "The voltage slider edits the entry used by the top state.", Risk.Careful, true);

            R("MemVddciVoltage\\[\\w+\\]|MemMvddVoltage\\[\\w+\\]|HardLimit\\[\\d+\\]\\.Vdd(ci|Mem)Limit|XgmiSocVoltage\\[\\w+\\]|Mp0DpmVoltage\\[\\w+\\]|SmnclkDpmVoltage\\[\\w+\\]",
              "Memory", "Memory or I/O voltage", "Voltage for the memory chips or their I/O.",
              "Wrong values can damage memory chips. Never edit.", Risk.DontTouch);

            R("LoadLineResistance\\w*|GfxLoadlineResistance|SocLoadlineResistance|RenesesLoadLineEnabled|PerPartDroop\\w*|PiecewiseLinear\\w*|qAvfsGb|dBtc\\w+|qAgingGb|qStaticVoltageOffset|PowerTune\\.LoadLineResistance|DcBtc\\w+(\\[\\w+\\])?|DcTol\\[\\w+\\]|OverrideAvfsGb\\[\\w+\\]|dBtcGbGfxDfllModelSelect|VcBtc\\w+|MaxVoltageStep\\w+|ReservedEquation|DpmDescriptor",
              "Internal", "Voltage curve calibration", "Factory calibration for how voltage tracks clock speed, temperature and chip aging.",
              "Editing this can make the card unstable at stock settings. Never edit.", Risk.DontTouch);

            // ---------- temperature ----------
            R("TemperatureLimit\\[\\w+\\]", "Temperature", "Throttle temperature: {e}",
              "When this sensor reaches this temperature (°C), the card slows down to protect itself.",
              "Raising it lets a hot card keep its clocks, but the heat damage is real. Better cooling is the safer fix.", Risk.Careful, true);

            // Same text as the indexed rule above, for tables that keep one field per sensor.
            // These names carry no bracket, so there is no {e}.
            R("Tedge\\w*Limit|Thotspot\\w*Limit|Tmem\\w*Limit|Tvr_\\w+Limit|Tliquid\\d\\w*Limit|Tplx\\w*Limit|PowerTune\\.TemperatureLimit\\w+",
              "Temperature", "Throttle temperature", "When this sensor reaches this temperature (°C), the card slows down to protect itself.",
              "Raising it lets a hot card keep its clocks, but the heat damage is real. Better cooling is the safer fix.", Risk.Careful, true);

            R("software_shutdown_temp|PowerTune\\.SoftwareShutdownTemp",
              "Temperature", "Emergency shutdown temperature", "If the card gets this hot (°C), it shuts down to save itself.", "Never raise it.", Risk.DontTouch);

            R("PpmTemperatureThreshold|EnableTdpm|TdpmHighHystTemperature|TdpmLowHystTemperature|VDD\\w+_TVminHystersis",
              "Temperature", "Temperature behavior setting", "Fine-tuning of when temperature-based power management kicks in.",
              "Leave as is.", Risk.DontTouch);

            // ---------- fans ----------
            R("Fan\\w+(\\[\\w+\\])?|FuzzyFan\\w+|MGpuFanBoostLimitRpm", "Fans", "Fan control: {f}",
              "Settings for a fan connected to the card's own fan header. Passive cards (V620, V520, V320) have no fan, so these do nothing there.",
              "Only useful on cards with their own fan (for example a W6800).", Risk.Careful);

            // ---------- PCIe ----------
            R("PcieGenSpeed\\[\\w+\\]", "PCIe", "PCIe speed for level {e}", "PCIe generation per power level: 0 = Gen 1, 1 = Gen 2, 2 = Gen 3, 3 = Gen 4.",
              "Leave as is. If multi-card model splitting is slow, check your risers run at Gen 4 instead.", Risk.Careful);

            R("PcieLaneCount\\[\\w+\\]", "PCIe", "PCIe lanes for level {e}", "Lane count per power level: 1 = x1, 2 = x2, 3 = x4, 4 = x8, 5 = x12, 6 = x16.",
              "Leave as is.", Risk.Careful);

            // ---------- memory internals ----------
            R("MemoryType|DramBitWidth|MemoryChannels|MemoryChannelEnabled|FreqTableUclkDiv\\[\\w+\\]|UclkSpread\\w*(\\[\\w+\\])?|LowestUclkReservedForUlv|HsrEnabled|VddqOffEnabled|MvddRatio|UclkDpmPstates\\[\\w+\\]",
              "Memory", "Memory setup", "Describes the memory chips and how the controller drives them.", "Hardware description. Never edit.", Risk.DontTouch);

            // ---------- power-state tables that define the top clocks ----------
            R("MclkDep\\[(\\d+)\\]\\.Clk", "Memory", "Memory clock state {n}", "Clock (MHz) of one memory power state. The highest is your memory speed.",
              "The memory slider edits the top state.", Risk.Careful, true);

            // {n} comes from the (\\d+) capture because the label ends in .Clk, so For's index
            // split finds no trailing bracket. "GfxDep[7].Clk" has a null index but state number
            // 7, which gives "GPU clock state 7".
            R("GfxDep\\[(\\d+)\\]\\.Clk", "Clocks", "GPU clock state {n}", "Clock (MHz) of one GPU power state (P-state). The highest is your boost clock.",
              "The GPU clock slider edits the top state.", Risk.Careful, true);

            R("(GfxDep|MclkDep)\\[\\d+\\]\\.VddInd", "Voltage", "Voltage step used by this state",
              "Points this clock state at an entry in the voltage table.", "Leave as is.", Risk.DontTouch);

            R("HardLimit\\[\\d+\\]\\.(Gfxclk|Mclk|Socclk)Limit", "Driver limits", "Absolute clock limit", "The hard ceiling the driver will never go above for this clock.",
              "Robjørn raises it automatically when a slider needs it.", Risk.Careful, true);

            // ---------- other hardware description ----------
            R("I2cControllers|GfxPowerStagesGpio|Gpio\\w*(\\[\\w+\\])?|Led\\w*(\\[\\w+\\])?|Vdd\\w+VrMapping|\\w+UlvPhaseSheddingMask|\\w+MaxCurrent|\\w+Offset|ExternalSensorPresent|FchUsbPdSlaveAddr|I2cSpare|CustomerVariant|SkuReserved\\[\\w+\\]|BoardReserved\\[\\w+\\]|MmHubPadding\\[\\w+\\]|SsFmin\\[\\w+\\]|FlopsPerByteTable\\[\\w+\\]|GceaLinkMgrIdleThreshold|Ulv\\w+|Xgmi\\w+(\\[\\w+\\])?|PllGfxclkSpread\\w+|DfllGfxclkSpread\\w+|FclkSpread\\w+|SoclkSpread\\w+|SocclkSpread\\w+|VoltageModes\\[\\w+\\]|GfxclkSlewRate|UlvGfxclkBypass",
              "Internal", "Board wiring and calibration", "Describes how this board is wired (sensors, voltage regulators, LEDs, I2C) or holds factory tuning data.",
              "Matches the physical board. Never edit.", Risk.DontTouch);
        }

        /// <summary>
        /// Builds the description for one label. The lazy base plus one optional final [..] means
        /// only the last bracket counts as the index. So "TemperatureLimit[HOTSPOT]" splits into
        /// "TemperatureLimit" and "HOTSPOT", while "HardLimit[0].VddcLimit" has no index at all.
        /// Rules are tried in list order and the first full match wins.
        /// </summary>
        public static FieldDoc For(string label)
        {
            // split "Xxx[9]" into base + index
            Match m = Regex.Match(label, @"^(.*?)(?:\[(\w+)\])?$");
            string idx = m.Groups[2].Success ? m.Groups[2].Value : null;
            string baseName = m.Groups[1].Value;
            foreach (var r in Rules)
            {
                Match mm = r.Re.Match(label);
                if (!mm.Success) continue;
                // Group 1 is the pattern's first capturing group. A rule without one gives an
                // empty string, as does a capture that took no part in the match.
                string stateNo = mm.Groups.Count > 1 && mm.Groups[1].Success ? mm.Groups[1].Value : string.Empty;
                string fn = Regex.Replace(baseName, "^(smc|od|psc)\\.", string.Empty);
                // Wording for {f}. After the prefix goes, a leading Fan, FuzzyFan, MGpuFan or
                // PowerTune. is cut. A space is then put between a lowercase letter or digit and
                // the next capital, and underscores become spaces. "MGpuFanBoostLimitRpm" becomes
                // "Boost Limit Rpm".
                string sensName = Regex.Replace(Regex.Replace(fn, @"^(Fuzzy)?Fan|^MGpuFan|^PowerTune\.", string.Empty), "([a-z0-9])([A-Z])", "$1 $2").Replace('_', ' ');
                // Each placeholder is replaced even when the template lacks it. Trim drops the
                // space left by an empty {e}, so "Extra power limit {e}" with no index becomes
                // "Extra power limit".
                string name = r.Name.Replace("{e}", Pretty(idx)).Replace("{n}", stateNo).Replace("{f}", sensName).Trim();
                return new FieldDoc { Name = name, Group = r.Group, What = r.What, Why = r.Why, Risk = r.Risk, AI = r.AI, Raw = label };
            }
            // A label with no matching rule stays visible under its unprefixed name but is marked
            // Don't touch, and its AI flag stays false.
            return new FieldDoc {
                Name = Regex.Replace(label, @"^(smc|od|psc)\.", string.Empty),
                Group = "Internal", Raw = label, Risk = Risk.DontTouch,
                What = "A raw firmware value without a description yet.",
                Why = "Leave as is unless you know exactly what it does."
            };
        }

        public static string RiskText(Risk r)
        {
            // Any value other than Safe or Careful reads as "Don't touch".
            return r == Risk.Safe ? "Safe" : r == Risk.Careful ? "Careful" : "Don't touch";
        }
    }
}
