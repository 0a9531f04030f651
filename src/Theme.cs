/*
 * Holds the shared colours, fonts, DPI scale and optional custom logo used to style the dialogs
 * and controls. Each value is a mutable static field. Init overwrites the brand colours, scale,
 * fonts and logo from the settings, so it must run before controls are built, or they keep the
 * defaults. The helpers parse and format #RRGGBB colours, blend colours, draw status dots and
 * create styled buttons.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DalmeRo.UI
{
    /// <summary>
    /// Gemeinsames Erscheinungsbild aller TELLETRA-Tools. Farben kommen aus den
    /// Einstellungen (Branding) und werden per Init() geladen.
    /// </summary>
    public static class Theme
    {
        // Marke (anpassbar)
        public static Color Accent      = Logo.DefaultAccent;
        /// <summary>
        /// These defaults hold until Init runs. Init recomputes AccentDeep and AccentLight from the
        /// accent colour, but Accent2 and Header are read directly from the settings.
        /// </summary>
        public static Color AccentDeep  = Logo.DefaultDeep;
        public static Color AccentLight = Color.FromArgb(227, 240, 253);
        public static Color Accent2     = Logo.DefaultAccent;

        // Oberflächen
        public static Color Header      = Logo.DefaultDeep;
        public static Color HeaderText  = Color.White;
        public static Color HeaderMuted = Color.FromArgb(169, 199, 201);
        public static Color Back        = Color.FromArgb(243, 245, 249);
        public static Color Surface     = Color.White;
        public static Color Border      = Color.FromArgb(226, 232, 240);
        public static Color Text        = Color.FromArgb(15, 23, 42);
        public static Color Muted       = Color.FromArgb(100, 116, 139);

        // Statusfarben (funktional, unverändert)
        public static Color Online      = Color.FromArgb(22, 163, 74);
        public static Color NewC        = Color.FromArgb(37, 99, 235);
        public static Color Missing     = Color.FromArgb(220, 38, 38);
        public static Color Changed     = Color.FromArgb(217, 119, 6);
        public static Color NewBg       = Color.FromArgb(239, 246, 255);
        public static Color MissingBg   = Color.FromArgb(254, 242, 242);
        public static Color ChangedBg   = Color.FromArgb(255, 251, 235);

        /// <summary>
        /// These fonts stay null until the first Init call.
        /// </summary>
        public static Font Ui, UiBold, Small, Title, Subtitle, Mono;

        /// <summary>null = Standard-Logo, sonst eigenes Logo (Branding).</summary>
        public static Image CustomLogo;

        /// <summary>
        /// DPI factor relative to 96 DPI. It stays 1 until Init measures the screen.
        /// </summary>
        public static float Scale = 1f;

        /// <summary>
        /// Can run again after settings change. Colours and the logo are reloaded each time, but
        /// the fonts are created only once.
        /// </summary>
        public static void Init(Settings s)
        {
            Accent = Parse(s.BrandColor, Logo.DefaultAccent);
            Header = Parse(s.HeaderColor, Logo.DefaultDeep);
            Accent2 = Parse(s.BrandColor2, Logo.DefaultAccent);
            // With t = 0.55 the accent moves 55% toward black, and with 0.88 it moves 88% toward
            // white.
            AccentDeep = Blend(Accent, Color.Black, 0.55);
            AccentLight = Blend(Accent, Color.White, 0.88);
            // For example, a 144 DPI screen gives a Scale of 1.5.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) Scale = g.DpiX / 96f;
            if (Ui == null)
            {
                Ui = new Font("Segoe UI", 9F);
                UiBold = new Font("Segoe UI", 9F, FontStyle.Bold);
                Small = new Font("Segoe UI", 8F);
                Title = new Font("Segoe UI Semibold", 15F);
                Subtitle = new Font("Segoe UI", 9F);
                Mono = new Font("Consolas", 9F);
            }
            // The old logo is disposed before loading, so a missing, too large or unreadable file
            // leaves CustomLogo null, which means the default logo.
            if (CustomLogo != null) { CustomLogo.Dispose(); CustomLogo = null; }
            try
            {
                // The image is copied into a new Bitmap and the loaded image disposed, because an
                // Image from FromFile keeps its file locked until disposed.
                if (!string.IsNullOrEmpty(s.LogoPath) && File.Exists(s.LogoPath) && new FileInfo(s.LogoPath).Length < 4 * 1024 * 1024)
                    using (var img = Image.FromFile(s.LogoPath)) CustomLogo = new Bitmap(img);
            }
            catch { CustomLogo = null; }
        }

        /// <summary>
        /// Scales a 96-DPI pixel size and rounds. At Scale 1.5, S(12) gives 18 and S(5) gives 8.
        /// </summary>
        public static int S(int px) { return (int)Math.Round(px * Scale); }

        public static Color Parse(string hex, Color fallback)
        {
            try
            {
                // Only # followed by exactly six hex digits is accepted. Short forms such as
                // "#FFF" and colour names return the fallback.
                if (!string.IsNullOrEmpty(hex) && Regex.IsMatch(hex, "^#[0-9A-Fa-f]{6}$")) return ColorTranslator.FromHtml(hex);
            }
            catch { }
            return fallback;
        }

        public static string ToHex(Color c) { return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B); }

        /// <summary>
        /// Linear interpolation per channel, truncated to int. Blending red 200 toward black with t
        /// = 0.55 gives 200 − 200·0.55 = 90. The result is always opaque.
        /// </summary>
        public static Color Blend(Color a, Color b, double t)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>Einfarbiger Punkt (oder Ring) in der Statusfarbe.</summary>
        public static Bitmap Dot(Color c, int size, bool ring)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A 22% inset on each side. For size 16 the pad is 3.52 and the circle is 8.96
                // across. A ring's pen width is at least 1.5, or size/9 for larger dots.
                float pad = size * 0.22f;
                var rect = new RectangleF(pad, pad, size - pad * 2, size - pad * 2);
                if (ring) using (var p = new Pen(c, Math.Max(1.5f, size / 9f))) g.DrawEllipse(p, rect);
                else using (var b = new SolidBrush(c)) g.FillEllipse(b, rect);
            }
            return bmp;
        }

        /// <summary>
        /// Reads Accent and UiBold when called, so buttons built before Init or before a colour
        /// change keep the older values.
        /// </summary>
        public static Button PrimaryButton(string text)
        {
            var b = new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
                Font = UiBold, AutoSize = true, MinimumSize = new Size(S(110), S(32)),
                Padding = new Padding(S(10), 0, S(10), 0), Cursor = Cursors.Hand, UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize = 0;
            // The hover colour is the accent darkened by 15%.
            b.FlatAppearance.MouseOverBackColor = Blend(Accent, Color.Black, 0.15);
            return b;
        }

        public static Button SecondaryButton(string text)
        {
            var b = new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, BackColor = Surface, ForeColor = Text,
                Font = Ui, AutoSize = true, MinimumSize = new Size(S(100), S(32)),
                Padding = new Padding(S(8), 0, S(8), 0), Cursor = Cursors.Hand, UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = Border;
            // Hovering shows the light accent, so it follows the branding from the most recent
            // Init.
            b.FlatAppearance.MouseOverBackColor = AccentLight;
            return b;
        }
    }
}
