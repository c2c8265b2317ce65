/*
 * The main borderless window. It builds a caption bar with the window buttons, a sidebar of
 * navigation buttons, and a host panel that holds one WorkspacePage per merge mode plus an About
 * page. Each nav button calls SwitchPage with its own index, so nav i shows workspace i and the
 * last nav shows About. LayoutShell places every region from ClientSize, but only after
 * construction sets _ready; OnLoad and OnResize call it again. Dragging, edge resizing and rounded
 * corners go through WindowChrome, key shortcuts go to the active workspace, and Toast shows one
 * short-lived message over the host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ExcelMerger.App;
using ExcelMerger.Controls;
using ExcelMerger.Core;
using ExcelMerger.Forms.Pages;

namespace ExcelMerger.Forms
{
    /// <summary>
    /// 主窗体：无边框，自绘标题栏与侧边导航；工作区为 3 个合并页 + 1 个关于页，
    /// 由左侧菜单在各功能页间切换。
    /// </summary>
    public class MainForm : Form, IChromeForm
    {
        // 顶栏：全宽背景条，承载页面标题（左）与 3 个窗口按钮（右）
        private const int CaptionH = 58;
        // 侧栏：内容区左侧整竖条（图标栏下方），直达窗口底边
        private const int SidebarW = 254;
        // 侧栏菜单项高度与间距
        private const int NavH = 62;
        private const int NavGap = 4;

        /// <summary>全局单例，在构造函数中赋值。</summary>
        public static MainForm Instance { get; private set; }

        public const string AppName = "ExcelMerger";

        // 每种合并模式各一个工作区，整体切页
        private readonly WorkspacePage[] _works;

        public int CaptionHeight { get { return CaptionH; } }

        /// <summary>当前选中（可用）的合并页工作区。</summary>
        public WorkspacePage Work { get { return _works[Num.Clamp(_index, 0, _works.Length - 1)]; } }
        public AboutPage About { get; }

        // 左侧功能菜单：3 种合并模式
        private static readonly (Glyph icon, string title, string desc, MergeMode mode)[] Functions = new[]
        {
            (Glyph.Merge, "合成单张Sheet表",    "", MergeMode.ToOneSheet),
            (Glyph.Layers, "合成单个.xlsx文件",  "", MergeMode.ToOneWorkbook),
            (Glyph.Grid, "合并同名Sheet表", "", MergeMode.BySheetName),
        };

        private readonly CaptionBar _caption = new CaptionBar();
        private readonly Sidebar _sidebar = new Sidebar();
        private readonly Panel _host = new HostPanel();
        private readonly List<NavButton> _navs = new List<NavButton>();
        private readonly List<string> _navTitles = new List<string>();
        private readonly IconButton _btnMin = new IconButton();
        private readonly IconButton _btnMax = new IconButton();
        private readonly IconButton _btnClose = new IconButton();
        /// <summary>
        /// Starting at -1 means nothing is selected yet, so the first SwitchPage(0) is not skipped
        /// by its same-index check.
        /// </summary>
        private int _index = -1;
        /// <summary>
        /// This stays false until every nav button exists. Layout calls made during construction,
        /// such as a resize from setting ClientSize, would otherwise read _navs[_navs.Count - 1] on
        /// an empty list.
        /// </summary>
        private bool _ready;

        private const int CS_DROPSHADOW = 0x20000;

        public MainForm()
        {
            Instance = this;
            Text = AppName;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;   // 窗体（1360×900）屏幕居中显示
            ClientSize = new Size(1360, 900);
            MinimumSize = new Size(1120, 740);
            BackColor = Theme.P.AppBg;
            KeyPreview = true;
            DoubleBuffered = true;
            Font = Theme.FontBody;
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // 控件层（由上到下）：标题栏 → 侧栏 → 工作区/关于
            Controls.Add(_caption);
            _caption.MouseDown += delegate(object _, MouseEventArgs e)
            {
                // A left press anywhere on the caption hands the move over to a system drag of
                // this window.
                if (e.Button == MouseButtons.Left) WindowChrome.StartSystemDrag(Handle);
            };
            _caption.MouseDoubleClick += delegate(object _, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ToggleMaximize();
            };
            _btnMin.Icon = Glyph.Min; _btnMax.Icon = Glyph.Max; _btnClose.Icon = Glyph.Close;
            _btnClose.HoverColor = Theme.P.Danger; _btnMin.HoverColor = _btnMax.HoverColor = Theme.P.Accent;
            _btnMin.Click += delegate { WindowState = FormWindowState.Minimized; };
            _btnMax.Click += delegate { ToggleMaximize(); };
            _btnClose.Click += delegate { Close(); };
            foreach (IconButton b in new[] { _btnMin, _btnMax, _btnClose })
            {
                // These sizes must match the 46×32 bounds that LayoutShell assigns later.
                b.Size = new Size(46, 32); b.Radius = 8; b.IconSize = 15;
                _caption.Controls.Add(b);
            }

            _sidebar.BackColor = Theme.P.SideBottom;
            _sidebar.SectionText = "功能菜单";
            _sidebar.NavTop = 54;                // 标题下方“功能菜单”卡片的起始 y
            _sidebar.FootNote = "本地离线运行 · 文件不上传"; _sidebar.VersionText = "版本 " + AppInfo.Version;
            Controls.Add(_sidebar);

            _host.BackColor = Theme.P.AppBg;
            Controls.Add(_host);

            // Page i is built for Functions[i].mode, so nav index i and workspace index i point to
            // the same mode.
            _works = new WorkspacePage[Functions.Length];
            for (int i = 0; i < Functions.Length; i++)
                _works[i] = new WorkspacePage(this, Functions[i].mode) { Dock = DockStyle.Fill, Visible = false };
            About = new AboutPage { Dock = DockStyle.Fill, Visible = false };
            foreach (WorkspacePage w in _works) _host.Controls.Add(w);
            _host.Controls.Add(About);

            for (int i = 0; i < Functions.Length; i++)
            {
                (Glyph icon, string title, string desc, MergeMode _) = Functions[i];
                // Copy the loop variable so each delegate keeps its own value; a C# for variable
                // is shared, so capturing i would make every button pass Functions.Length.
                int idx = i;
                AddNav(icon, title, desc, delegate { SwitchPage(idx); });
            }
            // The About nav is added last, so its index is Functions.Length, which equals
            // _navs.Count - 1.
            AddNav(Glyph.Help, "关于", "", delegate { SwitchPage(Functions.Length); });

            // This runs while _ready is still false, so the layout pass happens once, on the next
            // line.
            SwitchPage(0);   // 首次显示 注意：默认选中功能1
            _ready = true;
            LayoutShell();
        }

        private void AddNav(Glyph icon, string title, string desc, Action onClick)
        {
            // Only the width is fixed here; LayoutShell sets each button's position and NavH
            // height.
            var nav = new NavButton { Icon = icon, Title = title, Description = desc, Width = SidebarW };
            nav.Click += delegate { onClick(); };
            _sidebar.Controls.Add(nav);
            _navs.Add(nav);
            _navTitles.Add(title);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Limiting maximize to the working area of the current screen keeps the borderless
            // window from covering the taskbar.
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            LayoutShell();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Glyph want = WindowState == FormWindowState.Maximized ? Glyph.Restore : Glyph.Max;
            // The icon is only swapped and repainted when the maximize state really changed.
            if (_btnMax.Icon != want) { _btnMax.Icon = want; _btnMax.Invalidate(); }
            LayoutShell();
        }

        private void LayoutShell()
        {
            if (!_ready) return;
            // A minimized window can report a zero client size, so layout is skipped to avoid zero
            // or negative bounds.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            int w = ClientSize.Width, h = ClientSize.Height;
            _caption.SetBounds(0, 0, w, CaptionH);                               // 顶部图标栏：全宽
            _sidebar.SetBounds(0, CaptionH, SidebarW, Math.Max(0, h - CaptionH)); // 侧边栏：图标栏下直达底部
            _host.SetBounds(SidebarW, CaptionH, Math.Max(0, w - SidebarW), Math.Max(0, h - CaptionH));
            // 顶栏右侧 3 个窗口按钮（3×46 + 2×4 间距 = 146，右侧留 12）
            int rx = _caption.Width - 12;
            _btnClose.SetBounds(rx - 46, 13, 46, 32);
            _btnMax.SetBounds(rx - 46 - 4 - 46, 13, 46, 32);
            _btnMin.SetBounds(rx - 46 - 4 - 46 - 4 - 46, 13, 46, 32);
            for (int i = 0; i < Functions.Length; i++)
                _navs[i].SetBounds(0, _sidebar.NavTop + i * (NavH + NavGap), SidebarW, NavH);
            // About sits near the sidebar bottom but never above the function navs. With NavTop 54
            // and a sidebar 842 high: max(54 + 3×66 + 14 = 266, 842 − 66 − 12 − 62 = 702) = 702.
            _navs[_navs.Count - 1].SetBounds(0, Math.Max(_sidebar.NavTop + Functions.Length * (NavH + NavGap) + 14,
                _sidebar.Height - (NavH + NavGap) - 12 - NavH), SidebarW, NavH);
            _sidebar.Invalidate();
        }

        private void SyncHeader()
        {
            // This guards against the initial -1 index before any page is selected.
            if (_index < 0 || _index >= _navs.Count) return;
            _caption.PageTitle = _navTitles[_index];
            _caption.Invalidate();
        }

        public void SwitchPage(int index)
        {
            if (index < 0 || index >= _navs.Count) return;
            // Clicking the active nav again does nothing, so OnActivated is not run a second time.
            if (_index == index) return;
            _index = index;
            // Indices below Functions.Length are merge pages; the only other valid index is About.
            bool page = index < Functions.Length;
            for (int i = 0; i < _works.Length; i++) _works[i].Visible = page && i == index;
            About.Visible = !page;
            // The shown page is moved to the top of the host's z-order, which also puts it above
            // other host children, and is then told it became active.
            if (page) { WorkspacePage w = _works[index]; w.BringToFront(); w.OnActivated(); }
            else About.BringToFront();
            for (int i = 0; i < _navs.Count; i++) _navs[i].Active = (i == index);
            SyncHeader();
            _sidebar.Invalidate();
        }

        private void ToggleMaximize() { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }

        protected override void WndProc(ref Message m)
        {
            // When WindowChrome reports that it handled the message as an edge resize hit, default
            // processing is skipped.
            if (WindowChrome.TryResizeHitTest(this, ref m)) return;
            base.WndProc(ref m);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Rounded corners need a window handle, so they are applied here, and again whenever
            // the handle is recreated.
            WindowChrome.ApplyRoundCorners(Handle, true);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= CS_DROPSHADOW;   // 窗口类阴影
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var bg = new SolidBrush(Theme.P.AppBg)) g.FillRectangle(bg, ClientRectangle);
            // The outline is drawn only in the normal state; Width-1 and Height-1 keep the right
            // and bottom strokes inside the window.
            if (WindowState != FormWindowState.Maximized)
                Gfx.StrokeRound(g, new Rectangle(0, 0, Width - 1, Height - 1), 0, Theme.P.CardBorder);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Work would clamp the About page to the last merge page and drive it unseen.
            if (_index >= _works.Length) { base.OnKeyDown(e); return; }
            // KeyPreview lets the form see these keys before the focused control. The shortcuts
            // are Ctrl+O to browse, F5 to merge, and Esc to cancel, which only works while a merge
            // is running.
            if (e.Control && e.KeyCode == Keys.O) { Work.BrowseSources(); e.Handled = true; }
            else if (e.KeyCode == Keys.F5) { Work.StartMerge(); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape && Work.IsRunning) { Work.CancelMerge(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        /// <summary>工作区容器：和页面一样把窗口边缘的命中交给窗体，右、下边缘才能拖拽缩放。</summary>
        private sealed class HostPanel : TPanel { }

        // ---- 轻提示：在窗体客户区内显示一条自动消失的消息 ----
        public void Toast(string message, Glyph icon = Glyph.Check, Color? accent = null)
        {
            // 先关闭仍在显示的旧提示，保证同一时刻只有一条（避免残留刷新不掉）
            foreach (Control c in _host.Controls) { var t = c as Toast; if (t != null) t.CloseNow(); }
            // With no accent given, the success colour is used.
            var toast = new Toast(message, icon, accent ?? Theme.P.Success);
            _host.Controls.Add(toast);
            toast.BringToFront();
            // The toast is centred horizontally and placed 22 px above the host bottom, clamped to
            // at least 12 px from the left and top. For example, a 1106-wide host and a 400-wide
            // toast give x = 353.
            toast.Location = new Point(Math.Max(12, (_host.ClientSize.Width - toast.Width) / 2),
                                       Math.Max(12, _host.ClientSize.Height - toast.Height - 22));
        }
    }
}
