using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

// Licence client shared by the standalone tools. A seat is claimed at the licence server,
// the signed token it returns is checked offline with the embedded public key, and the
// key is kept DPAPI-protected for the current user.
internal static class ToolLic
{
    public static string Server    = "https://wellavel.com/license/";
    public static string Product   = "";   // set by Init
    public static string Name      = "";   // for messages - set by Init
    public static string Version   = "";
    public static string BuildDate = "";   // yyyy-MM-dd: when this version was built

    // The licence authority's public key. Only its public half ships here: it can prove
    // that a licence token is genuine, but it cannot create one.
    private const string PublicKeyXml = "<RSAKeyValue><Modulus>1KvqdOfQ2iiqmleRXcDs7g16tGABm3L/fUuNFwyLP4HI0uES7uXhz+JSJIsKhk3xvq0x+op6Q9BVN2ubvqXxJctT1YS8Jn1/aYbP/uy0L4p4fVn3N6y/D9bR7FCcVNIem1qH+mGB5S5LCliQDZKiYgocOKYUtPXCaNURFC6UO4tBCEVXGXR3yUwYuAhpmVt3hJ6cEiytF132U1hYpirWBZqGiVtYv4jjUsjNB0tT+HFk9TMrlucfzhIvcfjKQaWGvoxi7h/rUBaWTgCymoBfUbNnPw12ZoafKucOnFe94eH21gIXyweQrPPIK/8RZ4kgW0eplRPULes7y2rXi7ntdQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    // SHA-256 of the salted owner key.
    private const string OwnerHash = "4311c22da2cd9d735773678ba69b5e3763381dd64b0683e4da2b433cef1e6e4e";

