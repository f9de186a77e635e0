/*
 * Builds firmware byte images in memory for tests, writing each value through the same Family
 * layouts the program reads them with. Sized and Laid lay a Table over a buffer, Set turns a named
 * value into scaled raw data, and the three table builders fill stock values for each family. Rom
 * wraps a table in a minimal option-ROM image, and Write saves any image into a fresh temporary
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Calnetro.Tests
{
    /// <summary>Builds test firmware in memory: stock values go in through the project's own layout.</summary>
    static class Firmware
    {
        /// <summary>
        /// Resolve turns a key such as "smc.TdcLimit[GFX]" into a field and an element index; the
        /// value is multiplied by the field's Scale and rounded, with ties going to even, so with a
        /// Scale of 10 the value 2600 is stored as 26000.
        /// </summary>
        public static void Set(Table t, string key, double v)
        {
            Field f; int i;
            t.Resolve(key, out f, out i);
            t.SetRaw(f, i, (long)Math.Round(v * f.Scale));
        }

        /// <summary>
        /// The layout is built from the buffer's contents, so d must already carry its header bytes
        /// when this is called.
        /// </summary>
        static Table Laid(Family fam, byte[] d)
        {
            var t = new Table { Data = d, Fam = fam };
            fam.Build(t);
            return t;
        }

        /// <summary>A table as long as its family lays out, its size fields set.</summary>
        static Table Sized(Family fam, int revision, int driver)
        {
            // The oversized probe gives the first layout room whatever length the family needs;
            // only the revision and the 16-bit driver size are written before layout.
            byte[] probe = new byte[8192];
            probe[2] = (byte)revision;
            BitConverter.GetBytes((ushort)driver).CopyTo(probe, 5);
            // The length is the end of the furthest-reaching field; a family with no fields makes
            // Max throw.
            int len = Laid(fam, probe).Fields.Max(f => f.Offset + f.Size);
            byte[] d = new byte[len];
            // Only the eight header bytes carry over, and the real length then goes into the first
            // two bytes; the second layout binds the fields to this final buffer instead of the
            // probe.
            Array.Copy(probe, d, 8);
            BitConverter.GetBytes((ushort)len).CopyTo(d, 0);
            return Laid(fam, d);
        }

        public static byte[] Navi21Table()
        {
            Table t = Sized(new Navi21(), 15, Navi21.DriverSize);
            Set(t, "od.setting_count", 18);
            Set(t, "od.max[GFXCLKFMAX]", 2600);
            Set(t, "od.max[UCLKFMAX]", 1000);
            Set(t, "od.max[POWERPERCENTAGE]", 15);
            Set(t, "smc.SocketPowerLimitAc[PPT0]", 250);
            Set(t, "smc.SocketPowerLimitDc[PPT0]", 300);
            Set(t, "smc.TdcLimit[GFX]", 300);
            Set(t, "smc.TdcLimit[SOC]", 55);
            Set(t, "smc.TemperatureLimit[HOTSPOT]", 100);
            Set(t, "smc.TemperatureLimit[MEM]", 95);
            Set(t, "smc.MaxVoltageGfx", 1100);
            Set(t, "smc.MaxVoltageSoc", 1100);
            Set(t, "smc.FreqTableGfx[0]", 500);
            Set(t, "smc.FreqTableGfx[1]", 2571);
            Set(t, "smc.FreqTableUclk[0]", 97);
            Set(t, "smc.FreqTableUclk[1]", 500);
            Set(t, "smc.FreqTableUclk[2]", 875);
            Set(t, "smc.FreqTableUclk[3]", 1000);
            return t.Data;
        }

        public static byte[] Navi12Table()
        {
            Table t = Sized(new Navi1x(), 12, Navi1x.DriverSize);
            Set(t, "smc.MemoryType", 1);
            Set(t, "od.max[GFXCLKFMAX]", 1700);
            Set(t, "od.max[UCLKFMAX]", 1000);
            Set(t, "smc.SocketPowerLimitAc[PPT0]", 225);
            Set(t, "smc.SocketPowerLimitDc[PPT0]", 225);
            Set(t, "smc.TdcLimitGfx", 200);
            Set(t, "smc.TdcLimitSoc", 40);
            Set(t, "smc.ThotspotLimit", 100);
            Set(t, "smc.TmemLimit", 95);
            Set(t, "smc.MaxVoltageGfx", 1050);
            Set(t, "smc.MaxVoltageSoc", 1050);
            Set(t, "smc.FreqTableGfx[0]", 300);
            Set(t, "smc.FreqTableGfx[1]", 1600);
            Set(t, "smc.FreqTableUclk[0]", 500);
            Set(t, "smc.FreqTableUclk[1]", 1000);
            return t.Data;
        }

        /// <summary>Header first; its offsets then place the sub-tables, which a second layout reads.</summary>
        public static byte[] Vega10Table()
        {
            // The first layout can place only header fields, because the sub-table offsets are
            // still zero.
            byte[] d = new byte[280];
            d[2] = 8;
            BitConverter.GetBytes((ushort)d.Length).CopyTo(d, 0);
            Table h = Laid(new Vega10(), d);
            Set(h, "GfxclkDependencyTableOffset", 100);
            Set(h, "MclkDependencyTableOffset", 180);
            Set(h, "VddcLookupTableOffset", 210);
            Set(h, "PowerTuneTableOffset", 230);
            Set(h, "HardLimitTableOffset", 260);
            Set(h, "MaxODEngineClock", 1100);
            Set(h, "MaxODMemoryClock", 1000);
            Set(h, "PowerControlLimit", 20);
            // The byte after each sub-table offset is its entry count: 8 clock entries at 100, 3
            // memory-clock entries at 180, 8 voltages at 210 and one hard-limit row at 260. These
            // must be set before the second layout, which the indexed keys below rely on.
            d[101] = 8; d[181] = 3; d[211] = 8; d[261] = 1;
            Table t = Laid(new Vega10(), d);
            for (int i = 0; i < 8; i++)
            {
                // Clocks rise by 21 from 852, so entry 7 would be 999 until it is overwritten with
                // 1000 below; voltages run from 800 to 1080 in steps of 40.
                Set(t, "GfxDep[" + i + "].Clk", 852 + i * 21);
                Set(t, "GfxDep[" + i + "].VddInd", i);
                Set(t, "Vddc[" + i + "]", 800 + i * 40);
            }
            Set(t, "GfxDep[7].Clk", 1000);
            Set(t, "MclkDep[0].Clk", 167);
            Set(t, "MclkDep[1].Clk", 500);
            Set(t, "MclkDep[2].Clk", 945);
            Set(t, "PowerTune.SocketPowerLimit", 230);
            Set(t, "PowerTune.TdcLimit", 200);
            Set(t, "PowerTune.TemperatureLimitHotSpot", 105);
            Set(t, "PowerTune.TemperatureLimitHBM", 95);
            Set(t, "HardLimit[0].GfxclkLimit", 1100);
            Set(t, "HardLimit[0].MclkLimit", 1000);
            Set(t, "HardLimit[0].VddcLimit", 1100);
            return d;
        }

        /// <summary>
        /// A VBIOS image: 0x55AA, a PCIR block (vendor, device), the part number, an ATOM header
        /// whose master data table has the table in slot 15.
        /// </summary>
        public static byte[] Rom(byte[] table, int device = 0x73A1)
        {
            // Pads the table up to the next multiple of 512: a 1000-byte table gives 1024 + 1000 +
            // 24 = 2048, and a table that is already a multiple still gets a full extra 512 bytes.
            byte[] d = new byte[0x400 + table.Length + 0x200 - table.Length % 0x200];
            d[0] = 0x55; d[1] = 0xAA;
            // 0x18 points to the PCI data structure at 0x80, which holds the ids, the length in
            // 512-byte units at 0x90 and, at 0x95, an indicator byte with its last-image bit set.
            W(d, 0x18, 0x80);
            Encoding.ASCII.GetBytes("PCIR").CopyTo(d, 0x80);
            W(d, 0x84, 0x1002); W(d, 0x86, device);
            W(d, 0x90, d.Length / 512);
            d[0x95] = 0x80;
            Encoding.ASCII.GetBytes("113-D6030500-100").CopyTo(d, 0xA0);
            // 0x48 points to the ATOM header, whose word at offset 32 points to the master data
            // table; its slots follow a 4-byte header, so slot 15 is at 4 + 15 × 2 = 34.
            W(d, 0x48, 0x100);
            Encoding.ASCII.GetBytes("ATOM").CopyTo(d, 0x104);
            W(d, 0x100 + 32, 0x200);
            W(d, 0x200 + 4 + 30, 0x400);
            table.CopyTo(d, 0x400);
            return d;
        }

        /// <summary>
        /// Writes the low 16 bits of v in machine byte order.
        /// </summary>
        static void W(byte[] d, int o, int v) { BitConverter.GetBytes((ushort)v).CopyTo(d, o); }

        public static string Write(byte[] data, string name)
        {
            // Each call gets its own GUID-named folder, so same-named images from different tests
            // stay apart.
            string dir = Path.Combine(Path.GetTempPath(), "calnetro_tests_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, name);
            File.WriteAllBytes(p, data);
            return p;
        }

        public static string Navi21Rom() { return Write(Rom(Navi21Table()), "v620.rom"); }
    }
}
