using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RalvaFen
{
    // The RenveRio look: a dark night background with gold and cyan accents. Plain colours, fonts and
    // docking; nothing animates.
    static class NeonColors
    {
        public static readonly Color Night = Color.FromArgb(12, 18, 32);
        public static readonly Color SoftGold = Color.FromArgb(236, 206, 128);
        public static readonly Color Gold = Color.FromArgb(245, 184, 40);
        public static readonly Color Cyan = Color.FromArgb(64, 214, 236);
    }

    class NeonHeader : Panel
    {
        public NeonHeader() { DoubleBuffered = true; BackColor = NeonColors.Night; }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // A zero-width or zero-height client area, such as a minimised window, falls back to
            // the base paint. LinearGradientBrush throws on an empty rectangle.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) { base.OnPaintBackground(e); return; }
            using (var brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(9, 40, 84), NeonColors.Night, LinearGradientMode.Horizontal)) e.Graphics.FillRectangle(brush, ClientRectangle);
            // The 2-pixel gold rule sits on the last pixel row, Height - 1, so it stays inside the
            // client area.
            using (var pen = new Pen(NeonColors.Gold, 2)) e.Graphics.DrawLine(pen, 0, ClientSize.Height - 1, ClientSize.Width, ClientSize.Height - 1);
        }
    }

    class NeonButton : Button
    {
        Color fill = Color.FromArgb(9, 101, 189);
        public NeonButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderColor = NeonColors.Gold; ForeColor = Color.White; BackColor = fill; Cursor = Cursors.Hand; }
        /// <summary>
        /// The setter keeps fill and BackColor equal. Setting BackColor alone does not change what
        /// FillColor returns.
        /// </summary>
        public Color FillColor { get { return fill; } set { fill = value; BackColor = value; } }
    }

    static class NeonSkin
    {
        /// <summary>
        /// Light text on the night background for every nested label and check box; buttons keep
        /// their own fill.
        /// </summary>
        public static void Client(Control root)
        {
            // The recursion also styles children of controls it leaves uncoloured, such as panels
            // and pages.
            foreach (Control c in root.Controls)
            {
                // A transparent back colour lets the parent's dark background show behind the
                // text.
                if (c is Label || c is CheckBox) { c.ForeColor = Color.White; c.BackColor = Color.Transparent; }
                else if (c is TextBox) { c.BackColor = Color.FromArgb(24, 34, 56); c.ForeColor = Color.White; }
                Client(c);
            }
        }
    }

    class TecnoPage : TabPage
    {
        public TecnoPage(string title) : base(title) { BackColor = Color.FromArgb(18, 26, 44); ForeColor = Color.White; Padding = new Padding(12); AutoScroll = true; }
    }

    static class ChromeForm
    {
        public static void Window(Form form) { form.BackColor = NeonColors.Night; form.ForeColor = Color.White; form.Font = new Font("Segoe UI", 10F); form.Icon = Program.MakeIcon(); }
        public static void Caption(Form form) { form.Text = "RenveRio Assistenza 0.7.1 | Console tecnico"; }
        /// <summary>
        /// The header shows the update banner; CheckAsync invalidates the form after each check, so
        /// a banner read from the feed appears on the next paint.
        /// </summary>
        public static void Header(Control header)
        {
            // The banner box starts 28 px above the bottom edge, is 24 px tall and keeps a 12 px
            // right margin. With a header 80 px high, the text sits between y = 52 and y = 76,
            // just above the gold rule.
            header.Paint += (s, e) => TextRenderer.DrawText(e.Graphics, RenveRioUpdates.ScrollingText, new Font("Segoe UI", 10F, FontStyle.Bold), new Rectangle(0, header.Height - 28, header.Width - 12, 24), NeonColors.SoftGold, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
        public static void Nav(Control nav) { nav.BackColor = Color.FromArgb(7, 30, 60); nav.Padding = new Padding(4); }
        public static void StatusBar(Form form, Label label) { label.BackColor = Color.FromArgb(7, 30, 60); label.ForeColor = NeonColors.SoftGold; label.TextAlign = ContentAlignment.MiddleLeft; label.Padding = new Padding(10, 0, 0, 0); }
    }

    static class ScreenChrome
    {
        public static void Page(Control page) { page.BackColor = Color.FromArgb(18, 26, 44); page.ForeColor = Color.White; }
    }
}
