using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShareFix.Controls
{
    internal enum ButtonKind { Primary, Secondary, Danger }

    /// <summary>Factories for the controls that the pages build again and again.</summary>
    internal static class UiKit
    {
        public static CardPanel Card(int radius)
        {
            return new CardPanel { CornerRadius = radius };
        }

        public static Label Section(string text)
        {
            return Text(text, 10.5f, Theme.Text, FontStyle.Bold);
        }

        public static Label Hint(string text)
        {
            return Text(text, 8.6f, Theme.TextMuted, FontStyle.Regular);
        }

        public static Label Text(string text, float size, Color color, FontStyle style)
        {
            return new Label
            {
                Text = text,
                Font = Theme.UiFont(size, style),
                ForeColor = color,
                BackColor = Color.Transparent,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
            };
        }

        public static ModernButton Button(string text, ButtonKind kind, int width, EventHandler onClick)
        {
            var button = new ModernButton { Text = text, Kind = kind, Width = width };
            if (onClick != null) button.Click += onClick;
            return button;
        }

        public static void ApplyListView(ListView list)
        {
            list.View = View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = false;
            list.HideSelection = false;
            list.BorderStyle = BorderStyle.None;
            list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            list.Font = Theme.UiFont(9f);
            list.ForeColor = Theme.Text;
            list.BackColor = Theme.Card;
        }
    }
}
