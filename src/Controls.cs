using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DalmeRo.UI
{
    /// <summary>
    /// Basis aller Dialoge: Titel, Größe, Theme-Farben und die Schaltflächenleiste unten.
    /// </summary>
    public class NxDialog : Form
    {
        /// <summary>Schaltflächenleiste unten, rechtsbündig.</summary>
        public FlowLayoutPanel Buttons { get; private set; }
        public Button OkButton { get; private set; }

        public NxDialog(string title, int width, int height)
        {
            Text = title;
            Font = Theme.Ui;
            BackColor = Theme.Surface;
            ForeColor = Theme.Text;
            ClientSize = new Size(Theme.S(width), Theme.S(height));
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            Buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Back,
                Height = Theme.S(56), Padding = new Padding(Theme.S(12), Theme.S(10), Theme.S(12), Theme.S(10))
            };
            Controls.Add(Buttons);
        }

        public void AddOkCancel(string okText)
        {
            OkButton = Theme.PrimaryButton(okText);
            OkButton.Click += (sender, e) =>
            {
                if (!ValidateAndApply()) return;
                DialogResult = DialogResult.OK;
                Close();
            };
            var cancel = Theme.SecondaryButton("Abbrechen");
            cancel.DialogResult = DialogResult.Cancel;
            Buttons.Controls.Add(OkButton);
            Buttons.Controls.Add(cancel);
            CancelButton = cancel;
        }

        protected virtual void Warn(string text)
        {
            MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>Prüft und übernimmt die Eingaben; false lässt den Dialog offen.</summary>
        protected virtual bool ValidateAndApply() { return true; }
    }

    /// <summary>
    /// Zweispaltiges Formular: links die Beschriftung, rechts das Eingabefeld, eine Zeile je Aufruf.
    /// </summary>
    public class FormGrid
    {
        private readonly TableLayoutPanel table;
        private readonly int labelWidth;

        /// <summary>Scrollbarer Bereich, den der Dialog einfügt.</summary>
        public Panel Panel { get; private set; }

        public FormGrid(int labelWidth)
        {
            this.labelWidth = Theme.S(labelWidth);
            Panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Surface, Padding = new Padding(Theme.S(16), Theme.S(6), Theme.S(16), Theme.S(6)) };
            table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, this.labelWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Panel.Controls.Add(table);
            // Hinweise umbrechen in der Breite der rechten Spalte
            table.SizeChanged += (sender, e) =>
            {
                foreach (Control c in table.Controls)
                    if (c is Label && table.GetColumn(c) == 1) c.MaximumSize = new Size(Math.Max(50, table.Width - this.labelWidth - Theme.S(8)), 0);
            };
        }

        public void Section(string title)
        {
            var l = new Label { Text = title, Font = Theme.UiBold, ForeColor = Theme.Accent, AutoSize = true, Margin = new Padding(0, Theme.S(14), 0, Theme.S(4)) };
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(l, 0, table.RowCount++);
            table.SetColumnSpan(l, 2);
        }

        public T Add<T>(string label, T control) where T : Control
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, Theme.S(7), Theme.S(8), 0) }, 0, row);
            table.Controls.Add(control, 1, row);
            return control;
        }

        public TextBox Text(string label, string value)
        {
            return Add(label, new TextBox { Text = value ?? "", Anchor = AnchorStyles.Left | AnchorStyles.Right });
        }

        public TextBox Multi(string label, string value, int height)
        {
            var t = Text(label, value);
            t.Multiline = true;
            t.ScrollBars = ScrollBars.Vertical;
            t.Height = Theme.S(height);
            return t;
        }

        public TextBox Password(string label)
        {
            var t = Text(label, "");
            t.UseSystemPasswordChar = true;
            return t;
        }

        public NumericUpDown Num(string label, int value, int min, int max)
        {
            return Add(label, new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Width = Theme.S(100), Anchor = AnchorStyles.Left });
        }

        public CheckBox Check(string text, bool value)
        {
            return Add("", new CheckBox { Text = text, Checked = value, AutoSize = true, Anchor = AnchorStyles.Left });
        }

        public Label Note(string text)
        {
            return Add("", new Label { Text = text, ForeColor = Theme.Muted, Font = Theme.Small, AutoSize = true, Margin = new Padding(0, 0, 0, Theme.S(6)) });
        }

        public void Row(string label, params Control[] controls)
        {
            var flow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Left, Margin = new Padding(0) };
            flow.Controls.AddRange(controls);
            Add(label, flow);
        }
    }

    /// <summary>Logo und Schriftzug, mit GDI+ gezeichnet.</summary>
    public static class Logo
    {
        public static readonly Color DefaultAccent = Color.FromArgb(0x21, 0x54, 0x58);
        public static readonly Color DefaultDeep = Color.FromArgb(0x17, 0x3F, 0x42);

        /// <summary>Abgerundetes Quadrat im Verlauf c1 → c2 mit einem Netz aus drei Knoten.</summary>
        public static Bitmap Draw(int size, Color c1, Color c2)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            using (var path = new GraphicsPath())
            using (var fill = new LinearGradientBrush(new Rectangle(0, 0, size, size), c1, c2, 45f))
            using (var pen = new Pen(Color.White, Math.Max(1.5f, size / 16f)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float r = size * 0.22f, e = size - 1;
                path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                path.AddArc(e - r * 2, 0, r * 2, r * 2, 270, 90);
                path.AddArc(e - r * 2, e - r * 2, r * 2, r * 2, 0, 90);
                path.AddArc(0, e - r * 2, r * 2, r * 2, 90, 90);
                path.CloseFigure();
                g.FillPath(fill, path);
                var nodes = new[] { new PointF(size * 0.5f, size * 0.26f), new PointF(size * 0.27f, size * 0.72f), new PointF(size * 0.73f, size * 0.72f) };
                g.DrawPolygon(pen, nodes);
                float d = size * 0.16f;
                foreach (var n in nodes) g.FillEllipse(Brushes.White, n.X - d / 2, n.Y - d / 2, d, d);
            }
            return bmp;
        }

        /// <summary>Schriftzug „Milevan GmbH“: Name in c1, Rechtsform in c2; transparent = ohne weißen Hintergrund.</summary>
        public static Bitmap RenderWordmark(int height, Color c1, Color c2, bool transparent)
        {
            using (var name = new Font(FontFamily.GenericSansSerif, height * 0.45f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var form = new Font(FontFamily.GenericSansSerif, height * 0.3f, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                Size s1 = TextRenderer.MeasureText("Milevan", name), s2 = TextRenderer.MeasureText("GmbH", form);
                var bmp = new Bitmap(s1.Width + s2.Width, height);
                using (var g = Graphics.FromImage(bmp))
                using (var b1 = new SolidBrush(c1))
                using (var b2 = new SolidBrush(c2))
                {
                    if (!transparent) g.Clear(Color.White);
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    float y = (height - s1.Height) / 2f;
                    g.DrawString("Milevan", name, b1, 0, y);
                    g.DrawString("GmbH", form, b2, s1.Width, y + s1.Height - s2.Height - height * 0.04f);
                }
                return bmp;
            }
        }
    }
}
