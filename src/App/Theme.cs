using System;
using System.Drawing;
using System.Linq;

namespace ExcelMerger.App;

/// <summary>界面配色。所有自绘控件都从 <see cref="Theme.P"/> 取色。</summary>
public sealed class Palette
{
    public Color AppBg { get; set; }
    public Color SideBottom { get; set; }
    public Color Card { get; set; }
    public Color CardBorder { get; set; }
    public Color Field { get; set; }
    public Color Hover { get; set; }
    public Color Shadow { get; set; }
    public Color Accent { get; set; }
    public Color AccentAlt { get; set; }
    public Color AccentDeep { get; set; }
    public Color AccentSoft { get; set; }
    public Color Success { get; set; }
    public Color Warning { get; set; }
    public Color Danger { get; set; }
    public Color TextPrimary { get; set; }
    public Color TextSecondary { get; set; }
    public Color TextMuted { get; set; }

    /// <summary>浅色主题；强调色与合并结果表头的暖橙底色（#FCEFE3）同系。</summary>
    public static Palette Light { get; } = new Palette
    {
        AppBg = ColorTranslator.FromHtml("#F5F6F8"),
        SideBottom = ColorTranslator.FromHtml("#EEF0F4"),
        Card = Color.White,
        CardBorder = ColorTranslator.FromHtml("#E2E5EA"),
        Field = ColorTranslator.FromHtml("#F1F3F6"),
        Hover = ColorTranslator.FromHtml("#E7EAEF"),
        Shadow = Color.FromArgb(34, 20, 24, 32),
        Accent = ColorTranslator.FromHtml("#E8772E"),
        AccentAlt = ColorTranslator.FromHtml("#F4A53C"),
        AccentDeep = ColorTranslator.FromHtml("#C9581A"),
        AccentSoft = ColorTranslator.FromHtml("#FCEFE3"),
        Success = ColorTranslator.FromHtml("#2E9E62"),
        Warning = ColorTranslator.FromHtml("#D98E1F"),
        Danger = ColorTranslator.FromHtml("#DE4B4B"),
        TextPrimary = ColorTranslator.FromHtml("#1F2329"),
        TextSecondary = ColorTranslator.FromHtml("#545B66"),
        TextMuted = ColorTranslator.FromHtml("#8A919C"),
    };
}

/// <summary>当前主题：配色与字体。</summary>
public static class Theme
{
    public static Palette P { get; } = Palette.Light;

    /// <summary>主题切换时触发；面板据此刷新自绘状态。</summary>
    public static event EventHandler Changed;

    // Chinese text needs a CJK font; the first installed family wins, else the system default.
    private static readonly string UiFamily = Pick("Microsoft YaHei UI", "Microsoft YaHei", "WenQuanYi Micro Hei", "Noto Sans CJK SC");
    private static readonly string NumFamily = Pick("Segoe UI", "DejaVu Sans");

    public static Font FontBody { get; } = new Font(UiFamily, 9.5f);
    public static Font FontBodyBold { get; } = new Font(UiFamily, 9.5f, FontStyle.Bold);
    public static Font FontH3 { get; } = new Font(UiFamily, 12f, FontStyle.Bold);
    public static Font FontNum { get; } = new Font(NumFamily, 8.5f);
    public static Font FontSmall { get; } = new Font(UiFamily, 8.75f);
    public static Font FontSmallBold { get; } = new Font(UiFamily, 8.75f, FontStyle.Bold);
    public static Font FontTiny { get; } = new Font(UiFamily, 8f);

    private static string Pick(params string[] names)
    {
        try
        {
            var installed = FontFamily.Families.Select(f => f.Name).ToList();
            string hit = names.FirstOrDefault(n => installed.Contains(n, StringComparer.OrdinalIgnoreCase));
            if (hit != null) return hit;
        }
        catch { }
        return SystemFonts.DefaultFont.FontFamily.Name;
    }
}
