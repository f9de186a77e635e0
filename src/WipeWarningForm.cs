/*
 * Builds a modal dialog asking the user to confirm erasing the USB stick passed in as a UsbDisk. A
 * painted triangle, two headings and a text block built from the disk's text form explain what
 * will be lost. The erase button starts disabled while a one-second timer counts `wait` down,
 * relabelling and re-aligning the button until it unlocks at zero. Escape and Enter always cancel,
 * and only a click on the unlocked erase button sets DialogResult.Yes. The countdown starts when
 * the form is shown, and the timer is disposed when it closes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Windows.Forms;

namespace Calnetro
{
    // Modal pop up you can't miss. The real Cancel button is the big one already focused,
    // so hitting enter by accident cancels, and the scary button sits a few seconds locked.
    public class WipeWarningForm : Form
    {
        private FlatButton bGo;
        private Timer t;
        /// <summary>
        /// Seconds before the erase button unlocks, lowered once per timer tick, so 5 gives about
        /// five seconds.
        /// </summary>
        private int wait = 5;

        public WipeWarningForm(UsbDisk d)
        {
            Text = "Robjørn - WARNING";
            BackColor = Th.WarnBg; ForeColor = Th.WarnText; Font = Th.F(10, FontStyle.Regular);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(Th.D(560), Th.D(360));
            ShowInTaskbar = false;

            var tri = new Panel { Location = new Point(Th.D(20), Th.D(24)), Size = new Size(Th.D(96), Th.D(86)), BackColor = Th.WarnBg };
            tri.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Apex at top centre and two base corners, inset 2 units so the 3-unit outline
                // stays inside the panel.
                PointF[] pts = { new PointF(Th.D(48), Th.D(2)), new PointF(Th.D(94), Th.D(84)), new PointF(Th.D(2), Th.D(84)) };
                using (var b = new SolidBrush(Th.Warn)) g.FillPolygon(b, pts);
                using (var p = new Pen(Color.FromArgb(122, 74, 0), Th.D(3))) g.DrawPolygon(p, pts);
                using (Font f = new Font(Th.FontName, 34, FontStyle.Bold))
                    TextRenderer.DrawText(g, "!", f, new Rectangle(0, Th.D(18), Th.D(96), Th.D(64)), Color.Black,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };

            Label h = Lbl.Make("WARNING", Th.F(22, FontStyle.Bold), Th.AccentHi, Th.WarnBg);
            h.Location = new Point(Th.D(132), Th.D(22));
            var wline = new Label
            {
                Text = "EVERYTHING ON THIS USB STICK WILL BE ERASED",
                Font = Th.F(11, FontStyle.Bold), ForeColor = Color.White, BackColor = Th.WarnBg,
                Location = new Point(Th.D(132), Th.D(66)), Size = new Size(Th.D(410), Th.D(44)), UseMnemonic = false
            };
            var info = new Label
            {
                Text = d + "\n\nAll files and partitions on this stick are deleted for good. This can't be undone.\n" +
                       "Copy anything you need off it first. Your Windows disk and other drives are not touched.\n\n" +
                       "Not sure? Click CANCEL NOW. Nothing has been changed yet.",
                Location = new Point(Th.D(24), Th.D(124)), Size = new Size(Th.D(512), Th.D(150)),
                ForeColor = Th.WarnText, BackColor = Th.WarnBg, UseMnemonic = false
            };

            var bCancel = new FlatButton("CANCEL NOW", FlatButton.Kind.Normal) { Height = Th.D(48), Font = Th.F(13, FontStyle.Bold) };
            bCancel.AutoWidth(); bCancel.Width += Th.D(30);
            // Disabled at first, and its label shows the seconds left, for example "(5)".
            bGo = new FlatButton("Erase and write (" + wait + ")", FlatButton.Kind.Accent) { Height = Th.D(44), Enabled = false };
            bCancel.Location = new Point(Th.D(24), ClientSize.Height - Th.D(66));
            bGo.Location = new Point(ClientSize.Width - Th.D(24) - bGo.Width, bCancel.Top);
            bCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            // The Enabled check makes a click that reaches this handler during the countdown do
            // nothing.
            bGo.Click += (s, e) => { if (bGo.Enabled) { DialogResult = DialogResult.Yes; Close(); } };
            KeyPreview = true;
            // With KeyPreview on, the form sees keys before the focused control does, so Enter
            // cancels even if the erase button has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return) { DialogResult = DialogResult.Cancel; Close(); } };

            Controls.AddRange(new Control[] { tri, h, wline, info, bCancel, bGo });

            t = new Timer { Interval = 1000 };
            t.Tick += (s, e) =>
            {
                wait--;
                // With wait at 5, the fifth tick (about five seconds in) stops the timer, enables
                // the button and drops the count from its label.
                if (wait <= 0) { t.Stop(); bGo.Enabled = true; bGo.Text = "Erase and write"; }
                else bGo.Text = "Erase and write (" + wait + ")";
                // The label text changes on every tick, so the button is re-anchored to the right
                // edge and redrawn.
                bGo.Left = ClientSize.Width - Th.D(24) - bGo.Width; bGo.Invalidate();
            };
            // Focus and countdown begin only once the dialog is visible, so no seconds pass before
            // the user can see it.
            Shown += (s, e) => { bCancel.Focus(); t.Start(); SystemSounds.Exclamation.Play(); };
            FormClosed += (s, e) => t.Dispose();
        }
    }
}
