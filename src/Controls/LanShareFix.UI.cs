/*
 * Custom-painted WinForms controls that share one look. Each control sets UserPaint with double
 * buffering, clears to a colour from Theme, and fills and outlines a rounded path from
 * Theme.RoundedRectangle. CardPanel is a rounded container, and LogoBadge clips the embedded logo,
 * loaded once by LogoAssets, to rounded corners. ModeCard is a selectable card with a radio dot, a
 * title, an optional badge and a description. ModernButton repaints for hover, press, disabled
 * state and keyboard focus, and RoundedTextBox hosts a borderless TextBox inside a painted frame
 * and forwards its events. State changes only mark the control invalid, so all drawing happens in
 * the paint overrides.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace ShareFix.Controls
{
	/// <summary>Rounded panel that paints its own background.</summary>
	internal sealed class CardPanel : Panel
	{
		/// <summary>
		/// Radius in pixels for both the fill and the outline. The setter does not invalidate, so a
		/// change shows on the next repaint.
		/// </summary>
		public int CornerRadius { get; set; } = 12;

		public CardPanel()
		{
			// ResizeRedraw repaints the whole panel on resize, so the rounded corners are redrawn
			// at the new size rather than stretched.
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			BackColor = Theme.Card;
			Padding = new Padding(0);
		}

		/// <summary>
		/// The card is painted in the background pass so child controls draw on top of it. Clearing
		/// first to the surrounding surface colour makes the area outside the rounded corners match
		/// what lies behind the panel.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			e.Graphics.Clear(Theme.SurfaceOf(this));
			// The half-pixel offset and one-pixel shrink keep the 1-pixel outline on pixel centres
			// inside the client area. For a 200x100 panel the path spans 0.5 to 199.5 by 0.5 to
			// 99.5.
			using (GraphicsPath path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), CornerRadius))
			using (SolidBrush brush = new SolidBrush(Theme.Card))
			using (Pen pen = new Pen(Theme.Border, 1f))
			{
				e.Graphics.FillPath(brush, path);
				e.Graphics.DrawPath(pen, path);
			}
		}
	}

	internal static class LogoAssets
	{
		/// <summary>
		/// The first read runs LoadLogo through Lazy, and every later read returns that same Image
		/// instance.
		/// </summary>
		public static Image Logo => LazyLogo.Value;

		/// <summary>
		/// Falls back to the stock application icon when the resource is absent or any step throws.
		/// </summary>
		private static Image LoadLogo()
		{
			try
			{
				using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ShareFix.Assets.logo.png"))
				{
					if (stream == null)
						return SystemIcons.Application.ToBitmap();
					// Image.FromStream needs its stream kept open for the image's lifetime.
					// Copying the image into a new Bitmap lets the stream be disposed.
					using (Image image = Image.FromStream(stream))
						return new Bitmap(image);
				}
			}
			catch
			{
				return SystemIcons.Application.ToBitmap();
			}
		}

		/// <summary>
		/// Lazy in its default thread-safe mode runs LoadLogo at most once, even if several threads
		/// read Logo.
		/// </summary>
		private static readonly Lazy<Image> LazyLogo = new Lazy<Image>(LoadLogo);
	}

	internal sealed class LogoBadge : Control
	{
		public int CornerRadius { get; set; } = 7;

		public LogoBadge()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Size = new Size(30, 30);
			BackColor = Theme.Card;
			TabStop = false;
			AccessibleName = "应用图标";
			AccessibleRole = AccessibleRole.Graphic;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			e.Graphics.Clear(Theme.SurfaceOf(this));
			RectangleF rect = new RectangleF(0, 0, Width, Height);
			using (GraphicsPath path = Theme.RoundedRectangle(rect, CornerRadius))
			{
				// Saving the state lets the clip and interpolation settings be undone before the
				// outline is drawn, so the outline is not cut to the inside of the path.
				GraphicsState state = e.Graphics.Save();
				e.Graphics.SetClip(path);
				e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
				e.Graphics.DrawImage(LogoAssets.Logo, rect);
				e.Graphics.Restore(state);
				// An alpha of 30 out of 255 keeps the outline a faint edge over the image.
				using (Pen shadow = new Pen(Color.FromArgb(30, 20, 50, 54), 1f))
					e.Graphics.DrawPath(shadow, path);
			}
		}
	}

	internal sealed class ModeCard : Control
	{
		private bool _hovered;
		private bool _selected;

		public event EventHandler SelectedChanged;

		/// <summary>
		/// Setting the same value does nothing. A real change repaints the card and then raises
		/// SelectedChanged, whether the change came from a click or from code.
		/// </summary>
		public bool Selected
		{
			get { return _selected; }
			set
			{
				if (_selected == value) return;
				_selected = value;
				Invalidate();
				EventHandler h = SelectedChanged;
				if (h != null) h(this, EventArgs.Empty);
			}
		}

		public string Title { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public string Badge { get; set; } = string.Empty;

		public ModeCard()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Size = new Size(280, 96);
			BackColor = Theme.Card;
			Cursor = Cursors.Hand;
			TabStop = true;
		}

		/// <summary>
		/// A click can only select the card and never clears Selected, so unselecting is done by
		/// setting the property to false.
		/// </summary>
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			Selected = true;
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			_hovered = true;
			Invalidate();
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			_hovered = false;
			Invalidate();
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			Invalidate();
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.Clear(Theme.Card);
			RectangleF rect = new RectangleF(1, 1, Width - 2, Height - 2);
			// Selected takes precedence over hover, so a selected card keeps its tinted fill even
			// under the mouse.
			Color fill = _selected ? Theme.InfoSoft : (_hovered ? Color.FromArgb(250, 251, 254) : Color.White);
			Color border = _selected ? Theme.Primary : Theme.BorderStrong;
			using (GraphicsPath path = Theme.RoundedRectangle(rect, 11))
			using (SolidBrush fillBrush = new SolidBrush(fill))
			using (Pen pen = new Pen(border, _selected ? 1.8f : 1f))
			{
				g.FillPath(fillBrush, path);
				g.DrawPath(pen, path);
			}
			// The radio dot is centred at (20, 24) with radius 7, giving a 14 by 14 box from (13,
			// 17). The title and description start at x 38, to the right of the dot.
			float rx = 20f, ry = 24f;
			RectangleF radio = new RectangleF(rx - 7, ry - 7, 14, 14);
			using (Pen radioPen = new Pen(_selected ? Theme.Primary : Theme.BorderStrong, 1.6f))
			using (SolidBrush radioFill = new SolidBrush(_selected ? Theme.Primary : Color.White))
			{
				g.FillEllipse(radioFill, radio);
				g.DrawEllipse(radioPen, radio);
			}
			TextRenderer.DrawText(g, Title, Theme.UiFont(10.2f, FontStyle.Bold), new Rectangle(38, 12, Width - 50, 22), _selected ? Theme.Primary : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
			if (!string.IsNullOrEmpty(Badge))
			{
				// The badge sits 12 pixels from the right edge. On the default 280-wide card it
				// spans x 204 to 268.
				Rectangle badgeRect = new Rectangle(Width - 76, 12, 64, 20);
				using (GraphicsPath badgePath = Theme.RoundedRectangle(badgeRect, 8))
				using (SolidBrush badgeBrush = new SolidBrush(Theme.Blend(Theme.Success, Color.White, 0.86f)))
				{
					g.FillPath(badgeBrush, badgePath);
				}
				TextRenderer.DrawText(g, Badge, Theme.UiFont(7.8f, FontStyle.Bold), badgeRect, Theme.Success, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			}
			// The width is floored at 40 so a narrow card still gets a text area. WordBreak with
			// EndEllipsis wraps the description and cuts it off with an ellipsis when it
			// overflows.
			TextRenderer.DrawText(g, Description, Theme.UiFont(8.6f, FontStyle.Regular), new Rectangle(38, 36, Math.Max(40, Width - 52), Height - 44), Theme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
			if (Focused)
			{
				Rectangle focus = Rectangle.Inflate(ClientRectangle, -4, -4);
				ControlPaint.DrawFocusRectangle(g, focus, Theme.Text, fill);
			}
		}
	}

	internal sealed class ModernButton : Button
	{
		private bool _hovered;
		private bool _pressed;
		/// <summary>
		/// Set by key-down messages and by directed selection; cleared by a left mouse press and by
		/// losing focus. It decides whether the focus rectangle is drawn.
		/// </summary>
		private bool _keyboardFocus;

		public ButtonKind Kind { get; set; } = ButtonKind.Secondary;
		public int CornerRadius { get; set; } = 8;

		public ModernButton()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			FlatStyle = FlatStyle.Flat;
			FlatAppearance.BorderSize = 0;
			UseVisualStyleBackColor = false;
			Font = Theme.UiFont(9.4f, FontStyle.Bold);
			Cursor = Cursors.Hand;
			TabStop = true;
			Height = 36;
		}

		protected override void OnEnabledChanged(EventArgs e)
		{
			base.OnEnabledChanged(e);
			Cursor = Enabled ? Cursors.Hand : Cursors.Default;
			Invalidate();
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			_hovered = true;
			Invalidate();
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			_hovered = false;
			// Leaving the button also clears the press, so dragging off a held button drops its
			// pressed look before the mouse is released.
			_pressed = false;
			Invalidate();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button == MouseButtons.Left)
			{
				_pressed = true;
				_keyboardFocus = false;
				Invalidate();
			}
		}

		protected override void WndProc(ref Message m)
		{
			// 0x0100 and 0x0104 are the Win32 key-down and system-key-down messages. Any key press
			// that reaches the button marks keyboard use before the base class handles it.
			if (m.Msg == 0x0100 || m.Msg == 0x0104)
				_keyboardFocus = true;
			base.WndProc(ref m);
		}

		protected override void Select(bool directed, bool forward)
		{
			// Tab and arrow navigation select with directed set; their key-down went to the
			// control that had focus before.
			if (directed) _keyboardFocus = true;
			base.Select(directed, forward);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			_pressed = false;
			Invalidate();
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			Invalidate();
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			_keyboardFocus = false;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.Clear(Theme.SurfaceOf(this));
			Color fill;
			Color text;
			Color border;
			bool secondary;
			if (Kind == ButtonKind.Primary || Kind == ButtonKind.Danger)
			{
				Color baseFill = Kind == ButtonKind.Primary ? Theme.Primary : Theme.Danger;
				Color hover = Kind == ButtonKind.Primary ? Theme.PrimaryHover : Theme.DangerHover;
				Color pressed = Kind == ButtonKind.Primary ? Theme.PrimaryPressed : Theme.DangerHover;
				// A disabled primary or danger button uses one fixed pale fill, whatever the hover
				// or press state.
				if (!Enabled) { fill = Color.FromArgb(211, 221, 235); text = Color.White; }
				else if (_pressed) { fill = pressed; text = Color.White; }
				else if (_hovered) { fill = hover; text = Color.White; }
				else { fill = baseFill; text = Color.White; }
				border = fill;
				secondary = false;
			}
			else
			{
				fill = !Enabled ? Color.FromArgb(250, 251, 253) : (_pressed ? Color.FromArgb(235, 240, 248) : (_hovered ? Color.FromArgb(246, 249, 254) : Color.White));
				text = Enabled ? Theme.TextSecondary : Color.FromArgb(170, 180, 195);
				border = Enabled ? Theme.BorderStrong : Color.FromArgb(232, 237, 244);
				secondary = true;
			}
			using (GraphicsPath path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), CornerRadius))
			using (SolidBrush brush = new SolidBrush(fill))
			{
				g.FillPath(brush, path);
				// Only secondary buttons get an outline; primary and danger buttons are a
				// borderless solid fill.
				if (secondary)
				{
					using (Pen pen = new Pen(border, 1f))
						g.DrawPath(pen, path);
				}
			}
			// Six pixels of padding on each side. The width is floored at 0 so a button narrower
			// than 12 pixels does not produce a negative rectangle.
			Rectangle textRect = new Rectangle(6, 0, Math.Max(0, Width - 12), Height);
			// NoPrefix draws an ampersand literally instead of as a mnemonic underline, and
			// SingleLine with EndEllipsis cuts long labels short.
			TextRenderer.DrawText(g, Text, Font, textRect, text, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			// All four conditions must hold. A mouse click that focuses the button leaves
			// _keyboardFocus false, so no rectangle appears.
			if (Focused && ShowFocusCues && Enabled && _keyboardFocus)
			{
				Rectangle focus = Rectangle.Inflate(ClientRectangle, -5, -5);
				ControlPaint.DrawFocusRectangle(g, focus, text, fill);
			}
		}
	}

	/// <summary>A rounded textbox.</summary>
	internal sealed class RoundedTextBox : Control
	{
		/// <summary>
		/// This is the actual editing control. The outer control only paints the frame and forwards
		/// events and properties to it.
		/// </summary>
		private readonly TextBox _textBox;
		/// <summary>
		/// Mirrors the inner box's focus, because the outer control itself does not hold focus
		/// while the user types. It selects the frame's colour and width.
		/// </summary>
		private bool _focused;


		public RoundedTextBox()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Height = 36;
			Width = 240;
			BackColor = Color.White;
			Cursor = Cursors.IBeam;
			_textBox = new TextBox
			{
				BorderStyle = BorderStyle.None,
				Font = Theme.UiFont(10.5f, FontStyle.Regular),
				ForeColor = Theme.Text,
				BackColor = Color.White,
				AutoSize = false,
				ShortcutsEnabled = true,
				TabIndex = 0
			};
			// Text changes are re-raised as ValueChanged with the outer control as sender, and the
			// frame is repainted.
			_textBox.TextChanged += (s, e) =>
			{
				EventHandler h = ValueChanged;
				if (h != null) h(this, EventArgs.Empty);
				Invalidate();
			};
			_textBox.GotFocus += (s, e) => { _focused = true; Invalidate(); };
			_textBox.LostFocus += (s, e) => { _focused = false; Invalidate(); };
			// Forwards the same KeyEventArgs object, so a handler that sets Handled or
			// SuppressKeyPress affects the inner box's own key handling.
			_textBox.KeyDown += (s, e) =>
			{
				KeyEventHandler h = InputKeyDown;
				if (h != null) h(this, e);
			};
			Controls.Add(_textBox);
			LayoutTextBox();
		}

		public event EventHandler ValueChanged;
		public event KeyEventHandler InputKeyDown;

		public string Value
		{
			get { return _textBox.Text; }
			set { _textBox.Text = value ?? string.Empty; }
		}

		public TextBox InnerTextBox
		{
			get { return _textBox; }
		}

		/// <summary>
		/// Text is routed to the inner box, so reading Text returns what the user typed, and null
		/// is stored as an empty string.
		/// </summary>
		public override string Text
		{
			get { return Value; }
			set { Value = value ?? string.Empty; }
		}

		public void FocusInput()
		{
			_textBox.Focus();
		}

		public void SelectAllText()
		{
			_textBox.Focus();
			_textBox.SelectAll();
		}

		public void SetReadOnly(bool readOnly)
		{
			_textBox.ReadOnly = readOnly;
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			LayoutTextBox();
		}

		/// <summary>
		/// Clicks on the padding around the inner box move focus into it.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			_textBox.Focus();
		}

		protected override void OnEnabledChanged(EventArgs e)
		{
			base.OnEnabledChanged(e);
			// The inner box's colours are kept in step with the painted fill, so a disabled frame
			// and its text area share one pale background.
			_textBox.BackColor = Enabled ? Color.White : Color.FromArgb(248, 250, 253);
			_textBox.ForeColor = Enabled ? Theme.Text : Theme.TextMuted;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			e.Graphics.Clear(Theme.SurfaceOf(this));
			// The radius is fixed at 8. The border thickens to 1.5 in the primary colour while the
			// inner box has focus.
			using (GraphicsPath path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 8f))
			using (SolidBrush brush = new SolidBrush(Enabled ? Color.White : Color.FromArgb(248, 250, 253)))
			using (Pen pen = new Pen(_focused ? Theme.Primary : Theme.BorderStrong, _focused ? 1.5f : 1f))
			{
				e.Graphics.FillPath(brush, path);
				e.Graphics.DrawPath(pen, path);
			}
		}

		private void LayoutTextBox()
		{
			// Setting Height in the constructor raises OnResize before _textBox is assigned, so
			// the first call finds it null; the constructor calls it again once the box exists.
			if (_textBox == null) return;
			// The inner box's height is at least 18, or Height minus 10 if that is larger, but no
			// more than the preferred height plus 3. With Height 36 and a preferred height of 20,
			// reserved is min(26, 23) = 23.
			int reserved = Math.Min(Math.Max(18, Height - 10), _textBox.PreferredHeight + 3);
			// Centres the box vertically, at least 3 pixels from the top. In the example above, y
			// is (36 - 23) / 2 = 6.
			int y = Math.Max(3, (Height - reserved) / 2);
			// The box is inset 12 pixels on each side, with its width floored at 10.
			_textBox.SetBounds(12, y, Math.Max(10, Width - 24), reserved);
		}
	}
}
