/*
 * Holds the branding colours and fixed contact strings, and gives helpers that load embedded PNG
 * images once and share them, draw images without distortion, launch a fixed set of outside links,
 * and build the styled header and flat buttons the dialogs use. Images are cached by short name in
 * a locked dictionary, so every caller gets the same instance. The header paints itself and
 * remembers where it drew the site link, so its mouse handlers can make only that area clickable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CapNhatBC2
{
    /// <summary>Bộ nhận diện Solveno: logo, màu thương hiệu, thông tin liên hệ.</summary>
    public static class Brand
    {
        public const string Domain = "solveno.vn";
        public const string Url = "https://solveno.vn";
        public const string Company = "Công ty Giải pháp Công nghệ số solveno.vn";
        public const string Slogan = "Giải pháp công nghệ số";
        public const string Phone = "0900 00 0000";
        public const string PhoneRaw = "0900000000";
        public const string Contact = "An";
        public const string ZaloUrl = "https://zalo.me/0900000000";

        public static readonly Color Navy = Color.FromArgb(8, 32, 59);
        public static readonly Color Navy2 = Color.FromArgb(15, 65, 98);
        public static readonly Color Cyan = Color.FromArgb(27, 178, 234);
        public static readonly Color Blue = Color.FromArgb(28, 143, 224);
        public static readonly Color Light = Color.FromArgb(240, 247, 250);
        public static readonly Color Text = Color.FromArgb(11, 37, 69);
        public static readonly Color Muted = Color.FromArgb(96, 112, 133);

        /// <summary>
        /// Guarded by the lock in Img. Entries live for the whole process and are handed to every
        /// caller, so callers must not dispose or change them.
        /// </summary>
        static readonly Dictionary<string, Image> cache = new Dictionary<string, Image>();

        public static Image Img(string name)
        {
            lock (cache)
            {
                Image im;
                if (cache.TryGetValue(name, out im)) return im;
                // The resource name is built under the Assets prefix. If the resource is missing,
                // the stream is null and a blank 1×1 bitmap is cached instead, so a wrong name
                // never throws but draws nothing visible. Otherwise the decoded image is copied
                // into a new Bitmap before the using block closes the stream.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CapNhatBC2.Assets." + name + ".png"))
                    if (s == null) im = new Bitmap(1, 1);
                    else using (Image decoded = Image.FromStream(s)) im = new Bitmap(decoded);
                cache[name] = im;
                return im;
            }
        }

        public static Icon AppIcon
        {
            get
            {
                // Reuses the icon of the running executable. Any failure falls back to the generic
                // system application icon.
                try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { return SystemIcons.Application; }
            }
        }

        public static void Open(string fixedUrl)
        {
            // Only strings that start with the site address, the messenger link or the t.me prefix
            // are launched. Anything else returns silently, and a failed launch is swallowed.
            if (!fixedUrl.StartsWith(Url) && !fixedUrl.StartsWith(ZaloUrl) && !fixedUrl.StartsWith("https://t.me/")) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fixedUrl) { UseShellExecute = true }); }
            catch { }
        }

        public static void OpenWebsite() { Open(Url); }

        /// <summary>Vẽ ảnh nguyên bản (không kéo giãn méo) vào ô: giữ tỉ lệ, căn giữa theo chiều dọc.</summary>
        public static void DrawImageFit(Graphics g, Image img, Rectangle box)
        {
            // The smaller ratio wins, so the whole image fits. Example: a 400×200 image in a
            // 100×100 box gives f = min(0.25, 0.5) = 0.25. It is drawn 100×50 at the box's left
            // edge and 25 px down, which centres it vertically only; it is never centred
            // horizontally.
            float f = Math.Min((float)box.Width / img.Width, (float)box.Height / img.Height);
            int w = (int)(img.Width * f), h = (int)(img.Height * f);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, box.X, box.Y + (box.Height - h) / 2, w, h);
        }

        public static Control CreateHeader(string title, string subtitle)
        {
            return new HeaderPanel(title, subtitle) { Dock = DockStyle.Top, Height = 72 };
        }

        class HeaderPanel : Panel
        {
            readonly string title, subtitle;
            Rectangle linkRect;
            public HeaderPanel(string title, string subtitle)
            {
                this.title = title; this.subtitle = subtitle;
                DoubleBuffered = true; BackColor = Navy;
                // linkRect is set only by OnPaint, so hover and click react to where the link was
                // last drawn. When the link is hidden it is Empty, which disables both.
                MouseMove += (s, e) => Cursor = linkRect.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
                MouseClick += (s, e) => { if (linkRect.Contains(e.Location)) OpenWebsite(); };
                // The arc and link positions depend on Width, so a resize forces a full repaint.
                Resize += (s, e) => Invalidate();
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (LinearGradientBrush lb = new LinearGradientBrush(ClientRectangle, Brand.Navy, Brand.Navy2, 0f))
                    g.FillRectangle(lb, ClientRectangle);
                using (Pen arc = new Pen(Color.FromArgb(70, Brand.Cyan), 6))
                    g.DrawArc(arc, Width - 260, 18, 520, 260, 180, 70);
                using (SolidBrush bar = new SolidBrush(Brand.Cyan)) g.FillRectangle(bar, 0, Height - 3, Width, 3);

                // Logo (nguyên tỉ lệ trong suốt)
                Image logo = Brand.Img("logo-toi");
                // The logo is drawn 20 px shorter than the panel (52 px at the default 72), with
                // its width kept in proportion. Math.Max avoids dividing by zero.
                int lh = Height - 20;
                int lw = logo.Width * lh / Math.Max(1, logo.Height);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo, 14, 9, lw, lh);

                // Text starts 26 px right of the logo, and the faint separator sits in the middle
                // of that gap.
                int tx = 14 + lw + 26;
                using (Pen vsep = new Pen(Color.FromArgb(70, 255, 255, 255)))
                    g.DrawLine(vsep, tx - 13, 14, tx - 13, Height - 16);
                using (Font f1 = new Font("Segoe UI", 12.5f, FontStyle.Bold))
                using (Font f2 = new Font("Segoe UI", 9f))
                {
                    TextRenderer.DrawText(g, title, f1, new Point(tx, 14), Color.White, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, subtitle, f2, new Point(tx, 42), Color.FromArgb(180, 205, 228), TextFormatFlags.NoPadding);
                    using (Font f3 = new Font("Segoe UI", 9.5f, FontStyle.Underline))
                    {
                        string link = Brand.Domain; Size sz = TextRenderer.MeasureText(g, link, f3);
                        linkRect = new Rectangle(Width - sz.Width - 18, (Height - sz.Height) / 2, sz.Width, sz.Height);
                        // The link is drawn only when its left edge lies more than 30 px past the
                        // end of the title. Otherwise the rectangle is cleared, so a narrow header
                        // shows no link and nothing there reacts to the mouse.
                        if (linkRect.X > tx + TextRenderer.MeasureText(title, f1).Width + 30)
                            TextRenderer.DrawText(g, link, f3, linkRect.Location, Color.White);
                        else linkRect = Rectangle.Empty;
                    }
                }
            }
        }

        public static Button PrimaryButton(string text, int width)
        {
            // Solid blue with no border and a darker hover colour. SecondaryButton is the white,
            // bordered counterpart with the same height and margins, so the two line up in one
            // row.
            Button b = new Button
            {
                Text = text, Width = width, Height = 36,
                BackColor = Blue, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
                Cursor = Cursors.Hand, Margin = new Padding(3, 3, 8, 3)
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 120, 200);
            return b;
        }

        public static Button SecondaryButton(string text, int width)
        {
            Button b = new Button
            {
                Text = text, Width = width, Height = 36,
                BackColor = Color.White, ForeColor = Brand.Text,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Margin = new Padding(3, 3, 8, 3)
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(200, 214, 228);
            b.FlatAppearance.MouseOverBackColor = Brand.Light;
            return b;
        }

        public static void SetIcon(Button b, string img)
        {
            // Makes a separate 20×20 copy, so the shared cached image is never resized.
            b.Image = new Bitmap(Img(img), new Size(20, 20));
            b.ImageAlign = ContentAlignment.MiddleLeft;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            b.Padding = new Padding(8, 0, 6, 0);
        }
    }
}
