using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelMerger.App;

namespace ExcelMerger.Controls;

/// <summary>承载子控件的表面：子控件据此取得自己背后的底色。</summary>
public interface ISurface
{
    Color SurfaceColor { get; }
}

public static class SurfaceExtensions
{
    /// <summary>
    /// The surface colour of the nearest ancestor that is an <see cref="ISurface"/>, else the
    /// parent's BackColor.
    /// </summary>
    public static Color ResolveBackdrop(this Control control)
    {
        for (Control p = control.Parent; p != null; p = p.Parent)
            if (p is ISurface surface) return surface.SurfaceColor;
        return control.Parent?.BackColor ?? Theme.P.AppBg;
    }
}

/// <summary>
/// 自绘控件基类：双缓冲、全自绘，记录鼠标悬停状态。背景可设为透明，
/// 由父控件的绘制透出（按钮放在卡片上时需要）。
/// </summary>
public abstract class TControl : Control, ISurface
{
    protected TControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
    }

    public virtual Color SurfaceColor => this.ResolveBackdrop();

    /// <summary>鼠标是否停在控件上。</summary>
    protected bool Hovered { get; private set; }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        Hovered = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        Hovered = false;
        Invalidate();
    }

    /// <summary>Controls along the window's edge let resize hits through to the form, as TPanel does.</summary>
    protected override void WndProc(ref Message m)
    {
        if (WindowChrome.TryResizeHitTest(this, ref m)) return;
        base.WndProc(ref m);
    }
}
