/*
 * Reads a video BIOS dump or a bare PowerPlay table from disk and turns it into a LoadedRom
 * holding the stock Table, identifiers and firmware facts. Load decides which kind of input it
 * has. For a full image it locates the ATOM image with FindImage, follows the ATOM header to the
 * master data table and copies out the PowerPlay table, then lets ReadFacts probe optional
 * sub-tables and the chained PCI images. Family.Detect picks the table format, and that family's
 * Build fills the Table before CardName and Spec are settled. Compat compares the table hash
 * against a list of known dumps and turns the Table's problem list into a status line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Calnetro
{
    /// <summary>A loaded BIOS image or standalone PowerPlay table, tuned.</summary>
    public class LoadedRom
    {
        public string Path;
        public string FileName;
        public string Kind;              // rom | pp_table
        public string BiosPart;
        public int Device = 0;           // PCIe device ID, 0 if the image has none
        public int Vendor = 0x1002;
        /// <summary>
        /// Byte offset of the PowerPlay table inside the image file; it stays -1 when a bare table
        /// was loaded.
        /// </summary>
        public int PpOffset = -1;
        public string CardName;          // best guess at the SKU
        public List<int> AlsoDevices = new List<int>();
        /// <summary>
        /// Lowercase hex SHA-256 of the whole file as read, in the form Rom.Sha256 returns.
        /// </summary>
        public string FileSha;
        public string TableSha;          // SHA of the PP table itself
        /// <summary>
        /// Table built from the copied PowerPlay bytes by the detected family's Build;
        /// Compat.Status reads its Problems list.
        /// </summary>
        public Table Stock;
        public CardSpec Spec;
        public string MemType;           // GDDR6 / GDDR5 / HBM2
        public bool? EccCapable;         // firmware supports memory ECC at all
        public bool? EccDefaultOn;       // firmware ships with ECC enabled (costs 1/16 of VRAM)
        public int SE, SA, CuPerSA, CuTotal; // GFX config: shader engines, shader arrays/SE, CUs/SA
        public bool? HasGop;             // image carries a UEFI (GOP) driver - boot screen works
        public bool? DynBootCfg;         // "dynamic boot configuration"
        public int DisplayPaths = -1;    // display paths in the display object table; 0 = headless firmware

        /// <summary>Plain-English firmware facts, for a buyer checking this is the card they think it is.</summary>
        public List<string> FactLines()
        {
            // Each fact is added only when its source was found, so a bare table file, or firmware
            // whose sub-tables were not recognised, gives a shorter or empty list.
            var f = new List<string>();
            if (MemType != null) f.Add("Memory type: " + MemType);
            // The ECC line has three outcomes: on by default (mentioning the ECC tab only when
            // DynBootCfg is true), supported but off, or neither. EccCapable is only consulted
            // when the default is off.
            if (EccDefaultOn.HasValue) f.Add(EccDefaultOn.Value
                ? "Memory ECC: ON by default. It uses 1/16 of the memory for error correction, so a 32 GB card shows about 30 GB." + ((DynBootCfg == true) ? " The card supports switching it: see the Memory ECC tab." : "")
                : (EccCapable == true ? "Memory ECC: supported, OFF by default (full memory size available)." : "Memory ECC: not enabled by this firmware."));
            // CuTotal stays 0 unless ReadFacts accepted the GFX info table; for example, 4 engines
            // x 2 arrays x 10 CUs gives 80.
            if (CuTotal > 0) f.Add(string.Format("Compute units on the chip: {0} ({1} engines x {2} arrays x {3} CUs). How many are switched on is decided by factory fuses and firmware, not this table.", CuTotal, SE, SA, CuPerSA));
            // A value of -1 means the display object table was not read, so no line is added; 0 is
            // reported as headless.
            if (DisplayPaths >= 0) f.Add(DisplayPaths == 0 ? "Display outputs: NONE. This is headless firmware, so no monitor works on this card while it runs this firmware." : "Display outputs defined: " + DisplayPaths + ".");
            if (HasGop.HasValue) f.Add(HasGop.Value ? "UEFI boot-screen driver (GOP): yes." : "UEFI boot-screen driver (GOP): no. The card can't show a BIOS screen on UEFI systems.");
            return f;
        }
    }

    public static class Rom
    {
        /// <summary>
        /// Slot indices into the master data table's list of 16-bit offsets, resolved by the tbl
        /// helper in ReadFacts.
        /// </summary>
        const int DT_GFX_INFO = 14, DT_DISPLAY_OBJECT = 22, DT_UMC_INFO = 24;

        public static string Sha256(byte[] b)
        {
            // Hex-encodes the 32-byte digest and strips the dashes BitConverter inserts, giving 64
            // lowercase characters. KnownRom.TableSha uses the same form, so hashes compare as
            // plain strings.
            using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Load either an AMD VBIOS image or a bare PowerPlay table file.</summary>
        public static LoadedRom Load(string path)
        {
            // The whole file is held in memory, and every offset below indexes into this array.
            byte[] data = File.ReadAllBytes(path);
            var r = new LoadedRom { Path = path, FileName = System.IO.Path.GetFileName(path), FileSha = Sha256(data) };
            byte[] pp;

            // A bare table starts with its own byte-size and nothing else.
            if (data.Length > 8 && BitConverter.ToUInt16(data, 0) == data.Length && Family.Detect(data) != null)
            {
                // For a bare table, PpOffset stays -1 and ReadFacts never runs, so every fact
                // field keeps its unset value. Device stays 0 until the family fallback below.
                r.Kind = "pp_table";
                pp = data;
            }
            else
            {
                // FindImage throws when no ATOM signature is found, so input that is neither a
                // bare table nor an ATOM image stops here with a readable message.
                int img = FindImage(data);
                int ptr = img + BitConverter.ToUInt16(data, img + 0x48);     // 0x55AA + 0x48 -> ATOM header
                // The offset read here is relative to the image start, not to the file start.
                int dt = img + BitConverter.ToUInt16(data, ptr + 32);        // master data table
                // The data table's 16-bit pointers start after its 4-byte header, so byte 30 is
                // slot 15; a zero entry means the table is absent.
                int pt = BitConverter.ToUInt16(data, dt + 4 + 30);           // PowerPlayInfo
                if (pt == 0) throw new VfException("This firmware has no PowerPlay table.");
                // Table offsets are relative to the image start, so they are rebased to a file
                // offset only after the zero check.
                pt += img;
                int ppSize = BitConverter.ToUInt16(data, pt);
                // The table's first word is its own size; anything under 64 bytes, or running past
                // the end of the file, is refused before copying.
                if (ppSize < 64 || pt + ppSize > data.Length) throw new VfException("PowerPlay table size looks wrong.");
                // pp is a separate array, so the Table works on its own copy of the bytes rather
                // than on data.
                pp = new byte[ppSize];
                Array.Copy(data, pt, pp, 0, ppSize);
                r.Kind = "rom";
                r.PpOffset = pt;
                // PCIR block gives the real PCIe device ID
                int vp = img + BitConverter.ToUInt16(data, img + 0x18);
                // If the signature does not match, Vendor and Device keep their defaults.
                if (Encoding.ASCII.GetString(data, vp, 4) == "PCIR")
                {
                    r.Vendor = BitConverter.ToUInt16(data, vp + 4);
                    r.Device = BitConverter.ToUInt16(data, vp + 6);
                }
                // The part-number search covers only the first 4 KB, or less near the end of the
                // file; the first match such as 113-D6030500-100 wins.
                string head = Encoding.ASCII.GetString(data, img, Math.Min(0x1000, data.Length - img));
                var pn = Regex.Match(head, @"113-[0-9A-Z\-]{6,}");
                if (pn.Success) r.BiosPart = pn.Value;
                // The model-name search covers up to 128 KB of the image, and the earliest match
                // in the text is used.
                var nm = Regex.Match(Encoding.ASCII.GetString(data, img, Math.Min(0x20000, data.Length - img)), "V(620|540|520|320|340)|W6800");
                if (nm.Success) r.CardName = nm.Value == "W6800" ? "Radeon Pro W6800" : "Radeon Pro V" + nm.Groups[1].Value;
                // This device ID overrides whatever the text search found.
                if (r.Device == 0x73A3) r.CardName = "Radeon Pro W6800";

                // read facts: GPU floorplan, the UMC table (memory type, ECC, dynamic boot cfg) and the image chain
                try { ReadFacts(r, data, img, dt); } catch { }
            }

            // For a ROM this is the first format detection; a bare table was already detected
            // above and gives the same answer.
            Family fam = Family.Detect(pp);
            if (fam == null) throw new VfException("Unsupported PowerPlay format (revision " + (pp.Length > 2 ? pp[2] : 0) + "). Robjørn supports Navi 21 (V620), Navi 12 (V520/V540) and Vega 10 (V320).");
            var t = new Table { Data = pp, Fam = fam };
            // Build fills the Table's fields. The Vega10 version shown records layout doubts in
            // Problems instead of throwing.
            fam.Build(t);
            r.Stock = t;
            // TableSha covers only the PowerPlay bytes, so the same table matches Compat.Verified
            // whether it came from a full dump or from a bare file.
            r.TableSha = Sha256(pp);

            // Only the Navi21 family gets a fallback device ID; the others stay 0.
            if (r.Device == 0) r.Device = fam is Navi21 ? 0x73A1 : 0;
            if (r.CardName == null)
                r.CardName = fam is Navi21 ? "Radeon Pro V620"
                           : fam is Navi1x ? "Radeon Pro V520 / V540"
                           : "Radeon Pro V320";
            // Spec is matched when the last four characters of a model name appear in CardName, so
            // a name containing V620 picks that entry. The combined Navi1x fallback name picks the
            // first listed of its two models. Failing that, the first spec with the same chip is
            // taken, and First throws if none shares the chip.
            r.Spec = Specs.FirstOrDefault(s => r.CardName.Contains(s.Model.Substring(s.Model.Length - 4))) ?? Specs.First(s => s.Chip == fam.Chip);
            return r;
        }

        /// <summary>GPU floorplan + memory facts from the master data table.</summary>
        static void ReadFacts(LoadedRom r, byte[] d, int img, int dt)
        {
            // tbl maps a slot index to an absolute file offset. It returns -1 for an empty slot,
            // so the "> 0" checks below skip absent tables.
            Func<int, int> tbl = i => { int o = BitConverter.ToUInt16(d, dt + 4 + i * 2); return o == 0 ? -1 : img + o; };

            int gi = tbl(DT_GFX_INFO); // GFX_Info_v2_4
            // Byte 2 is the table's format revision, and only revision 2 is parsed.
            if (gi > 0 && gi + 12 < d.Length && d[gi + 2] == 2)
            {
                // The counts are accepted only inside plausible ranges; otherwise all four fields
                // stay 0.
                int se = d[gi + 6], sa = d[gi + 9], cu = d[gi + 8];
                if (se >= 1 && se <= 8 && cu >= 1 && cu <= 16 && sa >= 1 && sa <= 4)
                { r.SE = se; r.SA = sa; r.CuPerSA = cu; r.CuTotal = se * sa * cu; }
            }
            // Slot 4 has no named constant. Only a revision-3 table there is read; otherwise
            // DynBootCfg stays null.
            int dc = tbl(4);
            if (dc > 0 && dc + 20 < d.Length && d[dc + 2] == 3)
                r.DynBootCfg = (BitConverter.ToUInt32(d, dc + 16) & 0x20000) != 0;   // bit 17
            int um = tbl(DT_UMC_INFO); // UMC_Info
            // Only format 3, content 3 is read, and the length check keeps the dword read at +52
            // inside the array.
            if (um > 0 && um + 56 < d.Length && d[um + 2] == 3 && d[um + 3] == 3)    // v3.3
            {
                byte m = d[um + 26]; // UmcIpMemoryType
                // An unrecognised memory-type code leaves MemType and both ECC flags null, so
                // FactLines prints nothing about memory.
                string type = m == 0x70 ? "GDDR6" : m == 0x50 ? "GDDR5" : (m == 0x60 || m == 0x61) ? "HBM2" : null;
                if (type != null)
                {
                    r.MemType = type;
                    byte flag = d[um + 27];                      // UMC_ControlFlag
                    uint hwdesc = BitConverter.ToUInt32(d, um + 52);
                    // Bit 1 of the control flag means ECC is on by default, and on by default also
                    // counts as capable even when bit 16 of the hardware descriptor is clear.
                    r.EccDefaultOn = (flag & 0x02) != 0;
                    r.EccCapable = (hwdesc & 0x10000) != 0 || (flag & 0x02) != 0;
                }
            }
            int di = tbl(DT_DISPLAY_OBJECT); // DisplayObjectInfo
            // DisplayPaths is set only for format 1 with a content revision of 4 or later.
            if (di > 0 && di + 8 <= d.Length && d[di + 2] == 1 && d[di + 3] >= 4)
                r.DisplayPaths = d[di + 6];

            // Walk the chained images (up to 8): an EFI driver image means the UEFI boot screen works.
            bool hasGop = false;
            // The walk starts at the ATOM image rather than at file offset 0, so images placed
            // before it are not examined.
            int p = img;
            for (int n = 0; n < 8 && p + 26 < d.Length && d[p] == 0x55 && d[p + 1] == 0xAA; n++)
            {
                int pci = p + BitConverter.ToUInt16(d, p + 0x18);
                // A missing PCIR signature ends the walk, keeping whatever was found so far.
                if (pci + 22 >= d.Length || Encoding.ASCII.GetString(d, pci, 4) != "PCIR") break;
                // Code type 3 in the PCI data structure marks an EFI image.
                if (d[pci + 20] == 0x03) hasGop = true;
                // Image length is stored in 512-byte units; for example, 0x80 means the next image
                // starts 64 KB further on.
                int blk = BitConverter.ToUInt16(d, pci + 16) * 512;
                // Bit 7 of the indicator byte marks the last image. A zero length would revisit
                // the same offset, so both cases stop the walk.
                if ((d[pci + 21] & 0x80) != 0 || blk <= 0) break;
                p += blk;
            }
            // Once the walk has run, HasGop is false rather than null even if nothing was found.
            r.HasGop = hasGop;
        }

        static int FindImage(byte[] d)
        {
            // Candidates are tried on 512-byte boundaries within the first 2 MB. A 0x55AA
            // signature alone is not enough: the pointer at +0x48 must lead to a header carrying
            // the ATOM text 4 bytes in.
            for (int p = 0; p + 0x50 < d.Length && p < 0x200000; p += 0x200)
                if (d[p] == 0x55 && d[p + 1] == 0xAA)
                {
                    int ip = BitConverter.ToUInt16(d, p + 0x48);
                    if (ip > 0 && p + ip + 8 < d.Length && Encoding.ASCII.GetString(d, p + ip + 4, 4) == "ATOM") return p;
                }
            throw new VfException("No AMD ATOM BIOS found in this file. Make sure it's a VBIOS dump (.rom / .bin).");
        }

        /// <summary>Model data.</summary>
        public static readonly CardSpec[] Specs = new[]
        {
            new CardSpec { Model = "Radeon Pro V620", Chip = "Navi 21", Base = 1825, Boost = 2200, MemClk = 2000, Mem = "32 GB GDDR6 (16 Gbps)", Power = 300 },
            new CardSpec { Model = "Radeon Pro W6800", Chip = "Navi 21", Base = 1575, Boost = 2320, MemClk = 2000, Mem = "32 GB GDDR6 (16 Gbps)", Power = 250, Note = "Same Navi 21 chip as the V620 (60 CUs on the W6800). A V620 running W6800 firmware loads as a W6800 too." },
            new CardSpec { Model = "Radeon Pro V520", Chip = "Navi 12", Base = 1000, Boost = 1600, MemClk = 1000, Mem = "8 GB HBM2", Power = 225 },
            new CardSpec { Model = "Radeon Pro V540", Chip = "Navi 12", Base = 1000, Boost = 1600, MemClk = 1000, Mem = "2× 8 GB HBM2 (dual GPU)", Power = 0, Note = "Dual-GPU: each GPU has its own ROM. Dump and tune each one." },
            new CardSpec { Model = "Radeon Pro V320", Chip = "Vega 10", Base = 852, Boost = 1000, MemClk = 945, Mem = "8/16 GB HBM2", Power = 230, Note = "Spec sites disagree on V320 boost (1000 vs 1500 MHz). Robjørn uses the clocks in your ROM." },
        };
    }

    /// <summary>
    /// One entry of known firmware, keyed by the PowerPlay table hash rather than the file hash.
    /// </summary>
    public class KnownRom
    {
        public string TableSha, Card, Bios, Note;
    }

    public static class Compat
    {
        public const string Tested =
@"TESTED ON (Robjørn 1.5.2)
  • Test firmware built to AMD's own table definitions (the Linux amdgpu driver headers) for all three
    formats: Navi 21 (V620), Navi 12 (V520 / V540) and Vega 10 (V320). Each was loaded, edited, exported
    and SHA-256 verified end to end.
  • Real card dumps: Radeon Pro V620, BIOS 113-D6030500-100. Layout and every stock value verified
    (250 W, 300/55 A, 1100 mV, GFX 500-2571 MHz, memory 2000 MHz, PCIe 4.0 x16). Apply not yet tested on hardware.
  • V520 / V540 / V320: no real dumps yet. Every load runs a layout check, and Apply is blocked if the
    firmware doesn't match the expected layout.
";
        public const string ShouldWork =
@"SHOULD WORK ON (same table format; untested cards are marked)
  Navi 21 · SMU 11.0.7 · rev 15   Radeon Pro V620 (target)
                                  also RX 6800 / 6800 XT / 6900 XT, Radeon Pro W6800 (untested)
  Navi 12 · SMU 11.0   · rev 12   Radeon Pro V520, Radeon Pro V540 (targets)
                                  also Navi 10/14: RX 5500 to 5700 XT, Radeon Pro W5700 (untested)
  Vega 10 · Vega10 PP  · rev 8    Radeon Pro V320 (target)
                                  also Radeon Pro V340, Instinct MI25, RX Vega 56/64, WX 9100 (untested)
";
        public const string WontWork =
@"NOT SUPPORTED (refused, or flagged by the layout check)
  Vega 20 (MI50 / MI60 / Radeon VII), Navi 24 (RX 6400 / 6500), RDNA 3 (V710, RX 7000), RDNA 4,
  Polaris and older. Navi 22/23 (RX 6600 to 6750) use a related layout but are not a target (untested).
";

        /// <summary>
        /// Lookup list for Find; each TableSha uses the lowercase hex form produced by Rom.Sha256.
        /// </summary>
        public static readonly KnownRom[] Verified = new[]
        {
            new KnownRom { TableSha = "a6fc019fdada096422629293bee778e8857af3330fd2dc2de42dd9d9d921b1c8", Card = "Radeon Pro V620", Bios = "113-D6030500-100", Note = "real card dump: layout and stock values verified; Apply not yet tested on hardware" },
        };

        public static KnownRom Find(LoadedRom r)
        {
            // Matching is by TableSha alone, so dumps that differ outside the PowerPlay table
            // still match the same entry.
            return Verified.FirstOrDefault(k => k.TableSha == r.TableSha);
        }

        public static string Status(LoadedRom r)
        {
            // Layout problems take priority over a hash match, so even a known table reports
            // failure if Build flagged anything.
            if (r.Stock.Problems.Count > 0) return "Layout check FAILED";
            var known = Find(r);
            return known != null ? "✓ Known firmware (" + known.Bios + ", layout verified)" : "Layout check passed · not yet verified on a real card";
        }
    }
}
