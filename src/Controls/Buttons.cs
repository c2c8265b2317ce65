using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ExcelMerger.App;

namespace ExcelMerger.Controls;

public enum ButtonVariant
{
    /// <summary>强调色实心，用于页面主操作。</summary>
    Primary,
    /// <summary>浅强调色底。</summary>
    AccentSoft,
    /// <summary>无底色，悬停时才显示底色。</summary>
    Ghost
}

/// <summary>扁平按钮：圆角（或胶囊）底 + 可选图标 + 文字。</summary>
public class FlatButton : TControl
{
    private ButtonVariant _variant;

    public ButtonVariant Variant { get { return _variant; } set { _variant = value; Invalidate(); } }
    public bool Pill { get; set; }
    public Glyph? Icon { get; set; }
    public int IconSize { get; set; } = 14;
    public bool Bold { get; set; } = true;

    public FlatButton()
    {
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(100, 34);
    }

    protected override void OnTextChanged(System.EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Gfx.SetQuality(g);
        Palette p = Theme.P;
        Color fill, fore;
        switch (_variant)
        {
            case ButtonVariant.AccentSoft:
                fill = Hovered ? Gfx.Blend(p.AccentSoft, p.Accent, 0.15) : p.AccentSoft;
                fore = p.AccentDeep;
                break;
            case ButtonVariant.Ghost:
                fill = Hovered ? p.Hover : Color.Transparent;
                fore = p.TextSecondary;
                break;
            default:
                fill = Hovered ? p.AccentDeep : p.Accent;
                fore = Color.White;
                break;
        }
        if (!Enabled)
        {
            fill = _variant == ButtonVariant.Ghost ? Color.Transparent : p.Field;
            fore = p.TextMuted;
        }
        Gfx.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), Pill ? Height / 2 : 8, fill);

        Font font = Bold ? Theme.FontBodyBold : Theme.FontBody;
        float textW = g.MeasureString(Text, font).Width;
        int iconW = Icon.HasValue ? IconSize + 6 : 0;
        float x = (Width - textW - iconW) / 2f;
        if (Icon.HasValue)
            Icons.Draw(g, Icon.Value, new RectangleF(x, (Height - IconSize) / 2f, IconSize, IconSize), fore, 2f);
        Gfx.Text(g, Text, font, fore, new Rectangle((int)x + iconW, 0, (int)textW + 2, Height), ContentAlignment.MiddleLeft, true);
    }
}

/// <summary>只有图标的按钮（标题栏的最小化 / 最大化 / 关闭）。</summary>
public class IconButton : TControl
{
    public Glyph Icon { get; set; }
    public Color HoverColor { get; set; } = Theme.P.Accent;
    public int Radius { get; set; } = 8;
    public int IconSize { get; set; } = 16;

    public IconButton()
    {
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Gfx.SetQuality(g);
        if (Hovered) Gfx.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), Radius, HoverColor);
        var box = new RectangleF((Width - IconSize) / 2f, (Height - IconSize) / 2f, IconSize, IconSize);
        Icons.Draw(g, Icon, box, Hovered ? Color.White : Theme.P.TextSecondary, 1.6f);
    }
}

/// <summary>侧栏菜单项：图标块 + 标题（+ 说明），选中时浮起为卡片。</summary>
public class NavButton : TControl
{
    private bool _active;

    public Glyph Icon { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Active { get { return _active; } set { if (_active == value) return; _active = value; Invalidate(); } }

    public NavButton()
    {
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Height = 62;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Gfx.SetQuality(g);
        Palette p = Theme.P;
        var r = new Rectangle(12, 3, Width - 24, Height - 7);
        if (_active)
        {
            Gfx.SoftShadow(g, r, 12, p.Shadow, 3, 1);
            Gfx.FillRound(g, r, 12, p.Card);
            Gfx.FillRound(g, new Rectangle(r.X, r.Y + 16, 4, r.Height - 32), 2, p.Accent);
        }
        else if (Hovered) Gfx.FillRound(g, r, 12, p.Hover);

        var box = new Rectangle(r.X + 14, r.Y + (r.Height - 34) / 2, 34, 34);
        if (_active)
            using (var brush = new LinearGradientBrush(box, p.Accent, p.AccentAlt, 45f)) Gfx.FillRound(g, box, 10, brush);
        else Gfx.FillRound(g, box, 10, p.Card);
        Icons.Draw(g, Icon, new RectangleF(box.X + 8, box.Y + 8, 18, 18), _active ? Color.White : p.TextSecondary);

        int tx = box.Right + 12;
        bool desc = Description.Length > 0;
        Gfx.Text(g, Title, _active ? Theme.FontBodyBold : Theme.FontBody, _active ? p.TextPrimary : p.TextSecondary,
            new Rectangle(tx, desc ? r.Y + 9 : r.Y, r.Right - tx - 8, desc ? 22 : r.Height), ContentAlignment.MiddleLeft, true, StringTrimming.EllipsisCharacter);
        if (desc)
            Gfx.Text(g, Description, Theme.FontTiny, p.TextMuted, new Rectangle(tx, r.Y + 31, r.Right - tx - 8, 18),
                ContentAlignment.MiddleLeft, true, StringTrimming.EllipsisCharacter);
    }
}
