/*
 * Switches GPU memory ECC on AMD cards through the AMD Display Library (ADL2), which is loaded at
 * run time, and builds a diagnostic report along the way. Cards() first lists AMD display adapters
 * from the Windows device list (WMI plus the registry). It then opens the driver library, reads
 * its adapter table and ties each entry to a Windows card by PnP id or by PCI bus/device/function,
 * and finally queries ECC support, modes and error counters for each matched card. Set() writes a
 * new mode through the same cached library context and re-reads the card, and Close() drops that
 * context. An environment variable swaps all of this for a fixed set of test cards, and
 * LinuxScript() returns a shell script that does the job through the amdgpu driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Calnetro {
/// <summary>
/// All state is static and shared by every caller: one library handle, one library context, the
/// resolved exports, LastError and Diag.
/// </summary>
public static class Ecc {
    /// <summary>
    /// GetProcAddress uses CharSet.Ansi because export names are byte strings; LoadLibrary records
    /// the Win32 error on failure.
    /// </summary>
    [DllImport("kernel32", EntryPoint="LoadLibrary", CharSet=CharSet.Unicode, SetLastError=true)] static extern IntPtr LoadLibrary(string name);
    [DllImport("kernel32", EntryPoint="GetProcAddress", CharSet=CharSet.Ansi)]  static extern IntPtr GetProcAddress(IntPtr h, string name);

    /// <summary>
    /// Allocation callback passed to the library's create call. Keeping it in a static readonly
    /// field keeps the delegate reachable for the whole process while native code may still call
    /// it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr MallocCb(int size);
    static readonly MallocCb Alloc = Marshal.AllocHGlobal;
    // AdapterInfo field offsets.
    const int AI_SIZE = 1572, AI_INDEX = 4, AI_BUS = 264, AI_DEV = 268, AI_FN = 272,
              AI_VENDOR = 276, AI_NAME = 280, AI_EXIST = 796, AI_DRVPATH = 800, AI_PNP = 1312;

    /// <summary>
    /// Signatures of the ADL2 exports resolved in Open; the callers here treat a return value of 0
    /// as success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int CreateFn(MallocCb cb, int enumConnected, out IntPtr ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int DestroyFn(IntPtr ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int CountFn(IntPtr ctx, out int n);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int InfoFn(IntPtr ctx, IntPtr buf, int size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int CapsFn(IntPtr ctx, int idx, out int supported);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int GetFn(IntPtr ctx, int idx, out int def, out int cur, out int desired);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int SetFn(IntPtr ctx, int idx, int mode);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int DataFn(IntPtr ctx, int idx, IntPtr data);

    /// <summary>
    /// A nonzero ctx means the library is open, so Open returns early. Close resets only ctx, so
    /// lib and the delegates stay as they were resolved.
    /// </summary>
    static IntPtr lib = IntPtr.Zero, ctx = IntPtr.Zero;
    static CreateFn create; static DestroyFn destroy; static CountFn count; static InfoFn info;
    static CapsFn caps; static GetFn get; static SetFn set; static DataFn data;
    /// <summary>
    /// Mode values passed to the set export and used in the test cards.
    /// </summary>
    public const int OFF = 0, ON = 2;
    /// <summary>
    /// Cleared at the start of each real Cards() call and overwritten by every Open failure; Set
    /// returns it as its message.
    /// </summary>
    public static string LastError = "";

    /// <summary>
    /// True only for the values "1" and "2"; an unset variable or any other value uses the real
    /// library.
    /// </summary>
    static bool Fake { get { var e = Environment.GetEnvironmentVariable("CALNETRO_FAKE_ECC"); return e == "1" || e == "2"; } }
    /// <summary>
    /// Returns null when the export is missing, which is why the optional exports (caps, get, set,
    /// data, destroy) are null-checked before every use.
    /// </summary>
    static T Fn<T>(string name) where T : class {
        var a = GetProcAddress(lib, name);
        return a == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(a, typeof(T)) as T;
    }

    /// <summary>
    /// Returns at once when a context already exists; otherwise it loads the library, resolves the
    /// exports and creates a context, setting LastError on each failure path.
    /// </summary>
    static bool Open() {
        if (ctx != IntPtr.Zero) return true;
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) { LastError = "The ECC switch works on Windows. On Linux use ecc_linux.sh from Export files."; return false; }
        // Picks the library by pointer size: an 8-byte process loads atiadlxx.dll, a 4-byte
        // process loads atiadlxy.dll. The fallback on the next line therefore only matters in a
        // 32-bit process.
        lib = LoadLibrary(IntPtr.Size == 8 ? "atiadlxx.dll" : "atiadlxy.dll");
        if (lib == IntPtr.Zero) lib = LoadLibrary("atiadlxx.dll");   // fall back to the other name
        if (lib == IntPtr.Zero) { LastError = "AMD's driver library (atiadlxx.dll) wasn't found. Install or repair the AMD driver."; return false; }
        create  = Fn<CreateFn>("ADL2_Main_Control_Create");
        destroy = Fn<DestroyFn>("ADL2_Main_Control_Destroy");
        count   = Fn<CountFn>("ADL2_Adapter_NumberOfAdapters_Get");
        info    = Fn<InfoFn>("ADL2_Adapter_AdapterInfo_Get");
        caps    = Fn<CapsFn>("ADL2_Workstation_ECC_Caps");
        get     = Fn<GetFn>("ADL2_Workstation_ECC_Get");
        set     = Fn<SetFn>("ADL2_Workstation_ECC_Set");
        data    = Fn<DataFn>("ADL2_Workstation_ECCData_Get");
        // Only create, count and info are required. Missing ECC exports leave their delegates
        // null, and Query then reports the card as unsupported.
        if (create == null || count == null || info == null) { LastError = "This AMD driver library is too old (no ADL2 functions)."; return false; }
        // The second argument is the enumConnected flag, passed as 0. ctx is stored only on
        // success, so a failed attempt is tried again on the next call.
        IntPtr c; int rc = create(Alloc, 0, out c);
        if (rc != 0 || c == IntPtr.Zero) { LastError = "AMD's driver library didn't start (error " + rc + ")."; return false; }
        ctx = c; return true;
    }

    // AMD product name for a PCI device ID.
    public static string ModelOf(int dev, string fallback) {
        // Unknown nonzero IDs are shown in hex, e.g. 0x1234 gives "AMD GPU (DEV_1234)". An ID of 0
        // returns the fallback, or "AMD GPU" when the fallback is null or empty.
        switch (dev) {
            case 0x73A1: return "Radeon Pro V620";
            case 0x73AE: return "Radeon Pro V620 (MxGPU)";
            case 0x73A3: return "Radeon Pro W6800";
            case 0x73A2: return "Radeon Pro W6900X";
            case 0x73AB: return "Radeon Pro W6800X";
            case 0x73BF: return "RX 6800 / 6800 XT / 6900 XT";
            case 0x73AF: return "RX 6900 XT";
            case 0x73A5: return "RX 6950 XT";
            case 0x7362: return "Radeon Pro V520 / V540";
            default: return dev != 0 ? "AMD GPU (DEV_" + dev.ToString("X4") + ")" : (string.IsNullOrEmpty(fallback) ? "AMD GPU" : fallback);
        }
    }

    /// <summary>
    /// Any exception ends the enumeration early: cards found up to that point are kept and the
    /// error text goes into diag. The result is sorted by bus.
    /// </summary>
    static List<EccCard> PnpCards(StringBuilder diag) {
        var list = new List<EccCard>();
        try {
            // The C# literal yields PCI\\VEN_1002%, and WQL reads the doubled backslash as one, so
            // only PCI instance ids starting with VEN_1002 match.
            using (var s = new ManagementObjectSearcher("SELECT DeviceID, Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE DeviceID LIKE 'PCI\\\\VEN_1002%'"))
                foreach (ManagementObject o in s.Get()) {
                    string id = (o["DeviceID"] ?? "").ToString();
                    string name = (o["Name"] ?? "").ToString();
                    // If the Enum key for the instance is missing, cls stays empty and the device
                    // is skipped by the class check, so k is non-null on every later line.
                    using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + id)) {
                        string cls = k == null ? "" : (k.GetValue("ClassGUID") ?? "").ToString();
                        if (!cls.Equals("{4d36e968-e325-11ce-bfc1-08002be10318}", StringComparison.OrdinalIgnoreCase)) continue;   // display adapters only
                        var c = new EccCard { InstanceId = id, DriverName = name, Name = name };
                        // The device ID is parsed as hex from the instance id, e.g.
                        // "PCI\VEN_1002&DEV_73A1&..." gives 0x73A1.
                        var mch = Regex.Match(id, @"DEV_([0-9A-Fa-f]{4})"); if (mch.Success) c.DevId = Convert.ToInt32(mch.Groups[1].Value, 16);
                        string loc = (k.GetValue("LocationInformation") ?? "").ToString();
                        // Two location texts are accepted, in decimal: a trailing "(11,0,0)" or
                        // "PCI bus 11, device 0, function 0". When neither matches, the numbers
                        // come from the device properties.
                        var lm = Regex.Match(loc, @"\((\d+),(\d+),(\d+)\)\s*$");
                        if (!lm.Success) lm = Regex.Match(loc, @"bus (\d+), device (\d+), function (\d+)");
                        if (lm.Success) { c.Bus = int.Parse(lm.Groups[1].Value); c.Dev = int.Parse(lm.Groups[2].Value); c.Fn = int.Parse(lm.Groups[3].Value); }
                        else { var bdf = PnpBusDevFn(o); if (bdf != null) { c.Bus = bdf[0]; c.Dev = bdf[1]; c.Fn = bdf[2]; } }
                        string drv = (k.GetValue("Driver") ?? "").ToString();
                        // The Driver value is the subpath under the display class key. RegPath is
                        // written in the \Registry\Machine form that ADL also reports, and
                        // ReadVram converts it back to an HKLM subkey.
                        if (drv.Length > 0) { c.RegPath = @"\Registry\Machine\SYSTEM\CurrentControlSet\Control\Class\" + drv; c.VramBytes = ReadVram(c.RegPath); }
                        // CmError keeps its default if the WMI value can't be converted.
                        try { c.CmError = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0); } catch { }
                        list.Add(c);
                        diag.AppendFormat("Windows: {0} | {1} | {2} | code {3} | {4:0.0} GB\r\n", id, name, loc, c.CmError, c.VramGB);
                    }
                }
        } catch (Exception e) { diag.Append("Windows device list failed: " + e.Message + "\r\n"); }
        return list.OrderBy(x => x.Bus).ToList();
    }

    // Device numbers straight from the device tree, for when the location text holds none.
    static int[] PnpBusDevFn(ManagementObject o) {
        try {
            var p = o.GetMethodParameters("GetDeviceProperties");
            p["devicePropertyKeys"] = new[] { "DEVPKEY_Device_BusNumber", "DEVPKEY_Device_Address" };
            var r = o.InvokeMethod("GetDeviceProperties", p, null);
            var arr = r["deviceProperties"] as ManagementBaseObject[];
            int bus = -1, addr = -1;
            if (arr != null) foreach (var pr in arr) {
                string key = (pr["KeyName"] ?? "").ToString(); var v = pr["Data"];
                if (v == null) continue;
                if (key == "DEVPKEY_Device_BusNumber") bus = Convert.ToInt32(v);
                else if (key == "DEVPKEY_Device_Address") addr = Convert.ToInt32(v);
            }
            if (bus >= 0) return new[] { bus, addr >= 0 ? (addr >> 16) & 0xFFFF : 0, addr >= 0 ? addr & 0xFFFF : 0 };
        } catch { }
        return null;
    }

    // The Windows device list decides what counts as a display adapter.
    // AMD's library lists every AMD function; tying the two by bus/device/function picks the graphics ones.
    public static List<EccCard> Cards() {
        // Test mode returns the cached test cards and leaves LastError and Diag as they are.
        if (Fake) return FakeCards();
        var diag = new StringBuilder();
        diag.AppendFormat("Calnetro {0} ECC details  |  {1}  |  {2}-bit\r\n", Program.Version, Environment.OSVersion, IntPtr.Size * 8);
        LastError = "";
        // On other platforms the list starts empty and Open fails with the Linux hint, so
        // LastError keeps that text instead of "No AMD cards found."
        var cards = Environment.OSVersion.Platform == PlatformID.Win32NT ? PnpCards(diag) : new List<EccCard>();
        bool adlOk = Open();
        diag.Append(adlOk ? "AMD driver library: loaded\r\n" : "AMD driver library: " + LastError + "\r\n");
        if (adlOk) {
            int n; int rc = count(ctx, out n);
            diag.AppendFormat("ADL adapters: {0} (rc {1})\r\n", n, rc);
            if (rc == 0 && n > 0) {
                // One contiguous array of n entries of AI_SIZE bytes each. For n = 2 that is 3144
                // bytes, with entries at offsets 0 and 1572.
                IntPtr buf = Marshal.AllocHGlobal(AI_SIZE * n);
                try {
                    // Zeroing first makes any string the library leaves unset read back as empty.
                    // The next loop writes each entry's own size into its first int before the
                    // info call fills the array.
                    for (int k = 0; k < AI_SIZE * n; k++) Marshal.WriteByte(buf, k, 0);
                    for (int i = 0; i < n; i++) Marshal.WriteInt32(buf, i * AI_SIZE, AI_SIZE);
                    rc = info(ctx, buf, AI_SIZE * n);
                    if (rc != 0) diag.Append("ADL adapter info failed (rc " + rc + ")\r\n");
                    else for (int i = 0; i < n; i++) {
                        IntPtr p = buf + i * AI_SIZE;
                        int idx = Marshal.ReadInt32(p, AI_INDEX), vendor = Marshal.ReadInt32(p, AI_VENDOR);
                        int bus = Marshal.ReadInt32(p, AI_BUS), dev = Marshal.ReadInt32(p, AI_DEV), fn = Marshal.ReadInt32(p, AI_FN);
                        string nm  = Marshal.PtrToStringAnsi(p + AI_NAME) ?? "";
                        string pnp = Marshal.PtrToStringAnsi(p + AI_PNP) ?? "";
                        string drv = Marshal.PtrToStringAnsi(p + AI_DRVPATH) ?? "";
                        int exist = Marshal.ReadInt32(p, AI_EXIST);
                        diag.AppendFormat("ADL #{0}: vendor {1} | bus {2} dev {3} fn {4} | exist {5} | {6} | {7}\r\n", idx, vendor, bus, dev, fn, exist, nm, pnp);
                        if (vendor != 0x1002 && vendor != 1002) continue;   // AMD adapters only
                        // Matching is tried by PnP id prefix first, then by bus/device/function.
                        // Bus 0 is excluded so that cards whose location was never found can't all
                        // match one adapter.
                        EccCard c = cards.FirstOrDefault(x => x.InstanceId != null && pnp.Length > 0 && pnp.StartsWith(x.InstanceId, StringComparison.OrdinalIgnoreCase))
                                 ?? cards.FirstOrDefault(x => x.Bus == bus && x.Dev == dev && x.Fn == fn && x.Bus != 0);
                        if (c == null) {
                            // Only when Windows listed no cards: take the adapter as AMD's library reports it.
                            if (cards.Any(x => x.InstanceId != null) || exist == 0) continue;
                            c = new EccCard { Bus = bus, Dev = dev, Fn = fn, Name = nm, DriverName = nm, RegPath = drv, VramBytes = ReadVram(drv) };
                            var mch = Regex.Match(pnp, @"DEV_([0-9A-Fa-f]{4})"); if (mch.Success) c.DevId = Convert.ToInt32(mch.Groups[1].Value, 16);
                            cards.Add(c);
                        }
                        // AdlIndex is set only while it is still negative, so the first ADL entry
                        // that maps to a card wins. The next line fills in the location from ADL
                        // when Windows gave none.
                        if (c.AdlIndex < 0) c.AdlIndex = idx;
                        if (c.Bus == 0 && bus > 0) { c.Bus = bus; c.Dev = dev; c.Fn = fn; }
                    }
                } finally { Marshal.FreeHGlobal(buf); }
            }
        }
        // Each card gets at most one note, chosen in this order: Windows problem code, library
        // failure, no ADL entry. Only a card that passes all three is queried.
        foreach (var c in cards) {
            if (c.CmError != 0) { c.Note = "Windows reports a problem with this card (Device Manager code " + c.CmError + ")."; continue; }
            if (!adlOk) { c.Note = LastError; continue; }
            if (c.AdlIndex < 0) { c.Note = "AMD's driver library doesn't list this card: use Make ECC USB stick."; continue; }
            Query(c);
            diag.AppendFormat("ECC {0}: supported {1} | default {2} current {3} desired {4} | fixed {5} found {6}{7}\r\n", c.Pci, c.Supported, c.DefaultMode, c.CurrentMode, c.DesiredMode, c.Sec, c.Ded, c.Note != null ? " | " + c.Note : "");
        }
        if (cards.Count == 0 && LastError.Length == 0) LastError = "No AMD cards found.";
        Diag = diag.ToString();
        // Sorted again because cards known only to ADL were appended after the Windows list.
        return cards.OrderBy(c => c.Bus).ToList();
    }
    /// <summary>
    /// Replaced on every real Cards() call; test mode sets it once, when the test cards are first
    /// built.
    /// </summary>
    public static string Diag = "";

    /// <summary>
    /// A missing caps export gives rc -99, so the note reads "(ADL -99)". Support needs the caps,
    /// get and set exports plus a reported value of exactly 1. Modes and counters keep their
    /// previous values when their calls fail.
    /// </summary>
    static void Query(EccCard c) {
        int sup = 0; int rc = caps == null ? -99 : caps(ctx, c.AdlIndex, out sup);
        c.Supported = caps != null && get != null && set != null && rc == 0 && sup == 1;
        if (!c.Supported) { c.Note = "No Windows ECC switch for this board" + (rc != 0 ? " (ADL " + rc + ")" : "") + ": use Make ECC USB stick."; return; }
        int def, cur, desired;
        if (get(ctx, c.AdlIndex, out def, out cur, out desired) == 0) { c.DefaultMode = def; c.CurrentMode = cur; c.DesiredMode = desired; }
        if (data != null) {
            IntPtr buf = Marshal.AllocHGlobal(8);
            try {
                // The data export fills two ints: the corrected count (Sec) at offset 0 and the
                // detected count (Ded) at offset 4.
                if (data(ctx, c.AdlIndex, buf) == 0) { c.Sec = Marshal.ReadInt32(buf, 0); c.Ded = Marshal.ReadInt32(buf, 4); }
            } finally { Marshal.FreeHGlobal(buf); }
        }
    }

    /// <summary>
    /// Returns 0 for an empty path, a missing key, an unknown value type or any exception.
    /// </summary>
    static long ReadVram(string drvPath) {
        try {
            if (string.IsNullOrEmpty(drvPath)) return 0;
            int i = drvPath.IndexOf(@"\Machine\", StringComparison.OrdinalIgnoreCase);
            // "\Machine\" has 9 characters, so "\Registry\Machine\SYSTEM\..." becomes "SYSTEM\..."
            // under HKLM. A path without it is used as it stands.
            string sub = i >= 0 ? drvPath.Substring(i + 9) : drvPath;
            using (var k = Registry.LocalMachine.OpenSubKey(sub)) {
                if (k == null) return 0;
                // The 64-bit value is preferred. An int is read as unsigned, so -1 becomes
                // 4294967295. A byte array gives 64 bits when it is 8 or more long, 32 bits when
                // it is 4 to 7 long, and 0 otherwise.
                object v = k.GetValue("HardwareInformation.qwMemorySize") ?? k.GetValue("HardwareInformation.MemorySize");
                if (v is long) return (long)v;
                if (v is int) return (uint)(int)v;
                if (v is byte[]) { var b = (byte[])v; return b.Length >= 8 ? BitConverter.ToInt64(b, 0) : (b.Length >= 4 ? BitConverter.ToUInt32(b, 0) : 0); }
            }
        } catch { }
        return 0;
    }

    /// <summary>
    /// Returns null on success, or a message for the user. In test mode only DesiredMode changes,
    /// and that change lasts because the test list is cached.
    /// </summary>
    public static string Set(EccCard c, bool on) {
        if (Fake) { c.DesiredMode = on ? ON : OFF; return null; }
        if (!Open()) return LastError;
        if (!c.Supported || c.AdlIndex < 0) return c.Note;
        int rc = set(ctx, c.AdlIndex, on ? ON : OFF);
        // Only negative codes count as a refusal, and -8 adds its own hint. Any other code falls
        // through to Query, so the card shows the driver's current view.
        if (rc < 0) return "The driver refused the change (ADL error " + rc + ")." + (rc == -8 ? " This driver doesn't support switching ECC on this card." : " Try running Robjørn as administrator.");
        Query(c);
        return null;
    }

    /// <summary>
    /// Errors from destroy are swallowed and ctx is cleared either way, so the next Open creates a
    /// fresh context.
    /// </summary>
    public static void Close() {
        try { if (ctx != IntPtr.Zero && destroy != null) destroy(ctx); } catch { }
        ctx = IntPtr.Zero;
    }

    /// <summary>
    /// Built once and returned on every later call, so edits made through Set persist.
    /// </summary>
    static List<EccCard> fake;
    static List<EccCard> FakeCards() {
        if (fake != null) return fake;
        Diag = "Calnetro test data (CALNETRO_FAKE_ECC=1)\r\n";
        fake = new List<EccCard>();
        // Four cards: index 2 has ECC off, index 3 is on but set to turn off, index 1 reports 3
        // corrected errors, and cards with ECC off show -1 for both counters.
        int[] busn = { 11, 15, 69, 73 };
        for (int i = 0; i < 4; i++) {
            bool on = (i != 2);
            fake.Add(new EccCard { AdlIndex = i, Bus = busn[i], DevId = 0x73A1,
                Name = "AMD Radeon RX 6800 XT", DriverName = "AMD Radeon RX 6800 XT",
                Supported = true, DefaultMode = ON, CurrentMode = on ? ON : OFF,
                DesiredMode = (i == 3) ? OFF : (on ? ON : OFF),
                VramBytes = on ? 32212254720L : 34359738368L,
                Sec = on ? (i == 1 ? 3 : 0) : -1, Ded = on ? 0 : -1 });
        }
        // The value "2" marks every card unsupported with the USB-stick note and gives all but the
        // second card a different name.
        if (Environment.GetEnvironmentVariable("CALNETRO_FAKE_ECC") == "2")
            foreach (var c in fake) { c.Supported = false; c.DefaultMode = c.CurrentMode = c.DesiredMode = OFF; c.Sec = c.Ded = -1;
                c.Name = c.DriverName = (fake.IndexOf(c) == 1 ? "AMD Radeon RX 6800 XT" : "AMD Radeon Pro W6800");
                c.VramBytes = 32212254720L;
                c.Note = "No Windows ECC switch for this board: use Make ECC USB stick."; }
        return fake;
    }

    // --- Linux script ------------------------------------------------------------------------------------------
    public static string LinuxScript() {
        return
"#!/bin/sh\n" +
"# Calnetro - memory ECC switch for Linux (amdgpu driver)\n" +
"#\n" +
"#   sudo ./ecc_linux.sh status    show ECC and usable memory for every AMD card\n" +
"#   sudo ./ecc_linux.sh off       ECC off: full 32 GB, no error correction\n" +
"#   sudo ./ecc_linux.sh on        ECC on: about 30 GB, memory errors are corrected\n" +
"#   sudo ./ecc_linux.sh default   back to what the card's firmware wants (V620: ON)\n" +
"#\n" +
"# How it works: the amdgpu driver tells the card which ECC mode to use at the NEXT boot\n" +
"# (amdgpu.ras_enable=0 turns it off, =1 turns it on). So after 'on' or 'off':\n" +
"#   restart once  -> the driver sends the new setting to the card\n" +
"#   restart again -> the card starts with the new setting\n" +
"# Then run 'status'. Keep the setting in place: without it the driver goes back to the\n" +
"# firmware default at the next boot.\n" +
"#\n" +
"# Live USB / one-off: at the boot menu press 'e' and add amdgpu.ras_enable=0 (or =1) to the\n" +
"# line that starts with 'linux', boot to the desktop, then restart. The card applies it at that restart.\n" +
"# Careful: on cards whose firmware wants ECC ON (V620, W6800), booting Linux WITHOUT the setting\n" +
"# turns ECC back on at the next restart.\n" +
"# Note: ras_enable=0 also turns off the driver's other error reporting (RAS).\n" +
"\n" +
"CONF=/etc/modprobe.d/calnetro-ecc.conf\n" +
"\n" +
"need_root() { [ \"$(id -u)\" = 0 ] || { echo \"Run with sudo.\"; exit 1; }; }\n" +
"\n" +
"rebuild_initramfs() {\n" +
"    if command -v update-initramfs >/dev/null 2>&1; then update-initramfs -u\n" +
"    elif command -v dracut >/dev/null 2>&1; then dracut -f\n" +
"    elif command -v mkinitcpio >/dev/null 2>&1; then mkinitcpio -P\n" +
"    else echo \"Rebuild your initramfs so the setting is used at boot.\"; fi\n" +
"}\n" +
"\n" +
"status() {\n" +
"    for d in /sys/class/drm/card[0-9]*/device; do\n" +
"        [ \"$(cat $d/vendor 2>/dev/null)\" = \"0x1002\" ] || continue\n" +
"        pci=$(basename \"$(readlink -f $d)\")\n" +
"        tot=$(cat $d/mem_info_vram_total 2>/dev/null || echo 0)\n" +
"        mb=$((tot / 1048576))\n" +
"        if [ $mb -ge 32000 ] && [ $mb -lt 32800 ]; then st=\"OFF (full 32 GB)\"\n" +
"        elif [ $mb -ge 30000 ] && [ $mb -lt 32000 ]; then st=\"ON (1/16 used for error correction)\"\n" +
"        else st=\"can't tell from the memory size: see the driver messages below\"; fi\n" +
"        echo \"$pci  $mb MB usable  ->  ECC $st\"\n" +
"    done\n" +
"    echo\n" +
"    echo \"Driver messages:\"\n" +
"    dmesg 2>/dev/null | grep -iE \"GECC|MEM ECC\" | tail -n 8\n" +
"    echo\n" +
"    if [ -f $CONF ]; then echo \"Calnetro setting: $(cat $CONF)\"; else echo \"Calnetro setting: none (firmware default)\"; fi\n" +
"}\n" +
"\n" +
"case \"$1\" in\n" +
"    status|\"\") status ;;\n" +
"    off)     need_root; echo \"options amdgpu ras_enable=0\" > $CONF; rebuild_initramfs\n" +
"             echo; echo \"ECC will turn OFF. Restart twice, then run: sudo ./ecc_linux.sh status\" ;;\n" +
"    on)      need_root; echo \"options amdgpu ras_enable=1\" > $CONF; rebuild_initramfs\n" +
"             echo; echo \"ECC will turn ON. Restart twice, then run: sudo ./ecc_linux.sh status\" ;;\n" +
"    default) need_root; rm -f $CONF; rebuild_initramfs\n" +
"             echo; echo \"Back to the firmware default. Restart twice.\" ;;\n" +
"    *)       echo \"Usage: sudo ./ecc_linux.sh status|on|off|default\"; exit 1 ;;\n" +
"esac\n";
    }
}

}
