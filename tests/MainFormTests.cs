/*
 * Drives the main window through its whole firmware workflow: loading a ROM, editing knobs and
 * presets, searching raw fields, reading the info tabs, exporting, and saving and reloading
 * profiles. Each test starts from the fresh, shown window that WindowTest builds, and loads the
 * generated Navi 21 ROM first. Controls are found by their text or shape instead of by name, and
 * input goes through Ui so the form's own handlers run. Pop-ups are not shown but recorded in
 * Program.Log, so warnings and refusals are checked by searching that log.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Calnetro.Tests
{
    /// <summary>The main window's firmware work, as Program.Main starts it after the licence gate.</summary>
    public class MainFormTests : WindowTest
    {
        /// <summary>
        /// Generated once for each test instance; other tests also read this file's folder for
        /// export and profile output.
        /// </summary>
        readonly string rom = Firmware.Navi21Rom();

        /// <summary>
        /// Pumps after loading so that the labels and rows rebuilt by the load are in place before
        /// the test reads them.
        /// </summary>
        void Load(string path) { f.LoadFirmware(path); Ui.Pump(); }
        /// <summary>
        /// Returns the first label in depth-first order whose text starts with the given prefix, or
        /// null.
        /// </summary>
        Label L(string start) { return Ui.Find<Label>(f, l => l.Text.StartsWith(start)); }
        KnobRow Row(string key) { return Ui.Find<KnobRow>(f, r => r.K.Key == key); }
        /// <summary>
        /// The status text is the only label in the same container as the export button; Single
        /// throws if that layout ever gains a second label.
        /// </summary>
        string Status { get { return Btn("Export files…").Parent.Controls.OfType<Label>().Single().Text; } }
        /// <summary>
        /// The summary body is taken as the last label in the container headed by the
        /// pending-changes title.
        /// </summary>
        string Summary { get { return L("PENDING CHANGES").Parent.Controls.OfType<Label>().Last().Text; } }
        /// <summary>
        /// The custom-edits editor is told apart as the only multiline Box.
        /// </summary>
        Box Custom { get { return Ui.Find<Box>(f, b => b.T.Multiline); } }
        ListBox Fields { get { return Ui.Find<ListBox>(f, l => l.SelectionMode == SelectionMode.One); } }
        /// <summary>
        /// Parses the leading count from a label such as "12 shown".
        /// </summary>
        int Shown { get { return int.Parse(Ui.Find<Label>(f, l => l.Text.EndsWith(" shown")).Text.Split(' ')[0]); } }

        /// <summary>
        /// Types the value as the editor formats it, then sends Return, which is what commits an
        /// entry.
        /// </summary>
        void Enter(KnobRow r, double v)
        {
            r.Entry.T.Text = Editor.Num(v);
            Ui.Key(r.Entry.T, Keys.Return);
        }

        [Fact]
        public void LoadShowsTheFirmwareAndABadFileKeepsIt()
        {
            Load(rom);
            Assert.NotNull(L("Radeon Pro V620  ·  Navi 21  ·  v620.rom"));
            string sub = L("PCI 1002:73A1").Text;
            Assert.Contains("113-D6030500-100   ·   Layout check passed", sub);
            Assert.Contains("table SHA-256 " + Rom.Sha256(Firmware.Navi21Table()).Substring(0, 16), sub);
            Assert.NotNull(L("Reference spec (Radeon Pro V620): base 1825 MHz · boost 2200 MHz"));
            Assert.True(Row("power").Visible);
            Assert.StartsWith("0 change(s) pending", Status);
            Assert.False(Btn("Apply on this PC").Enabled);

            // A 100-byte zero file is refused, and the card heading proves the previously loaded
            // firmware is still shown.
            Load(Firmware.Write(new byte[100], "junk.bin"));
            Assert.Contains("Robjørn: This file can't be used:", Program.Log);
            Assert.NotNull(L("Radeon Pro V620  ·  Navi 21  ·  v620.rom"));

            // Grows the table by 4 bytes and writes the new length into its first two bytes, so
            // the file still loads but the layout check reports problems.
            byte[] t = Firmware.Navi21Table();
            Array.Resize(ref t, t.Length + 4);
            BitConverter.GetBytes((ushort)t.Length).CopyTo(t, 0);
            Load(Firmware.Write(Firmware.Rom(t), "odd.rom"));
            Assert.Contains("Robjørn: The table layout check found problems:", Program.Log);
            Assert.Contains("Layout check FAILED", L("PCI 1002:73A1").Text);
        }

        [Fact]
        public void KnobEntrySliderAndResetUpdatePendingChanges()
        {
            Load(rom);
            KnobRow g = Row("gfx");
            // Return on an unchanged entry keeps the stock 2571 and adds no change, so the Stock
            // preset stays selected.
            Ui.Key(g.Entry.T, Keys.Return);
            Assert.Equal("2571", g.Entry.T.Text);
            Assert.StartsWith("0 change(s) pending", Status);
            Assert.True(Btn("Stock").Selected);

            KnobRow p = Row("power");
            // 275 W against a 250 W stock is +25 W, which is +10.0%; the DC limit follows by the
            // same ratio, 300 to 330, so one knob gives two pending changes.
            Enter(p, 275);
            Assert.Equal("Stock 250 W   ·   range 125 - 375   ·   +25 W (+10.0%)", p.Info.Text);
            Assert.Matches(@"SocketPowerLimitAc\[PPT0\]\s+250 → 275\s+W", Summary);
            Assert.Matches(@"SocketPowerLimitDc\[PPT0\]\s+300 → 330\s+W", Summary);
            Assert.StartsWith("2 change(s) pending   ·   SHA-256 ", Status);
            Assert.True(Btn("Custom").Selected);

            // Pressing and releasing at the slider's right edge moves it to the top of the normal
            // range, 2955.
            Ui.Mouse(g.Slider, "Down", g.Slider.Width);
            Ui.Mouse(g.Slider, "Up", g.Slider.Width);
            Assert.Equal(2955, g.Value);
            Assert.Equal("2955", g.Entry.T.Text);
            // Typed values snap to the knob's step: 2603 becomes 2605, and the gfx knob still
            // contributes two changes, giving four.
            Enter(g, 2603);
            Assert.Equal(2605, g.Value);
            Assert.StartsWith("4 change(s) pending", Status);

            // Reset returns power to stock 250, dropping both the AC and DC changes, so only the
            // two gfx changes remain.
            Ui.Click(p.Reset);
            Assert.Equal(250, p.Value);
            Assert.StartsWith("2 change(s) pending", Status);

            // A value past the normal range is warned about twice in the log but still accepted
            // and applied.
            Enter(p, 450);
            Assert.Contains("Robjørn: 450 W is outside the normal range (125 - 375).", Program.Log);
            Assert.Contains(Program.Log, l => l.StartsWith("Robjørn: Extended ranges allow"));
            Assert.Equal(450, p.Value);
            Assert.Matches(@"SocketPowerLimitAc\[PPT0\]\s+250 → 450", Summary);
        }

        [Fact]
        public void PresetsBannerUnlockAndWarnings()
        {
            Load(rom);
            // The starred preset is an overclock, so the banner names its ceiling and the GFX TDC
            // row moves to 345.
            Ui.Click(Btn("2350 MHz*"));
            Label banner = L("⚠  Overclock active");
            Assert.True(banner.Visible);
            Assert.StartsWith("⚠  Overclock active (ceiling 2350 MHz, 1150 mV, 300 W)", banner.Text);
            Assert.Equal(345, Row("tdc_gfx").Value);
            Ui.Click(Btn("Efficient"));
            // Choosing a non-overclock preset hides the banner's whole container, not just the
            // label.
            Assert.False(banner.Parent.Visible);
            Assert.Equal(212, Row("power").Value);
            // Selecting the overclock preset a second time must not log the cooling warning again.
            Ui.Click(Btn("2350 MHz*"));
            Assert.Single(Program.Log, l => l.StartsWith("Robjørn - cooling:"));

            // Unlocking widens every knob's range; the three checks cover power, clock and voltage
            // rows.
            Ui.Click(L("Unlock extended ranges"));
            Assert.Contains(Program.Log, l => l.StartsWith("Robjørn: Extended ranges allow"));
            Assert.Contains("range 75 - 500", Row("power").Info.Text);
            Assert.Contains("range 500 - 3000", Row("gfx").Info.Text);
            Assert.Contains("range 600 - 1350", Row("vgfx").Info.Text);

            // Two memory entries in a row log the memory warning only once.
            Enter(Row("mem"), 2200);
            Enter(Row("mem"), 2250);
            Assert.Single(Program.Log, l => l.StartsWith("Robjørn - memory:"));
        }

        [Fact]
        public void AdvancedSearchGroupsAndCheckBoxesNarrowTheList()
        {
            Load(rom);
            Tab("Advanced");
            // With no filters the count label and the list's item count agree.
            int all = Shown;
            Assert.True(Fields.Visible);
            Assert.Equal(all, Fields.Items.Count);
            // The search box is the single-line Box whose first child holds more than one control;
            // setting its text filters without any key press.
            Ui.Find<Box>(f, b => !b.T.Multiline && b.Controls[0].Controls.Count > 1).T.Text = "memory clock";
            Ui.Pump();
            Assert.InRange(Shown, 1, all - 1);
            Ui.Find<Box>(f, b => !b.T.Multiline && b.Controls[0].Controls.Count > 1).T.Text = "";
            // Clearing the search and showing internal fields must give more rows than the first,
            // unfiltered view.
            Ui.Find<CheckBox>(f, c => c.Text.StartsWith("Show internal")).Checked = true;
            Ui.Pump();
            Assert.True(Shown > all);
            Ui.Find<CheckBox>(f, c => c.Text.StartsWith("Only settings that matter")).Checked = true;
            Ui.Pump();
            int ai = Shown;
            Assert.InRange(ai, 1, all - 1);
            // The Voltage group narrows the already filtered list further.
            Ui.Click(Btn("Voltage"));
            Assert.InRange(Shown, 1, ai - 1);
        }

        [Fact]
        public void CustomEditsRebuildAndABadLineBlocksExport()
        {
            Load(rom);
            Tab("Advanced");
            Ui.Find<Box>(f, b => !b.T.Multiline && b.Controls[0].Controls.Count > 1).T.Text = "board power limit";
            Ui.Pump();
            // Selecting the first match opens its detail panel, which names the raw field and
            // points to the knob that already sets it.
            Fields.SelectedIndex = 0;
            Ui.Pump();
            Assert.NotNull(L("smc.SocketPowerLimitAc[PPT0]   (raw field name"));
            Assert.NotNull(L("The \"Power limit\" slider on the Tuning tab already sets this."));
            // The new-value box is the first single-line Box beside the "New value" label.
            L("New value").Parent.Controls.OfType<Box>().First(b => !b.T.Multiline).T.Text = "260";
            Ui.Click(Btn("Add to custom edits"));
            Assert.Equal("smc.SocketPowerLimitAc[PPT0] = 260   # Board power limit\r\n", Custom.T.Text);
            Assert.StartsWith("1 change(s) pending", Status);

            // One unknown field makes the whole custom text invalid: the summary shows the error,
            // the status blocks export, and pressing export only logs that error.
            Custom.T.Text += "smc.NoSuchField = 5\r\n";
            Ui.Pump();
            Assert.Equal("Unknown field: smc.NoSuchField", Summary);
            Assert.Equal("Fix the error before exporting.", Status);
            Ui.Click(Btn("Export files…"));
            Assert.Equal("Robjørn: Unknown field: smc.NoSuchField", Program.Log.Last());

            // Internal fields marked Don't touch are listed but refused even through "Add
            // anyway…".
            Ui.Find<CheckBox>(f, c => c.Text.StartsWith("Show internal")).Checked = true;
            Ui.Find<Box>(f, b => !b.T.Multiline && b.Controls[0].Controls.Count > 1).T.Text = "table_size";
            Ui.Pump();
            Fields.SelectedIndex = 0;
            Ui.Pump();
            Ui.Click(Btn("Add anyway…"));
            Assert.StartsWith("Robjørn: \"Table bookkeeping\" is marked Don't touch.", Program.Log.Last());
        }

        [Fact]
        public void CompatibilityAndHashesShowThisFirmware()
        {
            Load(rom);
            // One power edit is two table changes, which the Hashes tab reports.
            Enter(Row("power"), 275);
            Tab("Compatibility");
            string c = Ui.Find<TextBox>(f, t => t.Text.StartsWith("THIS FIRMWARE")).Text;
            Assert.Contains("Card / chip      Radeon Pro V620 · Navi 21 (RDNA 2 · SMU 11.0.7, table revision 15)", c);
            Assert.Contains("Layout check     PASSED (2470-byte table)", c);
            Assert.Contains("Table SHA-256    " + Rom.Sha256(Firmware.Navi21Table()), c);
            Assert.Contains("NOT SUPPORTED", c);
            Tab("Hashes");
            string h = Ui.Find<TextBox>(f, t => t.Text.StartsWith("Firmware file")).Text;
            Assert.Contains("Firmware file      v620.rom\r\n  SHA-256          " + Rom.Sha256(File.ReadAllBytes(rom)), h);
            Assert.Contains("Stock table        2470 bytes at 0x400", h);
            Assert.Contains("Modified table     2 change(s)", h);
            Assert.Contains("Robjørn exe\r\n  SHA-256          " + Rom.Sha256(File.ReadAllBytes(Application.ExecutablePath)), h);
        }

        [Fact]
        public void ExportWritesTheFilesIntoANewFolder()
        {
            Load(rom);
            Enter(Row("power"), 275);
            string dir = Path.GetDirectoryName(rom);
            // Export opens a folder picker; the step selects the ROM's folder, and export then
            // creates a new Calnetro_ subfolder inside it.
            Ui.WhileModal(() => Ui.Click(Btn("Export files…")), Ui.PickFolder(dir));
            // Single also proves that exactly one export folder was created.
            string outDir = Directory.GetDirectories(dir, "Calnetro_*").Single();
            Assert.Equal("Exported to " + outDir, Status);
            Assert.Contains("Robjørn: Export these changes to the Radeon Pro V620?", Program.Log);
            Assert.Contains("Robjørn: Saved to:", Program.Log);
            // File names are sorted ordinally so the expected list does not depend on the file
            // system's order.
            Assert.Equal(new[] { "SHA256SUMS", "apply_linux.sh", "apply_windows.ps1", "ecc_linux.sh", "manifest.json", "pp_table.bin", "pp_table_stock.bin", "softppt.reg" },
                Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The exported table holds the new 275 W as a 16-bit value at offset Navi21.DriverSize
            // + 12.
            Assert.Equal(275, BitConverter.ToUInt16(File.ReadAllBytes(Path.Combine(outDir, "pp_table.bin")), Navi21.DriverSize + 12));
        }

        [Fact]
        public void SavedProfileLoadsBack()
        {
            Load(rom);
            Enter(Row("power"), 275);
            Custom.T.Text = "smc.TemperatureLimit[MEM] = 90\r\n";
            string file = Path.Combine(Path.GetDirectoryName(rom), "mine.calnetro");
            Ui.WhileModal(() => Ui.Click(Btn("Save profile")), Ui.PickFile(file));
            string saved = File.ReadAllText(file);
            Assert.Contains("table_sha256=" + Rom.Sha256(Firmware.Navi21Table()), saved);
            // Line ends are normalised before matching, since the profile is written with the
            // platform's newline.
            Assert.Contains("chip=Navi 21\r\nunlocked=0\r\n", saved.Replace(Environment.NewLine, "\r\n"));
            Assert.Contains("knob.power=275", saved);
            Assert.EndsWith("[custom]" + Environment.NewLine + "smc.TemperatureLimit[MEM] = 90\r\n", saved);

            // Back to stock with no custom text before loading, so the values that follow can only
            // come from the profile.
            Ui.Click(Btn("Stock"));
            Custom.T.Text = "";
            Assert.StartsWith("0 change(s)", Status);
            Ui.WhileModal(() => Ui.Click(Btn("Load profile")), Ui.PickFile(file));
            Assert.Equal("Profile loaded.", Status);
            Assert.Equal(275, Row("power").Value);
            Assert.StartsWith("smc.TemperatureLimit[MEM] = 90", Custom.T.Text);
            // The loaded custom edit lowers the memory temperature limit from stock 95 to 90.
            Assert.Matches(@"TemperatureLimit\[MEM\]\s+95 → 90", Summary);

            // Changing only the chip line makes loading refuse the profile with a chip mismatch.
            File.WriteAllText(file, saved.Replace("chip=Navi 21", "chip=Vega 10"));
            Ui.WhileModal(() => Ui.Click(Btn("Load profile")), Ui.PickFile(file));
            Assert.Equal("Robjørn: This profile is for a Vega 10 card, but the loaded firmware is Navi 21.", Program.Log.Last());
        }
    }
}
