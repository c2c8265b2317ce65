/*
 * Abstract base for page-level panels. The constructor turns on user painting with double
 * buffering and takes its background from the current theme palette. While it has a window handle,
 * each theme change reapplies SurfaceColor, lets subclasses rebuild cached resources through
 * OnThemeChanged, then repaints the panel and its children. Window messages go first to
 * WindowChrome.TryResizeHitTest, which can consume them.
 */
using System.Drawing;
using System.Windows.Forms;
using ExcelMerger.App;

namespace ExcelMerger.Controls
{
    /// <summary>
    /// 页面级面板基类（一级容器）。构造时打开双缓冲与全绘控件样式以彻底消除闪烁；
    /// 主题切换时触发重绘并通知子级刷新自绘状态。
    /// </summary>
    public abstract class TPanel : Panel, ISurface
    {
        protected TPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.P.AppBg;
        }

        public virtual Color SurfaceColor { get { return Theme.P.AppBg; } }

        protected override void OnHandleCreated(System.EventArgs e)
        {
            base.OnHandleCreated(e);
            // The panel subscribes when its handle is created and unsubscribes when the handle is
            // destroyed, so the static event holds no reference to a panel that no longer has a
            // window.
            Theme.Changed += HandleThemeChanged;
        }

        protected override void OnHandleDestroyed(System.EventArgs e)
        {
            Theme.Changed -= HandleThemeChanged;
            base.OnHandleDestroyed(e);
        }

        private void HandleThemeChanged(object sender, System.EventArgs e)
        {
            // SurfaceColor is virtual, so subclasses that override it get their own color back on
            // every theme change, not the constructor's AppBg.
            BackColor = SurfaceColor;
            OnThemeChanged();
            Invalidate(true);
        }

        /// <summary>主题切换后供子类重算缓存的绘制资源。</summary>
        protected virtual void OnThemeChanged() { }

        /// <summary>
        /// 把 WM_NCHITTEST 转发给 WindowChrome，使一级容器（区块）也能
        /// 进入边缘拖拽调整大小的命中测试。
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (WindowChrome.TryResizeHitTest(this, ref m)) return;
            base.WndProc(ref m);
        }
    }
}
