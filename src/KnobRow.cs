/*
 * Builds one row of the settings list for a Knob and relays what the user does to the row's owner.
 * Moving the slider updates Value and the entry text at once and raises UserChanged. Pressing
 * Enter in the entry, or leaving it, raises EntryCommitted, and clicking the reset glyph raises
 * ResetClicked; the subscriber does the parsing and resetting. Msg wraps message boxes so that
 * quiet runs log the first line instead of showing a window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calnetro
{
    // One setting: name, slider, entry box, a line that says what really changes, and a reset.
    public class KnobRow : Panel
    {
        public Knob K;
        public double Stock;
        public double Value;
        public bool Ok;

        public Label Title, Unit, Reset;
        public Label Info;
        public Box Entry;
        public FlatSlider Slider;
        public event Action<KnobRow> UserChanged;
        private ToolTip tip = new ToolTip();

        public KnobRow(Knob k)
        {
            K = k;
            BackColor = Th.Card;
            Height = Th.D(82);   // room for the name row, slider and the info line

            Title = Lbl.Make(k.Title, Th.F(10, FontStyle.Bold), Th.Text, Th.Card);
            Unit = Lbl.Make(k.Unit, Th.F(9), Th.Muted, Th.Card);
            Reset = Lbl.Make("↺", Th.F(12), Th.Dim, Th.Card);
            Reset.Cursor = Cursors.Hand;
            Info = new Label { Font = Th.F(8), ForeColor = Th.Dim, BackColor = Th.Card, AutoSize = false, UseMnemonic = false };
            Entry = new Box(false, null);
            Entry.T.TextAlign = HorizontalAlignment.Right;
            Slider = new FlatSlider { Step = k.Step };
            Controls.AddRange(new Control[] { Title, Unit, Reset, Info, Entry, Slider });
            tip.SetToolTip(Title, k.Hint);

            // Value is written before UserChanged fires, so listeners read the new number. The
            // entry text is only a formatted copy of it.
            Slider.UserChanged += delegate(double v)
            {
                Value = v;
                Entry.T.Text = Fmt(v);
                if (UserChanged != null) UserChanged(this);
            };
            Entry.T.KeyDown += delegate(object s, KeyEventArgs e)
            { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (EntryCommitted != null) EntryCommitted(this); } };
            // Committing on Leave as well as on Enter keeps a typed value from being lost when the
            // user clicks elsewhere. The row never parses the text itself.
            Entry.T.Leave += delegate(object s, EventArgs e) { if (EntryCommitted != null) EntryCommitted(this); };
            Reset.Click += delegate(object s, EventArgs e) { if (ResetClicked != null) ResetClicked(this); };
        }
        public event Action<KnobRow> EntryCommitted;
        public event Action<KnobRow> ResetClicked;

        public static string Fmt(double v) { return Editor.Num(v); }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Setting Height in the constructor raises a resize before the child controls exist,
            // so layout waits until they are created.
            if (Title == null || Entry == null || Slider == null || Info == null) return;
            int w = Width;
            Title.Location = new Point(0, Th.D(6));
            // Layout runs from right to left: reset at the right edge, the unit to its left, then
            // the entry. The slider overhangs both sides slightly.
            Reset.Location = new Point(w - Reset.Width, Th.D(2));
            Unit.Location = new Point(Reset.Left - Th.D(38), Th.D(8));
            Entry.SetBounds(Unit.Left - Th.D(84), 0, Th.D(80), Th.D(30));
            Slider.SetBounds(-Th.D(4), Th.D(34), w + Th.D(8), Th.D(26));
            Info.SetBounds(0, Th.D(60), w, Th.D(18));
        }
    }

    public static class Msg
    {
        public static DialogResult Show(IWin32Window o, string t, string c = "Robjørn", MessageBoxButtons b = MessageBoxButtons.OK, MessageBoxIcon i = MessageBoxIcon.None)
        {
            // With Quiet set, only the caption and the first line of text are logged. Yes/no
            // prompts answer Yes, so automated runs go on as if the user agreed.
            if (Program.Quiet)
            {
                Program.Log.Add(c + ": " + t.Split('\n')[0]);
                return b == MessageBoxButtons.YesNo || b == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.OK;
            }
            return MessageBox.Show(o, t, c, b, i);
        }
    }
}