    private static string machine;                 // cached machine id
    /// <summary>
    /// Every server call goes through this delegate. Assigning another (url, json) -&gt; body
    /// function redirects all of them.
    /// </summary>
    public static Func<string, string, string> Post = HttpPost;   // (url, json) -> response body

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string root, StringBuilder name, int nameLen,
        out uint serial, out uint maxComp, out uint flags, StringBuilder fs, int fsLen);

    // A tool calls this once, before anything else. WELLAVEL_LICENSE_SERVER, when set, overrides the server.
    public static void Init(string product, string name, string version, string buildDate)
    {
        Product = product; Name = name; Version = version; BuildDate = buildDate;
        // The server address always ends with one '/'. A failure reading the variable keeps the
        // default.
        try { string s = Environment.GetEnvironmentVariable("WELLAVEL_LICENSE_SERVER");
              if (!string.IsNullOrEmpty(s)) Server = s.TrimEnd('/') + "/"; } catch { }
    }

    /// <summary>
    /// Whole seconds since the Unix epoch, in UTC, the same unit as the token's time fields.
    /// </summary>
    public static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds; } }
    public static DateTime When(long t) { return new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(t).ToLocalTime(); }

    // Keys are pasted all kinds of ways: "LH-2XKQ9-PM4WN-...", "LH2XKQ9PM4WN...", lower case, or with spaces.
    public static string NormKey(string k) { return Regex.Replace((k ?? "").ToUpperInvariant(), @"[^A-Z0-9]", ""); }

    /// <summary>
    /// 22 characters = "LH" plus four groups of 5, after separators are stripped.
    /// </summary>
    public static bool LooksLikeKey(string k) { string n = NormKey(k); return n.Length == 22 && n.StartsWith("LH"); }

    // What a person should see and send back: "LH-XXXXX-XXXXX-XXXXX-XXXXX".
    public static string PrettyKey(string k)
    {
        string n = NormKey(k);
        if (n.Length != 22) return (k ?? "").Trim();
        // For example, "lh 2xkq9 pm4wn abcde fghij" becomes "LH-2XKQ9-PM4WN-ABCDE-FGHIJ".
        return "LH-" + n.Substring(2, 5) + "-" + n.Substring(7, 5) + "-" + n.Substring(12, 5) + "-" + n.Substring(17, 5);
    }

    // Where "Buy" sends a person: the right tool's own page for this product.
    public static string BuyUrl { get { return Server.TrimEnd('/') + "/buy.php?tool=" + Uri.EscapeDataString(Product); } }

    // ---- This PC's id: a hash of the OS install's own MachineGuid and the system drive's volume serial. ----
    public static string MachineId()
    {
        // Cached for the life of the process. Every check in one run sees the same id.
        if (machine != null) return machine;
        string guid = "", vol = "";
        try
        {
            using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (k != null) guid = Convert.ToString(k.GetValue("MachineGuid"));
        }
        catch { }
        try
        {
            uint ser, mc, fl;
            string root = Path.GetPathRoot(Environment.SystemDirectory);
            // 261 is the buffer length passed for both the volume name and the file system name.
            // Only the serial is used, formatted as 8 hex digits.
            if (GetVolumeInformation(root, new StringBuilder(261), 261, out ser, out mc, out fl, new StringBuilder(261), 261))
                vol = ser.ToString("X8");
        }
        catch { }
        // The machine name stands in only when both sources failed. If either source becomes
        // readable later, the id changes and stored tokens stop matching.
        if (guid == "" && vol == "") guid = Environment.MachineName;
        // The "/v1" prefix is part of every id. Changing it invalidates every stored token and
        // owner mark.
        using (SHA256 s = SHA256.Create())
            machine = BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes("WellaVelMachine/v1|" + guid.ToLowerInvariant() + "|" + vol)))
                      .Replace("-", "").ToLowerInvariant();
        return machine;
    }

    // True for a valid owner key: SHA-256 of "TelnoTecOwner/v1|" + key, checked in constant time.
    private static bool IsOwnerKey(string s)
    {
        // Whitespace and hyphens are removed and the text lower-cased. A valid key must then be
        // exactly 64 hex characters.
        string k = Regex.Replace((s ?? "").Trim().ToLowerInvariant(), @"[\s-]", "");
        if (!Regex.IsMatch(k, "^[0-9a-f]{64}$")) return false;
        using (SHA256 s256 = SHA256.Create())
        {
            string hx = BitConverter.ToString(s256.ComputeHash(Encoding.UTF8.GetBytes("TelnoTecOwner/v1|" + k))).Replace("-", "").ToLowerInvariant();
            // hx is always 64 chars (32 bytes as hex). Every character pair is compared with no
            // early exit, and d stays 0 only if all match.
            int d = 0; for (int i = 0; i < 64; i++) d |= hx[i] ^ OwnerHash[i]; return d == 0;
        }
    }

    // ---- Storage: per tool, under %APPDATA%\WellaVel\tools\. The key is also kept in a
    //      shared file every tool reads. DPAPI-protected for the current user. ----
    private static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WellaVel", "tools"); } }

    private static string Protect(string s)
    {
        // The entropy string must match the one in Unprotect. On failure this returns "", which
        // callers treat as absent.
        try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Encoding.UTF8.GetBytes("WellaVelTool/v1"), DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }
    private static string Unprotect(string s)
    {
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), Encoding.UTF8.GetBytes("WellaVelTool/v1"), DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }
    private static Dictionary<string, string> Load(string file)
    {
        var d = new Dictionary<string, string>();
        // Splits at the first '=', so base64 padding survives in the value. Lines with no '=' or a
        // leading '=' are skipped, and a later duplicate key wins.
        try { if (File.Exists(file)) foreach (string l in File.ReadAllLines(file)) { int i = l.IndexOf('='); if (i > 0) d[l.Substring(0, i)] = l.Substring(i + 1); } } catch { }
        return d;
    }
    private static void Save(string file, Dictionary<string, string> d)
    {
        // Rewrites the whole file. Failures are swallowed, so a failed save leaves the previous
        // contents.
        try { Directory.CreateDirectory(Dir); var sb = new StringBuilder(); foreach (var kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n"); File.WriteAllText(file, sb.ToString()); } catch { }
    }
    /// <summary>
    /// Before Init, Product is "" and this becomes ".lic".
    /// </summary>
    private static string MyFile { get { return Path.Combine(Dir, Product + ".lic"); } }
    private static string SharedFile { get { return Path.Combine(Dir, "key.dat"); } }    // the last key, reused by every tool

    public static string SavedKey()
    {
        var d = Load(MyFile);
        // The tool's own key wins. The shared file lets a key registered in one tool be picked up
        // by another.
        string v; if (d.TryGetValue("key", out v)) { v = Unprotect(v); if (v != "") return v; }
        d = Load(SharedFile);
        return d.TryGetValue("key", out v) ? Unprotect(v) : "";
    }
    private static string SavedToken()
    {
        var d = Load(MyFile); string v; return d.TryGetValue("token", out v) ? v : "";
    }
    private static bool SavedOwner()
    {
        var d = Load(MyFile); string v;
        // The owner mark holds this PC's machine id, so a copied file does not license another PC.
        return d.TryGetValue("owner", out v) && Unprotect(v) == "owner|" + MachineId();
    }
    /// <summary>
    /// Replaces the per-tool file entirely, so any field passed empty or false is dropped. The
    /// shared file is written only when a key is given.
    /// </summary>
    private static void Store(string key, string token, bool owner)
    {
        var d = new Dictionary<string, string>();
        if (key != "") d["key"] = Protect(key);
        if (token != "") d["token"] = token;
        if (owner) d["owner"] = Protect("owner|" + MachineId());
        Save(MyFile, d);
        if (key != "") Save(SharedFile, new Dictionary<string, string> { { "key", Protect(key) } });
    }

    // ---- The signed licence token, checked OFFLINE with the embedded public key. ----
    public class Token { public long Lic, PaidUntil, UpdatesUntil, Checked, Expires; public string Last4 = "", Plan = "", Prod = "", Machine = ""; }

    private static byte[] B64u(string s)
    {
        // Converts base64url to standard base64 and pads to a multiple of 4. For example, 22
        // characters get "==" to reach 24.
        s = s.Replace('-', '+').Replace('_', '/'); while (s.Length % 4 != 0) s += "=";
        return Convert.FromBase64String(s);
    }
    /// <summary>
    /// A missing key or a JSON null gives 0. S below gives "" in the same cases.
    /// </summary>
    private static long L(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) && o != null ? Convert.ToInt64(o) : 0; }
    private static string S(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : ""; }

    private static long BuildTs
    {
        // The build date is read as UTC midnight. Anything that does not parse gives 0.
        get { DateTime d; return DateTime.TryParseExact(BuildDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
              System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out d)
            ? (long)(d - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds : 0; }
    }

    // Returns the token when it is genuine, paid and for THIS program on THIS PC; otherwise null + why.
    public static Token Read(string token, out string why)
    {
        why = "";
        try
        {
            // A token is "body.signature", both base64url. This exact "not registered" wording is
            // matched in EnsureGui and EnsureConsole to hide it, so change all three together.
            string[] p = (token ?? "").Split('.'); if (p.Length != 2) { why = "it is not registered on this PC yet"; return null; }
            byte[] body = B64u(p[0]), sig = B64u(p[1]);
            bool ok;
            // PersistKeyInCsp = false keeps the imported public key out of any stored key
            // container.
            using (RSACryptoServiceProvider rsa = AllocNew())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PublicKeyXml);
                ok = rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), sig);
            }
            if (!ok) { why = "the license token is not genuine"; return null; }
            var d = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
            Token t = new Token { Lic = L(d, "lic"), PaidUntil = L(d, "pu"), UpdatesUntil = L(d, "uu"), Checked = L(d, "chk"), Expires = L(d, "exp"),
                                  Last4 = S(d, "k4"), Plan = S(d, "plan"), Prod = S(d, "prod"), Machine = S(d, "mh") };
            // Field "v" must be 1. Other versions are refused even with a good signature.
            if (L(d, "v") != 1 || t.Prod != Product) { why = "the license token is for another program"; return null; }
            // Compared case-insensitively, because MachineId is lower-case hex and the token's
            // "mh" may not be.
            if (!string.Equals(t.Machine, MachineId(), StringComparison.OrdinalIgnoreCase)) { why = "the license was registered on a different PC"; return null; }
            long now = Now;
            // Tolerates a clock up to 172800 s (two days) behind the server's last check. Anything
            // earlier is treated as a wrong clock rather than trusted.
            if (now < t.Checked - 172800) { why = "this PC's clock is wrong"; return null; }
            if (t.PaidUntil > 0 && now > t.PaidUntil) { why = "it was paid until " + When(t.PaidUntil).ToString("d MMM yyyy"); return null; }
            // A token without "exp" reads as Expires 0, so it is always past expiry.
            if (now > t.Expires) { why = "it has not been checked with the license server since " + When(t.Checked).ToString("d MMM yyyy"); return null; }
            // BuildTs is 0 when BuildDate does not parse as yyyy-MM-dd, and 0 never exceeds
            // UpdatesUntil. An UpdatesUntil of 0 means no limit on versions.
            if (t.UpdatesUntil > 0 && BuildTs > t.UpdatesUntil) { why = "this version (built " + BuildDate + ") came out after your year of new versions ended on " + When(t.UpdatesUntil).ToString("d MMM yyyy") + ". Add a year on your license page, or use an older version"; return null; }
            return t;
        }
        catch { why = "the license token could not be read"; return null; }
    }

    // PROV_RSA_AES can verify SHA-256 signatures; fall back to the default provider where
    // it cannot be created.
    private static RSACryptoServiceProvider AllocNew()
    {
        try { return new RSACryptoServiceProvider(new CspParameters(24)); }   // PROV_RSA_AES: SHA-256 capable
        catch { return new RSACryptoServiceProvider(); }
    }

    // ---- Talking to the server: one JSON POST. ----
    private static string HttpPost(string url, string json)
    {
        // Allow TLS 1.2 and 1.3; older frameworks do not offer them by default.
        try { ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | (SecurityProtocolType)(0x00000C00 | 0x00003000); } catch { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } }
        using (WebClient wc = new WebClient())
        {
            wc.Headers[HttpRequestHeader.UserAgent] = Name + "/" + Version;
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            wc.Encoding = Encoding.UTF8;
            try { return wc.UploadString(url, "POST", json); }
            catch (WebException e)
            {   // The API's own answers (wrong device, ended year…) can come back as HTTP errors WITH a body.
                HttpWebResponse hr = e.Response as HttpWebResponse;
                if (hr != null)
                    using (StreamReader sr = new StreamReader(hr.GetResponseStream(), Encoding.UTF8))
                    {
                        string b = sr.ReadToEnd();
                        // Only a body that looks like JSON is returned. HTML or empty error bodies
                        // rethrow the WebException to Call.
                        if (b.TrimStart().StartsWith("{")) return b;   // our JSON, not an HTML error page
                    }
                throw;
            }
        }
    }

    /// <summary>
    /// Reached: the server sent readable JSON. Definite: that JSON was a refusal.
    /// </summary>
    public class Answer { public bool Ok, Reached, Definite; public string Message = "", Token = "", BuyUrl = ""; }

    // action: "tool" = claim the seat / check the key, "release" = give the seat back.
    public static Answer Call(string action, string key)
    {
        Answer a = new Answer();
        string body;
        try
        {
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "key", PrettyKey(key) }, { "machine", MachineId() }, { "name", Environment.MachineName },
                { "product", Product }, { "version", Version }, { "build", BuildDate } });
            body = Post(Server.TrimEnd('/') + "/api/?a=" + action, json);
        }
        catch (Exception e) { a.Message = "Could not reach the license server (" + e.Message.TrimEnd('.') + "). Check the internet connection."; return a; }
        try
        {
            var d = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
            if (d == null) throw new Exception();
            // Set only after the body parsed to a JSON object. A transport failure or unreadable
            // body leaves it false.
            a.Reached = true;                       // the server REALLY answered
            object v; a.Ok = d.TryGetValue("ok", out v) && v is bool && (bool)v;
            a.Message = S(d, "message"); a.Token = S(d, "token"); a.BuyUrl = S(d, "buy_url");
            // Set before the verification below. A token that fails Read leaves Definite false, so
            // the background re-check keeps the stored token.
            a.Definite = !a.Ok;                     // a refusal from the server itself is final
            string werr;                            // a token that will not verify is worthless, whatever the wording said
            if (a.Ok && Read(a.Token, out werr) == null) { a.Ok = false; a.Message = "The license server's answer is not genuine (" + werr + ")."; }
        }
        catch { a.Reached = false; a.Message = "The license server sent an answer that could not be read. Try again later."; }
        return a;
    }

    // ---- Register: verify with the server, keep a DPAPI-protected token + key. ----
    public static bool Register(string key, out string msg)
    {
        // Checked before the key format, because an owner key is 64 hex characters, not a key.
        // Storing it drops any saved key and token from this tool's file.
        if (IsOwnerKey(key)) { Store("", "", true); msg = "Licensed with the owner key on this PC."; return true; }
        if (!LooksLikeKey(key)) { msg = "That is not a WellaVel key. It looks like LH-XXXXX-XXXXX-XXXXX-XXXXX."; return false; }
        Answer a = Call("tool", key);
        msg = a.Message;
        // Kept in the hyphenated form, which is also what Call sends.
        if (a.Ok) { Store(PrettyKey(key), a.Token, false); return true; }
        return false;
    }

    // ---- Give this PC's seat back: token and key are purged here, and the server is told. ----
    public static string Release()
    {
        string key = SavedKey();
        // Local state is wiped before the server call, so this PC ends unlicensed even when the
        // server cannot be reached.
        Store("", "", false);
        try { File.Delete(MyFile); } catch { }
        if (key == "") return "Removed from this PC.";
        Answer a = Call("release", key);
        return a.Reached ? "Removed from this PC - the seat is free for another PC."
                         : "Removed here. (The server was not reached; the seat frees itself after the next check interval.)";
    }

    // ---- The stored token, or null (with why) when there is none / it lapsed. ----
    public static Token Current(out string why)
    {
        why = "";
        // An owner token never expires. StateText recognises it by Plan "owner".
        if (SavedOwner()) return new Token { Plan = "owner", Prod = Product, Expires = long.MaxValue };
        Token t = Read(SavedToken(), out why);
        // Re-check in the background once the token is more than a day old, so renewals
        // and cancellations reach this PC.
        string key = SavedKey();
        // 86400 s is one day. The re-check's result only takes effect on the next Current call,
        // because t has already been returned.
        if (t != null && Now - t.Checked > 86400 && key != "")
            Task.Factory.StartNew(delegate
            {
                Answer a = Call("tool", key);
                if (a.Ok) Store(PrettyKey(key), a.Token, false);
                else if (a.Reached && a.Definite) Store(PrettyKey(key), "", false);   // refused by the server: keep the key, drop the token
            });
        return t;
    }

    public static string StateText(Token t)
    {
        if (t == null) return "";
        if (t.Plan == "owner") return "Licensed with the owner key on this PC.";
        return "Licensed: key LH-..." + t.Last4
            + (t.PaidUntil > 0 ? "  -  paid until " + When(t.PaidUntil).ToString("d MMM yyyy") : "  -  no end date")
            + (t.UpdatesUntil > 0 ? "  -  new versions until " + When(t.UpdatesUntil).ToString("d MMM yyyy") : "");
    }

    // A tool's GUI: returns true when this PC is licensed (after a silent re-check or the screen below).
    public static bool EnsureGui()
    {
        string why;
        if (Current(out why) != null) return true;
        string key = SavedKey();
        if (key != "")
        {
            Cursor.Current = Cursors.WaitCursor;
            string msg2;
            bool ok = Register(key, out msg2);
            Cursor.Current = Cursors.Default;
            if (ok) return true;
            why = msg2;
        }
        // An empty "why" shows the neutral prompt instead of an error line.
        using (ToolLicForm f = new ToolLicForm(why == "it is not registered on this PC yet" ? "" : why, key))
            return f.ShowDialog() == DialogResult.OK;
    }

    // Toolbar "License…" button: this PC's key and status, register another key, give the seat back.
    public static void ShowManage(IWin32Window owner)
    {
        using (ToolLicForm f = new ToolLicForm("", SavedKey(), true)) f.ShowDialog(owner);
    }

    // A tool's console: the same steps, typed.
    public static bool EnsureConsole()
    {
        string why;
        Token t = Current(out why);
        if (t != null) { Console.WriteLine(StateText(t)); return true; }
        string key = SavedKey();
        if (key != "")
        {
            string msg;
            if (Register(key, out msg)) { Console.WriteLine("License OK."); return true; }
            why = msg;
        }
        Console.WriteLine();
        Console.WriteLine(Name + " needs a license" + (why != "" && why != "it is not registered on this PC yet" ? " (" + why + ")" : "") + ".");
        Console.WriteLine("Get it on its own (monthly, yearly or one-time) or with a WellaVel license: " + BuyUrl);
        // At most three pasted keys per run, then the tool gets false.
        for (int i = 0; i < 3; i++)
        {
            Console.Write("Paste your license key (or press Enter to quit): ");
            string k = (Console.ReadLine() ?? "").Trim();
            if (k == "") return false;
            string msg;
            if (Register(k, out msg)) { Console.WriteLine(msg); return true; }
            Console.WriteLine(msg);
        }
        return false;
    }
}

