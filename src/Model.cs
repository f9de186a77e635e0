using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calnetro
{
    /// <summary>An error the user should read: a file that can't be used, a bad edit or a value past a limit.</summary>
    public class VfException : Exception
    {
        public VfException(string message) : base(message) { }
    }

    /// <summary>Published reference figures of one card model.</summary>
    public class CardSpec
    {
        public string Model, Chip, Mem, Note;
        public int Base, Boost, MemClk, Power;
    }

    /// <summary>One field element that differs from stock, by its label.</summary>
    public class Change
    {
        public string Field;
        public double Old, New;
        public string Unit;
    }

    /// <summary>
    /// A named run of same-typed values in the table. Offset is absolute within the table; a
    /// Blob is Count opaque bytes.
    /// </summary>
    public class Field
    {
        public string Name;
        public FT Type;
        public int Count = 1;
        public string Unit = "";
        public double Scale = 1;
        public int Offset;
        public string[] Elems;
        public string Desc;

        public static int Width(FT t) { return t == FT.U16 || t == FT.I16 ? 2 : t == FT.U32 ? 4 : 1; }
        public int Size { get { return Count * Width(Type); } }

        /// <summary>
        /// "smc.TemperatureLimit[HOTSPOT]" for a named element, "smc.FreqTableGfx[3]" past the
        /// names, the plain name for a single value.
        /// </summary>
        public string Label(int i)
        {
            if (Count == 1) return Name;
            return Name + "[" + (Elems != null && i < Elems.Length ? Elems[i] : i.ToString()) + "]";
        }
    }

    /// <summary>Layout helpers for the family definitions.</summary>
    public static class L
    {
        public static Field F(string name, FT type, int count = 1, string unit = "", double scale = 1, string[] elems = null, string desc = null)
        {
            return new Field { Name = name, Type = type, Count = count, Unit = unit ?? "", Scale = scale, Elems = elems, Desc = desc };
        }

        /// <summary>Millivolts stored ×4 in a U16: a stock of 1100 is stored as 4400.</summary>
        public static Field Q2(string name, int count) { return F(name, FT.U16, count, "mV", 4); }

        public static Field B(string name, int bytes) { return F(name, FT.Blob, bytes); }

        /// <summary>
        /// Prefixes each name and packs the fields one after another from offset, with no
        /// padding. Returns the number of bytes they cover.
        /// </summary>
        public static int Lay(List<Field> list, int offset, string prefix = "")
        {
            int o = offset;
            foreach (Field f in list)
            {
                f.Name = prefix + f.Name;
                f.Offset = o;
                o += f.Size;
            }
            return o - offset;
        }
    }

    /// <summary>A PowerPlay table: its bytes and the fields its family laid over them.</summary>
    public class Table
    {
        public byte[] Data;
        public Family Fam;
        public List<Field> Fields = new List<Field>();
        public Dictionary<string, Field> ByName = new Dictionary<string, Field>();
        public List<string> Problems = new List<string>();

        public void Add(IEnumerable<Field> fields)
        {
            foreach (Field f in fields)
            {
                Fields.Add(f);
                ByName[f.Name] = f;
            }
        }

        public void Add(params Field[] fields) { Add((IEnumerable<Field>)fields); }

        int At(Field f, int i)
        {
            int o = f.Offset + i * Field.Width(f.Type);
            if (f.Type == FT.Blob || i < 0 || i >= f.Count || o < 0 || o + Field.Width(f.Type) > Data.Length)
                throw new VfException(f.Label(i) + " lies outside the table.");
            return o;
        }

        /// <summary>The element's stored value divided by the field's scale.</summary>
        public double Get(Field f, int i)
        {
            int o = At(f, i);
            double raw;
            switch (f.Type)
            {
                case FT.I8: raw = (sbyte)Data[o]; break;
                case FT.U16: raw = BitConverter.ToUInt16(Data, o); break;
                case FT.I16: raw = BitConverter.ToInt16(Data, o); break;
                case FT.U32: raw = BitConverter.ToUInt32(Data, o); break;
                default: raw = Data[o]; break;
            }
            return raw / f.Scale;
        }

        public double Get(string key)
        {
            Field f; int i;
            Resolve(key, out f, out i);
            return Get(f, i);
        }

        public bool Has(string key)
        {
            Field f; int i;
            try { Resolve(key, out f, out i); return true; }
            catch (VfException) { return false; }
        }

        public double MaxOf(string name)
        {
            Field f = ByName[name];
            return Enumerable.Range(0, f.Count).Max(i => Get(f, i));
        }

        /// <summary>
        /// Finds the field and element a key names: the whole key first (single fields such as
        /// "GfxDep[7].Clk"), else "name[index]" or "name[ElemName]".
        /// </summary>
        public void Resolve(string key, out Field f, out int i)
        {
            i = 0;
            if (!ByName.TryGetValue(key, out f) || f.Count > 1)
            {
                Match m = Regex.Match(key, @"^(.+)\[(\w+)\]$");
                if (!m.Success || !ByName.TryGetValue(m.Groups[1].Value, out f))
                    throw new VfException("Unknown field: " + key);
                string e = m.Groups[2].Value;
                if (!int.TryParse(e, out i)) i = f.Elems == null ? -1 : Array.IndexOf(f.Elems, e);
                if (i < 0 || i >= f.Count) throw new VfException("Unknown element: " + key);
            }
            if (f.Type == FT.Blob) throw new VfException(key + " is an opaque block and can't be edited.");
        }

        /// <summary>Writes a stored (unscaled) value in the field's own width.</summary>
        public void SetRaw(Field f, int i, long raw)
        {
            int o = At(f, i);
            long lo = f.Type == FT.I8 ? sbyte.MinValue : f.Type == FT.I16 ? short.MinValue : 0L;
            long hi = f.Type == FT.I8 ? sbyte.MaxValue : f.Type == FT.I16 ? short.MaxValue
                    : f.Type == FT.U16 ? ushort.MaxValue : f.Type == FT.U32 ? uint.MaxValue : (long)byte.MaxValue;
            if (raw < lo || raw > hi)
                throw new VfException(string.Format("{0} = {1} doesn't fit the field (stored {2}, allowed {3} to {4}).",
                    f.Label(i), Editor.Num(raw / f.Scale), raw, lo, hi));
            for (int b = 0; b < Field.Width(f.Type); b++) Data[o + b] = (byte)(raw >> (8 * b));
        }

        /// <summary>Shares the layout and problems; the bytes are its own.</summary>
        public Table Clone()
        {
            return new Table { Data = (byte[])Data.Clone(), Fam = Fam, Fields = Fields, ByName = ByName, Problems = Problems };
        }
    }

    /// <summary>One chip's table format: how to recognise it, lay it out and tune it.</summary>
    public abstract class Family
    {
        public abstract string Chip { get; }
        public abstract string Arch { get; }
        public abstract bool Matches(byte[] t);
        public abstract void Build(Table t);
        public abstract List<Knob> Knobs(Table t);
        public abstract List<Preset> Presets();
        public abstract double GfxWarn(double s);
        public abstract double MemWarn(double s);
        /// <summary>The driver shows the memory clock as the stored value times this.</summary>
        public virtual int MemFactor(Table t) { return 1; }
        /// <summary>The top of the voltage knobs' normal range; Editor.Apply refuses more unless forced.</summary>
        public double VoltCeil { get { return 1250; } }

        /// <summary>A new instance of the first family that claims the table, or null.</summary>
        public static Family Detect(byte[] pp)
        {
            foreach (Family f in new Family[] { new Navi21(), new Navi1x(), new Vega10() })
                if (f.Matches(pp)) return f;
            return null;
        }

        public static List<Preset> BasePresets()
        {
            return new List<Preset>
            {
                new Preset { Name = "Stock" },
                new Preset { Name = "Efficient", Mult = { {"power",0.85} } },
                new Preset { Name = "Mild OC",   Mult = { {"power",1.10},{"tdc_gfx",1.10} } },
            };
        }

        protected static double[] R(double lo, double hi) { return new[] { lo, hi }; }

        protected static List<KeyValuePair<string, double>> KV(string key, double v)
        {
            return new List<KeyValuePair<string, double>> { new KeyValuePair<string, double>(key, v) };
        }

        /// <summary>
        /// Makes v the top clock of a list: the elements at the current maximum, and any above v,
        /// become v. The driver ceiling odKey only rises, to v.
        /// </summary>
        protected static List<KeyValuePair<string, double>> RaiseList(Table s, string list, double v, string odKey)
        {
            Field f = s.ByName[list];
            double max = s.MaxOf(list);
            var l = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < f.Count; i++)
            {
                double x = s.Get(f, i);
                if (x == max || x > v) l.Add(new KeyValuePair<string, double>(f.Label(i), v));
            }
            if (s.Has(odKey) && s.Get(odKey) < v) l.Add(new KeyValuePair<string, double>(odKey, v));
            return l;
        }
    }

    /// <summary>One Tuning slider: what it reads from stock, what it writes and its ranges.</summary>
    public class Knob
    {
        public string Key, Group, Title, Unit, Hint;
        public double Step = 1;
        public Func<Table, double> Stock;
        public Func<Table, double, List<KeyValuePair<string, double>>> Sets;
        public Func<double, double[]> Normal, Unlocked;
    }

    /// <summary>Knob values by key: absolute, or a multiple of stock.</summary>
    public class Preset
    {
        public string Name;
        public bool Hot;
        public Dictionary<string, double> Mult = new Dictionary<string, double>();
        public Dictionary<string, double> Abs = new Dictionary<string, double>();
    }
}
