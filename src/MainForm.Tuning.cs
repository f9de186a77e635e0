/*
 * Holds the tuning logic: loading a firmware, building knob rows and preset buttons from the
 * firmware's family, range limits, and Rebuild, which turns the rows and the custom-edit text into
 * a modified copy of the stock table. Control goes LoadFirmware, BuildKnobs, BuildPresets, then
 * ApplyPreset("Stock"). After that, every slider, entry, reset, preset or custom-edit change ends
 * in Rebuild, which refreshes current, currentChanges, buildError, the summary, the status line
 * and the cooling banner. The suspend flag keeps MarkCustom quiet while many rows are set at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Calnetro
{
    public partial class MainForm
    {
        /// <summary>
        /// Loads a firmware from path, or from a file dialog when path is null; a cancelled dialog
        /// changes nothing. If Rom.Load rejects the file, the error is reported and the previous
        /// firmware stays loaded. On success every firmware-dependent part is rebuilt in order:
        /// header texts, knob rows, preset buttons, field list, cleared custom edits, the Tuning
        /// page, and finally the Stock preset, whose Rebuild produces the first table.
        /// </summary>
        public void LoadFirmware(string path)
        {
            if (path == null)
            {
                using (OpenFileDialog dlg = new OpenFileDialog
                {
                    Title = "Select the firmware (VBIOS ROM) of the card you want to overclock",
                    Filter = "VBIOS ROM (*.rom;*.bin)|*.rom;*.bin|All files (*.*)|*.*"
                })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    path = dlg.FileName;
                }
            }
            LoadedRom loaded;
            try
            {
                loaded = Rom.Load(path);
            }
            catch (Exception ex)
            {
                Msg.Show(this, "This file can't be used:\n\n" + ex.Message, "Robjørn", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            rom = loaded;
            // The one-time cooling and memory warnings are re-armed, so the new firmware can show
            // them again.
            coolWarned = memWarned = false;
            fwTitle.Text = loaded.CardName + "  ·  " + loaded.Stock.Fam.Chip + "  ·  " + loaded.FileName;
            List<string> bits = new List<string>();
            if (loaded.Device != 0)
            {
                // Vendor and device print as four uppercase hex digits each, such as "PCI
                // 1234:ABCD". A device id of 0 leaves this part out.
                bits.Add(string.Format("PCI {0:X4}:{1:X4}", loaded.Vendor, loaded.Device));
            }
            if (loaded.BiosPart != null)
            {
                bits.Add(loaded.BiosPart);
            }
            bits.Add(Compat.Status(loaded));
            // Only the first 16 hex characters of the table hash are shown.
            bits.Add("table SHA-256 " + loaded.TableSha.Substring(0, 16) + "…");
            fwSub.Text = string.Join("   ·   ", bits);
            CardSpec sp = loaded.Spec;
            fwSpec.Text = string.Format("Reference spec ({0}): base {1} MHz · boost {2} MHz · memory {3} MHz {4}{5}",
                sp.Model, sp.Base, sp.Boost, sp.MemClk, sp.Mem, sp.Power > 0 ? " · " + sp.Power + " W" : string.Empty) +
                (sp.Note != null ? "   -   " + sp.Note : string.Empty);
            fwDot.ForeColor = loaded.Stock.Problems.Count > 0 ? Th.Warn : Th.Ok;
            fwBtn.Text = "Change firmware…";
            // Changing the width by one and back raises the card's Resize twice. Its handler then
            // re-places the button and re-stretches the labels for the new button text.
            fwBtn.Parent.Width++;
            fwBtn.Parent.Width--;
            if (loaded.Stock.Problems.Count > 0)
            {
                Msg.Show(this,
                    "The table layout check found problems:\n\n" + string.Join("\n", loaded.Stock.Problems) +
                    "\n\nValues may be read from the wrong place. Don't apply until this is sorted out.",
                    "Robjørn", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // BuildKnobs must come before ApplyPreset and Rebuild, which read rows. Clearing the
            // custom text fires Rebuild with the new rows when the box held text.
            // ApplyPreset("Stock") needs the family's preset list to contain a preset named Stock,
            // since it uses First.
            BuildKnobs();
            BuildPresets();
            RefreshFieldList();
            extra.T.Text = string.Empty;
            ShowTuning();
            ApplyPreset("Stock");
        }

        // ----------------------------------------------------- knob panel
        void BuildKnobs()
        {
            // Rebuilds the Tuning cards for the loaded firmware. Old cards are removed and
            // disposed and rows is cleared, so only this firmware's rows exist. summaryCard is
            // taken out and added back last so it follows the group cards. Groups appear in the
            // fixed order Clocks, Power, Voltage, Thermal; a group with no knobs gets no card, and
            // knobs in any group outside this list are not shown.
            foreach (CardPanel cp in groupCards)
            {
                pageTune.Controls.Remove(cp);
                cp.Dispose();
            }
            groupCards.Clear();
            rows.Clear();
            pageTune.Controls.Remove(summaryCard);
            List<Knob> all = rom.Stock.Fam.Knobs(rom.Stock);
            string[] order = new string[] { "Clocks", "Power", "Voltage", "Thermal" };
            for (int gi = 0; gi < order.Length; gi++)
            {
                string grp = order[gi];
                List<Knob> knobs = all.Where(k => k.Group == grp).ToList();
                if (knobs.Count == 0)
                {
                    continue;
                }
                CardPanel card = new CardPanel { Tag = grp };
                Label head = Lbl.Make(grp.ToUpper(), Th.F(8.5f, FontStyle.Bold), Th.Accent, Th.Card);
                head.Location = new Point(Th.D(16), Th.D(12));
                card.Controls.Add(head);
                foreach (Knob k in knobs)
                {
                    KnobRow row = new KnobRow(k);
                    double st;
                    try
                    {
                        st = k.Stock(rom.Stock);
                    }
                    catch
                    {
                        st = 0;
                    }
                    row.Stock = st;
                    row.Value = st;
                    // A row is usable only when its stock value is above zero, and a stock read
                    // that throws counts as 0. An unusable row has a disabled slider and an entry
                    // showing "-", and every later step skips it.
                    row.Ok = st > 0;
                    row.Slider.Enabled = row.Ok;
                    row.Entry.T.Enabled = row.Ok;
                    row.Entry.T.Text = row.Ok ? KnobRow.Fmt(st) : "-";
                    // A slider move refreshes the info line, switches the preset to Custom and
                    // rebuilds. The reset link puts the stock value back the same way.
                    row.UserChanged += delegate(KnobRow r)
                    {
                        UpdateInfo(r);
                        MarkCustom();
                        Rebuild();
                    };
                    row.EntryCommitted += OnEntry;
                    row.ResetClicked += delegate(KnobRow r)
                    {
                        if (!r.Ok)
                        {
                            return;
                        }
                        SetRow(r, r.Stock);
                        MarkCustom();
                        Rebuild();
                    };
                    rows[k.Key] = row;
                    card.Controls.Add(row);
                    // Sets the slider range and stock marker and clamps the starting value.
                    UpdateRange(row);
                }
                groupCards.Add(card);
                pageTune.Controls.Add(card);
            }
            pageTune.Controls.Add(summaryCard);
            LayoutTune();
        }

        /// <summary>
        /// Recreates the preset buttons for this family. Every label with a string Tag (the
        /// "preset" label and the "note") is removed along with the old buttons, so nothing is
        /// duplicated. A trailing * on a button's text marks a preset whose Hot flag is set; the
        /// dictionary key and the ApplyPreset argument drop it. Custom is always added last, and
        /// the note appears only when some preset is hot.
        /// </summary>
        void BuildPresets()
        {
            foreach (FlatButton b in presetBtns.Values)
            {
                presetBar.Controls.Remove(b);
                b.Dispose();
            }
            presetBtns.Clear();
            // recreate the leading label/note
            foreach (Label l in presetBar.Controls.OfType<Label>().Where(l => l.Tag is string).ToList())
            {
                presetBar.Controls.Remove(l);
                l.Dispose();
            }
            Label pl = Lbl.Make("Preset", Th.F(9.5f), Th.Muted, Th.BG);
            pl.Tag = "preset";
            presetBar.Controls.Add(pl);
            bool anyHot = false;
            foreach (string n in rom.Stock.Fam.Presets().Select(p => p.Name + (p.Hot ? "*" : string.Empty)).Concat(new[] { "Custom" }))
            {
                FlatButton b = new FlatButton(n, FlatButton.Kind.Toggle) { Height = Th.D(32) };
                b.Click += delegate { ApplyPreset(n.TrimEnd('*')); };
                presetBtns[n.TrimEnd('*')] = b;
                presetBar.Controls.Add(b);
                anyHot |= n.EndsWith("*");
            }
            if (anyHot)
            {
                Label note = Lbl.Make("* needs strong cooling", Th.F(8f), Th.Dim, Th.BG);
                note.Tag = "note";
                presetBar.Controls.Add(note);
            }
            LayoutPresetBar();
        }

        // ---------------------------------------------------- range logic
        double[] Range(KnobRow r)
        {
            // Returns the slider limits: the unlocked or normal limits for this stock value, each
            // rounded inward to a whole step, then widened to include stock so the stock value is
            // always reachable. With step 5 and limits 503 to 2798, the range is 505 to 2795; with
            // stock 2800, it is 505 to 2800.
            double[] lim = unlocked ? r.K.Unlocked(r.Stock) : r.K.Normal(r.Stock);
            double step = r.K.Step;
            double lo = Math.Ceiling(lim[0] / step) * step;
            double hi = Math.Floor(lim[1] / step) * step;
            return new[] { Math.Min(lo, r.Stock), Math.Max(hi, r.Stock) };
        }

        /// <summary>
        /// A row absent from the firmware only gets a note. A usable row has its slider range,
        /// stock marker and clamped value set, so narrowing the range when unlock is turned off
        /// pulls the value back inside.
        /// </summary>
        void UpdateRange(KnobRow r)
        {
            if (!r.Ok)
            {
                r.Info.Text = "Not present in this firmware";
                return;
            }
            double[] rrange = Range(r);
            r.Slider.Marker = r.Stock;
            r.Slider.SetRange(rrange[0], rrange[1]);
            r.Value = Math.Min(Math.Max(r.Value, rrange[0]), rrange[1]);
            r.Slider.SetValue(r.Value);
            r.Entry.T.Text = KnobRow.Fmt(r.Value);
            UpdateInfo(r);
        }

        /// <summary>
        /// Writes the row's info line: stock, range, and, when the value differs from stock, the
        /// signed difference with unit and percentage. Stock is above zero for every usable row, so
        /// the percentage never divides by zero. For example, stock 2500 and value 2600 give "+100
        /// MHz (+4.0%)", while value 2400 gives "-100 MHz (-4.0%)". Values above stock are tinted
        /// accent, values below stock blue.
        /// </summary>
        void UpdateInfo(KnobRow r)
        {
            if (!r.Ok)
            {
                return;
            }
            double[] rrange = Range(r);
            string delta = string.Empty;
            if (Math.Abs(r.Value - r.Stock) > 1e-9)
            {
                delta = string.Format("   ·   {0}{1} {2} ({0}{3:0.0}%)",
                    r.Value > r.Stock ? "+" : string.Empty,
                    KnobRow.Fmt(r.Value - r.Stock), r.K.Unit,
                    (r.Value - r.Stock) / r.Stock * 100).Replace("+-", "-");
            }
            r.Info.Text = string.Format("Stock {0} {1}   ·   range {2} - {3}{4}",
                KnobRow.Fmt(r.Stock), r.K.Unit, KnobRow.Fmt(rrange[0]), KnobRow.Fmt(rrange[1]), delta);
            r.Info.ForeColor = Math.Abs(r.Value - r.Stock) < 1e-9 ? Th.Dim
                : (r.Value > r.Stock ? Th.Accent : Th.Blue);
            r.Reset.ForeColor = Math.Abs(r.Value - r.Stock) < 1e-9 ? Th.Dim : Th.Muted;
        }

        /// <summary>
        /// SetRow only updates the row's value, slider, entry text and info line. It does not
        /// clamp, mark Custom or rebuild, so each caller does those itself.
        /// </summary>
        void SetRow(KnobRow r, double v)
        {
            r.Value = v;
            r.Slider.SetValue(v);
            r.Entry.T.Text = KnobRow.Fmt(v);
            UpdateInfo(r);
        }

        /// <summary>
        /// Parses with the invariant culture first and then the user's culture, so "2,5" also works
        /// where a comma is the decimal sign. Bad input restores the old text. The value is rounded
        /// to the step, so 2573 with step 5 becomes 2575; the row's own value is left as it is.
        /// </summary>
        void OnEntry(KnobRow r)
        {
            if (!r.Ok)
            {
                return;
            }
            double v;
            if (!double.TryParse(r.Entry.T.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !double.TryParse(r.Entry.T.Text.Trim(), out v))
            {
                r.Entry.T.Text = KnobRow.Fmt(r.Value);
                return;
            }
            // A parsed number equal to the current value keeps it exactly; anything else is
            // rounded to the nearest whole step. If the rounded value is unchanged, only the text
            // is reformatted.
            v = Math.Abs(v - r.Value) < 1e-9 ? r.Value : Math.Round(v / r.K.Step) * r.K.Step;
            if (Math.Abs(v - r.Value) < 1e-9)
            {
                r.Entry.T.Text = KnobRow.Fmt(v);
                return;
            }
            double[] rng = Range(r);
            // A value outside the current range while locked, but inside the unlocked limits,
            // offers to turn unlock on. Yes sets the box, which runs OnUnlock and its own warning,
            // and then the range is read again. Outside both ranges, or after No, the value is
            // clamped: with a normal top of 2600 and an extended top of 2800, typing 2700 and
            // answering No gives 2600.
            if (v < rng[0] || v > rng[1])
            {
                if (!unlocked)
                {
                    double[] wide = r.K.Unlocked(r.Stock);
                    if (v >= Math.Min(wide[0], r.Stock) && v <= Math.Max(wide[1], r.Stock))
                    {
                        if (Msg.Show(this, string.Format("{0} {1} is outside the normal range ({2} - {3}).\n\n" +
                                "Turn on extended ranges to allow it?", KnobRow.Fmt(v), r.K.Unit, KnobRow.Fmt(rng[0]), KnobRow.Fmt(rng[1])),
                                "Robjørn", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            unlockBox.Checked = true;
                            rng = Range(r);
                        }
                    }
                }
            }
            v = Math.Min(Math.Max(v, rng[0]), rng[1]);
            SetRow(r, v);
            MarkCustom();
            Rebuild();
        }

        /// <summary>
        /// Turning unlock on needs a Yes. No unchecks the box, which runs this method again with
        /// Checked false; that inner call keeps the state locked and refreshes the ranges. Turning
        /// unlock off needs no confirmation. Afterwards every row's range is recomputed and its
        /// value clamped into it, followed by one Rebuild.
        /// </summary>
        void OnUnlock()
        {
            if (unlockBox.Checked && !unlocked)
            {
                if (Msg.Show(this, "Extended ranges allow values past the built-in safety limits (more voltage, up to 2× power).\n\n" +
                        "This can damage the card or make the system unstable. Continue?",
                        "Robjørn", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    unlockBox.Checked = false;
                    return;
                }
            }
            unlocked = unlockBox.Checked;
            unlockLbl.ForeColor = unlocked ? Th.AccentHi : Th.Muted;
            foreach (KnobRow r in rows.Values)
            {
                UpdateRange(r);
            }
            Rebuild();
        }

        /// <summary>
        /// Switches the highlighted preset to Custom after a manual edit, except while a preset or
        /// profile is setting many rows at once.
        /// </summary>
        void MarkCustom()
        {
            if (!suspend)
            {
                SelectPreset("Custom");
            }
        }

        /// <summary>
        /// Marks only the named preset button as selected; a name with no button leaves none
        /// selected.
        /// </summary>
        void SelectPreset(string n)
        {
            foreach (KeyValuePair<string, FlatButton> p in presetBtns)
            {
                p.Value.Selected = p.Key == n;
                p.Value.Invalidate();
            }
        }

        /// <summary>
        /// Sets every usable row from the named preset. An absolute value wins over a multiplier, a
        /// multiplier is applied to stock and rounded to a whole step, and a row named in neither
        /// returns to stock. Each value is then clamped to the current range: stock 2500,
        /// multiplier 1.07 and step 5 give 2675, or 2600 if the range tops out there. The name must
        /// exist in the family's presets, since First throws otherwise. Hot presets also request
        /// the one-time cooling warning.
        /// </summary>
        void ApplyPreset(string name)
        {
            if (rom == null)
            {
                return;
            }
            if (name == "Custom")
            {
                SelectPreset("Custom");
                return;
            }
            Preset p = rom.Stock.Fam.Presets().First(x => x.Name == name);
            suspend = true;
            foreach (KnobRow r in rows.Values)
            {
                if (!r.Ok)
                {
                    continue;
                }
                double v = r.Stock;
                if (p.Abs.ContainsKey(r.K.Key))
                {
                    v = p.Abs[r.K.Key];
                }
                else if (p.Mult.ContainsKey(r.K.Key))
                {
                    v = Math.Round(r.Stock * p.Mult[r.K.Key] / r.K.Step) * r.K.Step;
                }
                double[] rng = Range(r);
                SetRow(r, Math.Min(Math.Max(v, rng[0]), rng[1]));
            }
            suspend = false;
            SelectPreset(name);
            Rebuild();
            if (p.Hot)
            {
                WarnCooling(true);
            }
        }

        // ------------------------------------------------ pending work
        List<KeyValuePair<string, double>> PendingSets()
        {
            // Collects the field writes for Rebuild: first the writes of each row that differs
            // from stock, then one pair per custom-edit line. Text after '#' is a comment, and
            // blank lines are skipped. A line without '=', or whose value isn't an
            // invariant-culture number, throws VfException, which Rebuild turns into a build
            // error. Example: "smc.X = 1200  # note" gives the pair ("smc.X", 1200).
            List<KeyValuePair<string, double>> sets = new List<KeyValuePair<string, double>>();
            foreach (KnobRow r in rows.Values)
            {
                if (r.Ok && Math.Abs(r.Value - r.Stock) > 1e-9)
                {
                    sets.AddRange(r.K.Sets(rom.Stock, r.Value));
                }
            }
            foreach (string line in extra.T.Lines)
            {
                string s = line.Split('#')[0].Trim();
                if (s.Length == 0)
                {
                    continue;
                }
                int eq = s.IndexOf('=');
                if (eq < 0)
                {
                    throw new VfException("Custom edit needs name = value: " + s);
                }
                double v;
                if (!double.TryParse(s.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    throw new VfException("Not a number: " + s);
                }
                sets.Add(new KeyValuePair<string, double>(s.Substring(0, eq).Trim(), v));
            }
            return sets;
        }

        /// <summary>
        /// Builds the modified table from scratch each time. It clones the stock table, applies
        /// PendingSets through Editor.Apply, stores the result in current and currentChanges, and
        /// refreshes the summary and status. The fourth argument is true when unlock is on or the
        /// layout check failed. A VfException leaves current null, the change list empty and
        /// buildError set, which Ready and the Hashes page read. Only VfException is caught here.
        /// The banner refreshes in either case.
        /// </summary>
        void Rebuild()
        {
            if (rom == null)
            {
                return;
            }
            try
            {
                Table built = rom.Stock.Clone();
                currentChanges = Editor.Apply(built, rom.Stock, PendingSets(), unlocked || rom.Stock.Problems.Count > 0, rom.Stock.Fam.VoltCeil);
                current = built;
                buildError = null;
                int mem = rom.Stock.Fam.MemFactor(rom.Stock);
                if (currentChanges.Count == 0)
                {
                    summaryText.Text = "No changes - this is the stock table.";
                    summaryText.ForeColor = Th.Dim;
                }
                else
                {
                    StringBuilder txt = new StringBuilder();
                    foreach (Change c in currentChanges)
                    {
                        // When a change carries no unit, one is picked from the field name: names
                        // containing PERCENT get %, and names containing CLK get MHz.
                        string unit = c.Unit.Length > 0 ? c.Unit : (c.Field.Contains("PERCENT") ? "%" : (c.Field.Contains("CLK") ? "MHz" : string.Empty));
                        // Fixed-width columns: the name is padded to 28, the old value
                        // right-aligned in 8 and the new value left-aligned in 8. The smc. prefix
                        // is dropped before truncating.
                        txt.AppendFormat("{0,-28} {1,8} → {2,-8} {3}", Trunc(c.Field.Replace("smc.", string.Empty), 28), KnobRow.Fmt(c.Old), KnobRow.Fmt(c.New), unit);
                        // With a memory factor of 2, memory clock changes also show the doubled
                        // number: a new value of 1000 adds "(driver shows 2000)".
                        if (mem == 2 && (c.Field.Contains("Uclk") || c.Field.Contains("UCLKFMAX")))
                        {
                            txt.AppendFormat("  (driver shows {0})", KnobRow.Fmt(c.New * mem));
                        }
                        txt.AppendLine();
                    }
                    summaryText.Text = txt.ToString();
                    summaryText.ForeColor = Th.Text;
                }
                status.ForeColor = Th.Muted;
                // The status line shows the change count and the first 12 hex characters of the
                // modified table's hash.
                status.Text = string.Format("{0} change(s) pending   ·   SHA-256 {1}…", currentChanges.Count, Rom.Sha256(built.Data).Substring(0, 12));
            }
            catch (VfException ex)
            {
                buildError = ex.Message;
                current = null;
                currentChanges = new List<Change>();
                summaryText.Text = ex.Message;
                summaryText.ForeColor = Th.Warn;
                status.Text = "Fix the error before exporting.";
                status.ForeColor = Th.Warn;
            }
            UpdateBanner();
            if (fieldList != null && pageAdv != null && pageAdv.Visible)
            {
                fieldList.Invalidate();
                ShowDetail();
            }
        }

        /// <summary>
        /// Cuts a string to n characters in total: n − 1 characters plus an ellipsis. A
        /// 30-character name with n 28 keeps 27 characters and the ellipsis.
        /// </summary>
        static string Trunc(string s, int n)
        {
            return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
        }

        /// <summary>
        /// True when the row exists, is usable, and exceeds stock times mult by more than a tiny
        /// tolerance. With power stock 250 and mult 1.1, the value must be above 275.
        /// </summary>
        bool Above(string key, double mult)
        {
            KnobRow row;
            return rows.TryGetValue(key, out row) && row.Ok && row.Value > row.Stock * mult + 1e-9;
        }

        bool GfxHot
        {
            get
            {
                KnobRow row;
                // The gfx row counts only when it is raised above stock and at or past the
                // family's warning clock for that stock. Any rise of the vgfx row, or power above
                // 110% of stock, also counts.
                bool g = rows.TryGetValue("gfx", out row) && row.Ok && row.Value > row.Stock && row.Value >= rom.Stock.Fam.GfxWarn(row.Stock);
                return g || Above("vgfx", 1.0) || Above("power", 1.1);
            }
        }

        bool MemHot
        {
            get
            {
                KnobRow row;
                // Unlike GfxHot, this compares the memory value only with the family's threshold,
                // not with stock.
                return rows.TryGetValue("mem", out row) && row.Ok && row.Value > rom.Stock.Fam.MemWarn(row.Stock);
            }
        }

        string CoolingMsg()
        {
            // Without a gfx row the clock text is empty. Navi21 firmware always uses a fixed clock
            // in the opening line instead.
            string gfx = rows.ContainsKey("gfx") ? KnobRow.Fmt(rows["gfx"].Value) : string.Empty;
            bool nv = rom != null && rom.Stock.Fam is Navi21;
            string basis = nv
                ? "2350 MHz is NOT possible without proper cooling."
                : "A " + gfx + " MHz overclock is NOT possible without proper cooling.";
            return basis + "\n\n" +
                "The " + (rom != null ? rom.CardName : "card") + " is a passive server card. It has no fan of its own and expects a server " +
                "chassis pushing air straight through its heatsink. In a normal case, or with weak airflow, it will " +
                "hit the hotspot limit and throttle or crash long before it reaches high clocks.\n\n" +
                "Before running clocks this high you need:\n" +
                "  •  A blower or fan shroud forcing air through the card (server-grade airflow)\n" +
                "  •  Hotspot and memory temperatures watched while testing (GPU-Z / HWiNFO)\n" +
                "  •  The power and current limits raised too (the * presets do this)\n\n" +
                "Not every card reaches the same clock even with good cooling. If it crashes, step down 25-50 MHz.";
        }

        string MemMsg()
        {
            // A memory factor of 2 selects the first text, and MemWarn(0) supplies the clock
            // quoted in it.
            bool gddr6 = rom.Stock.Fam.MemFactor(rom.Stock) == 2;
            return gddr6
                ? "Memory above " + KnobRow.Fmt(rom.Stock.Fam.MemWarn(0)) + " MHz is past what most 16 Gbps GDDR6 holds reliably.\n\n" +
                  "Some cards reach 2350, but many don't. Unstable VRAM doesn't always crash. It can give silently wrong " +
                  "compute or AI results. Go up 25-50 MHz at a time, test each step, and keep the memory cool. " +
                  "It needs the same strong airflow as the core."
                : "HBM2 has very little overclocking headroom.\n\n" +
                  "Go up 10-20 MHz at a time and test each step. Unstable HBM can give silently wrong compute or AI results without " +
                  "crashing. HBM sits right next to the GPU, so it needs the same strong airflow.";
        }

        /// <summary>
        /// Rebuilds the banner from the current GfxHot and MemHot state on every Rebuild. The
        /// overclock line lists only the values of rows that exist and are usable. LayoutTune runs
        /// only when visibility flips, since only then do the cards move. The method ends by
        /// offering the one-time dialogs.
        /// </summary>
        void UpdateBanner()
        {
            List<string> items = new List<string>();
            if (GfxHot)
            {
                List<string> parts = new List<string>();
                if (rows.ContainsKey("gfx") && rows["gfx"].Ok)
                {
                    parts.Add("ceiling " + KnobRow.Fmt(rows["gfx"].Value) + " MHz");
                }
                if (rows.ContainsKey("vgfx") && rows["vgfx"].Ok)
                {
                    parts.Add(KnobRow.Fmt(rows["vgfx"].Value) + " mV");
                }
                if (rows.ContainsKey("power") && rows["power"].Ok)
                {
                    parts.Add(KnobRow.Fmt(rows["power"].Value) + " W");
                }
                items.Add("⚠  Overclock active (" + string.Join(", ", parts) + "): needs serious forced airflow. This passive card will throttle or crash without proper cooling. Watch hotspot temperature.");
            }
            if (MemHot)
            {
                items.Add(string.Format("⚠  Memory at {0} MHz: past what most cards hold. Test in small steps; bad VRAM can give wrong results without crashing.", KnobRow.Fmt(rows["mem"].Value)));
            }
            bool shown = items.Count > 0;
            bannerText.Text = string.Join("\n", items);
            if (banner.Visible != shown)
            {
                banner.Visible = shown;
                LayoutTune();
            }
            WarnCooling(false);
        }

        /// <summary>
        /// Each warning is shown at most once per loaded firmware. The flag is set before the
        /// dialog is queued, so repeated Rebuilds in a row queue only one. BeginInvoke shows the
        /// dialog after the current event handler returns rather than inside it.
        /// </summary>
        void WarnCooling(bool fromPreset)
        {
            if (GfxHot && !coolWarned)
            {
                coolWarned = true;
                BeginInvoke(new Action(delegate
                {
                    Msg.Show(this, CoolingMsg(), "Robjørn - cooling", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }
            if (MemHot && !memWarned)
            {
                memWarned = true;
                BeginInvoke(new Action(delegate
                {
                    Msg.Show(this, MemMsg(), "Robjørn - memory", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }
        }

        // --------------------------------------------- field explorer
        void RefreshFieldList()
        {
            // Fills the Advanced list. The item list is built only when the loaded firmware object
            // changes, checked by reference against advFor. Filters and search then run over it on
            // every call.
            if (rom == null)
            {
                return;
            }
            if (!ReferenceEquals(advFor, rom))
            {
                advFor = rom;
                advItems.Clear();
                // Blob fields are skipped, and every element of every other field becomes an item.
                // An element whose read throws is left out.
                foreach (Field f in rom.Stock.Fields)
                {
                    if (f.Type == FT.Blob)
                    {
                        continue;
                    }
                    for (int i = 0; i < f.Count; i++)
                    {
                        double v;
                        try
                        {
                            v = rom.Stock.Get(f, i);
                        }
                        catch
                        {
                            continue;
                        }
                        string label = f.Label(i);
                        FieldDoc doc = FieldDocs.For(label);
                        advItems.Add(new AdvItem { F = f, I = i, Label = label, Doc = doc, Stock = v });
                    }
                }
                List<string> order = FieldDocs.Groups.ToList();
                // Items are sorted by their group's position in FieldDocs.Groups, where a group
                // not in that list gets −1 and comes first. Within a group, AI-relevant items come
                // first, and the original order is the final key.
                advItems = advItems
                    .Select((a, n) => new { a, n })
                    .OrderBy(z => order.IndexOf(z.a.Doc.Group))
                    .ThenBy(z => z.a.Doc.AI ? 0 : 1)
                    .ThenBy(z => z.n)
                    .Select(z => z.a)
                    .ToList();
                // The slider map depends on the firmware, so it is rebuilt together with the
                // items.
                BuildSliderMap();
            }
            string filter = search.T.Text.Trim().ToLowerInvariant();
            AdvItem selPrev = fieldList.SelectedItem as AdvItem;
            fieldList.BeginUpdate();
            fieldList.Items.Clear();
            int shown = 0;
            foreach (AdvItem it in advItems)
            {
                // zeroArr marks a zero-valued element of a multi-element field whose index falls
                // outside Elems, or that has no Elems. Such elements, and Internal-group items,
                // stay hidden unless the internal box is ticked.
                bool zeroArr = it.Stock == 0 && it.F.Count > 1 && (it.F.Elems == null || it.I >= it.F.Elems.Length);
                if (!advInternal.Checked)
                {
                    if (it.Doc.Group == "Internal" || zeroArr)
                    {
                        continue;
                    }
                }
                if (advAiOnly.Checked && !it.Doc.AI)
                {
                    continue;
                }
                if (advGroup != "All" && it.Doc.Group != advGroup)
                {
                    continue;
                }
                if (filter.Length > 0)
                {
                    string hay = (it.Doc.Name + " " + it.Label + " " + it.Doc.Group + " " + it.Doc.What + " " + it.Doc.Why).ToLowerInvariant();
                    // Each space-separated word must appear somewhere in the name, raw label,
                    // group or the two texts. "memory clock" keeps items containing both words in
                    // any order; double spaces produce empty words, which are ignored.
                    if (filter.Split(' ').Any(w => w.Length > 0 && !hay.Contains(w)))
                    {
                        continue;
                    }
                }
                fieldList.Items.Add(it);
                shown++;
            }
            fieldList.EndUpdate();
            // The previous selection is restored when it survived the filter. Otherwise nothing is
            // selected, and ShowDetail shows the help text.
            if (selPrev != null && fieldList.Items.Contains(selPrev))
            {
                fieldList.SelectedItem = selPrev;
            }
            advCount.Text = shown + " of " + advItems.Count + " shown";
            advCount.Location = new Point(advCount.Parent.Width - advCount.Width - Th.D(14), Th.D(13));
            ShowDetail();
        }

        /// <summary>
        /// Writes the selected field's value into the custom edits; the value must parse with the
        /// invariant culture. Any existing line for the same label is removed first: after dropping
        /// comments, a line is matched case-insensitively when it starts with "label " or "label=",
        /// so adding again replaces it, while "abc" does not remove "abcd = 1". Trailing blank
        /// lines are dropped and "label = value   # name" is appended. Setting the text runs
        /// Rebuild.
        /// </summary>
        void AddFieldLine()
        {
            AdvItem it = fieldList.SelectedItem as AdvItem;
            if (it == null)
            {
                return;
            }
            double v;
            if (!double.TryParse(dSet.T.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                Msg.Show(this, "Type a number first.", "Robjørn");
                return;
            }
            if (it.Doc.Risk == Risk.DontTouch)
            {
                if (Msg.Show(this, "\"" + it.Doc.Name + "\" is marked Don't touch.\n\n" + it.Doc.Why + "\n\n" +
                        "Add it to your custom edits anyway?", "Robjørn", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
            }
            List<string> lines = extra.T.Lines.Where(l => !l.Split('#')[0].Trim().StartsWith(it.Label + " ", StringComparison.OrdinalIgnoreCase)
                && !l.Split('#')[0].Trim().StartsWith(it.Label + "=", StringComparison.OrdinalIgnoreCase)).ToList();
            while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            lines.Add(it.Label + " = " + Editor.Num(v) + "   # " + it.Doc.Name);
            extra.T.Text = string.Join("\r\n", lines) + "\r\n";
            fieldList.Invalidate();
            ShowDetail();
        }

        // ---------------------------------------------------- hashes
        void RefreshHashes()
        {
            if (rom == null)
            {
                hashText.Text = string.Empty;
                return;
            }
            string modSha = current != null ? Rom.Sha256(current.Data) : "(fix the error first: " + buildError + ")";
            hashText.Text = string.Format(
                "Firmware file      {0}\r\n" +
                "  SHA-256          {1}\r\n" +
                "\r\n" +
                "Stock table        {2} bytes at 0x{3:X}\r\n" +
                "  SHA-256          {4}\r\n" +
                "\r\n" +
                "Modified table     {5} change(s)\r\n" +
                "  SHA-256          {6}\r\n" +
                "\r\n" +
                "Robjørn exe\r\n" +
                "  SHA-256          {7}\r\n" +
                "\r\n" +
                "Every export gets a SHA256SUMS file and a manifest.json.\r\n" +
                "The apply scripts check the table's SHA-256 before writing anything and refuse to apply a table that doesn't match.",
                rom.FileName, rom.FileSha, rom.Stock.Data.Length, rom.PpOffset, rom.TableSha,
                currentChanges.Count, modSha, ExeSha());
            hashText.SelectionStart = 0;
            hashText.SelectionLength = 0;
        }

        /// <summary>
        /// Computed once per process: the first call hashes the running executable. A failure is
        /// cached as "(unavailable)", so it is not retried.
        /// </summary>
        static string exeSha;
        static string ExeSha()
        {
            if (exeSha == null)
            {
                try
                {
                    exeSha = Rom.Sha256(File.ReadAllBytes(Application.ExecutablePath));
                }
                catch
                {
                    exeSha = "(unavailable)";
                }
            }
            return exeSha;
        }

        /// <summary>
        /// Shows the dialog modally and disposes it once it closes.
        /// </summary>
        void ShowCoffee()
        {
            using (CoffeeForm f = new CoffeeForm())
            {
                f.ShowDialog(this);
            }
        }
    }
}
