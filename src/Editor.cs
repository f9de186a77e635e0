/*
 * Turns edit requests into an edited power table and writes install files for it. Apply rounds
 * each requested value to what the field's raw integer can hold and checks it against limits
 * unless forced. It then writes the value into the working table and reports differences from the
 * stock table. Export writes both tables, Windows and Linux scripts and a .reg file, then a
 * SHA256SUMS list and manifest.json hashed from the files as written. Each generated script embeds
 * the table's SHA-256, and the install scripts refuse a table that does not match it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Calnetro
{
    /// <summary>Save the table out once it is edited - as bytes and a script for Linux, and as a registry file and script for Windows.</summary>
    public static class Editor
    {
        /// <summary>
        /// Parent key of the four-digit driver subkeys; Reg writes under it and the PowerShell
        /// script searches it.
        /// </summary>
        public const string RegClass =
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        /// <summary>Checks the given values against the safety limits unless forced, writes them into the table and returns what differs from stock.</summary>
        public static List<Change> Apply(Table t, Table stock, List<KeyValuePair<string, double>> sets,
            bool force, double voltCeil)
        {
            var changes = new List<Change>();
            foreach (var kv in sets)
            {
                Field f; int i;
                t.Resolve(kv.Key, out f, out i);
                // The stored value is an integer, so the request is rounded to a step of 1/Scale;
                // for example, scale 4 and value 1.1 give raw 4, so wanted becomes 1.0.
                long raw = (long)Math.Round(kv.Value * f.Scale);
                double wanted = raw / f.Scale;
                // Limits and changes are measured against the stock table, not against earlier
                // edits in t.
                double old = stock.Get(f, i);

                if (!force)
                {
                    // The ceiling only binds mV fields whose names match one of these patterns;
                    // other mV fields pass unchecked.
                    if (f.Unit == "mV" && wanted > voltCeil &&
                        (f.Name.Contains("MaxVoltage") || f.Name.StartsWith("Vddc") || f.Name.Contains("VddcLimit")))
                        throw new VfException(string.Format(
                            "{0} = {1} mV is above the {2} mV safety ceiling. Turn on extended ranges to allow it.",
                            f.Label(i), wanted, voltCeil));
                    // The check is skipped when stock is zero or negative; with stock 200, a value
                    // of 300 passes and 301 throws.
                    if ((f.Name.Contains("PowerLimit") || f.Name.Contains("TdcLimit")) && old > 0 && wanted > old * 1.5)
                        throw new VfException(string.Format(
                            "{0} = {1} is more than 1.5× stock ({2}). Turn on extended ranges to allow it.",
                            f.Label(i), wanted, old));
                    // A throw leaves earlier entries of sets already written into t.
                    if (f.Unit == "°C" && f.Name.Contains("Limit") && wanted > 110)
                        throw new VfException(string.Format(
                            "{0} = {1} °C is above 110 °C. Turn on extended ranges to allow it.", f.Label(i), wanted));
                }

                t.SetRaw(f, i, raw);
                // A later entry for the same field replaces the earlier one, and a value set back
                // to stock leaves no entry at all.
                changes.RemoveAll(c => c.Field == f.Label(i));
                if (Math.Abs(wanted - old) > 1e-9)
                    changes.Add(new Change { Field = f.Label(i), Old = old, New = wanted, Unit = f.Unit });
            }
            return changes;
        }

        /// <summary>
        /// Export hashes these files in this order for SHA256SUMS and manifest.json, so Export must
        /// write every name listed here.
        /// </summary>
        public static readonly string[] Outputs = new[]
        {
            "pp_table.bin", "pp_table_stock.bin", "apply_windows.ps1", "softppt.reg", "apply_linux.sh", "ecc_linux.sh"
        };

        public static Dictionary<string, string> Export(string dir, LoadedRom rom, Table mod, List<Change> changes)
        {
            // Existing files with the same names are overwritten.
            Directory.CreateDirectory(dir);
            Func<string, string> P = n => Path.Combine(dir, n);

            File.WriteAllBytes(P("pp_table.bin"), mod.Data);
            File.WriteAllBytes(P("pp_table_stock.bin"), rom.Stock.Data);
            // The Windows script accepts the main device id and any extra ids; the Linux script
            // below only matches rom.Device.
            File.WriteAllText(P("apply_windows.ps1"), Ps1(mod.Data, rom.Vendor, new[] { rom.Device }.Concat(rom.AlsoDevices)),
                new UTF8Encoding(false));
            // regedit needs the byte order mark or it cannot read the file
            File.WriteAllText(P("softppt.reg"), Reg(mod.Data), Encoding.Unicode);
            // Shell scripts get LF line ends and no BOM so the shell can run them.
            File.WriteAllText(P("apply_linux.sh"), Sh(mod.Data, rom.Vendor, rom.Device).Replace("\r\n", "\n"),
                new UTF8Encoding(false));
            File.WriteAllText(P("ecc_linux.sh"), Ecc.LinuxScript().Replace("\r\n", "\n"), new UTF8Encoding(false));

            var sums = new Dictionary<string, string>();
            var sb = new StringBuilder();
            foreach (var n in Outputs)
            {
                // Hashes are read back from disk, so they cover the exact bytes written, including
                // the .reg file's BOM.
                sums[n] = Rom.Sha256(File.ReadAllBytes(P(n)));
                // Two spaces between hash and name is the layout that sha256sum -c reads.
                sb.Append(sums[n] + "  " + n + "\n");
            }
            File.WriteAllText(P("SHA256SUMS"), sb.ToString(), new UTF8Encoding(false));

            // The JSON is built by hand; only the source name and units pass through Esc.
            var m = new StringBuilder();
            m.Append("{\n");
            m.AppendFormat("  \"tool\": \"Calnetro {0}\",\n", Program.Version);
            m.AppendFormat("  \"card\": \"{0}\",\n  \"chip\": \"{1}\",\n", rom.CardName, mod.Fam.Chip);
            m.AppendFormat("  \"pci_id\": \"{0:X4}:{1:X4}\",\n", rom.Vendor, rom.Device);
            m.AppendFormat("  \"source\": \"{0}\",\n  \"source_sha256\": \"{1}\",\n", Esc(rom.FileName), rom.FileSha);
            m.AppendFormat("  \"stock_table_sha256\": \"{0}\",\n  \"modified_table_sha256\": \"{1}\",\n",
                rom.TableSha, sums["pp_table.bin"]);
            m.Append("  \"changes\": [\n");
            // A comma follows every entry but the last, so an empty changes list gives an empty
            // array.
            for (int i = 0; i < changes.Count; i++)
                m.AppendFormat("    {{\"field\": \"{0}\", \"old\": {1}, \"new\": {2}, \"unit\": \"{3}\"}}{4}\n",
                    changes[i].Field, Num(changes[i].Old), Num(changes[i].New), Esc(changes[i].Unit),
                    i < changes.Count - 1 ? "," : "");
            m.Append("  ],\n  \"files\": {\n");
            for (int i = 0; i < Outputs.Length; i++)
                m.AppendFormat("    \"{0}\": \"{1}\"{2}\n", Outputs[i], sums[Outputs[i]], i < Outputs.Length - 1 ? "," : "");
            m.Append("  }\n}\n");
            File.WriteAllText(P("manifest.json"), m.ToString(), new UTF8Encoding(false));
            return sums;
        }

        /// <summary>
        /// Null becomes an empty string; only backslashes and double quotes are escaped.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }
        /// <summary>
        /// Invariant culture keeps the decimal dot; for example, 1.23456 prints as 1.23 and 5.0 as
        /// 5.
        /// </summary>
        public static string Num(double d) { return d.ToString("0.##", CultureInfo.InvariantCulture); }

        public static string Ps1(byte[] table, int ven, int dev) { return Ps1(table, ven, new[] { dev }); }

        /// <summary>A PowerShell script that writes the table into the registry of each matching card in this PC, or removes it.</summary>
        /// <remarks>
        /// Cards are found by their PCI device id, with the driver's matching id as a fallback.
        /// Only the ids the table was built for are searched; with no match the script stops without writing.
        /// </remarks>
        public static string Ps1(byte[] table, int ven, IEnumerable<int> devs)
        {
            // the card ids this table was built for, as PowerShell would list them
            var ids = devs.Where(d => d != 0).Distinct().Select(d => d.ToString("X4")).ToList();
            // Ids are upper-case four-digit hex, the form DevOf returns, so -contains compares
            // like with like.
            var ven4 = ven.ToString("X4");
            string idList = string.Join(", ", ids.Select(i => "DEV_" + i).ToArray());
            var sb = new StringBuilder();
            sb.Append("# Calnetro - install / remove SoftPowerPlayTable for AMD VEN_" + ven4 + " " + idList + "\r\n");
            sb.Append("# Elevated PowerShell:  .\\apply_windows.ps1   |   .\\apply_windows.ps1 -Remove   |   -NoRestart\r\n");
            sb.Append("param([switch]$Remove, [switch]$NoRestart)\r\n$ErrorActionPreference = 'Stop'\r\n");
            sb.Append("if (-not ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) { throw 'Run this as Administrator.' }\r\n");
            sb.Append("$ven = '" + ven4 + "'\r\n$devs = @(" + string.Join(",", ids.Select(i => "'" + i + "'").ToArray()) + ")\r\n");
            sb.Append("$cls = 'HKLM:\\" + RegClass + "'\r\n");
            sb.Append("$table = [Convert]::FromBase64String('" + Convert.ToBase64String(table) + "')\r\n");
            // The hash is of the table as embedded; when applying, the script recomputes it from
            // the decoded base64 and stops on mismatch, but -Remove skips this check.
            sb.Append("$expectedSha256 = '" + Rom.Sha256(table) + "'\r\n");
            sb.Append("$actualSha256 = ([BitConverter]::ToString([Security.Cryptography.SHA256]::Create().ComputeHash($table)) -replace '-', '').ToLower()\r\n");
            sb.Append("if (-not $Remove) {\r\n  if ($actualSha256 -ne $expectedSha256) { throw \"Table SHA-256 mismatch ($actualSha256). File corrupted or edited - not applying.\" }\r\n  Write-Host \"Table SHA-256 OK: $actualSha256\"\r\n}\r\n");
            // Returns the four hex digits after DEV_ in upper case, or an empty string, which
            // never matches a listed id.
            sb.Append("function DevOf($id) { $m = [regex]::Match($id, 'DEV_([0-9A-Fa-f]{4})'); if ($m.Success) { $m.Groups[1].Value.ToUpper() } else { '' } }\n");
            sb.Append("# the cards in this PC, by their own PCI id\n");
            // Only present display-class devices with this vendor id count; $targets narrows them
            // to the listed device ids.
            sb.Append("$amd = @(Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.InstanceId -match \"^PCI\\\\VEN_$ven&DEV_\" -and $_.Class -eq 'Display' })\n");
            sb.Append("$targets = @($amd | Where-Object { $devs -contains (DevOf $_.InstanceId) })\n");
            sb.Append("$hits = @()\n");
            sb.Append("foreach ($d in $targets) {\n");
            // The driver property names the card's subkey under the class key; when the query
            // fails, that card adds no key here.
            sb.Append("  $drv = $null; try { $drv = (Get-PnpDeviceProperty -InstanceId $d.InstanceId -KeyName 'DEVPKEY_Device_Driver' -ErrorAction Stop).Data } catch { }\n");
            sb.Append("  if ($drv) { $k = Get-Item ('HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Class\\' + $drv) -ErrorAction SilentlyContinue; if ($k) { $hits += $k } }\n");
            sb.Append("}\n");
            sb.Append("# also the older way (the driver's matching id), for cards Windows could not answer for\n");
            // Only subkeys named with four digits are checked, and a hit needs both a listed
            // device id and this vendor in MatchingDeviceId.
            sb.Append("$hits += @(Get-ChildItem $cls -ErrorAction SilentlyContinue | Where-Object { $_.PSChildName -match '^\\d{4}$' } | Where-Object {\n");
            sb.Append("  $p = Get-ItemProperty $_.PSPath -ErrorAction SilentlyContinue; $p.MatchingDeviceId -and ($devs -contains (DevOf $p.MatchingDeviceId)) -and ($p.MatchingDeviceId.ToUpper() -like \"*VEN_$ven*\") })\n");
            // A key found both ways would be listed twice; sorting on PSPath with -Unique keeps
            // one copy.
            sb.Append("$hits = @($hits | Sort-Object PSPath -Unique)\n");
            // With no key found, the script stops before writing anything and lists the AMD cards
            // it did see.
            sb.Append("if ($hits.Count -eq 0) {\n");
            sb.Append("  $found = if ($amd.Count) { ($amd | ForEach-Object { \"$($_.FriendlyName) (DEV_$(DevOf $_.InstanceId))\" }) -join '; ' } else { 'none' }\n");
            sb.Append("  throw \"No card with $(($devs | ForEach-Object { 'DEV_' + $_ }) -join ' / ') in this PC. AMD cards found: $found. Load the firmware of the card you want to tune in Calnetro (a W6800 reports DEV_73A3, a V620 DEV_73A1).\"\n}\n");
            sb.Append("foreach ($k in $hits) {\n");
            sb.Append("  $desc = (Get-ItemProperty $k.PSPath).DriverDesc\n");
            sb.Append("  if ($Remove) { Remove-ItemProperty -Path $k.PSPath -Name PP_PhmSoftPowerPlayTable -ErrorAction SilentlyContinue; Write-Host \"Removed from $($k.PSChildName) ($desc)\" }\n");
            sb.Append("  else { New-ItemProperty -Path $k.PSPath -Name PP_PhmSoftPowerPlayTable -PropertyType Binary -Value $table -Force | Out-Null; Write-Host \"Wrote $($table.Length)-byte table to $($k.PSChildName) ($desc)\" }\n");
            sb.Append("}\n");
            sb.Append("if (-not $NoRestart) {\n");
            // Only cards found through Get-PnpDevice are restarted; keys found only by the
            // fallback scan wait for a reboot.
            sb.Append("  $targets | ForEach-Object { Write-Host \"Restarting $($_.FriendlyName)\"; Disable-PnpDevice -InstanceId $_.InstanceId -Confirm:$false; Start-Sleep 2; Enable-PnpDevice -InstanceId $_.InstanceId -Confirm:$false }\n");
            sb.Append("  Write-Host 'Done. If nothing changed, reboot.'\n");
            sb.Append("}\n");
            // Some appended lines end in LF and others in CRLF; collapsing to LF first and then
            // expanding gives CRLF everywhere without doubling carriage returns.
            return sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        public static string Reg(byte[] table)
        {
            var sb = new StringBuilder();
            sb.Append("Windows Registry Editor Version 5.00\r\n\r\n");
            // Unlike the script, this file always targets subkey 0000.
            sb.Append("; Calnetro SoftPowerPlayTable. Subkey 0000 is a guess - check DriverDesc first, or use apply_windows.ps1.\r\n\r\n");
            sb.Append("[HKEY_LOCAL_MACHINE\\" + RegClass + "\\0000]\r\n");
            var line = new StringBuilder("\"PP_PhmSoftPowerPlayTable\"=hex:");
            for (int i = 0; i < table.Length; i++)
            {
                // Lower-case bytes with a comma after each but the last, as regedit's hex: format
                // lists them.
                string b = table[i].ToString("x2") + (i < table.Length - 1 ? "," : "");
                // A line never passes 76 characters: the 31-character value name line holds 15
                // bytes, then each two-space continuation line holds 24, each break ending in a
                // backslash.
                if (line.Length + b.Length > 76) { sb.Append(line).Append("\\\r\n"); line.Clear().Append("  "); }
                line.Append(b);
            }
            // The last line is flushed even when the table is empty, leaving just the value name.
            sb.Append(line).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// The script verifies pp_table.bin beside it, then writes it to the pp_table file of every
        /// DRM card whose sysfs vendor and device match.
        /// </summary>
        public static string Sh(byte[] table, int ven, int dev)
        {
            return
                "#!/bin/sh\n" +
                string.Format("# Calnetro - load pp_table into amdgpu for {0:x4}:{1:x4}\n", ven, dev) +
                "# Needs root and amdgpu.ppfeaturemask=0xffffffff. Stock returns on reboot.\n" +
                "set -e\nTABLE=\"$(dirname \"$0\")/pp_table.bin\"\n" +
                "EXPECTED=" + Rom.Sha256(table) + "\n" +
                "ACTUAL=$(sha256sum \"$TABLE\" | cut -d' ' -f1)\n" +
                "[ \"$ACTUAL\" = \"$EXPECTED\" ] || { echo \"SHA-256 mismatch ($ACTUAL) - not applying\"; exit 1; }\n" +
                "echo \"Table SHA-256 OK: $ACTUAL\"\n" +
                "found=0\n" +
                "for d in /sys/class/drm/card*/device; do\n" +
                "  [ -f \"$d/vendor\" ] || continue\n" +
                string.Format("  [ \"$(cat \"$d/vendor\")\" = \"0x{0:x4}\" ] && [ \"$(cat \"$d/device\")\" = \"0x{1:x4}\" ] || continue\n", ven, dev) +
                "  echo \"Writing -> $d/pp_table\"; cat \"$TABLE\" > \"$d/pp_table\"; found=1\n" +
                "done\n" +
                string.Format("[ $found = 1 ] || {{ echo \"No {0:x4}:{1:x4} GPU found\"; exit 1; }}\n", ven, dev);
        }
    }
}
