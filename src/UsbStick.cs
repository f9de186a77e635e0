/*
 * Finds USB disks through the Windows storage WMI classes, decrypts a file container kept next to
 * the executable into a temporary folder, and builds a PowerShell script that erases a chosen
 * stick and copies those files onto it with a small config file. UsbStickForm collects the ECC
 * mode, the cards and the disk, filling its disk list from UsbStick.List, and exposes On, Disk and
 * Picked once it closes with OK. Unpack must run before Script so that the script points at the
 * unpacked folder and deletes it afterwards. Cleanup removes that folder and clears the shared
 * path. When the CALNETRO_FAKE_ECC variable is 1 or 2, listing and unpacking return fixed results
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Calnetro
{
    /// <summary>
    /// Static helpers whose shared state is the unpacked folder path and the Error text left by the
    /// last List call.
    /// </summary>
    public static class UsbStick
    {
        /// <summary>
        /// Full path of the folder made by the last successful Unpack, or null. Script reads it to
        /// choose the payload folder and the cleanup flag, and Cleanup resets it.
        /// </summary>
        static string unpacked;

        const string StickCorrupt = "The stick files are damaged or changed. Download the zip again from downloads.example.";

        /// <summary>
        /// True only when the environment variable is exactly "1" or "2". Any other value, or no
        /// variable at all, gives the real code paths.
        /// </summary>
        static bool Fake { get { string f = Environment.GetEnvironmentVariable("CALNETRO_FAKE_ECC"); return f == "1" || f == "2"; } }

        // ---- finding USB sticks ----
        public static List<UsbDisk> List()
        {
            // Reset first, so an Error left from an earlier call doesn't show after a successful
            // listing.
            Error = string.Empty;
            // Fake mode returns one fixed disk and never queries WMI.
            if (Fake) return new List<UsbDisk> { new UsbDisk { Number = 3, Name = "SanDisk Ultra USB 3.0", Size = 15376318464L, Letters = "E:" } };
            List<UsbDisk> found = new List<UsbDisk>();
            try
            {
                // MSFT_Disk and MSFT_Partition live in this Storage namespace, not in the default
                // root\cimv2.
                ManagementScope scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                using (ManagementObjectSearcher disks = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Number, FriendlyName, Size, BusType, IsBoot, IsSystem FROM MSFT_Disk")))
                {
                    foreach (ManagementObject disk in disks.Get())
                    {
                        // A missing BusType counts as 0, so such a disk is skipped.
                        if (Convert.ToInt32(disk["BusType"] ?? 0) != 7) continue; // 7 = USB
                        UsbDisk d = new UsbDisk
                        {
                            Number = Convert.ToInt32(disk["Number"]),
                            Name = (disk["FriendlyName"] ?? string.Empty).ToString(),
                            Size = Convert.ToInt64(disk["Size"] ?? 0),
                            IsBoot = Convert.ToBoolean(disk["IsBoot"] ?? false),
                            IsSystem = Convert.ToBoolean(disk["IsSystem"] ?? false)
                        };
                        // Boot and system disks are dropped here, so the form can never offer the
                        // Windows disk.
                        if (d.IsBoot || d.IsSystem) continue;
                        // names (letters) of the stick's partitions, nice to show
                        try
                        {
                            // Letter lookup has its own try, so a failure there only leaves
                            // Letters unset and the disk is still listed.
                            using (ManagementObjectSearcher parts = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DriveLetter FROM MSFT_Partition WHERE DiskNumber = " + d.Number)))
                            {
                                // DriveLetter arrives as a number. A partition without a letter
                                // gives char 0, which the A–Z filter removes. Two lettered
                                // partitions E and F give "E: F:".
                                d.Letters = string.Join(" ", parts.Get().Cast<ManagementObject>().Select(p => Convert.ToChar(Convert.ToUInt16(p["DriveLetter"] ?? 0))).Where(ch => ch >= 'A' && ch <= 'Z').Select(ch => ch + ":").ToArray());
                            }
                        }
                        catch { }
                        found.Add(d);
                    }
                }
            }
            catch (Exception ex) { Error = "Couldn't list USB disks: " + ex.Message; }
            // Any disks found before an exception are still returned, sorted by disk number, next
            // to the Error text.
            return found.OrderBy(d => d.Number).ToList();
        }

        // ---- the payload file (lhx1 = encrypted container) -> unpack it into the
        //      user's own temp folder (random name, short-lived) ----
        // Key = KA XOR KB XOR schedule (kept apart so nothing prints as a key).
        static readonly byte[] KA = new byte[32];
        /// <summary>
        /// Both halves are read only inside Unpack, where they are combined with a per-index
        /// schedule.
        /// </summary>
        static readonly byte[] KB = new byte[32];

        /// <summary>
        /// Always resolved from the running executable's folder, not the current directory.
        /// </summary>
        public static string PayloadDir { get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "usb_ecc"); } }

        /// <summary>
        /// Returns null when the container is present, or a user-facing message otherwise. It only
        /// checks that the folder and file exist. Content problems surface later in Unpack.
        /// </summary>
        public static string CheckPayload()
        {
            if (Fake) return null;
            string dir = PayloadDir;
            if (!Directory.Exists(dir)) return "The stick files are missing. Keep the \"usb_ecc\" folder next to Calnetro.exe (it comes in the Robjørn zip).";
            if (!File.Exists(Path.Combine(dir, "payload.lhx"))) return "The stick files are missing. Keep the \"usb_ecc\" folder next to Calnetro.exe (it comes in the Robjørn zip).";
            return null;
        }

        /// <summary>
        /// Returns null on success with dir set to the new folder, or an error message with dir
        /// left null. On success it also records the folder in unpacked for Script and Cleanup.
        /// </summary>
        public static string Unpack(out string dir)
        {
            dir = null;
            if (Fake) { dir = PayloadDir; return null; }
            try
            {
                // leftovers from an aborted earlier run
                try { foreach (string old in Directory.GetDirectories(Path.GetTempPath(), "ecc_stick_*")) if (Directory.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddHours(-2)) Directory.Delete(old, true); } catch { }

                // Container layout: a 4-byte "LHX1" tag, a 16-byte IV at offset 4, then the AES
                // ciphertext from offset 20 to the end.
                byte[] file = File.ReadAllBytes(Path.Combine(PayloadDir, "payload.lhx"));
                // 36 is the 20 header bytes plus one 16-byte AES block, the shortest ciphertext
                // CBC with PKCS7 can produce.
                if (file.Length < 36 || file[0] != 'L' || file[1] != 'H' || file[2] != 'X' || file[3] != 0x31) return StickCorrupt;
                byte[] key = new byte[32];
                // The key is built byte by byte from KA, KB and the index term (i * 73) + 11, cast
                // to a byte.
                for (int i = 0; i < 32; i++) key[i] = (byte)(KA[i] ^ KB[i] ^ ((i * 73) + 11));
                byte[] iv = new byte[16];
                Array.Copy(file, 4, iv, 0, 16);
                byte[] plain;
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    // Wrong padding after decryption throws CryptographicException, which the
                    // outer catch turns into StickCorrupt.
                    using (ICryptoTransform dec = aes.CreateDecryptor()) plain = dec.TransformFinalBlock(file, 20, file.Length - 20);
                }
                // The key copy is wiped once decryption is done. The Aes object was already
                // disposed by the using block.
                Array.Clear(key, 0, key.Length);
                // A fresh name per run: "ecc_stick_" plus the first 12 of the 32 hex digits of a
                // new GUID. GetFullPath normalises it, so the prefix test below compares like with
                // like.
                string workDir = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ecc_stick_" + Guid.NewGuid().ToString("N").Substring(0, 12)));
                int pos = 0;
                // The delegate captures pos, so each call reads four bytes in machine byte order
                // and moves the cursor on.
                Func<int> readInt = delegate { int v = BitConverter.ToInt32(plain, pos); pos += 4; return v; };
                // Plaintext layout: an int32 entry count, then for each entry an int32 name
                // length, the UTF-8 name, an int64 data length and the data bytes.
                int n = readInt();
                HashSet<string> seen = new HashSet<string>();
                for (int k = 0; k < n; k++)
                {
                    int nameLen = readInt();
                    string name = Encoding.UTF8.GetString(plain, pos, nameLen);
                    pos += nameLen;
                    long len = BitConverter.ToInt64(plain, pos);
                    pos += 8;
                    string expectedSha;
                    // Only names listed in UsbPayload.Files are accepted, and the data must fit
                    // inside the plaintext before any bytes are copied.
                    if (!UsbPayload.Files.TryGetValue(name, out expectedSha) || len < 0 || pos + len > plain.Length) return StickCorrupt;
                    byte[] data = new byte[len];
                    Array.Copy(plain, pos, data, 0, (int)len);
                    pos += (int)len;
                    // Each file's hash must equal the expected value from UsbPayload.Files before
                    // it is written to disk.
                    if (Rom.Sha256(data) != expectedSha) return StickCorrupt;
                    // Stored names use backslashes and are converted to this platform's separator.
                    string target = Path.Combine(workDir, name.Replace('\\', Path.DirectorySeparatorChar));
                    // The resolved target must stay below workDir plus a separator. A name that
                    // climbs out with ".." is treated as a damaged container.
                    if (!Path.GetFullPath(target).StartsWith(workDir + Path.DirectorySeparatorChar)) return StickCorrupt;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, data);
                    seen.Add(name);
                }
                // A container that lacks any expected file is rejected and its partly written
                // folder is removed.
                if (UsbPayload.Files.Keys.Any(k => !seen.Contains(k)))
                {
                    try { Directory.Delete(workDir, true); } catch { }
                    return StickCorrupt;
                }
                // Set only after every file is written and checked, so Script never points at an
                // incomplete folder.
                unpacked = workDir;
                dir = workDir;
                return null;
            }
            catch (CryptographicException) { return StickCorrupt; }
            catch (Exception ex) { return "Couldn't unpack the stick files: " + ex.Message; }
        }

        /// <summary>
        /// Does nothing unless Unpack succeeded. Clearing the field first means a second call does
        /// nothing, and delete errors are ignored.
        /// </summary>
        public static void Cleanup()
        {
            string d = unpacked;
            unpacked = null;
            if (d != null) { try { Directory.Delete(d, true); } catch { } }
        }

        // ---- the script ----
        // Navi 21 device IDs the stick accepts.
        public static readonly int[] Navi21Ids = {
            0x73a0, 0x73a1, 0x73a2, 0x73a3, 0x73a5, 0x73a8, 0x73a9,
            0x73ab, 0x73ac, 0x73ad, 0x73ae, 0x73af, 0x73bf
        };

        /// <summary>
        /// Linear lookup in Navi21Ids. Only an exact device ID match counts.
        /// </summary>
        public static bool IsNavi21(int devId) { return Navi21Ids.Contains(devId); }
        /// <summary>
        /// Sorts both lists by Bus and turns them into three strings. gpus is "all" only when every
        /// card in navi21 is also picked and navi21 isn't empty. Otherwise it is the picked buses
        /// as two-digit hex.
        /// </summary>
        public static string Script(UsbDisk d, bool on, IEnumerable<EccCard> picked, IEnumerable<EccCard> navi21)
        {
            List<EccCard> p = picked.OrderBy(c => c.Bus).ToList();
            List<EccCard> all = navi21.OrderBy(c => c.Bus).ToList();
            // Cards are matched by Bus alone. An empty navi21 never yields "all".
            bool allSelected = all.Count > 0 && all.All(c => p.Any(x => x.Bus == c.Bus));
            // Buses 3 and 10 become "03,0a". An empty picked list gives an empty string.
            string gpus = allSelected ? "all" : string.Join(",", p.Select(c => c.Bus.ToString("x2")).ToArray());
            string allBus = string.Join(",", all.Select(c => c.Bus.ToString("x2")).ToArray());
            // Each entry is bus:device, for example "03:73bf". A DevId of zero or less leaves the
            // part after the colon empty, as in "03:".
            string pick = string.Join(",", p.Select(c => c.Bus.ToString("x2") + ":" + (c.DevId > 0 ? c.DevId.ToString("x4") : string.Empty)).ToArray());
            return Script(d, on, gpus, allBus, pick);
        }

        /// <summary>
        /// Makes a PowerShell single-quoted literal by doubling embedded quotes: O'Neil becomes
        /// 'O''Neil', and null becomes ''.
        /// </summary>
        static string Q(string s) { return "'" + (s ?? string.Empty).Replace("'", "''") + "'"; }

        // gpus: hex bus ids for the stick ("all" or comma list). allBus: every NAVI 21
        // card in the system, to pick from. pick: the chosen ones, with device IDs.
        static string Script(UsbDisk d, bool on, string gpus, string allBus, string pick)
        {
            // Lines are built with CRLF endings for the script as Windows runs it.
            StringBuilder b = new StringBuilder();
            b.Append("# Calnetro - write the memory ECC USB stick. Erases ONLY the disk below.\r\n");
            b.Append("$ErrorActionPreference = 'Stop'\r\n");
            // Disk number, friendly name and size are fixed into the script so it can later
            // confirm the disk wasn't swapped.
            b.AppendFormat("$disk = {0}; $expectName = {1}; $expectSize = {2}\r\n", d.Number, Q(d.Name), d.Size);
            // Without a prior Unpack the script copies straight from PayloadDir and $cleanup is 0,
            // so it never deletes that folder. gpus, allBus and pick are quoted directly because
            // they hold only hex digits, colons and commas.
            b.AppendFormat("$payload = {0}; $mode = '{1}'; $gpus = '{2}'; $allbus = '{3}'; $pick = '{4}'; $cleanup = {5}\r\n", Q(unpacked ?? PayloadDir), on ? "on" : "off", gpus, allBus, pick, unpacked != null ? 1 : 0);
            // $files is an array of name/hash pairs that the script checks before erasing and
            // again after copying.
            b.Append("$files = @(" + string.Join(",", UsbPayload.Files.Select(kv => "@(" + Q(kv.Key) + ",'" + kv.Value + "')").ToArray()) + ")\r\n");
            // Every check runs before diskpart, and the disk is checked once more just before
            // erasing. The partition is min(1024, floor(size / 1 MB) - 16) MB: a 15376318464-byte
            // stick gives 14648, capped to 1024. Files are copied only after the CALNETRO label
            // confirms the new partition, and Fail also removes the unpacked folder.
            b.Append(@"function Clean { if ($cleanup -eq 1) { Remove-Item -LiteralPath $payload -Recurse -Force -ErrorAction SilentlyContinue } }
function Fail($m) { Clean; Write-Host ''; Write-Host ""STOPPED: $m"" -ForegroundColor Red; Read-Host 'Press Enter to close'; exit 1 }
try {
  Write-Host 'Calnetro - writing the memory ECC USB stick' -ForegroundColor Cyan
  if (-not ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) { Fail 'This needs administrator rights.' }
  $d = Get-Disk -Number $disk
  if ($d.BusType -ne 'USB') { Fail ""Disk $disk is not a USB disk. Nothing was changed."" }
  if ($d.IsBoot -or $d.IsSystem) { Fail ""Disk $disk is a Windows/system disk. Nothing was changed."" }
  if ($d.FriendlyName -ne $expectName -or $d.Size -ne $expectSize) { Fail ""Disk $disk is not the stick you picked (it changed or was swapped). Nothing was changed."" }
  foreach ($f in $files) { $p = Join-Path $payload $f[0]; if (-not (Test-Path $p) -or (Get-FileHash $p -Algorithm SHA256).Hash.ToLower() -ne $f[1]) { Fail ""Stick file missing or changed: $($f[0]). Nothing was changed."" } }
  # a free drive letter for the stick (letters in use are skipped)
  $used = @((Get-PSDrive -PSProvider FileSystem).Name) + @(Get-Volume | Where-Object { $_.DriveLetter } | ForEach-Object { [string]$_.DriveLetter })
  $letter = @('R','S','T','U','V','W','X','Y','Q','P','O','N','M','L','K','J','I','H','G') | Where-Object { $used -notcontains $_ } | Select-Object -First 1
  if (-not $letter) { Fail 'No free drive letter for the stick. Nothing was changed.' }
  $sizeMB = [int][Math]::Min(1024, [Math]::Floor($d.Size / 1MB) - 16)
  # one last check right before erasing: still the same USB stick?
  $d = Get-Disk -Number $disk
  if ($d.BusType -ne 'USB' -or $d.IsBoot -or $d.IsSystem -or $d.FriendlyName -ne $expectName -or $d.Size -ne $expectSize) { Fail ""Disk $disk changed. Nothing was changed."" }
  Write-Host ""Erasing disk $disk ($($d.FriendlyName)) and making one $sizeMB MB FAT32 partition..."" -ForegroundColor Yellow
  $dp = Join-Path $env:TEMP 'calnetro_ecc_diskpart.txt'
  Set-Content -Path $dp -Encoding ASCII -Value @(""select disk $disk"", 'clean', 'convert mbr noerr', ""create partition primary size=$sizeMB"",
      'format fs=fat32 quick label=CALNETRO', ""assign letter=$letter noerr"", 'exit')
  $out = & diskpart.exe /s $dp 2>&1
  $code = $LASTEXITCODE
  Remove-Item $dp -ErrorAction SilentlyContinue
  if ($code -ne 0) { $out | Select-Object -Last 6 | ForEach-Object { Write-Host ""  $_"" }; Fail ""Windows couldn't prepare the stick (diskpart error $code). Unplug it, plug it back in and try again, or use another stick."" }
  Update-HostStorageCache -ErrorAction SilentlyContinue
  # the stick's drive letter (Windows may have given it one by itself)
  $got = $null
  for ($i = 0; $i -lt 15 -and -not $got; $i++) {
    $pt = Get-Partition -DiskNumber $disk -ErrorAction SilentlyContinue | Where-Object { $_.DriveLetter -and $_.DriveLetter -ne [char]0 } | Select-Object -First 1
    if ($pt) { $got = [string]$pt.DriveLetter } else { Start-Sleep 1 }
  }
  if (-not $got) {
    $pt = Get-Partition -DiskNumber $disk -ErrorAction SilentlyContinue | Select-Object -First 1
    if ($pt) { $pt | Add-PartitionAccessPath -AssignDriveLetter -ErrorAction SilentlyContinue; Start-Sleep 2; $got = [string](Get-Partition -DiskNumber $disk | Select-Object -First 1).DriveLetter }
  }
  if (-not $got -or $got -eq [string][char]0) { Fail ""The stick has no drive letter. Unplug it, plug it back in and try again."" }
  $root = ""$($got):\""
  for ($i = 0; $i -lt 15 -and -not (Test-Path $root); $i++) { Start-Sleep 1 }
  if (-not (Test-Path $root)) { Fail ""The stick didn't show up as drive $($got):. Unplug it, plug it back in and try again."" }
  if ((Get-Volume -DriveLetter $got).FileSystemLabel -ne 'CALNETRO') { Fail ""Drive $($got): is not the new CALNETRO stick. Stopped before writing anything."" }
  Write-Host ""Copying the stick files to $root ...""
  foreach ($f in $files) { $dst = Join-Path $root $f[0]; New-Item -ItemType Directory -Force -Path (Split-Path $dst) | Out-Null; Copy-Item (Join-Path $payload $f[0]) $dst -Force }
  Set-Content -Path (Join-Path $root 'calnetro\ecc.cfg') -Value @(""MODE=$mode"", ""GPUS=$gpus"", ""ALL=$allbus"", ""PICK=$pick"") -Encoding ASCII
  Write-Host 'Checking every file on the stick (SHA-256)...'
  foreach ($f in $files) { if ((Get-FileHash (Join-Path $root $f[0]) -Algorithm SHA256).Hash.ToLower() -ne $f[1]) { Fail ""Copy check failed for $($f[0]). Try another stick."" } }
  Clean
  Write-Host ''
  Write-Host ""DONE. The stick is ready: memory ECC $($mode.ToUpper()) for $(if ($gpus -eq 'all') { 'every Navi 21 card' } else { ""the cards at PCI bus $gpus"" })."" -ForegroundColor Green
  Write-Host 'Restart, open the one-time boot menu (often F11 or F12) and pick the UEFI USB entry.'
  Write-Host 'The stick runs by itself (about a minute), saves calnetro\ecc_log.txt on the stick, and turns the PC off. Then remove it and turn the PC on.'
  Read-Host 'Press Enter to close'
} catch { Fail $_.Exception.Message }
".Replace("\r\n", "\n").Replace("\n", "\r\n"));
            // The trailing Replace calls first turn CRLF into LF and then every LF into CRLF, so
            // the embedded text gets CRLF endings without doubled carriage returns.
            return b.ToString();
        }

        /// <summary>
        /// Empty after a clean List call, otherwise a message the form shows when no disk was
        /// found.
        /// </summary>
        public static string Error = string.Empty;
    }

    /// <summary>
    /// Modal dialog that gathers the user's choices. On, Disk and Picked hold meaning only after it
    /// closes with OK.
    /// </summary>
    public class UsbStickForm : Form
    {
        public bool On;
        public UsbDisk Disk;
        RadioButton rOff, rOn;
        CheckedListBox cards;
        ComboBox disks;
        Label note;
        List<EccCard> all;
        public List<EccCard> Picked = new List<EccCard>();

        /// <summary>
        /// An empty or null preselect ticks every card. The on flag picks which radio button starts
        /// checked.
        /// </summary>
        public UsbStickForm(List<EccCard> allCards, IEnumerable<EccCard> preselect, bool on)
        {
            all = allCards;
            Text = "Robjørn - Make an ECC USB stick";
            BackColor = Th.BG; ForeColor = Th.Text; Font = Th.F(9.5f); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(Th.D(560), Th.D(520)); ShowInTaskbar = false;
            // Controls are laid out top to bottom by moving a running y cursor from a left margin
            // x at width w.
            int x = Th.D(20), w = ClientSize.Width - Th.D(40), y = Th.D(16);
            Label head = Lbl.Make("MAKE AN ECC USB STICK", Th.F(10, FontStyle.Bold), Th.Accent); head.Location = new Point(x, y); y += Th.D(26);
            Label intro = new Label { Text = "The stick holds a tiny Linux that does one job: it starts the AMD driver once with your ECC choice, so each card you pick stores the new setting, then it turns the PC off. It works with Secure Boot on or off. Your Windows disk is never touched.", Location = new Point(x, y), Size = new Size(w, Th.D(52)), ForeColor = Th.Muted, UseMnemonic = false }; y += Th.D(58);
            Label l1 = Lbl.Make("1. Memory ECC", Th.F(9.5f, FontStyle.Bold)); l1.Location = new Point(x, y); y += Th.D(24);
            rOff = new RadioButton { Text = "OFF  -  full 32 GB per card, no error correction", Location = new Point(x + Th.D(8), y), AutoSize = true, ForeColor = Th.Text, Checked = !on }; y += Th.D(24);
            rOn = new RadioButton { Text = "ON  -  about 30 GB per card, memory errors corrected", Location = new Point(x + Th.D(8), y), AutoSize = true, ForeColor = Th.Text, Checked = on }; y += Th.D(32);
            Label l2 = Lbl.Make("2. Cards to change", Th.F(9.5f, FontStyle.Bold)); l2.Location = new Point(x, y); y += Th.D(24);
            cards = new CheckedListBox { Location = new Point(x + Th.D(8), y), Size = new Size(w - Th.D(8), Th.D(92)), BackColor = Th.Panel, ForeColor = Th.Text, BorderStyle = BorderStyle.None, CheckOnClick = true };
            HashSet<EccCard> pre = new HashSet<EccCard>(preselect ?? new EccCard[0]);
            for (int i = 0; i < all.Count; i++)
            {
                EccCard c = all[i];
                // List items are added in the order of all, so a checked index maps straight back
                // to all[i] in Go.
                cards.Items.Add(string.Format("GPU {0}  ·  {1}  ·  PCI {2}  ·  {3}", i + 1, c.Model, c.Pci, c.VramBytes > 0 ? string.Format("{0:0.0} GB now", c.VramGB) : "size unknown"), pre.Count == 0 || pre.Contains(c));
            }
            // Moves past the 92-unit list box plus a small gap.
            y += Th.D(100);
            Label l3 = Lbl.Make("3. USB stick (it will be ERASED)", Th.F(9.5f, FontStyle.Bold)); l3.Location = new Point(x, y); y += Th.D(24);
            disks = new ComboBox { Location = new Point(x + Th.D(8), y), Size = new Size(w - Th.D(110), Th.D(26)), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Th.Panel, ForeColor = Th.Text, FlatStyle = FlatStyle.Flat };
            FlatButton rf = new FlatButton("Refresh", FlatButton.Kind.Ghost) { Height = Th.D(28), Location = new Point(x + w - Th.D(94), y - Th.D(1)) };
            rf.Click += delegate { LoadDisks(); };
            y += Th.D(36);
            note = new Label { Location = new Point(x, y), Size = new Size(w, Th.D(40)), ForeColor = Th.Dim, UseMnemonic = false, Text = "Any stick of 1 GB or more. Only USB disks are listed; Windows and system disks are never shown." }; y += Th.D(46);
            FlatButton cancel = new FlatButton("Cancel", FlatButton.Kind.Ghost) { Height = Th.D(36) };
            FlatButton go = new FlatButton("Write the stick…", FlatButton.Kind.Accent) { Height = Th.D(36) };
            cancel.Location = new Point(ClientSize.Width - Th.D(20) - cancel.Width, ClientSize.Height - Th.D(52));
            go.Location = new Point(cancel.Left - Th.D(10) - go.Width, cancel.Top);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            go.Click += delegate { Go(); };
            // With no CancelButton set, Escape is handled through KeyPreview by the KeyDown
            // handler below, which closes with Cancel.
            CancelButton = null; KeyPreview = true;
            KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            Controls.AddRange(new Control[] { head, intro, l1, rOff, rOn, l2, cards, l3, disks, rf, note, cancel, go });
            // Fills the disk list once at startup. The Refresh button repeats this.
            LoadDisks();
        }

        /// <summary>
        /// Refills the combo box from UsbStick.List and selects the first disk. With none found,
        /// the note shows the listing error or a hint to plug a stick in.
        /// </summary>
        void LoadDisks()
        {
            disks.Items.Clear();
            foreach (UsbDisk d in UsbStick.List()) disks.Items.Add(d);
            if (disks.Items.Count > 0) disks.SelectedIndex = 0;
            else note.Text = UsbStick.Error.Length > 0 ? UsbStick.Error : "No USB stick found. Plug one in (1 GB or more) and click Refresh.";
        }

        /// <summary>
        /// Reads the choices, checks them in order (at least one card, a disk, enough size), then
        /// asks for wipe confirmation. It closes with OK only if every step passes.
        /// </summary>
        void Go()
        {
            // Picked is overwritten even when validation fails, but callers rely on it only after
            // OK.
            Picked = cards.CheckedIndices.Cast<int>().Select(i => all[i]).ToList();
            Disk = disks.SelectedItem as UsbDisk;
            On = rOn.Checked;
            if (Picked.Count == 0) { Msg.Show(this, "Tick at least one card.", "Robjørn"); return; }
            if (Disk == null) { Msg.Show(this, "Plug in a USB stick and click Refresh.", "Robjørn"); return; }
            // The 1 GB limit is decimal, 1,000,000,000 bytes, so sticks sold as 1 GB still pass.
            if (Disk.Size < 1000000000L) { Msg.Show(this, "That stick is too small. Use one of 1 GB or more.", "Robjørn"); return; }
            // wipe warning
            using (WipeWarningForm w = new WipeWarningForm(Disk))
                if (w.ShowDialog(this) != DialogResult.Yes) return;
            // Reached only after the wipe warning returns Yes. Any other answer leaves the dialog
            // open.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
