using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Calnetro.Tests
{
    /// <summary>The ECC, USB-stick, licence, coffee and automation features, in the code's own ECC test mode.</summary>
    public class EccTests : WindowTest
    {
        public EccTests()
        {
            f.LoadFirmware(Firmware.Navi21Rom());
            Ui.Pump();
        }

        public override void Dispose()
        {
            base.Dispose();
            Environment.SetEnvironmentVariable("CALNETRO_FAKE_ECC", null);
        }

        /// <summary>The test mode keeps its cards for the process; each test starts from fresh ones.</summary>
        void TestMode(string mode)
        {
            Environment.SetEnvironmentVariable("CALNETRO_FAKE_ECC", mode);
            typeof(Ecc).GetField("fake", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Tab("Memory ECC");
        }

        ListBox Cards { get { return Ui.Find<ListBox>(f, l => l.SelectionMode == SelectionMode.MultiExtended); } }
        string EccStatus { get { return Btn("Refresh").Parent.Controls.OfType<Label>().Single(l => !l.AutoSize).Text; } }

        [Fact]
        public void SwitchingACardLeavesARestartPending()
        {
            TestMode("1");
            Assert.Equal(4, Cards.Items.Count);
            Assert.NotNull(Ui.Find<Label>(f, l => l.Text == "4 AMD cards"));
            Assert.Equal("Some cards change after a restart (marked in orange). Restart the PC to apply.", EccStatus);
            Cards.SetSelected(2, true);
            EccCard c = (EccCard)Cards.SelectedItem;
            Assert.False(c.Pending);
            Ui.Click(Btn("Turn ECC ON"));
            Assert.Contains("Robjørn - Memory ECC: Turn memory ECC ON for 1 card?", Program.Log);
            Assert.Equal("Robjørn: Done. Restart the PC to apply.", Program.Log.Last());
            Assert.True(((EccCard)Cards.Items[2]).Pending);
            Assert.True(Cards.GetSelected(2));
        }

        [Fact]
        public void BoardsWithoutASwitchGetTheUsbStickWrittenForThePickedDisk()
        {
            TestMode("2");
            Assert.StartsWith("The Windows driver has no ECC switch for these boards", EccStatus);
            Ui.Find<CheckBox>(f, c => c.Text == "All cards").Checked = true;
            string work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnetro", "write_ecc_stick.ps1");
            File.Delete(work);
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            WipeWarningForm wipe = null;
            try
            {
                Ui.WhileModal(() => Ui.Click(Btn("Turn ECC ON")),
                    () => Ui.Open<UsbStickForm>() != null,
                    () =>
                    {
                        CheckedListBox list = Ui.Find<CheckedListBox>(Ui.Open<UsbStickForm>());
                        Assert.Equal(4, list.CheckedItems.Count);
                        Assert.Equal("Disk 3  ·  SanDisk Ultra USB 3.0  ·  15.4 GB  ·  E:", Ui.Find<ComboBox>(Ui.Open<UsbStickForm>()).Text);
                        for (int i = 0; i < 4; i++) list.SetItemChecked(i, false);
                        Ui.Click(Btn("Write the stick…", Ui.Open<UsbStickForm>()));
                        return true;
                    },
                    () => Program.Log.Last() == "Robjørn: Tick at least one card.",
                    () =>
                    {
                        UsbStickForm usb = Ui.Open<UsbStickForm>();
                        Ui.Find<CheckedListBox>(usb).SetItemChecked(1, true);
                        // Clicked after this step returns, so the wipe warning's own modal loop keeps the steps running.
                        usb.BeginInvoke((Action)(() => Ui.Click(Btn("Write the stick…", usb))));
                        return true;
                    },
                    () => (wipe = Ui.Open<WipeWarningForm>()) != null,
                    () =>
                    {
                        FlatButton go = Ui.Find<FlatButton>(wipe, b => b.Text.StartsWith("Erase and write"));
                        if (!go.Enabled) return false;
                        Ui.Click(go);
                        return true;
                    });
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Contains(Program.Log, l => l.StartsWith("Robjørn - Memory ECC ON: These 4 boards have no ECC switch"));
            Assert.StartsWith("Writing the USB stick in the PowerShell window.", EccStatus);
            Assert.Contains("The stick sets ECC ON", EccStatus);
            string script = File.ReadAllText(work);
            Assert.Contains("$disk = 3; $expectName = 'SanDisk Ultra USB 3.0'; $expectSize = 15376318464", script);
            Assert.Contains("$mode = 'on'; $gpus = '0f'; $allbus = '0b,0f,45,49'; $pick = '0f:73a1'", script);
        }

        [Fact]
        public void WithoutTheTestModeTheSwitchSaysItWorksOnWindows()
        {
            TestMode(null);
            Assert.Equal("The ECC switch works on Windows. On Linux use ecc_linux.sh from Export files.", EccStatus);
            Assert.Empty(Cards.Items);
        }

        [Fact]
        public void LicenceAndCoffeeButtonsOpenTheirDialogs()
        {
            string addr = null, close = null;
            Ui.WhileModal(() => Ui.Click(Btn("License")),
                () => Ui.Open<ToolLicForm>() != null,
                () =>
                {
                    Button b = Ui.Find<Button>(Ui.Open<ToolLicForm>(), x => x.DialogResult == DialogResult.Cancel);
                    close = b.Text;
                    b.PerformClick();
                    return true;
                });
            Assert.Equal("Close", close);
            Ui.WhileModal(() => Ui.Click(Btn("☕  Buy me a coffee")),
                () => Ui.Open<CoffeeForm>() != null,
                () =>
                {
                    addr = Ui.Find<TextBox>(Ui.Open<CoffeeForm>()).Text;
                    Ui.Click(Btn("Close", Ui.Open<CoffeeForm>()));
                    return true;
                });
            Assert.Equal(Program.BtcAddress, addr);
        }

        [Fact]
        public void DemoHookAppliesPresetAndKnobsAndOpensTheTab()
        {
            f.Demo("Mild OC", "AdvancedSel", true, "gfx=2400");
            Ui.Pump();
            Assert.Equal(275, Ui.Find<KnobRow>(f, r => r.K.Key == "power").Value);
            Assert.Equal(2400, Ui.Find<KnobRow>(f, r => r.K.Key == "gfx").Value);
            Assert.True(Ui.Find<Label>(f, l => l.Text == "Unlock extended ranges (advanced)").Parent.Controls.OfType<CheckBox>().Single().Checked);
            Assert.Equal("memory clock", Ui.Find<Box>(f, b => !b.T.Multiline && b.Controls[0].Controls.Count > 1).T.Text);
            ListBox list = Ui.Find<ListBox>(f, l => l.SelectionMode == SelectionMode.One);
            Assert.True(list.Visible);
            Assert.Equal(list.Items.Count - 1, list.SelectedIndex);
        }
    }
}