// A small dark dialog: why we are asking (if we are), the key box, and
// register / buy / remove / quit.
internal class ToolLicForm : Form
{
    private static readonly Color Bg = Color.FromArgb(18, 21, 30), Card = Color.FromArgb(27, 32, 46),
                                  Txt = Color.FromArgb(235, 238, 245), Mut = Color.FromArgb(160, 170, 190),
                                  Acc = Color.FromArgb(244, 63, 94), Bad = Color.FromArgb(248, 113, 113),
                                  Good = Color.FromArgb(74, 222, 128);
    private TextBox tKey;
    private Label lMsg;
    private Button bReg;

    public ToolLicForm(string why, string key, bool manage = false)
    {
        Text = ToolLic.Name + " - license";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(560, 330);
        BackColor = Bg; ForeColor = Txt; Font = new Font("Segoe UI", 9.5f);
        ShowInTaskbar = !manage;   // when managing, the dialog belongs to the tool's own window

        string why2;
        // The current licence is read only in manage mode. Otherwise the dialog always asks for a
        // key.
        ToolLic.Token tk = manage ? ToolLic.Current(out why2) : null;
        Controls.Add(new Label { Left = 20, Top = 16, Width = 520, Height = 30,
                                 Text = ToolLic.Name, Font = new Font("Segoe UI Semibold", 15f), ForeColor = Txt, UseMnemonic = false });
        Controls.Add(new Label { Left = 20, Top = 52, Width = 520, Height = 58, ForeColor = Mut, UseMnemonic = false,
                                 Text = tk != null ? ToolLic.StateText(tk)
                                       : ToolLic.Name + " needs a license: on its own (monthly, yearly or one-time) or included in a WellaVel license. One key works in every WellaVel tool." });
        Controls.Add(new Label { Left = 20, Top = 116, Width = 200, Height = 20, Text = "License key", ForeColor = Mut });
        tKey = new TextBox { Left = 20, Top = 138, Width = 520, Text = key, BackColor = Card, ForeColor = Txt, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 11f) };
        Controls.Add(tKey);
        lMsg = new Label { Left = 20, Top = 172, Width = 520, Height = 62,
                           ForeColor = why != "" ? Bad : Mut, UseMnemonic = false,
                           Text = why != "" ? "Not licensed on this PC: " + why + "." : (tk != null ? "" : "Paste your key and press Register.") };
        Controls.Add(lMsg);

