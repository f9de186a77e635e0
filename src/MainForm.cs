/*
 * Declares the form's shared state, builds the window, and implements the Memory ECC page. The
 * constructor creates every panel and docks them so the header and firmware bar stack at the top,
 * the footer sits at the bottom and the body fills the rest, then starts on the landing card. On
 * the ECC page, RefreshEcc reads the cards into eccCards and the owner-drawn list. EccSwitch sends
 * cards that have a driver switch to Ecc.Set and routes the rest to MakeUsb, which writes a boot
 * stick through an elevated script, or to ShowUsbRoute, which shows manual steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Calnetro
{
    public partial class MainForm : Form
    {
        Panel pageEcc;
        ListBox eccList;
        Label eccStatus;
        Label eccCount;
        Label eccFw;
        CheckBox eccAll;
        /// <summary>
        /// Cards from the last RefreshEcc. eccList holds these same objects, so selected list items
        /// are cast straight back to EccCard.
        /// </summary>
        List<EccCard> eccCards = new List<EccCard>();
        bool eccLoaded;
        /// <summary>
        /// Layout routines of the two ECC cards, kept as fields so RefreshEcc, MakeUsb and
        /// EccSwitch can rerun them after texts change without waiting for a resize.
        /// </summary>
        Action eccLayoutLeft;
        Action eccLayoutRight;

        /// <summary>
        /// Loaded firmware. It is null until the first successful load, and most actions return
        /// early while it is.
        /// </summary>
        LoadedRom rom;
        /// <summary>
        /// Table built by the last successful Rebuild; null after a failed build.
        /// </summary>
        Table current;
        /// <summary>
        /// Changes made by that build. On a failed build it is set to an empty list, never null.
        /// </summary>
        List<Change> currentChanges = new List<Change>();
        /// <summary>
        /// Error text of the last failed Rebuild, or null after a success. Ready refuses export and
        /// apply while it is set.
        /// </summary>
        string buildError;
        /// <summary>
        /// Unlock state, set once OnUnlock confirms it. Range reads this field, not the checkbox.
        /// </summary>
        bool unlocked;
        /// <summary>
        /// While true, MarkCustom does nothing. ApplyPreset and LoadProfile set it around their row
        /// loops.
        /// </summary>
        bool suspend;
        /// <summary>
        /// One-time warning flags, reset by LoadFirmware.
        /// </summary>
        bool coolWarned;
        bool memWarned;

        Panel header;
        Panel fwbar;
        Panel footer;
        Panel body;
        Panel landing;
        Panel tuning;
        Panel pageTune;
        Panel pageAdv;
        Panel pageHash;
        Panel pageCompat;
        Panel presetBar;
        Panel tabBar;
        TextBox compatText;
        CardPanel landingCard;
        CardPanel banner;
        CardPanel summaryCard;
        Label fwDot;
        Label fwTitle;
        Label fwSub;
        Label fwSpec;
        Label status;
        Label bannerText;
        Label summaryText;
        Label unlockLbl;
        FlatButton fwBtn;
        FlatButton btnApply;
        FlatButton btnExport;
        FlatButton btnRemove;
        FlatButton btnSave;
        FlatButton btnLoad;
        Box search;
        Box extra;
        ListBox fieldList;
        TextBox hashText;
        CheckBox unlockBox;

        /// <summary>
        /// Knob rows of the loaded firmware, keyed by knob key. BuildKnobs rebuilds them, and
        /// presets, profiles and the hot checks read them.
        /// </summary>
        readonly Dictionary<string, KnobRow> rows = new Dictionary<string, KnobRow>();
        readonly Dictionary<string, FlatButton> presetBtns = new Dictionary<string, FlatButton>();
        readonly Dictionary<string, Label> tabs = new Dictionary<string, Label>();
        readonly List<CardPanel> groupCards = new List<CardPanel>();

        /// <summary>
        /// advItems is the full unfiltered field list for the firmware held in advFor.
        /// </summary>
        List<AdvItem> advItems = new List<AdvItem>();
        LoadedRom advFor;
        readonly Dictionary<string, FlatButton> advChips = new Dictionary<string, FlatButton>();
        /// <summary>
        /// Maps a lowercase raw field name to a Tuning slider title; filled by BuildSliderMap.
        /// </summary>
        readonly Dictionary<string, string> sliderFor = new Dictionary<string, string>();
        string advGroup = "All";
        CheckBox advInternal;
        CheckBox advAiOnly;
        Label advCount;
        Label dTitle;
        Label dRaw;
        Label dMeta;
        Label dValue;
        Label dWhatH;
        Label dWhat;
        Label dWhyH;
        Label dWhy;
        Label dSlider;
        Label dSetLbl;
        Box dSet;
        FlatButton dAdd;
        Panel dBadges;
        /// <summary>
        /// Set by ShowDetail and read by LayoutDetail: whether an item is selected, and whether the
        /// WHAT block is shown.
        /// </summary>
        bool advHas;
        bool advShowWhat;

        const string EccIntro = "ECC (error-correcting code) stores a few check bits next to your data in the card's memory. Every time the GPU reads memory it checks them: a single flipped bit is fixed on the spot, and a double error is detected and counted.";
        const string EccOnText =
            "• About 30 GB usable. 1/16 of the memory holds the check bits.\n" +
            "• Bit flips are fixed automatically, so long jobs stay correct.\n" +
            "• Errors are counted, so you can see if memory is wearing out or a memory overclock is too high.\n" +
            "• A little slower, usually a few percent.\n" +
            "Best for: training and fine-tuning, long jobs, servers that run 24/7, testing a memory overclock.";
        const string EccOffText =
            "• The full 32 GB usable, about 2 GB more per card for models and context.\n" +
            "• Slightly faster memory.\n" +
            "• No safety net: a flipped bit goes unnoticed and can quietly change a result. Errors aren't counted.\n" +
            "• Keep memory overclocks mild, because nothing will tell you when they cause errors.\n" +
            "Best for: inference when you need the extra 2 GB per card to fit a bigger model or longer context.";
        const string EccHowText =
            "The card stores the ECC choice and applies it the next time the PC starts. Firmware isn't touched; you can switch back any time.\n" +
            "Windows: Robjørn uses AMD's driver library (the same switch as Radeon Pro Settings > ECC Options). The driver only offers it on cards it knows as ECC workstation cards. For other boards, like the V620, Make ECC USB stick writes a stick that switches them.\n" +
            "Installed Linux: ecc_linux.sh in Export files.";

        public MainForm()
        {
            Text = Program.Name + " " + Program.Version + " - takes from the datacenter, gives to the homelab";
            BackColor = Th.BG;
            ForeColor = Th.Text;
            Font = Th.F(9.75f);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Th.D(1140), Th.D(820));
            MinimumSize = new Size(Th.D(1000), Th.D(720));
            DoubleBuffered = true;
            // If the executable's icon cannot be read, the error is ignored and the default icon
            // is kept.
            try
            {
                Icon ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (ico != null)
                {
                    Icon = ico;
                }
            }
            catch
            {
            }
            // BuildBody runs first and creates all pages. BuildFooter must run before ShowLanding,
            // which enables and disables the footer buttons.
            BuildBody();
            BuildFooter();
            BuildFwBar();
            BuildHeader();
            // Docking runs from the last-added control. The header is placed first at the top,
            // fwbar below it, the footer at the bottom, and the body fills the rest.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(fwbar);
            Controls.Add(header);
            ShowLanding();
        }

        // ------------------------------------------------------------ page
        void BuildEcc()
        {
            // Builds the Memory ECC page, hidden until ShowTab selects it. The left card explains
            // ECC in two tiles; the right card lists the cards with switch buttons and a status
            // line. Layout is done in stored delegates because the texts change after a refresh.
            pageEcc = new Panel { Dock = DockStyle.Fill, BackColor = Th.BG, Visible = false };

            // left: what ECC is, and the two choices
            CardPanel left = new CardPanel();
            Label lt = Lbl.Make("MEMORY ECC, EXPLAINED", Th.F(8.5f, FontStyle.Bold), Th.Accent, Th.Card);
            Label intro = new Label
            {
                Text = EccIntro, Font = Th.F(9.5f), ForeColor = Th.Text, BackColor = Th.Card, UseMnemonic = false
            };
            CardPanel tOn = Tile("ECC ON", "safer", Th.Ok, EccOnText);
            CardPanel tOff = Tile("ECC OFF", "more memory", Th.Warn, EccOffText);
            Label ht = Lbl.Make("HOW THE SWITCH WORKS", Th.F(8f, FontStyle.Bold), Th.Accent, Th.Card);
            Label how = new Label
            {
                Text = EccHowText,
                Font = Th.F(9f),
                ForeColor = Th.Muted,
                BackColor = Th.Card,
                UseMnemonic = false
            };
            eccFw = new Label
            {
                Font = Th.F(9f, FontStyle.Italic), ForeColor = Th.Blue, BackColor = Th.Card, UseMnemonic = false
            };
            left.Controls.AddRange(new Control[] { lt, intro, tOn, tOff, ht, how, eccFw });
            // Stacks the left card top to bottom using measured text heights. The two tiles sit
            // side by side at half the width minus a gap and share the taller of their two
            // measured heights, so their borders line up.
            eccLayoutLeft = delegate
            {
                int m = Th.D(16), w = left.Width - Th.D(32), y = Th.D(12);
                lt.Location = new Point(m, y);
                y += Th.D(22);
                intro.SetBounds(m, y, w, Fit(intro, w));
                y += intro.Height + Th.D(10);
                int col = (w - Th.D(12)) / 2;
                int h1 = Math.Max(TileHeight(tOn, col), TileHeight(tOff, col));
                tOn.SetBounds(m, y, col, h1);
                tOff.SetBounds(m + col + Th.D(12), y, col, h1);
                y += h1 + Th.D(12);
                ht.Location = new Point(m, y);
                y += Th.D(18);
                how.SetBounds(m, y, w, Fit(how, w));
                y += how.Height + Th.D(6);
                eccFw.SetBounds(m, y, w, Fit(eccFw, w));
            };
            left.Resize += delegate { eccLayoutLeft(); };

            // right: your cards and the switch
            CardPanel right = new CardPanel();
            Label rt = Lbl.Make("YOUR CARDS", Th.F(8.5f, FontStyle.Bold), Th.Accent, Th.Card);
            eccCount = Lbl.Make(string.Empty, Th.F(8f), Th.Dim, Th.Card);
            eccList = new ListBox
            {
                BackColor = Th.Panel,
                ForeColor = Th.Text,
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = Th.D(70),
                SelectionMode = SelectionMode.MultiExtended
            };
            eccList.DrawItem += DrawEccItem;
            FlatButton bOn = new FlatButton("Turn ECC ON", FlatButton.Kind.Ghost) { Height = Th.D(32), ForeColor = Th.Ok };
            FlatButton bOff = new FlatButton("Turn ECC OFF", FlatButton.Kind.Ghost) { Height = Th.D(32) };
            FlatButton bRef = new FlatButton("Refresh", FlatButton.Kind.Ghost) { Height = Th.D(32) };
            FlatButton bCopy = new FlatButton("Copy details", FlatButton.Kind.Ghost)
            {
                Height = Th.D(26),
                Font = Th.F(8.5f, FontStyle.Bold)
            };
            bCopy.AutoWidth();
            // Copies the diagnostics from the last card read, or a note when there are none. The
            // clipboard call can throw, for example when another program holds the clipboard, and
            // that is reported instead.
            bCopy.Click += delegate
            {
                try
                {
                    Clipboard.SetText(Ecc.Diag.Length > 0
                        ? Ecc.Diag
                        : "No details yet. Click Refresh first.");
                    Msg.Show(this,
                        "The details are on the clipboard. Paste them to the author if the cards aren't listed correctly.",
                        "Robjørn");
                }
                catch (Exception ex)
                {
                    Msg.Show(this, "Couldn't copy: " + ex.Message, "Robjørn");
                }
            };
            bOn.Click += delegate { EccSwitch(true); };
            bOff.Click += delegate { EccSwitch(false); };
            bRef.Click += delegate { RefreshEcc(); };
            FlatButton bUsb = new FlatButton("Make ECC USB stick…", FlatButton.Kind.Accent) { Height = Th.D(32) };
            // The button passes null and false, so MakeUsb takes the list selection and preselects
            // the off choice.
            bUsb.Click += delegate { MakeUsb(null, false); };
            Label usbHint = Lbl.Make("for boards without the Windows switch (V620)", Th.F(8.5f), Th.Dim, Th.Card);
            // When ticked, EccSwitch acts on every listed card and ignores the list selection.
            eccAll = new CheckBox
            {
                Text = "All cards", ForeColor = Th.Muted, BackColor = Th.Card, Font = Th.F(9f),
                AutoSize = true, FlatStyle = FlatStyle.Flat
            };
            eccStatus = new Label
            {
                Font = Th.F(9f), ForeColor = Th.Muted, BackColor = Th.Card, UseMnemonic = false
            };
            right.Controls.AddRange(new Control[]
                { rt, eccCount, eccList, bOn, bOff, bRef, bCopy, eccAll, eccStatus, bUsb, usbHint });
            eccLayoutRight = delegate
            {
                int m = Th.D(16), w = right.Width - Th.D(32);
                rt.Location = new Point(m, Th.D(12));
                eccCount.Location = new Point(rt.Right + Th.D(10), Th.D(13));
                bCopy.Location = new Point(right.Width - bCopy.Width - Th.D(16), Th.D(6));
                // bottom block: the status text sits under the USB-stick row,
                // and the whole block grows upwards on a long message instead
                // of running off the card.
                int sh = Math.Max(Th.D(54), Fit(eccStatus, w));
                // The bottom block's position depends on the status text. With status height sh,
                // the buttons sit at right.Height − sh − D(98), and the list fills from the top
                // down to D(48) above them, with a minimum of D(80). The USB row and the status
                // follow at fixed offsets below the buttons.
                int bottom = right.Height - sh - Th.D(98);
                eccList.SetBounds(m, Th.D(38), w, Math.Max(Th.D(80), bottom - Th.D(48)));
                bOn.Location = new Point(m, bottom);
                bOff.Location = new Point(bOn.Right + Th.D(8), bottom);
                bRef.Location = new Point(bOff.Right + Th.D(8), bottom);
                eccAll.Location = new Point(bRef.Right + Th.D(12), bottom + Th.D(7));
                bUsb.Location = new Point(m, bottom + Th.D(42));
                usbHint.Location = new Point(bUsb.Right + Th.D(10), bottom + Th.D(51));
                eccStatus.SetBounds(m, bottom + Th.D(86), w, sh);
            };
            right.Resize += delegate { eccLayoutRight(); };

            pageEcc.Controls.Add(left);
            pageEcc.Controls.Add(right);
            pageEcc.Resize += delegate
            {
                // The left card takes 55% of the width left after the gap, and the right card
                // takes the rest.
                int lw = (int)((pageEcc.Width - Th.D(16)) * 0.55);
                left.SetBounds(0, Th.D(12), lw, pageEcc.Height - Th.D(24));
                right.SetBounds(lw + Th.D(16), Th.D(12), pageEcc.Width - lw - Th.D(16), pageEcc.Height - Th.D(24));
            };
        }

        /// <summary>
        /// Height needed for a label's wrapped text at width w (at least 10), plus a small margin.
        /// Empty text needs 0, which lets blocks such as the firmware line collapse.
        /// </summary>
        static int Fit(Label l, int w)
        {
            Size sz = TextRenderer.MeasureText(l.Text ?? string.Empty, l.Font, new Size(Math.Max(10, w), 4000), TextFormatFlags.WordBreak);
            return string.IsNullOrEmpty(l.Text ?? string.Empty) ? 0 : sz.Height + Th.D(2);
        }

        /// <summary>
        /// Builds a bordered tile with a heading, tag and body. The body label is stored in Tag so
        /// TileHeight can measure it. The Resize handler gives the body the tile width minus the
        /// same padding that TileHeight subtracts.
        /// </summary>
        CardPanel Tile(string title, string tag, Color c, string body)
        {
            CardPanel t = new CardPanel { BackColor = Th.Panel, Border = c };
            Label h = Lbl.Make(title, Th.F(11f, FontStyle.Bold), c, Th.Panel);
            Label tg = Lbl.Make(tag, Th.F(8.5f), Th.Muted, Th.Panel);
            Label b = new Label
            {
                Text = body, Font = Th.F(9f), ForeColor = Th.Text, BackColor = Th.Panel, UseMnemonic = false
            };
            t.Controls.Add(h);
            t.Controls.Add(tg);
            t.Controls.Add(b);
            t.Resize += delegate
            {
                h.Location = new Point(Th.D(12), Th.D(10));
                tg.Location = new Point(h.Right + Th.D(6), Th.D(14));
                b.SetBounds(Th.D(12), Th.D(36), t.Width - Th.D(24), Math.Max(0, t.Height - Th.D(44)));
            };
            t.Tag = b;
            return t;
        }

        /// <summary>
        /// Header band plus the body text measured at the tile width minus its side padding.
        /// </summary>
        static int TileHeight(CardPanel t, int w)
        {
            return Th.D(46) + Fit((Label)t.Tag, w - Th.D(24));
        }

        // --------------------------------------------------------- behaviour
        void RefreshEcc()
        {
            eccLoaded = true;
            Cursor = Cursors.WaitCursor;
            try { eccCards = Ecc.Cards(); }
            catch (Exception ex) { eccCards = new List<EccCard>(); Ecc.LastError = "Couldn't read the cards: " + ex.Message; }
            finally { Cursor = Cursors.Default; }
            eccList.BeginUpdate();
            eccList.Items.Clear();
            foreach (EccCard c in eccCards)
            {
                eccList.Items.Add(c);
            }
            eccList.EndUpdate();
            eccCount.Text = eccCards.Count + (eccCards.Count == 1 ? " AMD card" : " AMD cards");
            if (eccCards.Count == 0)
            {
                eccStatus.Text = Ecc.LastError.Length > 0 ? Ecc.LastError : "No AMD cards found.";
            }
            else if (eccCards.All(c => !c.Supported))
            {
                eccStatus.Text = "The Windows driver has no ECC switch for these boards (it only offers it on cards it knows as ECC workstation cards, for example a W6800 with DEV_73A3). ON / OFF above is read from the memory size. Use Make ECC USB stick to switch them.";
            }
            else if (eccCards.Any(c => c.Pending))
            {
                eccStatus.Text = "Some cards change after a restart (marked in orange). Restart the PC to apply.";
            }
            else
            {
                eccStatus.Text = "Select a card (Ctrl+click for several) or tick All cards, then choose ON or OFF. Changes apply after a restart.";
            }
            if (rom != null)
            {
                // The firmware flags are nullable and only an explicit true counts, so an unknown
                // value reads as not enabled or not capable.
                eccFw.Text = rom.EccDefaultOn == true
                    ? "Your firmware: ECC capable, ON by default" + (rom.DynBootCfg == true ? ", and the card supports switching it." : ".")
                    : (rom.EccCapable == true ? "Your firmware: ECC capable, OFF by default." : "Your firmware doesn't enable memory ECC.");
            }
            eccLayoutLeft();
            eccLayoutRight();
        }

        /// <summary>
        /// Paints one card as three lines. The first holds the GPU number and model with a status
        /// pill at the right. The second holds the PCI address plus memory size, default mode and
        /// driver name when known. The third is a note line.
        /// </summary>
        void DrawEccItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= eccList.Items.Count)
            {
                return;
            }
            EccCard c = (EccCard)eccList.Items[e.Index];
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
            // Badge priority: a non-zero CmError shows PROBLEM in the Don't-touch colour, and a
            // supported card shows its current mode. Otherwise the badge shows the mode guessed
            // from memory size, or UNKNOWN in the dim colour when that guess is null. On uses the
            // Safe colour and off the Careful colour.
            string badge = c.CmError != 0 ? "PROBLEM"
                : (c.Supported ? "ECC " + EccCard.ModeText(c.CurrentMode)
                    : (c.SizeSaysOn == true ? "ECC ON" : (c.SizeSaysOn == false ? "ECC OFF" : "UNKNOWN")));
            Color bc = c.CmError != 0 ? RiskColor(Risk.DontTouch)
                : (c.Supported || c.SizeSaysOn != null
                    ? (c.IsOn ? RiskColor(Risk.Safe) : RiskColor(Risk.Careful))
                    : Th.Dim);
            float pill;
            using (Font bf = Th.F(8f, FontStyle.Bold))
            {
                // The pill width is measured first, so the title can stop before the pill.
                pill = TextRenderer.MeasureText(g, badge, bf, Size.Empty, TextFormatFlags.NoPadding).Width + Th.D(14);
            }
            Pill(g, r.Right - pill - Th.D(10), r.Y + Th.D(5), badge, bc, Color.White);
            using (Font f = Th.F(10f, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, "GPU " + (e.Index + 1) + "  ·  " + c.Model, f,
                    new Rectangle(x, r.Y + Th.D(6), r.Width - (int)pill - Th.D(36), Th.D(20)),
                    Th.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            // Each part after the PCI address is added only when known: a positive memory size, a
            // default mode of 0 or more on a supported card, and a driver name that differs from
            // the model.
            string line = "PCI " + c.Pci
                + (c.VramBytes > 0 ? string.Format("   ·   {0:0.0} GB usable", c.VramGB) : string.Empty)
                + (c.Supported && c.DefaultMode >= 0 ? "   ·   default " + EccCard.ModeText(c.DefaultMode) : string.Empty)
                + (c.DriverName.Length > 0 && c.DriverName != c.Model ? "   ·   driver: " + c.DriverName : string.Empty);
            using (Font f = Th.F(8.5f))
            {
                TextRenderer.DrawText(g, line, f, new Rectangle(x, r.Y + Th.D(28), r.Width - Th.D(24), Th.D(16)),
                    Th.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                string why;
                Color whyC = Th.Muted;
                // The note line: an unsupported card shows its note, and a pending change says
                // what happens after restart, in the warning colour. An enabled card with counters
                // shows fixed and found errors, in the warning colour when either is above zero,
                // with a negative found count shown as 0. An OFF card says that errors aren't
                // checked.
                if (!c.Supported)
                {
                    why = c.Note ?? string.Empty;
                }
                else if (c.Pending)
                {
                    why = "→ turns " + EccCard.ModeText(c.DesiredMode) + " after restart" + (c.DesiredMode == Ecc.OFF ? " (all memory usable)" : " (1/16 of memory used for ECC)");
                    whyC = Th.Warn;
                }
                else if (c.IsOn && c.Sec >= 0)
                {
                    why = "Errors fixed: " + c.Sec + "   ·   errors found: " + Math.Max(0, c.Ded);
                    if (c.Sec > 0 || c.Ded > 0)
                    {
                        whyC = Th.Warn;
                    }
                }
                else
                {
                    why = c.CurrentMode == Ecc.OFF
                        ? "Memory errors aren't checked or counted."
                        : string.Empty;
                }
                if (!c.Supported && c.CmError == 0)
                {
                    why = c.Note ?? string.Empty;
                    whyC = Th.Muted;
                }
                TextRenderer.DrawText(g, why, f, new Rectangle(x, r.Y + Th.D(47), r.Width - Th.D(24), Th.D(16)),
                    whyC, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        // For boards the Windows driver has no switch for (the Radeon Pro V620
        // is Navi 21 but not an ECC workstation card in AMD's list, so the
        // driver offers the switch on the W6800 sibling and not on it). The
        // card itself stores the choice: one boot of a Linux stick sets it for
        // every card in the PC at once.
        void ShowUsbRoute(bool on, List<EccCard> cards, bool alsoWindows)
        {
            // The chosen mode as 1 or 0, inserted into the boot-line setting in step 3.
            string bit = on ? "1" : "0";
            string msg =
                "The Windows driver has no ECC switch for " + (cards.Count == 1 ? "this board" : "these " + cards.Count + " boards") + ", but the card itself stores the ECC choice. One boot of a Linux USB stick sets it for every card in the PC at once:\n\n" +
                "1. Make an Ubuntu 24.04 (or newer) USB stick, for example with Rufus.\n" +
                "2. Boot from it. At the menu with \"Try or Install Ubuntu\", press  e .\n" +
                "3. Find the line that starts with  linux  and type this before the  ---  at its end:\n        amdgpu.ras_enable=" + bit + "\n" +
                "4. Press F10 to boot. Choose \"Try Ubuntu\" and wait for the desktop (about a minute).\n" +
                "   Optional check: open Terminal and run   sudo dmesg | grep GECC\n" +
                "   It should say \"GECC will be " + (on ? "enabled" : "disabled") + " in next boot cycle\".\n" +
                "5. Restart into Windows. The cards now show " + (on ? "about 30 GB (ECC on)" : "32 GB (ECC off)") + ".\n\n" +
                "Important: these cards' firmware wants ECC ON. If you boot Linux later WITHOUT amdgpu.ras_enable=0, the Linux driver turns ECC back on at the next restart. Add the setting every time you boot Linux, or use ecc_linux.sh on an installed Linux.\n\n" +
                "The steps are now on your clipboard." +
                (alsoWindows ? "\n\nThe cards that do have the Windows switch are handled next." : string.Empty);
            // The steps go to the clipboard with CRLF line ends. If the clipboard throws, the
            // sentence saying they were copied is removed.
            try
            {
                Clipboard.SetText(msg.Replace("\n", "\r\n"));
            }
            catch
            {
                msg = msg.Replace("The steps are now on your clipboard.", string.Empty);
            }
            Msg.Show(this, msg, "Robjørn - Memory ECC " + (on ? "ON" : "OFF") + " for V620 boards", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs the USB-stick path, reading the cards first if none are loaded. Only cards with no
        /// CmError whose id passes IsNavi21, or is 0 because it is unknown, are eligible. The
        /// payload must pass CheckPayload before the dialog opens. A null pre means the button was
        /// used, so the list selection is taken and the off choice preselected. The dialog's disk,
        /// mode and picked cards feed the generated script, which runs elevated; a declined prompt
        /// calls Cleanup, and the status reports each outcome.
        /// </summary>
        void MakeUsb(List<EccCard> pre, bool on)
        {
            if (eccCards.Count == 0)
            {
                RefreshEcc();
            }
            List<EccCard> cards = eccCards.Where(c => c.CmError == 0
                && (UsbStick.IsNavi21(c.DevId) || c.DevId == 0)).ToList();
            if (cards.Count == 0)
            {
                Msg.Show(this, "No Navi 21 card found (Radeon Pro V620, W6800, RX 6800 / 6900 ...). The USB stick sets memory ECC on Navi 21 cards only.", "Robjørn");
                return;
            }
            string pl = UsbStick.CheckPayload();
            if (pl != null)
            {
                Msg.Show(this, pl, "Robjørn", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (pre == null)
            {
                pre = eccList.SelectedItems.Cast<EccCard>().ToList();
                on = false;
            }
            // Preselected cards that are not eligible are dropped.
            pre = pre.Where(c => cards.Contains(c)).ToList();
            using (UsbStickForm f = new UsbStickForm(cards, pre, on))
            {
                if (f.ShowDialog(this) != DialogResult.OK)
                {
                    eccStatus.Text = "USB stick: cancelled. Nothing was changed.";
                    return;
                }
                string sub;
                string err = UsbStick.Unpack(out sub);
                if (err != null)
                {
                    Msg.Show(this, err, "Robjørn", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    eccStatus.Text = "USB stick: " + err;
                    return;
                }
                string ps1 = Path.Combine(WorkDir(), "write_ecc_stick.ps1");
                // The script is written as UTF-8 with a byte-order mark, unlike the remove script.
                File.WriteAllText(ps1, UsbStick.Script(f.Disk, f.On, f.Picked, cards), new UTF8Encoding(true));
                if (!RunElevated(ps1, string.Empty))
                {
                    UsbStick.Cleanup();
                    eccStatus.Text = "USB stick: the admin prompt was cancelled. Nothing was changed.";
                    return;
                }
                eccStatus.Text = "Writing the USB stick in the PowerShell window. When it says DONE: restart, open the one-time boot menu (often F11 or F12) and pick the UEFI USB entry. The stick sets ECC " + (f.On ? "ON" : "OFF") + ", saves calnetro\\ecc_log.txt on the stick and turns the PC off. Then remove the stick and turn the PC on.";
                eccLayoutRight();
            }
        }

        /// <summary>
        /// Switches ECC for the chosen cards. Cards are split into those with the driver switch and
        /// those with neither the switch nor a CmError; cards that have a CmError and no switch
        /// fall into neither group and are left alone. The unswitchable cards are handled first, by
        /// the USB stick (Yes) or the manual steps (No). Cancel stops everything, including the
        /// switchable cards. The switchable cards are then confirmed and set one by one with
        /// Ecc.Set, whose non-null result is an error message.
        /// </summary>
        void EccSwitch(bool on)
        {
            List<EccCard> sel = eccAll.Checked
                ? eccCards.ToList()
                : eccList.SelectedItems.Cast<EccCard>().ToList();
            if (sel.Count == 0)
            {
                Msg.Show(this, "Pick a card in the list first, or tick All cards.", "Robjørn");
                return;
            }
            List<EccCard> can = sel.Where(c => c.Supported).ToList();
            List<EccCard> none = sel.Where(c => !c.Supported && c.CmError == 0).ToList();
            string usbNote = null;
            if (none.Count > 0)
            {
                DialogResult go = Msg.Show(this,
                    (none.Count == 1 ? "This board has" : "These " + none.Count + " boards have")
                    + " no ECC switch in the Windows driver, but the card itself stores the setting.\n\n"
                    + "Yes - make a USB stick that does it by itself (recommended). You boot from it once.\n"
                    + "No - show the manual steps with an Ubuntu USB stick instead.",
                    "Robjørn - Memory ECC " + (on ? "ON" : "OFF"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (go == DialogResult.Yes)
                {
                    // MakeUsb shows a modal dialog, so the supported cards below are only handled
                    // after it closes. Its status text is kept past the refresh below.
                    string was = eccStatus.Text;
                    MakeUsb(none, on);
                    usbNote = eccStatus.Text != was ? eccStatus.Text : null;
                }
                else if (go == DialogResult.No)
                {
                    ShowUsbRoute(on, none, can.Count > 0);
                }
                else
                {
                    return;
                }
            }
            if (can.Count == 0)
            {
                return;
            }
            string what = on
                ? "Turn memory ECC ON for " + can.Count + (can.Count == 1 ? " card" : " cards") + "?\n\n"
                  + "• About 30 GB usable per card (1/16 holds the check bits).\n"
                  + "• Memory errors are fixed and counted.\n"
                  + "• A little slower.\n\n"
                : "Turn memory ECC OFF for " + can.Count + (can.Count == 1 ? " card" : " cards") + "?\n\n"
                  + "• The full 32 GB usable per card.\n"
                  + "• Memory errors are no longer fixed or counted: a flipped bit can quietly change a result.\n"
                  + "• Keep memory overclocks mild.\n\n";
            what += "The change applies after you restart the PC. You can switch back at any time.";
            if (Msg.Show(this, what, "Robjørn - Memory ECC", MessageBoxButtons.YesNo,
                on ? MessageBoxIcon.Question : MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            List<string> bad = new List<string>();
            foreach (EccCard c in can)
            {
                string err = Ecc.Set(c, on);
                if (err != null)
                {
                    bad.Add("GPU at PCI " + c.Pci + ": " + err);
                }
            }
            // The selection is saved by index before RefreshEcc clears the list and restored
            // afterwards where the index still exists. It therefore follows positions, not card
            // objects.
            List<int> picked = eccList.SelectedIndices.Cast<int>().ToList();
            RefreshEcc();
            if (usbNote != null)
            {
                eccStatus.Text = usbNote;
                eccLayoutRight();
            }
            foreach (int i in picked)
            {
                if (i < eccList.Items.Count)
                {
                    eccList.SetSelected(i, true);
                }
            }
            // Only one message is shown: errors first; otherwise Done when some card is now
            // pending; otherwise a note that nothing changed.
            if (bad.Count > 0)
            {
                Msg.Show(this, string.Join("\n", bad), "Robjørn", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (eccCards.Any(c => c.Pending))
            {
                Msg.Show(this, "Done. Restart the PC to apply.\n\nAfter the restart this tab shows the new state, and Windows shows " + (on ? "about 30 GB" : "32 GB") + " on the cards you changed.", "Robjørn");
            }
            else
            {
                Msg.Show(this, "Nothing to change: " + (can.Count == 1 ? "that card is" : "those cards are") + " already set that way.", "Robjørn");
            }
        }
    }
}
