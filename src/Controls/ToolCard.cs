using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ShareFix.Controls
{
    /// <summary>One toolbox entry: a title, a description and a button that raises Execute.</summary>
    internal sealed class ToolCard : Control
    {
        private readonly ModernButton _run;

        public event EventHandler Execute;

        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        public ToolCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            _run = UiKit.Button("执行", ButtonKind.Secondary, 72, delegate
            {
                EventHandler handler = Execute;
                if (handler != null) handler(this, EventArgs.Empty);
            });
            _run.Height = 30;
            _run.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            Controls.Add(_run);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _run.Location = new Point(Width - _run.Width - 14, Height - _run.Height - 12);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Theme.SurfaceOf(this));
            using (GraphicsPath path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 10))
            using (SolidBrush brush = new SolidBrush(Theme.Card))
            using (Pen pen = new Pen(Theme.Border, 1f))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
            TextRenderer.DrawText(g, Title, Theme.UiFont(10f, FontStyle.Bold), new Rectangle(14, 10, Width - 28, 22), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Description, Theme.UiFont(8.6f), new Rectangle(14, 34, Width - _run.Width - 40, Height - 42), Theme.TextSecondary, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        }
    }
}