        bReg = Btn(tk != null ? "Register again" : "Register", 20, 248, 150, true);
        bReg.Click += delegate { DoRegister(); };
        Button bBuy = Btn("Buy / see prices", 180, 248, 160, false);
        bBuy.Click += delegate { try { System.Diagnostics.Process.Start(ToolLic.BuyUrl); } catch { } };
        // Release is offered only for a server licence. The owner mark has no seat to give back.
        if (tk != null && tk.Plan != "owner")
        {
            Button bRel = Btn("Remove from this PC", 350, 248, 190, false);
            bRel.Click += delegate
            {
                if (MessageBox.Show(this, "Remove the license from this PC? The seat becomes free for another PC.", ToolLic.Name, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                lMsg.ForeColor = Mut;
                lMsg.Text = ToolLic.Release();
            };
        }
        Button bQuit = Btn(manage ? "Close" : "Quit", 400, 288, 140, false);
        bQuit.DialogResult = DialogResult.Cancel;
        CancelButton = bQuit;
        if (manage && tk != null)
        {
            Button bPage = Btn("License page", 20, 288, 150, false);
            bPage.Click += delegate { try { System.Diagnostics.Process.Start(ToolLic.Server.TrimEnd('/') + "/billing.php"); } catch { } };
        }
        // Enter in the key box registers.
        AcceptButton = bReg;
    }

    private Button Btn(string t, int x, int y, int w, bool primary)
    {
        Button b = new Button { Text = t, Left = x, Top = y, Width = w, Height = 32,
                                FlatStyle = FlatStyle.Flat, BackColor = primary ? Acc : Card,
                                ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.5f), UseMnemonic = false };
        b.FlatAppearance.BorderColor = primary ? Acc : Color.FromArgb(60, 68, 88);
        Controls.Add(b); return b;
    }

    private void DoRegister()
    {
        bReg.Enabled = false; lMsg.ForeColor = Mut; lMsg.Text = "Checking the key with wellavel.com...";
        string k = tKey.Text;
        // Register does network I/O, so it runs off the UI thread. The button stays disabled until
        // the answer arrives.
        Task.Factory.StartNew(delegate { string m; bool ok = ToolLic.Register(k, out m); return Tuple.Create(ok, m); })
        .ContinueWith(delegate(Task<Tuple<bool, string>> r)
        {
            // The dialog may have been closed while the server call ran.
            if (IsDisposed) return;
            // Controls may only be touched on the UI thread.
            BeginInvoke(new Action(delegate
            {
                bReg.Enabled = true;
                bool ok = r.Result.Item1;
                lMsg.ForeColor = ok ? Good : Bad;
                lMsg.Text = r.Result.Item2;
                // Closing with OK is what makes EnsureGui return true.
                if (ok) { DialogResult = DialogResult.OK; Close(); }
            }));
        });
    }
}
