/*
 * Creates the read-only Hashes and Compatibility pages and holds the page switching and the Tuning
 * page layout. ShowTab is the one place that chooses the visible page, and it refreshes that
 * page's content on every visit, so the ECC, hash and compatibility texts are current whenever
 * their tab opens. ShowLanding and ShowTuning swap the landing card and the tabbed area and set
 * which footer buttons are enabled. LayoutTune places the knob cards in two columns and fits the
 * summary card under the right column.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Calnetro
{
    public partial class MainForm
    {
        // -------------------------------------------------------- hashes
        void BuildHashes()
        {
            // Read-only text box, filled by RefreshHashes each time the Hashes tab opens.
            pageHash = new Panel { Dock = DockStyle.Fill, BackColor = Th.BG, Padding = new Padding(0, Th.D(12), 0, Th.D(12)) };
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(Th.D(16)) };
            hashText = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Th.Card,
                ForeColor = Th.Text,
                Font = Th.M(10f),
                Dock = DockStyle.Fill
            };
            card.Controls.Add(hashText);
            pageHash.Controls.Add(card);
        }

        void BuildCompat()
        {
            pageCompat = new Panel { Dock = DockStyle.Fill, BackColor = Th.BG, Padding = new Padding(0, Th.D(12), 0, Th.D(12)) };
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(Th.D(16)) };
            compatText = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Th.Card,
                ForeColor = Th.Text,
                Font = Th.M(9.5f),
                Dock = DockStyle.Fill,
                ScrollBars = ScrollBars.Vertical
            };
            card.Controls.Add(compatText);
            pageCompat.Controls.Add(card);
        }

        /// <summary>
        /// Rebuilds the Compatibility text on every visit. The firmware block appears only when a
        /// firmware is loaded. It lists card and chip, the table's third byte (Data[2]) printed as
        /// its revision, the layout check result with the table size, whether Compat.Find knows
        /// this firmware, the table hash, and any fact lines. The support lists after it are fixed
        /// text.
        /// </summary>
        void RefreshCompat()
        {
            StringBuilder t = new StringBuilder();
            if (rom != null)
            {
                KnownRom kr = Compat.Find(rom);
                t.Append("THIS FIRMWARE\r\n");
                t.AppendFormat("  Card / chip      {0} · {1} ({2}, table revision {3})\r\n",
                    rom.CardName, rom.Stock.Fam.Chip, rom.Stock.Fam.Arch, rom.Stock.Data[2]);
                t.AppendFormat("  Layout check     {0}\r\n", rom.Stock.Problems.Count == 0
                    ? "PASSED (" + rom.Stock.Data.Length + "-byte table)"
                    : "FAILED: " + string.Join("; ", rom.Stock.Problems));
                t.AppendFormat("  Verified list    {0}\r\n", kr != null
                    ? "YES: " + kr.Card + (kr.Note != null ? " (" + kr.Note + ")" : string.Empty)
                    : "Not yet. This exact firmware hasn't been confirmed on a real card.");
                t.AppendFormat("  Table SHA-256    {0}\r\n\r\n", rom.TableSha);
                List<string> facts = rom.FactLines();
                if (facts.Count > 0)
                {
                    t.Append("FIRMWARE FACTS\r\n");
                    foreach (string f in facts)
                    {
                        t.Append("  • ").Append(f).Append("\r\n");
                    }
                    t.Append("\r\n");
                }
            }
            t.Append("TESTED ON (Robjørn 1.5.2)\r\n");
            t.Append("  • Test firmware built to AMD's own table definitions (the Linux amdgpu driver headers) for all three\r\n    formats: Navi 21 (V620), Navi 12 (V520 / V540) and Vega 10 (V320). Each was loaded, edited, exported\r\n    and SHA-256 verified end to end.\r\n");
            t.Append("  • Real card dumps: Radeon Pro V620, BIOS 113-D6030500-100. Layout and every stock value verified\r\n    (250 W, 300/55 A, 1100 mV, GFX 500-2571 MHz, memory 2000 MHz, PCIe 4.0 x16). Apply not yet tested on hardware.\r\n");
            t.Append("  • V520 / V540 / V320: no real dumps yet. Every load runs a layout check, and Apply is blocked if the\r\n    firmware doesn't match the expected layout.\r\n");
            t.Append("\r\n");
            t.Append("SHOULD WORK ON (same table format; untested cards are marked)\r\n");
            t.Append("  Navi 21 · SMU 11.0.7 · rev 15   Radeon Pro V620 (target)\r\n");
            t.Append("                                  also RX 6800 / 6800 XT / 6900 XT, Radeon Pro W6800 (untested)\r\n");
            t.Append("  Navi 12 · SMU 11.0   · rev 12   Radeon Pro V520, Radeon Pro V540 (targets)\r\n");
            t.Append("                                  also Navi 10/14: RX 5500 to 5700 XT, Radeon Pro W5700 (untested)\r\n");
            t.Append("  Vega 10 · Vega10 PP  · rev 8    Radeon Pro V320 (target)\r\n");
            t.Append("                                  also Radeon Pro V340, Instinct MI25, RX Vega 56/64, WX 9100 (untested)\r\n");
            t.Append("\r\n");
            t.Append("NOT SUPPORTED (refused, or flagged by the layout check)\r\n");
            t.Append("  Vega 20 (MI50 / MI60 / Radeon VII), Navi 24 (RX 6400 / 6500), RDNA 3 (V710, RX 7000), RDNA 4,\r\n");
            t.Append("  Polaris and older. Navi 22/23 (RX 6600 to 6750) use a related layout but are not a target (untested).\r\n");
            t.Append("\r\n");
            t.Append("HELP VERIFY\r\n");
            t.Append("  If your card runs well with Robjørn, share the card model, BIOS part number and table SHA-256\r\n");
            t.Append("  above so that firmware can be added to the verified list.\r\n");
            compatText.Text = t.ToString();
            // Collapsing the selection to position 0 keeps the text from appearing selected and
            // puts the caret at the start.
            compatText.SelectionStart = 0;
            compatText.SelectionLength = 0;
        }

        // -------------------------------------------------- preset layout
        void LayoutPresetBar()
        {
            // Lays out the preset bar left to right: the label tagged "preset", then the buttons
            // in presetBtns enumeration order with gaps, then the note tagged "note". BuildPresets
            // sets these tags, and a missing label or note simply leaves its slot out. The unlock
            // label is pinned to the right edge, with its checkbox just left of it.
            int x = 0;
            Label label = presetBar.Controls.OfType<Label>().FirstOrDefault(l => (l.Tag as string) == "preset");
            if (label != null)
            {
                label.Location = new Point(0, Th.D(13));
                x = label.Right + Th.D(10);
            }
            foreach (FlatButton b in presetBtns.Values)
            {
                b.Location = new Point(x, Th.D(6));
                x = b.Right + Th.D(6);
            }
            Label note = presetBar.Controls.OfType<Label>().FirstOrDefault(l => (l.Tag as string) == "note");
            if (note != null)
            {
                note.Location = new Point(x + Th.D(4), Th.D(15));
            }
            unlockLbl.Location = new Point(presetBar.Width - unlockLbl.Width, Th.D(14));
            unlockBox.Location = new Point(unlockLbl.Left - unlockBox.Width - Th.D(2), Th.D(13));
        }

        // ---------------------------------------------------- tab content
        void LayoutTune()
        {
            // Two columns: Clocks and Power on the left, every other group on the right. colY holds
            // the next free y of each column. Adding AutoScrollPosition.Y, which is zero or
            // negative, keeps the positions correct while the page is scrolled.
            if (rom == null)
            {
                return;
            }
            int sw = SystemInformation.VerticalScrollBarWidth;
            // The width always leaves room for a vertical scrollbar, so the cards keep the same
            // width whether or not the page scrolls.
            int tw = pageTune.ClientSize.Width - sw - Th.D(4);
            int y = Th.D(12) + pageTune.AutoScrollPosition.Y;
            if (banner.Visible)
            {
                banner.SetBounds(0, y, tw, Th.D(64));
                y = banner.Bottom + Th.D(12);
            }
            int cw = (tw - Th.D(16)) / 2;
            int[] colY = new int[] { y, y };
            foreach (CardPanel card in groupCards)
            {
                // A card's Tag holds its group name. Clocks and Power go to column 0, and every
                // other group goes to column 1.
                int col = (string)card.Tag == "Clocks" || (string)card.Tag == "Power" ? 0 : 1;
                int px = col == 0 ? 0 : cw + Th.D(16);
                List<KnobRow> kids = card.Controls.OfType<KnobRow>().ToList();
                // Card height is a header band, one fixed-height slot per knob row, and a bottom
                // margin; three rows give D(40) + 3 × D(84) + D(6). Rows inside start below the
                // header and sit one slot apart.
                int h = Th.D(40) + kids.Count * Th.D(84) + Th.D(6);
                card.SetBounds(px, colY[col], cw, h);
                int ky = Th.D(36);
                foreach (KnobRow kr in kids)
                {
                    kr.SetBounds(Th.D(16), ky, cw - Th.D(32), Th.D(82));
                    ky += Th.D(84);
                }
                colY[col] += h + Th.D(12);
            }
            // The summary card goes under the last right-column card and stretches to end level
            // with the left column, but is never shorter than D(170). If the left column's next
            // free y is 900 and the right column's is 500, the height is 400 minus D(12).
            int sy = Math.Max(Th.D(170), colY[0] - colY[1] - Th.D(12));
            summaryCard.SetBounds(cw + Th.D(16), colY[1], cw, sy);
        }

        void ShowLanding()
        {
            tuning.Visible = false;
            landing.Visible = true;
            // The editing buttons need a loaded firmware, so they are disabled on the landing
            // page. Remove stays enabled on Windows, and RemoveHere explains what is missing when
            // no firmware is loaded.
            foreach (FlatButton b in new FlatButton[] { btnApply, btnExport, btnSave, btnLoad })
            {
                b.Enabled = false;
            }
            btnRemove.Enabled = IsWindows;
        }

        void ShowTuning()
        {
            landing.Visible = false;
            tuning.Visible = true;
            foreach (FlatButton b in new FlatButton[] { btnExport, btnSave, btnLoad })
            {
                b.Enabled = true;
            }
            // Apply runs an elevated powershell.exe, so it is enabled only on Windows. Export,
            // Save and Load are enabled everywhere.
            btnApply.Enabled = IsWindows;
            ShowTab("Tuning");
        }

        /// <summary>
        /// Recolours the tab labels and shows the page whose name matches; a name that matches no
        /// page hides them all. The Memory ECC, Hashes and Compatibility pages re-read their
        /// content on every visit, and Tuning lays out its cards again.
        /// </summary>
        void ShowTab(string name)
        {
            foreach (KeyValuePair<string, Label> p in tabs)
            {
                p.Value.ForeColor = p.Key == name ? Th.Text : Th.Muted;
            }
            pageTune.Visible = name == "Tuning";
            pageAdv.Visible = name == "Advanced";
            pageHash.Visible = name == "Hashes";
            pageCompat.Visible = name == "Compatibility";
            pageEcc.Visible = name == "Memory ECC";
            if (name == "Memory ECC")
            {
                RefreshEcc();
            }
            if (name == "Hashes")
            {
                RefreshHashes();
            }
            if (name == "Compatibility")
            {
                RefreshCompat();
            }
            if (name == "Tuning")
            {
                LayoutTune();
            }
        }

        static bool IsWindows
        {
            // Win32NT covers every NT-based Windows. Other platforms report a different value and
            // get the Windows-only buttons disabled.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }
    }
}
