/*
 * Carries out the form's user actions: a scripted Demo entry point, export and on-PC apply of the
 * edited table, removal of an applied table, and saving and loading of profiles. Export and apply
 * both pass through Ready, which refuses when no firmware is loaded or the last build failed, and
 * which ends in a confirmation listing each pending change. Apply and remove then call PickTargets
 * to settle which PCI device ids receive the table, and launch a generated PowerShell script
 * through RunElevated. All of them read rom, current, currentChanges and buildError, which only
 * Rebuild refreshes, so an edit must be followed by Rebuild before these run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calnetro
{
    public partial class MainForm
    {
        /// <summary>
        /// Puts the form into a requested state without clicks. Unlock is set first so that
        /// ApplyPreset clamps against the extended ranges; setting the box still runs OnUnlock and
        /// its confirmation. Then come the preset, each name=value knob pair, a Rebuild so the knob
        /// changes reach the table, and last the tab. Knob values go through SetRow, which does not
        /// clamp, so a pair can set a value outside the slider range. An unknown name is skipped,
        /// and each known one switches the preset to Custom.
        /// </summary>
        public void Demo(string preset, string tab, bool unlock, string knobs)
        {
            if (unlock)
            {
                unlockBox.Checked = true;
            }
            if (!string.IsNullOrEmpty(preset))
            {
                ApplyPreset(preset);
            }
            // A null knobs string becomes empty and yields no pairs. RemoveEmptyEntries drops
            // empty items, so "gfx=2400,,power=300," gives exactly two pairs. Each value is parsed
            // with the invariant culture, so the decimal sign is always a dot.
            foreach (string k in (knobs ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = k.Split('=');
                KnobRow r;
                if (rows.TryGetValue(kv[0], out r))
                {
                    SetRow(r, double.Parse(kv[1], CultureInfo.InvariantCulture));
                    MarkCustom();
                }
            }
            Rebuild();
            if (tab == "Advanced" || tab == "AdvancedSel")
            {
                ShowTab("Advanced");
                if (tab == "AdvancedSel")
                {
                    // Setting the search text fires TextChanged, which runs RefreshFieldList. By
                    // the next line the list already holds only items matching both words, and the
                    // last one can be selected.
                    search.T.Text = "memory clock";
                    if (fieldList.Items.Count > 0)
                    {
                        fieldList.SelectedIndex = fieldList.Items.Count - 1;
                    }
                }
            }
            else if (tab == "Coffee")
            {
                // BeginInvoke queues the modal dialog to run after Demo returns, so the caller is
                // not held inside ShowDialog.
                BeginInvoke(new Action(ShowCoffee));
            }
            else if (tab == "ECC")
            {
                ShowTab("Memory ECC");
                if (eccList.Items.Count > 3)
                {
                    // ShowTab for this page has just run RefreshEcc, so eccList holds freshly read
                    // cards. The fourth entry (index 3) is selected only when at least four exist.
                    eccList.SetSelected(3, true);
                }
            }
            else if (tab == "USB")
            {
                ShowTab("Memory ECC");
                BeginInvoke(new Action(delegate
                {
                    // Uses the eccCards list filled by that same refresh, with no preselected
                    // cards and the off choice. It is queued like the dialog above, so Demo
                    // finishes first.
                    UsbStickForm f = new UsbStickForm(eccCards, null, false);
                    f.Show(this);
                }));
            }
            else if (tab == "USBWARN")
            {
                ShowTab("Memory ECC");
                BeginInvoke(new Action(delegate
                {
                    // When no stick is listed, a placeholder disk with only a name is built so the
                    // warning form can still be shown.
                    UsbDisk d = UsbStick.List().FirstOrDefault()
                        ?? new UsbDisk { Name = "USB stick" };
                    WipeWarningForm f = new WipeWarningForm(d);
                    f.Show(this);
                }));
            }
            else
            {
                // A null or empty tab falls back to Tuning. Any other name is passed through, and
                // a name that matches no page leaves every page hidden.
                ShowTab(string.IsNullOrEmpty(tab) ? "Tuning" : tab);
            }
        }

        // ----------------------------------------------------- export/apply
        bool Ready(string verb)
        {
            // Shared gate for Export and ApplyHere, checked in this order: a firmware must be
            // loaded, the last Rebuild must have succeeded, a failed layout check needs an
            // explicit Yes, and a final Yes/No lists the changes. Only that last Yes returns true;
            // every other path shows a message or takes a No and returns false.
            if (rom == null)
            {
                Msg.Show(this, "Load the firmware from the card you want to overclock first.", "Robjørn");
                return false;
            }
            // buildError holds the VfException text from the last Rebuild. It is shown as is, and
            // the values or custom edits have to be corrected before anything can be exported.
            if (buildError != null)
            {
                Msg.Show(this, buildError, "Robjørn", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            if (rom.Stock.Problems.Count > 0)
            {
                if (Msg.Show(this,
                        "The firmware layout check failed, so values may land in the wrong place.\n\n" + verb + " anyway?",
                        "Robjørn", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return false;
                }
            }
            string summary;
            if (currentChanges.Count == 0)
            {
                // An empty change list is still let through after confirmation, so the stock table
                // itself can be exported or applied.
                summary = "There are no changes - this is the stock table. " + verb + " anyway?";
            }
            else
            {
                // Each change becomes one bullet, for example "•  field:  2500 → 2600 MHz", with
                // old and new values formatted by KnobRow.Fmt and the change's unit appended.
                summary = verb + " these changes to the " + rom.CardName + "?\n\n" +
                    string.Join("\n", currentChanges.Select(c =>
                        "•  " + c.Field + ":  " + KnobRow.Fmt(c.Old) + " → " + KnobRow.Fmt(c.New) + " " + c.Unit));
                // The cooling paragraph and the warning icon appear only when the same GfxHot or
                // MemHot tests used by the banner are true.
                if (GfxHot || MemHot)
                {
                    summary += "\n\nCOOLING: these clocks need strong forced airflow through the heatsink. Make sure your cooling is in place and watch temperatures while testing.";
                }
            }
            return Msg.Show(this, summary, "Robjørn", MessageBoxButtons.YesNo,
                GfxHot || MemHot ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Writes the export files into a new subfolder of the folder the user picks, named from
        /// the local time down to the second, so consecutive exports land in separate folders.
        /// Editor.Export returns a map of file name to SHA-256, and the dialog prints the entry
        /// keyed pp_table.bin as the modified table hash. Any exception inside the try, from
        /// writing the files or from that lookup, is shown as an export failure and leaves the
        /// status line unchanged.
        /// </summary>
        void Export()
        {
            if (!Ready("Export"))
            {
                return;
            }
            using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Choose where to save the Robjørn output folder" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string dir = Path.Combine(dlg.SelectedPath, "Calnetro_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                try
                {
                    Dictionary<string, string> h = Editor.Export(dir, rom, current, currentChanges);
                    status.Text = "Exported to " + dir;
                    status.ForeColor = Th.Ok;
                    Msg.Show(this,
                        "Saved to:\n" + dir + "\n\nWindows: run apply_windows.ps1 as Administrator" +
                        "\nLinux: sudo ./apply_linux.sh" +
                        "\nLinux memory ECC: sudo ./ecc_linux.sh status|on|off" +
                        "\n\nModified table SHA-256:\n" + h["pp_table.bin"],
                        "Robjørn");
                    if (IsWindows)
                    {
                        // Explorer is opened only on Windows. The path is quoted so a folder name
                        // with spaces arrives as one argument.
                        Process.Start("explorer.exe", "\"" + dir + "\"");
                    }
                }
                catch (Exception ex)
                {
                    Msg.Show(this, "Export failed:\n" + ex.Message, "Robjørn", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Per-user local application data folder for generated files. CreateDirectory does nothing
        /// when the folder already exists, so every call can use the result directly.
        /// </summary>
        static string WorkDir()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnetro");
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Starts PowerShell on a script through the runas verb, which needs UseShellExecute and
        /// raises the elevation prompt. -ExecutionPolicy Bypass lets the generated script run, and
        /// -NoExit keeps its window open so the output can be read. The result only says whether
        /// the process started: it returns true without waiting for the script, and false when the
        /// prompt is declined, which surfaces as Win32Exception.
        /// </summary>
        bool RunElevated(string ps1, string extraArgs)
        {
            try
            {
                Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -NoExit -File \"" + ps1 + "\" " + extraArgs)
                {
                    Verb = "runas", UseShellExecute = true
                });
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Source of the AMD display devices in this PC, as device id and name.
        /// </summary>
        public static Func<List<KeyValuePair<int, string>>> CardsSource;

        /// <summary>
        /// Lists display devices for PickTargets. When CardsSource is set, it answers instead of
        /// the query. Otherwise PowerShell prints one "InstanceId|FriendlyName" line per present
        /// device that passes the vendor filter. The regex takes the four hex digits after DEV_ as
        /// the key and the text after the first '|' as the name, so an id containing DEV_73A1 gives
        /// key 0x73A1. Lines that don't match are skipped. Any exception returns null, which
        /// callers treat as "unknown" rather than "no cards".
        /// </summary>
        static List<KeyValuePair<int, string>> PresentAmd()
        {
            if (CardsSource != null)
            {
                return CardsSource();
            }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -Command \"Get-PnpDevice -PresentOnly -Class Display -ErrorAction SilentlyContinue | " +
                    "Where-Object { $_.InstanceId -match '^PCI\\\\VEN_1002' } | " +
                    "ForEach-Object { $_.InstanceId + '|' + $_.FriendlyName }\"")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (Process p = Process.Start(psi))
                {
                    // The output is read to the end before WaitForExit, so the child cannot stall
                    // on a full output pipe while this side waits for it to exit. The wait is
                    // capped at 20 seconds.
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(20000);
                    List<KeyValuePair<int, string>> r = new List<KeyValuePair<int, string>>();
                    foreach (string line in o.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Match m = Regex.Match(line, @"DEV_([0-9A-Fa-f]{4}).*?\|(.*)$");
                        if (!m.Success)
                        {
                            continue;
                        }
                        r.Add(new KeyValuePair<int, string>(Convert.ToInt32(m.Groups[1].Value, 16), m.Groups[2].Value.Trim()));
                    }
                    return r;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decides which extra device ids receive the table. AlsoDevices is cleared on each call,
        /// so an earlier answer never carries over. Only firmware with id 0x73A1 or 0x73A3 can
        /// prompt, and only when the PC reports at least one card with the other id of the pair;
        /// every other case returns true with no extra ids. Returns false when the user cancels, or
        /// answers No while no card with the firmware's own id is present.
        /// </summary>
        bool PickTargets(string what)
        {
            rom.AlsoDevices.Clear();
            if (rom.Device != 0x73A1 && rom.Device != 0x73A3)
            {
                return true;
            }
            List<KeyValuePair<int, string>> cards = PresentAmd();
            // null means the device query failed or threw. The table then goes to the firmware's
            // own id only, and nothing is asked.
            if (cards == null)
            {
                return true;
            }
            // other is the partner id: 0x73A1 maps to 0x73A3 and back. The name lambda gives the
            // fixed display text for either id.
            int other = rom.Device == 0x73A1 ? 0x73A3 : 0x73A1;
            Func<int, string> name = d => d == 0x73A1 ? "Radeon Pro V620 (DEV_73A1)" : "Radeon Pro W6800 (DEV_73A3)";
            List<KeyValuePair<int, string>> same = cards.Where(c => c.Key == rom.Device).ToList();
            List<KeyValuePair<int, string>> otherC = cards.Where(c => c.Key == other).ToList();
            if (otherC.Count == 0)
            {
                return true;
            }
            string list = string.Join("\n  ", otherC.Select(c => c.Value).ToArray());
            string ask =
                "This firmware is from a " + name(rom.Device) + ".\n\n" +
                (same.Count > 0 ? same.Count + " card(s) in this PC match it. " : "No card in this PC reports that id. ") +
                otherC.Count + " card(s) report as " + name(other) + ":\n  " + list + "\n\n" +
                (other == 0x73A3 ? "That is a real W6800, or a V620 running W6800 firmware." : "That is a V620 (or another board with the V620 id).") + "\n\n" +
                what + " this table on them too?\n\n" +
                "Yes - only if they are the same board as this firmware (for example V620s running W6800 firmware).\n" +
                "No - " + (same.Count > 0 ? "only the matching card(s)." : "nothing is done. Load the firmware of those cards instead (a real W6800 has its own firmware: dump it and load it here).");
            DialogResult r = Msg.Show(this, ask, "Robjørn", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel)
            {
                return false;
            }
            if (r == DialogResult.Yes)
            {
                rom.AlsoDevices.Add(other);
                return true;
            }
            // Worked case: the firmware id is 0x73A1, and the PC reports two 0x73A3 cards and none
            // with 0x73A1. Yes adds 0x73A3 and continues. No returns false because same is empty,
            // so the caller does nothing.
            return same.Count > 0;
        }

        /// <summary>
        /// Unlike Export, a failed layout check blocks apply outright instead of asking. After that
        /// the order is Ready, then PickTargets (which fills rom.AlsoDevices), then a fresh export
        /// into a timestamped folder under WorkDir, then the elevated apply_windows.ps1 from that
        /// folder.
        /// </summary>
        void ApplyHere()
        {
            if (rom != null && rom.Stock.Problems.Count > 0)
            {
                Msg.Show(this,
                    "Apply is blocked because this firmware failed the layout check:\n\n" + string.Join("\n", rom.Stock.Problems) +
                    "\n\nWriting a table with the wrong layout could stop the driver from loading. " +
                    "See the Compatibility tab for supported cards.",
                    "Robjørn", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!Ready("Apply"))
            {
                return;
            }
            if (!PickTargets("Apply"))
            {
                status.Text = "Nothing was applied.";
                status.ForeColor = Th.Warn;
                return;
            }
            string dir = Path.Combine(WorkDir(), "applied_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Editor.Export(dir, rom, current, currentChanges);
            if (RunElevated(Path.Combine(dir, "apply_windows.ps1"), string.Empty))
            {
                status.Text = "Applying… approve the admin prompt. The screen may flicker while the card restarts.";
                status.ForeColor = Th.Ok;
            }
            else
            {
                status.Text = "Admin prompt was cancelled. Nothing was applied.";
                status.ForeColor = Th.Warn;
            }
        }

        /// <summary>
        /// Resets the cards to the firmware's stock table. A device id of 0, meaning no firmware or
        /// one without an id, is refused because the script needs ids to target. The removal script
        /// is built from the stock table bytes, the vendor id and the device list, written without
        /// a byte-order mark, and run with -Remove. When the elevation prompt is declined, the
        /// status line is left as it was.
        /// </summary>
        void RemoveHere()
        {
            int dev = rom != null ? rom.Device : 0;
            if (dev == 0)
            {
                Msg.Show(this, "Load the card's firmware first so Robjørn knows which device to reset.", "Robjørn");
                return;
            }
            if (Msg.Show(this, "Remove the overclock from every matching card on this PC and go back to the firmware's stock table?",
                    "Robjørn", MessageBoxButtons.YesNo, MessageBoxIcon.None) != DialogResult.Yes)
            {
                return;
            }
            if (!PickTargets("Remove the overclock using"))
            {
                return;
            }
            string ps1 = Path.Combine(WorkDir(), "remove_windows.ps1");
            // The target list is the firmware's own id followed by any ids PickTargets added, for
            // example 0x73A1 then 0x73A3 after a Yes.
            File.WriteAllText(ps1, Editor.Ps1(rom.Stock.Data, rom.Vendor, new[] { dev }.Concat(rom.AlsoDevices)), new UTF8Encoding(false));
            if (RunElevated(ps1, "-Remove"))
            {
                status.Text = "Removing… approve the admin prompt.";
                status.ForeColor = Th.Ok;
            }
        }

        // -------------------------------------------------- profiles
        void SaveProfile()
        {
            if (rom == null)
            {
                return;
            }
            // The default file name is the card name with spaces turned into underscores and
            // slashes into hyphens, so it forms a single valid file name.
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "Robjørn profile (*.calnetro)|*.calnetro",
                FileName = rom.CardName.Replace(" ", "_").Replace("/", "-") + ".calnetro"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Profile format: a comment line, then key=value lines for the table hash, the
                // chip and the unlock flag as 1 or 0. One knob.<key> line follows per usable row,
                // then a [custom] line, then the custom-edit text verbatim. LoadProfile splits the
                // file on that marker line.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Calnetro profile");
                sb.AppendLine("table_sha256=" + rom.TableSha);
                sb.AppendLine("chip=" + rom.Stock.Fam.Chip);
                sb.AppendLine("unlocked=" + (unlocked ? 1 : 0));
                foreach (KnobRow r in rows.Values)
                {
                    if (r.Ok)
                    {
                        sb.AppendLine("knob." + r.K.Key + "=" + KnobRow.Fmt(r.Value));
                    }
                }
                sb.AppendLine("[custom]");
                sb.Append(extra.T.Text);
                File.WriteAllText(dlg.FileName, sb.ToString());
                status.Text = "Profile saved: " + dlg.FileName;
                status.ForeColor = Th.Ok;
            }
        }

        /// <summary>
        /// Only lines before an exact "[custom]" line are parsed; with no marker, all lines are. A
        /// line counts when it contains '=' and does not start with '#'. The key is the text before
        /// the first '=' and the value is everything after it, so "a=b=c" gives key a and value
        /// b=c.
        /// </summary>
        void LoadProfile()
        {
            if (rom == null)
            {
                return;
            }
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Robjørn profile (*.calnetro)|*.calnetro|All files (*.*)|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string[] lines = File.ReadAllLines(dlg.FileName);
                int cut = Array.IndexOf(lines, "[custom]");
                Dictionary<string, string> kv = lines.Take(cut < 0 ? lines.Length : cut)
                    .Where(l => l.Contains("=") && !l.StartsWith("#"))
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
                string chip;
                // A chip mismatch stops the load, while a table hash mismatch only asks. When the
                // chip or hash key is missing, that check is skipped.
                if (kv.TryGetValue("chip", out chip) && chip != rom.Stock.Fam.Chip)
                {
                    Msg.Show(this, "This profile is for a " + chip + " card, but the loaded firmware is " + rom.Stock.Fam.Chip + ".", "Robjørn");
                    return;
                }
                string sha;
                if (kv.TryGetValue("table_sha256", out sha) && sha != rom.TableSha)
                {
                    if (Msg.Show(this, "This profile was made from a different firmware. Load it anyway?", "Robjørn", MessageBoxButtons.YesNo) != DialogResult.Yes)
                    {
                        return;
                    }
                }
                // Unlock is turned on before the knob values are set, so Range returns the
                // extended limits. This goes through OnUnlock's confirmation; if that is declined,
                // the values below are clamped to the normal range. A profile never turns unlock
                // off.
                if (kv.ContainsKey("unlocked") && kv["unlocked"] == "1" && !unlocked)
                {
                    unlockBox.Checked = true;
                }
                // suspend keeps MarkCustom from reselecting a preset while rows are set one by
                // one. Custom is selected once after the loop.
                suspend = true;
                foreach (KeyValuePair<string, string> p in kv.Where(p => p.Key.StartsWith("knob.")))
                {
                    KnobRow r;
                    double v;
                    // Substring(5) strips the "knob." prefix. Unknown keys, rows absent from this
                    // firmware and unparsable values are skipped. Each value is clamped into the
                    // row's current range: with a range of 500 to 2800, a saved 3000 becomes 2800.
                    if (rows.TryGetValue(p.Key.Substring(5), out r) && r.Ok && double.TryParse(p.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    {
                        double[] rng = Range(r);
                        SetRow(r, Math.Min(Math.Max(v, rng[0]), rng[1]));
                    }
                }
                suspend = false;
                // The custom text is rejoined with CRLF, or cleared when the file has no marker.
                // Setting it fires the box's TextChanged and so a Rebuild; the explicit Rebuild
                // below covers the case where the text did not change.
                extra.T.Text = cut >= 0 ? string.Join("\r\n", lines.Skip(cut + 1)) : string.Empty;
                SelectPreset("Custom");
                Rebuild();
                status.Text = "Profile loaded.";
                status.ForeColor = Th.Ok;
            }
        }

        // ===================================================== ADVANCED
        class AdvItem
        {
            public Field F;
            public int I;
            public string Label;
            public FieldDoc Doc;
            public double Stock;
        }
    }
}
