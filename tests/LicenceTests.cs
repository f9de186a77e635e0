/*
 * Tests the licence gate through its console, dialog and command-line paths with ToolLic.Post
 * replaced, so that key format checks, server answers and token checks run without a network.
 * xUnit gives each test a fresh instance: the constructor initialises ToolLic, and Dispose leaves
 * posting set to fail. Answer counts posts, which lets a test tell whether a key reached the
 * server. The command-line test instead runs the built program against a local Python server
 * script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace Calnetro.Tests
{
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// This count starts at zero for every test, because each test gets a new instance.
        /// </summary>
        int calls;

        public LicenceTests()
        {
            ToolLic.Init("calnetro", Program.Name, Program.Version, Program.BuildDate);
        }

        /// <summary>
        /// Leaves Post throwing afterwards, so a test that never sets it sees a connection failure
        /// instead of a network call.
        /// </summary>
        public void Dispose() { ToolLic.Post = (u, j) => { throw new WebException("no server in tests"); }; }

        void Answer(string json) { ToolLic.Post = (u, j) => { calls++; return json; }; }

        [Fact]
        public void MalformedKeyIsRefusedWithoutAServerCall()
        {
            Answer("{\"ok\": true}");
            string msg;
            Assert.False(ToolLic.Register("LH-12345", out msg));
            Assert.StartsWith("That is not a WellaVel key", msg);
            // A count of zero proves the format check refused the key before any post.
            Assert.Equal(0, calls);
        }

        [Fact]
        public void ServerRefusalKeepsTheServersMessage()
        {
            Answer("{\"ok\": false, \"message\": \"This key was refunded.\"}");
            string msg;
            // The lower-case, space-separated key passes the local check and is posted once, and
            // the server's message comes back unchanged.
            Assert.False(ToolLic.Register("lh 2xkq9 pm4wn abcde fghij", out msg));
            Assert.Equal("This key was refunded.", msg);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void UnreachableServerSaysSo()
        {
            ToolLic.Post = (u, j) => { throw new WebException("Connection refused"); };
            string msg;
            Assert.False(ToolLic.Register("LH-2XKQ9-PM4WN-ABCDE-FGHIJ", out msg));
            // The exception's own message is embedded in the text the user sees.
            Assert.Equal("Could not reach the license server (Connection refused). Check the internet connection.", msg);
        }

        [Fact]
        public void AnOkWhoseTokenDoesNotVerifyIsRefused()
        {
            // An ok answer is not enough on its own: the token must also verify, and this one does
            // not.
            Answer("{\"ok\": true, \"message\": \"Welcome\", \"token\": \"eyJ2IjoxfQ.c2lnbmF0dXJl\"}");
            string msg;
            Assert.False(ToolLic.Register("LH-2XKQ9-PM4WN-ABCDE-FGHIJ", out msg));
            Assert.StartsWith("The license server's answer is not genuine", msg);
        }

        [Fact]
        public void ConsoleGateWithNoInputReturnsFalse()
        {
            TextReader inOld = Console.In;
            TextWriter outOld = Console.Out;
            var sw = new StringWriter();
            // Empty input ends at the first read. The original streams are restored in finally so
            // that later tests do not inherit the redirection.
            Console.SetIn(new StringReader(string.Empty));
            Console.SetOut(sw);
            try { Assert.False(ToolLic.EnsureConsole()); }
            finally { Console.SetIn(inOld); Console.SetOut(outOld); }
            Assert.Contains("Robjørn needs a license.", sw.ToString());
        }

        /// <summary>The console start, against the licence server's stand-in.</summary>
        [Fact]
        public void ConsoleStartAsksThreeTimesThenExitsWith3()
        {
            // Port 0 lets the system pick a free port, which is then released so the server script
            // can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The script path is relative to the folder four levels above the build output.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            using (Process server = Process.Start(new ProcessStartInfo("python3", "stubs/license_server.py " + port) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardError = true }))
            {
                try
                {
                    // Waits up to 50 × 100 ms, five seconds in all, for the server to accept
                    // connections.
                    for (int i = 0; i < 50 && !Listening(port); i++) System.Threading.Thread.Sleep(100);
                    var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --info card.rom")
                    {
                        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
                    };
                    psi.EnvironmentVariables["WELLAVEL_LICENSE_SERVER"] = "http://127.0.0.1:" + port + "/";
                    using (Process p = Process.Start(psi))
                    {
                        // Four lines go in but only three prompts are expected, so the fourth key
                        // is never read. Exit code 3 and the missing card output show that --info
                        // never ran.
                        p.StandardInput.Write("not-a-key\nLH-2XKQ9-PM4WN-ABCDE-FGHIJ\nLH-2XKQ9-PM4WN-ABCDE-FGHIK\nLH-EXTRA-EXTRA-EXTRA-EXTRA\n");
                        p.StandardInput.Close();
                        string o = p.StandardOutput.ReadToEnd();
                        Assert.True(p.WaitForExit(60000));
                        Assert.Equal(3, p.ExitCode);
                        Assert.Contains("Robjørn needs a license.", o);
                        Assert.Contains("http://127.0.0.1:" + port + "/buy.php?tool=calnetro", o);
                        // Splitting on the prompt yields one more piece than there are prompts.
                        Assert.Equal(3, o.Split(new[] { "Paste your license key" }, StringSplitOptions.None).Length - 1);
                        Assert.Contains("That is not a WellaVel key", o);
                        Assert.Contains("refuses every key", o);
                        Assert.DoesNotContain("Card     :", o);
                    }
                }
                finally { server.Kill(); }
            }
        }

        static bool Listening(int port)
        {
            try { using (var c = new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>The licence dialog, a malformed key, a refused key, then Quit.</summary>
        [Fact]
        public void GuiGateShowsTheDialogAndQuitLeavesItClosed()
        {
            Answer("{\"ok\": false, \"message\": \"No such key.\"}");
            Program.Quiet = true;
            bool result = true;
            // The message label is found by its position, Top 172, inside the dialog.
            Func<Label> msg = () => Ui.Find<Label>(Ui.Open<ToolLicForm>(), l => l.Top == 172);
            Action<string> register = key =>
            {
                Ui.Find<TextBox>(Ui.Open<ToolLicForm>()).Text = key;
                Ui.Find<Button>(Ui.Open<ToolLicForm>(), b => b.Text == "Register").PerformClick();
            };
            // The delegates after EnsureGui alternate between waiting for a dialog state and
            // acting on it: they enter a malformed key, see the format message, enter a
            // well-formed key, see the server's refusal, then press Quit.
            Ui.WhileModal(() => result = ToolLic.EnsureGui(),
                () => Ui.Open<ToolLicForm>() != null && Ui.Open<ToolLicForm>().Visible,
                () => { register("12345"); return true; },
                () => msg().Text.StartsWith("That is not a WellaVel key"),
                () => { register("LH-2XKQ9-PM4WN-ABCDE-FGHIJ"); return true; },
                () => msg().Text == "No such key.",
                () => { Ui.Find<Button>(Ui.Open<ToolLicForm>(), b => b.Text == "Quit").PerformClick(); return true; });
            Assert.False(result);
            // Only the well-formed key reached the server, and Quit leaves no main form open.
            Assert.Equal(1, calls);
            Assert.Empty(Application.OpenForms.OfType<MainForm>());
        }
    }
}
