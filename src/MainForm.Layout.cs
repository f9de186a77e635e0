/*
 * Creates the form's fixed parts and the Advanced page: the header, firmware bar, footer, landing
 * card, and the tabbed tuning area with its preset bar, tab bar and pages. Controls are made once
 * and positioned by Resize handlers instead of anchors, so each layout is recomputed from the
 * container's current size. On the Advanced page, the owner-drawn list that RefreshFieldList fills
 * drives the detail pane: selecting an item runs ShowDetail, which sets texts and flags and then
 * calls LayoutDetail to stack them. The pane's value box appends to the custom-edit text, and
 * every change to that text runs Rebuild.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Calnetro
{
    public partial class MainForm
    {
        /// <summary>
        /// Builds the top bar with two buttons and a painted title. The Resize handler places the
        /// coffee button against the right margin and the License button to its left with a gap, so
        /// both stay pinned right at any width.
        /// </summary>
        void BuildHeader()
        {
            header = new Panel { Dock = DockStyle.Top, Height = Th.D(64), BackColor = Th.BG };
            FlatButton coffee = new FlatButton("☕  Buy me a coffee", FlatButton.Kind.Ghost) { Height = Th.D(32) };
            coffee.AutoWidth();
            coffee.Click += delegate { ShowCoffee(); };
            header.Controls.Add(coffee);
            FlatButton lic = new FlatButton("License", FlatButton.Kind.Ghost) { Height = Th.D(32) };
            lic.AutoWidth();
            lic.Click += delegate { ToolLic.ShowManage(this); };
            header.Controls.Add(lic);
            header.Resize += delegate
            {
                coffee.Location = new Point(header.Width - coffee.Width - Th.D(22), Th.D(16));
                lic.Location = new Point(coffee.Left - lic.Width - Th.D(10), Th.D(16));
            };
            // The title is drawn in three pieces so the middle piece can take the accent colour
            // while the others use the text colour. Each piece is measured with the same flags it
            // was drawn with, and x moves by that width plus a small gap.
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (Font f = Th.F(21f, FontStyle.Bold))
            using (SolidBrush a = new SolidBrush(Th.Accent))
            using (SolidBrush o = new SolidBrush(Th.Text))
            {
                float x = Th.D(22);
                float y = Th.D(13);
                TextFormatFlags fl = TextFormatFlags.NoPadding;
                string[] parts = new string[] { "ROBJ", "Ø", "RN" };
                foreach (string p in parts)
                {
                    TextRenderer.DrawText(g, p, f, new Point((int)x, (int)y), p == "Ø" ? Th.Accent : Th.Text, fl);
                    // NoPadding on both DrawText and MeasureText keeps the advance equal to the
                    // drawn width. Mixing flags would leave gaps or overlaps between the pieces.
                    x += TextRenderer.MeasureText(g, p, f, Size.Empty, fl).Width + Th.D(1);
                }
                // The two tagline lines start after an extra gap to the right of the title, at
                // fixed offsets below its top.
                x += Th.D(14);
                    using (Font sub = Th.F(10f, FontStyle.Bold))
                        TextRenderer.DrawText(g, "Takes from the datacenter. Gives to the homelab.", sub, new Point((int)x, (int)y + Th.D(3)), Th.Text, fl);
                    using (Font sm = Th.F(8.5f, FontStyle.Regular))
                        TextRenderer.DrawText(g, "Overclocker for Radeon Pro V620 · W6800 · V540 · V520 · V320", sm, new Point((int)x, (int)y + Th.D(23)), Th.Muted, fl);
            }
            };
        }

        // ------------------------------------------------------- firmware
        void BuildFwBar()
        {
            // Builds the firmware bar: a status dot, three text lines and the load button on one
            // card. The dot starts in the warning colour, and LoadFirmware later sets it from the
            // layout check. The button runs LoadFirmware(null), which opens the file dialog.
            fwbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = Th.D(96),
                BackColor = Th.BG,
                Padding = new Padding(Th.D(22), 0, Th.D(22), Th.D(12))
            };
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, BackColor = Th.Panel };
            fwDot = Lbl.Make("●", Th.F(14f), Th.Warn, Th.Panel);
            fwDot.Location = new Point(Th.D(14), Th.D(20));
            fwTitle = Lbl.Make("No firmware loaded", Th.F(11f, FontStyle.Bold), Th.Text, Th.Panel);
            fwTitle.Location = new Point(Th.D(44), Th.D(10));
            fwSub = Lbl.Make("Load the firmware (VBIOS ROM) from the card you want to overclock.", Th.F(9f), Th.Muted, Th.Panel);
            fwSub.Location = new Point(Th.D(44), Th.D(32));
            fwSpec = Lbl.Make(string.Empty, Th.F(8.5f), Th.Dim, Th.Panel);
            fwSpec.Location = new Point(Th.D(44), Th.D(51));
            fwBtn = new FlatButton("Load firmware…", FlatButton.Kind.Accent);
            fwBtn.Click += delegate { LoadFirmware(null); };
            card.Controls.AddRange(new Control[] { fwDot, fwTitle, fwSub, fwSpec, fwBtn });
            // The three text labels have a fixed size with an ellipsis, so a long card name or
            // hash is cut off instead of running under the button. The title row is taller than
            // the other two.
            foreach (Label l in new Label[] { fwTitle, fwSub, fwSpec })
            {
                l.AutoSize = false;
                l.AutoEllipsis = true;
                l.Height = l == fwTitle ? Th.D(22) : Th.D(18);
            }
            // On resize the button is set against the right edge and centred vertically. Each
            // label is widened up to the button's left edge minus a gap, but never below 50, so a
            // very narrow card still shows some text.
            card.Resize += delegate
            {
                fwBtn.Location = new Point(card.Width - fwBtn.Width - Th.D(14), (card.Height - fwBtn.Height) / 2);
                foreach (Label l in new Label[] { fwTitle, fwSub, fwSpec })
                {
                    l.Width = Math.Max(50, fwBtn.Left - l.Left - Th.D(16));
                }
            };
            fwbar.Controls.Add(card);
        }

        // --------------------------------------------------------- footer
        void BuildFooter()
        {
            // Builds the footer: a status line on the left and five buttons laid out from the
            // right. A one-pixel line in the divider colour is painted along the top edge.
            footer = new Panel { Dock = DockStyle.Bottom, Height = Th.D(62), BackColor = Th.Panel };
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Th.Line)) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };
            status = Lbl.Make("Load firmware to begin.", Th.F(9.5f), Th.Muted, Th.Panel);
            status.AutoSize = false;
            status.AutoEllipsis = true;
            btnApply = new FlatButton("Apply on this PC", FlatButton.Kind.Accent);
            btnApply.Click += delegate { ApplyHere(); };
            btnExport = new FlatButton("Export files…", FlatButton.Kind.Normal);
            btnExport.Click += delegate { Export(); };
            btnRemove = new FlatButton("Remove overclock", FlatButton.Kind.Normal);
            btnRemove.Click += delegate { RemoveHere(); };
            btnSave = new FlatButton("Save profile", FlatButton.Kind.Ghost);
            btnSave.Click += delegate { SaveProfile(); };
            btnLoad = new FlatButton("Load profile", FlatButton.Kind.Ghost);
            btnLoad.Click += delegate { LoadProfile(); };
            footer.Controls.AddRange(new Control[] { status, btnApply, btnExport, btnRemove, btnSave, btnLoad });
            footer.Resize += delegate
            {
                // Buttons are placed right to left in array order: Apply at the right margin, then
                // Export, Remove, Save and Load. Each one moves x left by its own width and a gap.
                // After the loop x is Load's left edge minus the gap, and the status label takes
                // the space from the left margin up to there, at least 50 wide.
                int x = footer.Width - Th.D(22);
                int y = (footer.Height - btnApply.Height) / 2;
                foreach (FlatButton b in new FlatButton[] { btnApply, btnExport, btnRemove, btnSave, btnLoad })
                {
                    x -= b.Width;
                    b.Location = new Point(x, y);
                    x -= Th.D(8);
                }
                status.SetBounds(Th.D(22), 0, Math.Max(50, x - Th.D(30)), footer.Height);
                status.TextAlign = ContentAlignment.MiddleLeft;
            };
        }

        // ----------------------------------------------------------- body
        void BuildBody()
        {
            // landing and tuning both fill the body. ShowLanding and ShowTuning keep exactly one
            // of them visible.
            body = new Panel { Dock = DockStyle.Fill, BackColor = Th.BG, Padding = new Padding(Th.D(22), 0, Th.D(22), 0) };
            BuildLanding();
            BuildTuning();
            body.Controls.Add(landing);
            body.Controls.Add(tuning);
        }

        void BuildLanding()
        {
            // The landing page is a fixed-size card inside a filling panel. The card is
            // repositioned on resize rather than docked.
            landing = new Panel { Dock = DockStyle.Fill, BackColor = Th.BG };
            landingCard = new CardPanel { Size = new Size(Th.D(700), Th.D(540)) };
            Label step = Lbl.Make("STEP 1", Th.F(9.5f, FontStyle.Bold), Th.Accent, Th.Card);
            step.Location = new Point(Th.D(36), Th.D(30));
            Label title = Lbl.Make("Load the firmware from your card", Th.F(17f, FontStyle.Bold), Th.Text, Th.Card);
            title.Location = new Point(Th.D(34), Th.D(52));
            // UseMnemonic is off, so every character in the text, '&' included, is shown as
            // written.
            Label intro = new Label
            {
                Font = Th.F(10f),
                ForeColor = Th.Muted,
                BackColor = Th.Card,
                Text = "You must load the firmware (VBIOS ROM) from the exact card you want to overclock. " +
                    "Robjørn reads that card's own power table and builds every setting from it. A ROM from a " +
                    "different card or model gives wrong limits." +
                    "\n\nSupported: Radeon Pro V620 and W6800 (Navi 21; also a V620 running W6800 firmware)" +
                    " · V520 and V540 (Navi 12; the V540 has two GPUs, so tune each GPU's ROM)" +
                    " · V320 (Vega 10)" +
                    "\n\nTested so far: test firmware for all three formats. No real card dumps are verified yet, so this is a preview." +
                    " Every load runs a layout check, and the Compatibility tab shows what's tested and what should work." +
                    "\n\nDump it first:  GPU-Z → BIOS Version → save icon,  or  amdvbflash -s 0 card.rom  (as admin)" +
                    "\nThe ROM is only read. It is never flashed or changed." +
                    "\n\nCooling: these are passive server cards. Big overclocks need strong forced airflow through " +
                    "the heatsink. Without it the card throttles or crashes.",
                Location = new Point(Th.D(36), Th.D(96)),
                Size = new Size(Th.D(630), Th.D(350)),
                UseMnemonic = false
            };
            FlatButton pick = new FlatButton("Load firmware (.rom / .bin)…", FlatButton.Kind.Accent) { Height = Th.D(40) };
            pick.AutoWidth();
            pick.Location = new Point(Th.D(36), Th.D(462));
            pick.Click += delegate { LoadFirmware(null); };
            landingCard.Controls.AddRange(new Control[] { step, title, intro, pick });
            landing.Controls.Add(landingCard);
            // Centres the card, lifted a little above the middle. It is clamped so it never moves
            // left of the panel edge or above a small top margin when the window is smaller than
            // the card.
            landing.Resize += delegate
            {
                landingCard.Location = new Point(
                    Math.Max(0, (landing.Width - landingCard.Width) / 2),
                    Math.Max(Th.D(10), (landing.Height - landingCard.Height) / 2 - Th.D(20)));
            };
        }

        void BuildTuning()
        {
            // Builds the tabbed area: preset bar, tab bar, and a stage holding the five pages, of
            // which ShowTab keeps one visible.
            tuning = new Panel { Dock = DockStyle.Fill, BackColor = Th.BG };
            presetBar = new Panel { Dock = DockStyle.Top, Height = Th.D(46), BackColor = Th.BG };
            tabBar = new Panel { Dock = DockStyle.Top, Height = Th.D(38), BackColor = Th.BG };
            tabBar.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Th.Line)) e.Graphics.DrawLine(p, 0, tabBar.Height - 1, tabBar.Width, tabBar.Height - 1);
            };
            Panel stage = new Panel { Dock = DockStyle.Fill, BackColor = Th.BG };

            // The checkbox has no text; its label sits apart and toggles it on click. Both paths
            // change Checked, and CheckedChanged runs OnUnlock, which may ask for confirmation and
            // reset the box.
            unlockBox = new CheckBox { Text = string.Empty, AutoSize = true, BackColor = Th.BG, FlatStyle = FlatStyle.Flat };
            unlockLbl = Lbl.Make("Unlock extended ranges (advanced)", Th.F(9.5f), Th.Muted, Th.BG);
            unlockLbl.Cursor = Cursors.Hand;
            unlockLbl.Click += delegate { unlockBox.Checked = !unlockBox.Checked; };
            unlockBox.CheckedChanged += delegate { OnUnlock(); };
            presetBar.Controls.Add(unlockBox);
            presetBar.Controls.Add(unlockLbl);
            presetBar.Resize += delegate { LayoutPresetBar(); };

            // Tabs are placed left to right, each at the previous tab's preferred width plus a
            // gap. Each click handler captures its own n, because a foreach variable is fresh per
            // iteration, and passes it to ShowTab. The same names key the tabs dictionary that
            // ShowTab recolours.
            int x = 0;
            string[] names = new string[] { "Tuning", "Advanced", "Memory ECC", "Compatibility", "Hashes" };
            foreach (string n in names)
            {
                Label tab = Lbl.Make(n, Th.F(10.5f, FontStyle.Bold), Th.Muted, Th.BG);
                tab.Cursor = Cursors.Hand;
                tab.Location = new Point(x, Th.D(8));
                x += tab.PreferredWidth + Th.D(22);
                tab.Click += delegate { ShowTab(n); };
                tabs[n] = tab;
                tabBar.Controls.Add(tab);
            }

            pageTune = new Panel { Dock = DockStyle.Fill, BackColor = Th.BG, AutoScroll = true };
            pageTune.Resize += delegate { LayoutTune(); };
            // The warning banner starts hidden. UpdateBanner shows it, and LayoutTune reserves
            // room for it only while it is visible. Its Why? link opens the same text as the
            // one-time cooling warning.
            banner = new CardPanel { BackColor = Th.WarnBg, Border = Th.Accent, Visible = false };
            bannerText = new Label { Font = Th.F(9.5f), ForeColor = Th.WarnText, BackColor = Th.WarnBg, UseMnemonic = false };
            Label why = Lbl.Make("Why?", Th.F(9.5f, FontStyle.Bold), Th.AccentHi, Th.WarnBg);
            why.Cursor = Cursors.Hand;
            why.Click += delegate
            {
                Msg.Show(this, CoolingMsg(), "Robjørn - cooling", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            banner.Controls.Add(bannerText);
            banner.Controls.Add(why);
            // The link sits at the right, centred vertically, and the text takes the width to its
            // left.
            banner.Resize += delegate
            {
                why.Location = new Point(banner.Width - why.Width - Th.D(14), (banner.Height - why.Height) / 2);
                bannerText.SetBounds(Th.D(14), Th.D(8), banner.Width - why.Width - Th.D(40), banner.Height - Th.D(16));
            };
            pageTune.Controls.Add(banner);

            summaryCard = new CardPanel();
            Label st = Lbl.Make("PENDING CHANGES", Th.F(8.5f, FontStyle.Bold), Th.Accent, Th.Card);
            st.Location = new Point(Th.D(16), Th.D(12));
            summaryText = new Label { Font = Th.M(9f), ForeColor = Th.Muted, BackColor = Th.Card, Location = new Point(Th.D(16), Th.D(34)), UseMnemonic = false };
            summaryCard.Controls.Add(st);
            summaryCard.Controls.Add(summaryText);
            // Only the text size is set here. LayoutTune sets the card's own bounds in the right
            // column.
            summaryCard.Resize += delegate { summaryText.Size = new Size(summaryCard.Width - Th.D(32), summaryCard.Height - Th.D(44)); };

            // Each page builder creates its panel before the stage adds it. All five fill the
            // stage, so the page that shows is decided only by Visible in ShowTab.
            BuildAdvanced();
            BuildHashes();
            BuildCompat();
            BuildEcc();
            stage.Controls.Add(pageTune);
            stage.Controls.Add(pageAdv);
            stage.Controls.Add(pageHash);
            stage.Controls.Add(pageCompat);
            stage.Controls.Add(pageEcc);
            // Docking is processed from the last-added control. presetBar is added last and takes
            // the top edge, tabBar sits directly below it, and stage fills the rest. Changing the
            // order of these adds changes the stacking.
            tuning.Controls.Add(stage);
            tuning.Controls.Add(tabBar);
            tuning.Controls.Add(presetBar);
        }

        // -------------------------------------------------------- advanced
        void BuildAdvanced()
        {
            // Builds the field explorer. The left card holds the search box, group chips, two
            // filter boxes and the owner-drawn list; the right card holds the detail pane and the
            // custom-edit box. Every filter control calls RefreshFieldList, selecting an item
            // calls ShowDetail, and editing the custom box calls Rebuild.
            pageAdv = new Panel { Dock = DockStyle.Fill, BackColor = Th.BG };

            // left: search + field list
            CardPanel left = new CardPanel();
            Label t1 = Lbl.Make("FIRMWARE SETTINGS, EXPLAINED", Th.F(8.5f, FontStyle.Bold), Th.Accent, Th.Card);
            t1.Location = new Point(Th.D(14), Th.D(12));
            advCount = Lbl.Make(string.Empty, Th.F(8f), Th.Dim, Th.Card);
            search = new Box(false, Th.F(10f));
            Label hint = Lbl.Make("Search in plain words: memory, power, fan, voltage…", Th.F(9f), Th.Dim, Th.Panel);
            // The hint label is placed inside the search box's first child as a placeholder and
            // shown only while the text is empty; clicking it focuses the box. TextChanged
            // refilters on every keystroke.
            search.T.TextChanged += delegate { hint.Visible = search.T.Text.Length == 0; RefreshFieldList(); };
            search.Controls[0].Controls.Add(hint);
            hint.BringToFront();
            hint.Location = new Point(Th.D(2), Th.D(1));
            hint.Click += delegate { search.T.Focus(); };
            FlowLayoutPanel chips = new FlowLayoutPanel { BackColor = Th.Card, WrapContents = true, AutoSize = false, Padding = new Padding(0), Margin = new Padding(0) };
            // There is one chip per group plus All. A click stores the group in advGroup, marks
            // only that chip selected and refilters. All is marked below because advGroup starts
            // as All.
            foreach (string g in new string[] { "All" }.Concat(FieldDocs.Groups))
            {
                FlatButton fb = new FlatButton(g, FlatButton.Kind.Toggle)
                {
                    Height = Th.D(26),
                    Margin = new Padding(0, 0, Th.D(5), Th.D(5)),
                    Font = Th.F(8.5f, FontStyle.Bold)
                };
                fb.AutoWidth();
                fb.Width -= Th.D(8);
                fb.Click += delegate
                {
                    advGroup = g;
                    foreach (KeyValuePair<string, FlatButton> kv in advChips)
                    {
                        kv.Value.Selected = kv.Key == g;
                        kv.Value.Invalidate();
                    }
                    RefreshFieldList();
                };
                advChips[g] = fb;
                chips.Controls.Add(fb);
            }
            advChips["All"].Selected = true;
            advInternal = new CheckBox
            {
                Text = "Show internal and unused entries", ForeColor = Th.Muted, BackColor = Th.Card,
                Font = Th.F(8.5f), AutoSize = true, FlatStyle = FlatStyle.Flat
            };
            advAiOnly = new CheckBox
            {
                Text = "Only settings that matter for AI", ForeColor = Th.Muted, BackColor = Th.Card,
                Font = Th.F(8.5f), AutoSize = true, FlatStyle = FlatStyle.Flat
            };
            advInternal.CheckedChanged += delegate { RefreshFieldList(); };
            advAiOnly.CheckedChanged += delegate { RefreshFieldList(); };
            // OwnerDrawFixed with a fixed item height lets DrawAdvItem paint two lines per field.
            // With IntegralHeight off, the list takes exactly the height the left card's Resize
            // gives it.
            fieldList = new ListBox
            {
                BackColor = Th.Panel, ForeColor = Th.Text, BorderStyle = BorderStyle.None,
                Font = Th.F(9.5f), IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = Th.D(46)
            };
            fieldList.DrawItem += DrawAdvItem;
            fieldList.SelectedIndexChanged += delegate { ShowDetail(); };
            // Double-click jumps to the value box only when that box is enabled.
            fieldList.DoubleClick += delegate { if (dSet.T.Enabled) dSet.T.Focus(); };
            left.Controls.AddRange(new Control[]
            {
                t1, advCount, search, chips, advInternal, advAiOnly, fieldList
            });
            // The left card stacks its controls at fixed offsets. The list takes the remaining
            // height, with a small minimum so the card can shrink without producing a negative
            // size.
            left.Resize += delegate
            {
                int lw = left.Width - Th.D(28);
                advCount.Location = new Point(left.Width - advCount.Width - Th.D(14), Th.D(13));
                search.SetBounds(Th.D(14), Th.D(34), lw, Th.D(30));
                chips.SetBounds(Th.D(14), Th.D(72), lw, Th.D(62));
                advInternal.Location = new Point(Th.D(14), Th.D(138));
                advAiOnly.Location = new Point(advInternal.Right + Th.D(18), Th.D(138));
                fieldList.SetBounds(Th.D(14), Th.D(164), lw, Math.Max(Th.D(60), left.Height - Th.D(178)));
            };

            // right: detail + custom edits
            CardPanel right = new CardPanel();
            dTitle = new Label { Font = Th.F(14f, FontStyle.Bold), ForeColor = Th.Text, BackColor = Th.Card, AutoEllipsis = true, UseMnemonic = false };
            dRaw = new Label { Font = Th.M(8.5f), ForeColor = Th.Dim, BackColor = Th.Card, AutoEllipsis = true, UseMnemonic = false };
            dBadges = new Panel { BackColor = Th.Card };
            dBadges.Paint += PaintBadges;
            dMeta = new Label { Font = Th.F(9f), ForeColor = Th.Muted, BackColor = Th.Card, UseMnemonic = false };
            dValue = new Label { Font = Th.F(10.5f, FontStyle.Bold), ForeColor = Th.Text, BackColor = Th.Card, UseMnemonic = false, AutoEllipsis = true };
            dWhatH = Lbl.Make("WHAT IT DOES", Th.F(8f, FontStyle.Bold), Th.Accent, Th.Card);
            dWhat = new Label { Font = Th.F(9.5f), ForeColor = Th.Text, BackColor = Th.Card, UseMnemonic = false };
            dWhyH = Lbl.Make("WHY YOU'D CHANGE IT", Th.F(8f, FontStyle.Bold), Th.Accent, Th.Card);
            dWhy = new Label { Font = Th.F(9.5f), ForeColor = Th.Text, BackColor = Th.Card, UseMnemonic = false };
            dSlider = new Label { Font = Th.F(9f, FontStyle.Italic), ForeColor = Th.Blue, BackColor = Th.Card, UseMnemonic = false, AutoEllipsis = true };
            dSetLbl = Lbl.Make("New value", Th.F(9f), Th.Muted, Th.Card);
            dSet = new Box(false, Th.F(10.5f, FontStyle.Bold));
            // Enter adds the value, the same as the button. SuppressKeyPress stops the key from
            // also reaching the box.
            dSet.T.KeyDown += delegate(object s2, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddFieldLine(); }
            };
            dAdd = new FlatButton("Add to custom edits", FlatButton.Kind.Accent) { Height = Th.D(32) };
            dAdd.Click += delegate { AddFieldLine(); };
            Label t2 = Lbl.Make("CUSTOM EDITS  (name = value, one per line)", Th.F(8.5f, FontStyle.Bold), Th.Accent, Th.Card);
            extra = new Box(true, Th.M(9.5f));
            // Any edit of the custom box rebuilds the table, including text set by code in
            // AddFieldLine, LoadProfile and LoadFirmware. A malformed line becomes a build error
            // shown in the summary.
            extra.T.TextChanged += delegate { Rebuild(); };
            Label hint2 = new Label
            {
                Text = "Applied after the sliders and shown in Pending Changes. Delete a line to undo it.",
                Font = Th.F(8f), ForeColor = Th.Dim, BackColor = Th.Card, AutoSize = true, UseMnemonic = false
            };
            right.Controls.AddRange(new Control[]
            {
                dTitle, dRaw, dBadges, dMeta, dValue, dWhatH, dWhat, dWhyH, dWhy,
                dSlider, dSetLbl, dSet, dAdd, t2, extra, hint2
            });
            // The right card passes its two local labels to LayoutDetail. ShowDetail has no access
            // to those locals, so it finds the same labels by their text.
            right.Resize += delegate { LayoutDetail(right, t2, hint2); };

            pageAdv.Controls.Add(left);
            pageAdv.Controls.Add(right);
            pageAdv.Resize += delegate
            {
                // The left card gets 56% of the width that remains after the gap, and the right
                // card gets the rest. If width minus the gap is 1000, the left card is 560 and the
                // right card 440.
                int lw = (int)((pageAdv.Width - Th.D(16)) * 0.56);
                left.SetBounds(0, Th.D(12), lw, pageAdv.Height - Th.D(24));
                right.SetBounds(lw + Th.D(16), Th.D(12), pageAdv.Width - lw - Th.D(16), pageAdv.Height - Th.D(24));
            };
            // Fills the pane with the no-selection help before any firmware is loaded.
            ShowDetail();
        }

        /// <summary>
        /// Stacks the detail controls top to bottom with a running y. The item-only rows are
        /// skipped when no item is selected (advHas false), and wrapped text is sized by measuring
        /// it at the pane width. The custom-edit heading, box and hint sit near the bottom.
        /// ShowDetail must set advHas, advShowWhat and the texts before this runs, since the layout
        /// reads them.
        /// </summary>
        void LayoutDetail(Control right, Control rt, Control rh)
        {
            int m = Th.D(18), w = right.Width - Th.D(36), y = Th.D(14);
            Func<Label, int> measure = delegate(Label l)
            {
                // Measures wrapped text at the pane width with a tall height limit. Empty text
                // still gets one font height, so the caller's y always advances.
                Size sz = TextRenderer.MeasureText(l.Text ?? string.Empty, l.Font, new Size(w, 2000), TextFormatFlags.WordBreak);
                return Math.Max(l.Font.Height, sz.Height + Th.D(2));
            };
            dTitle.SetBounds(m, y, w, Th.D(28));
            y += Th.D(30);
            if (advHas)
            {
                dRaw.SetBounds(m, y, w, Th.D(18));
                y += Th.D(20);
            }
            if (advHas)
            {
                dBadges.SetBounds(m, y, w, Th.D(24));
                y += Th.D(30);
            }
            if (advHas)
            {
                dValue.SetBounds(m, y, w, Th.D(22));
                y += Th.D(24);
            }
            if (dMeta.Text.Length > 0)
            {
                // dMeta collapses to zero height when empty. y then does not advance, so the next
                // block moves up.
                dMeta.SetBounds(m, y, w, measure(dMeta));
                y += dMeta.Height + Th.D(10);
            }
            else
            {
                dMeta.SetBounds(m, y, w, 0);
            }
            if (advShowWhat)
            {
                dWhatH.Location = new Point(m, y);
                y += Th.D(18);
                dWhat.SetBounds(m, y, w, measure(dWhat));
                y += dWhat.Height + Th.D(10);
            }
            if (advHas)
            {
                dWhyH.Location = new Point(m, y);
                y += Th.D(18);
                dWhy.SetBounds(m, y, w, measure(dWhy));
                y += dWhy.Height + Th.D(8);
            }
            // The slider note also collapses to zero height when empty, and the gap after it is
            // added only while it is shown.
            dSlider.SetBounds(m, y, w, dSlider.Text.Length > 0 ? Th.D(20) : 0);
            y += dSlider.Height + (dSlider.Height > 0 ? Th.D(8) : 0);
            if (advHas)
            {
                dSetLbl.Location = new Point(m, y + Th.D(7));
                dSet.SetBounds(m + dSetLbl.Width + Th.D(8), y, Th.D(110), Th.D(30));
                dAdd.Location = new Point(dSet.Right + Th.D(8), y - Th.D(1));
                y += Th.D(44);
            }
            else
            {
                int hide = -Th.D(300);
                dAdd.Top = dSet.Top = dSetLbl.Top = hide;
            }
            // The custom-edit block normally starts a fixed distance above the bottom and moves
            // down only when the detail runs past that point. If right.Height minus D(190) is 500
            // and the detail ends at y 420, boxTop is 500; if the detail ends at 560, boxTop is
            // 560 plus D(6). The box height never drops below D(60).
            int boxTop = Math.Max(y + Th.D(6), right.Height - Th.D(190));
            rt.Location = new Point(m, boxTop);
            extra.SetBounds(m, boxTop + Th.D(20), w, Math.Max(Th.D(60), right.Height - boxTop - Th.D(56)));
            rh.Location = new Point(m, right.Height - Th.D(28));
        }

        /// <summary>
        /// Draws the selected item's pills left to right: group, risk, and for AI-relevant fields a
        /// third pill. Each Pill call returns the x for the next one. With nothing selected, the
        /// panel is only cleared.
        /// </summary>
        void PaintBadges(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Th.Card);
            AdvItem it = fieldList.SelectedItem as AdvItem;
            if (it == null)
            {
                return;
            }
            float x = Pill(g, 0, 0, it.Doc.Group, Th.Line, Th.Text);
            x = Pill(g, x, 0, FieldDocs.RiskText(it.Doc.Risk), RiskColor(it.Doc.Risk), Color.White);
            if (it.Doc.AI)
            {
                Pill(g, x, 0, "Helps AI", Th.Blue, Color.White);
            }
        }

        /// <summary>
        /// Three fixed colours: one for Safe, one for Careful, and the third for every other risk
        /// value. DrawEccItem reuses them for its badges.
        /// </summary>
        static Color RiskColor(Risk r)
        {
            return r == Risk.Safe ? Color.FromArgb(47, 158, 106) : (r == Risk.Careful ? Color.FromArgb(194, 131, 20) : Color.FromArgb(192, 58, 63));
        }

        /// <summary>
        /// Draws text on a rounded pill sized to the measured text plus padding. It returns the
        /// pill's right edge plus a gap, which is where the next pill should start, so calls can be
        /// chained.
        /// </summary>
        static float Pill(Graphics g, float x, float y, string text, Color bg, Color fg)
        {
            using (Font f = Th.F(8f, FontStyle.Bold))
            {
                Size sz = TextRenderer.MeasureText(g, text, f, Size.Empty, TextFormatFlags.NoPadding);
                RectangleF r = new RectangleF(x, y + Th.D(2), sz.Width + Th.D(14), Th.D(19));
                using (GraphicsPath gp = FlatButton.Round(r, Th.D(9)))
                using (SolidBrush b = new SolidBrush(bg))
                {
                    g.FillPath(b, gp);
                }
                TextRenderer.DrawText(g, text, f, Rectangle.Round(r), fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                return r.Right + Th.D(6);
            }
        }

        /// <summary>
        /// Paints one two-line row; an index outside the list, such as −1, is ignored. Line one
        /// holds the name, cut with an ellipsis, and the current value right-aligned in a fixed
        /// column. The value is drawn in the highlight colour when it differs from stock. Line two
        /// holds a risk dot, an AI tag when set, and the short description. A selected row gets a
        /// lighter fill and an accent bar on the left.
        /// </summary>
        void DrawAdvItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= fieldList.Items.Count)
            {
                return;
            }
            AdvItem it = (AdvItem)fieldList.Items[e.Index];
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            Rectangle r = e.Bounds;
            using (SolidBrush b = new SolidBrush(sel ? Th.Line : Th.Panel))
            {
                g.FillRectangle(b, r);
            }
            if (sel)
            {
                using (SolidBrush b = new SolidBrush(Th.Accent))
                {
                    g.FillRectangle(b, r.X, r.Y + Th.D(4), Th.D(3), r.Height - Th.D(8));
                }
            }
            using (Pen p = new Pen(Th.Card))
            {
                g.DrawLine(p, r.X, r.Bottom - 1, r.Right, r.Bottom - 1);
            }
            int x = r.X + Th.D(12);
            int right = Th.D(120);
            double val = CurrentValue(it);
            // The 1e-9 tolerance keeps floating-point noise from marking an untouched value as
            // changed.
            bool changed = Math.Abs(val - it.Stock) > 1e-9;
            string v1 = KnobRow.Fmt(val) + (it.F.Unit.Length > 0 ? " " + it.F.Unit : string.Empty);
            using (Font f = Th.F(9.5f, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, it.Doc.Name, f, new Rectangle(x, r.Y + Th.D(5), r.Width - right - Th.D(24), Th.D(20)),
                    Th.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, v1, f, new Rectangle(r.Right - right - Th.D(10), r.Y + Th.D(5), right, Th.D(20)),
                    changed ? Th.AccentHi : Th.Text, TextFormatFlags.NoPrefix | TextFormatFlags.Right);
            }
            int dotX = x;
            int lineY = r.Y + Th.D(25);
            using (SolidBrush b = new SolidBrush(RiskColor(it.Doc.Risk)))
            {
                g.FillEllipse(b, dotX, r.Y + Th.D(29), Th.D(8), Th.D(8));
            }
            dotX += Th.D(13);
            if (it.Doc.AI)
            {
                using (Font f = Th.F(7.5f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(g, "AI", f, new Point(dotX, r.Y + Th.D(26)), Th.Blue, TextFormatFlags.NoPadding);
                }
                dotX += Th.D(18);
            }
            using (Font f = Th.F(8.5f))
            {
                TextRenderer.DrawText(g, it.Doc.What, f, new Rectangle(dotX, lineY, r.Right - dotX - Th.D(10), Th.D(16)),
                    Th.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        /// <summary>
        /// current is null after a failed Rebuild, and Get may throw for this element. Both cases
        /// show the stock value.
        /// </summary>
        double CurrentValue(AdvItem it)
        {
            try
            {
                return current != null ? current.Get(it.F, it.I) : it.Stock;
            }
            catch
            {
                return it.Stock;
            }
        }

        /// <summary>
        /// Maps each raw field name, lowercased, to the title of the Tuning slider that writes it.
        /// For every usable row it asks Sets what would be written at stock plus one step and
        /// records each returned name; when two sliders write the same field, the later row wins. A
        /// row whose Sets throws is skipped. ShowDetail uses the map for its "slider already sets
        /// this" note.
        /// </summary>
        void BuildSliderMap()
        {
            sliderFor.Clear();
            foreach (KnobRow r in rows.Values)
            {
                if (!r.Ok)
                {
                    continue;
                }
                try
                {
                    List<KeyValuePair<string, double>> sets = r.K.Sets(rom.Stock, r.Stock + r.K.Step);
                    foreach (var kv in sets)
                    {
                        sliderFor[kv.Key.ToLowerInvariant()] = r.K.Title;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Fills the detail pane. With no selection it hides the item-only controls and shows the
        /// risk legend and the firmware facts. With a selection it shows the name, raw name, stock
        /// and pending value, scaling note, explanations, slider note and value box. It sets advHas
        /// and advShowWhat before calling LayoutDetail, which reads them. The two custom-edit
        /// labels are found by their text, so First throws if those texts no longer match.
        /// </summary>
        void ShowDetail()
        {
            AdvItem it = fieldList.SelectedItem as AdvItem;
            bool hasItem = it != null;
            advHas = hasItem;
            Control[] itemOnly = new Control[] { dRaw, dBadges, dValue, dWhyH, dWhy };
            foreach (Control c in itemOnly)
            {
                c.Visible = hasItem;
            }
            if (!hasItem)
            {
                dTitle.Text = rom == null ? "Load a firmware first" : "Pick a setting on the left";
                dMeta.Text = "Every line has a plain-English name, what it does, why you'd change it, and a risk badge:\n" +
                    "● Safe: harmless to change.   ● Careful: real effect, change in small steps.   ● Don't touch: firmware wiring or calibration.\n" +
                    "Hidden by default: internal and unused entries (tick the box to see them).";
                dWhatH.Text = "ABOUT THIS FIRMWARE";
                dWhat.Text = rom == null ? string.Empty : string.Join("\n", rom.FactLines().Select(l => "• " + l));
                advShowWhat = dWhat.Text.Length > 0;
                dWhatH.Visible = dWhat.Visible = advShowWhat;
                dSlider.Text = string.Empty;
                dBadges.Invalidate();
                Control panel = dTitle.Parent;
                if (panel != null)
                {
                    LayoutDetail(panel,
                        panel.Controls.OfType<Label>().First(l => l.Text.StartsWith("CUSTOM EDITS")),
                        panel.Controls.OfType<Label>().First(l => l.Text.StartsWith("Applied after")));
                }
                return;
            }
            dWhatH.Text = "WHAT IT DOES";
            advShowWhat = true;
            dWhat.Visible = dWhatH.Visible = true;
            dTitle.Text = it.Doc.Name;
            dRaw.Text = it.Label + "   (raw field name, for custom edits)";
            double v = CurrentValue(it);
            string unit = it.F.Unit.Length > 0 ? " " + it.F.Unit : string.Empty;
            dValue.Text = "Stock: " + KnobRow.Fmt(it.Stock) + unit +
                (Math.Abs(v - it.Stock) > 1e-9 ? "    →    pending: " + KnobRow.Fmt(v) + unit : string.Empty);
            // For a scaled field the firmware's raw number is shown as well: stock 250 with Scale
            // 4 reads "Stored in firmware as 1000 (×4)". Any field description is appended, and
            // Trim removes the leading spaces when the scale note is empty.
            dMeta.Text = it.F.Scale != 1 ? "Stored in firmware as " + KnobRow.Fmt(it.Stock * it.F.Scale) + " (×" + KnobRow.Fmt(it.F.Scale) + "). Robjørn converts it for you." : string.Empty;
            if (it.F.Desc != null && it.F.Desc.Length > 0)
            {
                dMeta.Text = (dMeta.Text + "  " + it.F.Desc).Trim();
            }
            dWhat.Text = it.Doc.What;
            dWhy.Text = it.Doc.Why;
            string sl;
            // sliderFor keys are lowercase, so the label is lowercased for the lookup.
            dSlider.Text = sliderFor.TryGetValue(it.Label.ToLowerInvariant(), out sl)
                ? "The \"" + sl + "\" slider on the Tuning tab already sets this."
                : string.Empty;
            // The value box starts at the current value, with pending edits included.
            dSet.T.Text = KnobRow.Fmt(v);
            // Don't-touch fields get a different button text, and AddFieldLine asks for
            // confirmation before adding them.
            dAdd.Text = it.Doc.Risk == Risk.DontTouch ? "Add anyway…" : "Add to custom edits";
            dBadges.Invalidate();
            Control panel2 = dTitle.Parent;
            if (panel2 != null)
            {
                LayoutDetail(panel2,
                    panel2.Controls.OfType<Label>().First(l => l.Text.StartsWith("CUSTOM EDITS")),
                    panel2.Controls.OfType<Label>().First(l => l.Text.StartsWith("Applied after")));
            }
        }
    }
}
