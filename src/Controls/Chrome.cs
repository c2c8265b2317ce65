using System.Drawing;
using System.Windows.Forms;
using ExcelMerger.App;

namespace ExcelMerger.Controls;

/// <summary>顶部标题栏：品牌标志与当前页面标题（左），窗口按钮由主窗体放在右侧。</summary>
public class CaptionBar : TControl
{
    public string PageTitle { get; set; } = "";

    public override Color SurfaceColor => Theme.P.Card;

    public CaptionBar()
    {
        BackColor = Theme.P.Card;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Gfx.SetQuality(g);
        Palette p = Theme.P;
        using (var line = new Pen(p.CardBorder)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        Icons.DrawBrandMark(g, new Rectangle(20, (Height - 30) / 2, 30, 30), p.Accent, p.AccentAlt, 8);
        Gfx.Text(g, PageTitle, Theme.FontH3, p.TextPrimary, new Rectangle(62, 0, Width - 260, Height),
            ContentAlignment.MiddleLeft, true, StringTrimming.EllipsisCharacter);
    }
}

/// <summary>左侧导航栏：分组标题、菜单项（由主窗体布局）、底部说明与版本号。</summary>
public class Sidebar : TPanel
{
    public string SectionText { get; set; } = "";
    /// <summary>第一个菜单项的 y；分组标题画在它上方。</summary>
    public int NavTop { get; set; } = 54;
    public string FootNote { get; set; } = "";
    public string VersionText { get; set; } = "";

    public override Color SurfaceColor => Theme.P.SideBottom;

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Gfx.SetQuality(g);
        Palette p = Theme.P;
        using (var line = new Pen(p.CardBorder)) g.DrawLine(line, Width - 1, 0, Width - 1, Height);
        Gfx.Text(g, SectionText, Theme.FontSmallBold, p.TextMuted, new Rectangle(26, NavTop - 32, Width - 40, 24), ContentAlignment.MiddleLeft, true);
        Gfx.Text(g, FootNote, Theme.FontTiny, p.TextMuted, new Rectangle(26, Height - 58, Width - 40, 20), ContentAlignment.MiddleLeft, true);
        Gfx.Text(g, VersionText, Theme.FontTiny, p.TextMuted, new Rectangle(26, Height - 36, Width - 40, 20), ContentAlignment.MiddleLeft, true);
    }
}
