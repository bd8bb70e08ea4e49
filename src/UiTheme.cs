using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace YL2200ConfiguratorV11
{
    internal static class UiTheme
    {
        public static readonly Color Accent = Color.FromArgb(211, 34, 42);
        public static readonly Color AccentSoft = Color.FromArgb(253, 236, 237);
        public static readonly Color Amber = Color.FromArgb(214, 140, 20);
        public static readonly Color Blue = Color.FromArgb(37, 99, 235);
        public static readonly Color BorderSoft = Color.FromArgb(227, 230, 234);
        public static readonly Color Canvas = Color.FromArgb(244, 246, 249);
        public static readonly Color Danger = Color.FromArgb(200, 36, 52);
        public static readonly Color Green = Color.FromArgb(26, 143, 86);
        public static readonly Color Surface = Color.White;
        public static readonly Color SurfaceSoft = Color.FromArgb(247, 248, 250);
        public static readonly Color Text = Color.FromArgb(31, 41, 55);
        public static readonly Color TextMuted = Color.FromArgb(107, 114, 128);

        // The first installed family wins; the Linux one carries the CJK glyphs the UI text needs.
        static readonly string FontFamilyName = PickFontFamily(new string[] { "Microsoft YaHei UI", "WenQuanYi Micro Hei" });

        public static Font Font(float size)
        {
            return Font(size, FontStyle.Regular);
        }

        public static Font Font(float size, FontStyle style)
        {
            return new Font(FontFamilyName, size, style);
        }

        public static GraphicsPath RoundedRect(Rectangle rect, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int d = Math.Max(1, Math.Min(radius * 2, Math.Min(rect.Width, rect.Height)));
            path.AddArc(rect.Left, rect.Top, d, d, 180F, 90F);
            path.AddArc(rect.Right - d, rect.Top, d, d, 270F, 90F);
            path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0F, 90F);
            path.AddArc(rect.Left, rect.Bottom - d, d, d, 90F, 90F);
            path.CloseFigure();
            return path;
        }

        public static void ApplyRoundedRegion(Control control, int radius)
        {
            Region old = control.Region;
            using (GraphicsPath path = RoundedRect(new Rectangle(0, 0, control.Width, control.Height), radius))
                control.Region = new Region(path);
            if (old != null)
                old.Dispose();
        }

        static string PickFontFamily(string[] names)
        {
            using (InstalledFontCollection installed = new InstalledFontCollection())
            {
                foreach (string name in names)
                    foreach (FontFamily family in installed.Families)
                        if (string.Equals(family.Name, name, StringComparison.OrdinalIgnoreCase))
                            return family.Name;
            }
            return FontFamily.GenericSansSerif.Name;
        }
    }

    internal static class UiAssets
    {
        public static Icon CreateRoundedAppIcon()
        {
            using (Bitmap bitmap = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    PaintLogo(g, new Rectangle(0, 0, 31, 31));
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }

        public static void PaintLogo(Graphics g, Rectangle bounds)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            using (GraphicsPath path = UiTheme.RoundedRect(bounds, Math.Max(4, bounds.Width / 4)))
            using (LinearGradientBrush fill = new LinearGradientBrush(bounds, UiTheme.Accent, Color.FromArgb(150, 20, 28), 45F))
                g.FillPath(fill, path);
            using (Font font = UiTheme.Font(Math.Max(6F, bounds.Height * 0.3F), FontStyle.Bold))
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                g.DrawString("YL", font, Brushes.White, bounds, format);
            }
        }
    }
}
