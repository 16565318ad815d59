/*
 * Lists the available tools and builds the start screen from that list. HomeView makes one Tile
 * for each entry in ToolInfo.All, in list order. Clicking a tile, or pressing Enter or Space on
 * it, raises Open with that tool's ToolInfo, and the host then calls Create to get a fresh
 * ToolView. ToolView is the shared base for the tool screens: it fills its container, offers a
 * Status callback that does nothing by default, checks the connection through Conn, and has an
 * OnClosing hook that runs before switching tools.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CapNhatBC2
{
    /// <summary>
    /// Một tiện ích trong phần mềm (Cập nhật BC2, Chuyển mã khóa học về khóa chính).
    /// Mỗi tiện ích tự quản lý màn hình của nó; phần mềm chỉ lo khung chung.
    /// </summary>
    public class ToolInfo
    {
        public string Id;                 // duy nhất, không dấu: "bc2", "khoahoc"
        public string Title;              // tên hiển thị
        public string Description;        // mô tả ngắn trên cổng chọn tiện ích
        public string Icon;               // tên ảnh nhúng, nạp bằng Brand.Img
        /// <summary>
        /// Factory called each time the tool is opened, so every opening gets a new ToolView
        /// instance.
        /// </summary>
        public Func<ToolView> Create;     // tạo giao diện tiện ích

        /// <summary>
        /// Shared static registry; the order of entries here is the order of the tiles on the start
        /// screen.
        /// </summary>
        public static readonly System.Collections.Generic.List<ToolInfo> All =
            new System.Collections.Generic.List<ToolInfo>
        {
            new ToolInfo { Id = "bc2", Title = "Cập nhật BC2",
                Icon = "sang-ky-sat-hach-48",
                Description = "Gán mã BC2 và trạng thái xử lý (TT_XuLy) cho danh sách hồ sơ theo MaDK.",
                Create = () => new Bc2Tool() },
            new ToolInfo { Id = "khoahoc", Title = "Chuyển mã khóa học về khóa chính",
                Icon = "sang-khoa-hoc-48",
                Description = "Đưa toàn bộ học viên trong một BC2 về cùng một mã khóa học.",
                Create = () => new KhoaHocTool() },
        };
    }

    /// <summary>
    /// Lớp cơ sở cho mọi tiện ích: kiểm tra kết nối, báo trạng thái, dọn dẹp khi chuyển tiện ích.
    /// </summary>
    public class ToolView : UserControl
    {
        /// <summary>
        /// Empty by default; tools override these to give their own heading texts.
        /// </summary>
        public virtual string Title { get { return ""; } }
        public virtual string Subtitle { get { return ""; } }

        public ToolView()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            Padding = new Padding(12, 8, 12, 8);
        }

        /// <summary>Báo một dòng trạng thái; mặc định không làm gì.</summary>
        public Action<string> Status = _ => { };

        /// <summary>
        /// Passes the form that hosts this view to Conn.Ensure as the owner, and returns its
        /// result.
        /// </summary>
        protected bool EnsureConn()
        {
            return Conn.Ensure(FindForm());
        }

        /// <summary>Hủy công việc đang chạy trước khi chuyển tiện ích.</summary>
        public virtual void OnClosing() { }
    }

    /// <summary>Cổng chọn tiện ích — hiện khi đăng nhập vào phần mềm.</summary>
    public class HomeView : UserControl
    {
        /// <summary>
        /// Raised with the chosen tile's ToolInfo; it is only raised while there is a subscriber.
        /// </summary>
        public event Action<ToolInfo> Open;

        public HomeView()
        {
            Dock = DockStyle.Fill;
            BackColor = Brand.Light;

            var lbl = new Label
            {
                Text = "Chọn tiện ích", Dock = DockStyle.Top, Height = 56,
                Padding = new Padding(36, 18, 0, 0),
                Font = new Font("Segoe UI", 16f, FontStyle.Bold), ForeColor = Brand.Text,
            };
            // Greets by full name, falls back to the login name, and shows an empty name when
            // neither is set.
            var hint = new Label
            {
                Text = "Xin chào " + (Session.FullName ?? Session.User ?? "")
                     + " – chọn một tiện ích để bắt đầu. Các tiện ích mới sẽ xuất hiện tại đây khi phần mềm được cập nhật.",
                Dock = DockStyle.Top, Height = 34, Padding = new Padding(38, 0, 0, 0),
                ForeColor = Brand.Muted, Font = new Font("Segoe UI", 9.75f),
            };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(30, 10, 30, 20),
                AutoScroll = true,
            };
            // The foreach variable is a new one on each pass, so each tile's lambda opens its own
            // tool and not the last one in the list.
            foreach (var t in ToolInfo.All)
            {
                var tile = new Tile(t);
                tile.Click += (s, e) => { if (Open != null) Open(t); };
                flow.Controls.Add(tile);
            }

            // The Fill panel is added first and the Top labels after it; the control added last
            // docks first, so the title sits at the top, the hint below it, and the tile panel
            // takes the rest.
            Controls.Add(flow);
            Controls.Add(hint);
            Controls.Add(lbl);
        }

        private class Tile : Control
        {
            private readonly ToolInfo t;
            /// <summary>
            /// True while the mouse is over the tile; each change calls Invalidate so the border
            /// and icon background are repainted.
            /// </summary>
            private bool hover;
            public Tile(ToolInfo t)
            {
                this.t = t;
                Size = new Size(270, 220);
                Margin = new Padding(10);
                Cursor = Cursors.Hand;
                DoubleBuffered = true;
                Font = new Font("Segoe UI", 9.5f);
                MouseEnter += (s, e) => { hover = true; Invalidate(); };
                MouseLeave += (s, e) => { hover = false; Invalidate(); };
                // The focus rectangle is drawn in OnPaint, so gaining or losing focus repaints.
                GotFocus += (s, e) => Invalidate();
                LostFocus += (s, e) => Invalidate();
                // bàn phím: tới bằng Tab, mở bằng Enter — để dùng được không cần chuột
                SetStyle(ControlStyles.Selectable, true);
                TabStop = true;
                // Routes Enter and Space through OnClick, so keyboard users raise the same Click
                // that HomeView listens to.
                KeyDown += (s, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Return || e.KeyCode == System.Windows.Forms.Keys.Space) OnClick(EventArgs.Empty); };
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Brand.Light);
                // The outline is inset 2 px; for the 270×220 tile the rectangle is 265×215, which
                // leaves room for the 2 px hover pen.
                using (var path = Round(new Rectangle(2, 2, Width - 5, Height - 5), 14))
                {
                    // When hovered, a faint blue copy of the shape is filled 2–4 px lower first,
                    // so it shows as a shadow under the white card.
                    if (hover) using (var sh = new SolidBrush(Color.FromArgb(28, Brand.Blue)))
                        using (var shadow = Round(new Rectangle(4, 6, Width - 6, Height - 7), 14))
                            g.FillPath(sh, shadow);
                    using (var b = new SolidBrush(Color.White)) g.FillPath(b, path);
                    using (var p = new Pen(hover ? Brand.Blue : Color.FromArgb(214, 226, 238), hover ? 2f : 1f))
                        g.DrawPath(p, path);
                }
                // ô nhạt phía sau biểu tượng — tile nhỏ, icon đậm cần khay nền
                var box = new Rectangle(22, 22, 64, 64);
                using (var cb = new SolidBrush(Color.FromArgb(hover ? 40 : 24, Brand.Cyan))) g.FillEllipse(cb, box);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Centres the 40 px icon in the 64 px circle: (64 − 40) / 2 = 12 px offset on each
                // side.
                g.DrawImage(Brand.Img(t.Icon), box.X + 12, box.Y + 12, 40, 40);

                using (var title = new Font("Segoe UI", 11.5f, FontStyle.Bold))
                    TextRenderer.DrawText(g, t.Title, title, new Rectangle(22, 96, Width - 40, 48),
                        Brand.Text, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                // The description box starts at y = 142 and is 70 px tall; longer text is cut with
                // an ellipsis, while the title may wrap onto two lines.
                TextRenderer.DrawText(g, t.Description, Font, new Rectangle(22, 142, Width - 40, 70),
                    Brand.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                // A focus rectangle is drawn only when the tile has keyboard focus, so Tab
                // navigation is visible.
                if (Focused) ControlPaint.DrawFocusRectangle(g, new Rectangle(6, 6, Width - 13, Height - 13));
            }
            /// <summary>
            /// Builds a rounded rectangle from four arcs with diameter 2r, going clockwise from the
            /// top-left (180°), then top-right (270°), bottom-right (0°) and bottom-left (90°);
            /// CloseFigure adds the straight edges between them.
            /// </summary>
            private static System.Drawing.Drawing2D.GraphicsPath Round(Rectangle b, int r)
            {
                var p = new System.Drawing.Drawing2D.GraphicsPath();
                p.AddArc(b.X, b.Y, r * 2, r * 2, 180, 90);
                p.AddArc(b.Right - r * 2, b.Y, r * 2, r * 2, 270, 90);
                p.AddArc(b.Right - r * 2, b.Bottom - r * 2, r * 2, r * 2, 0, 90);
                p.AddArc(b.X, b.Bottom - r * 2, r * 2, r * 2, 90, 90);
                p.CloseFigure(); return p;
            }
        }
    }
}
