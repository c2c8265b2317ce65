/*
 * Paints a static about card with the brand mark, the application name and version, one checked
 * line per merge mode and a note that merging runs locally. It holds no controls or state beyond
 * the fixed Lines array, and all drawing happens in OnPaint using Theme colours and the Gfx and
 * Icons helpers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelMerger.App;
using ExcelMerger.Controls;

namespace ExcelMerger.Forms.Pages
{
    /// <summary>关于页：品牌、名称与版本、三种合并方式的说明、本地离线说明。</summary>
    public class AboutPage : TPanel
    {
        private static readonly string[] Lines =
        {
            "合成单张Sheet表：所有文件的所有工作表依次接到一张表里，可去掉重复表头、附带来源列。",
            "合成单个.xlsx文件：每张工作表原样并入一个工作簿，重名表自动加后缀，可加文件名前缀。",
            "合并同名Sheet表：各文件里同名的工作表合成一张，每个表名一张表。",
        };

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Gfx.SetQuality(g);
            Palette p = Theme.P;
            // The card keeps a 40 px left margin and 80 px of total side margin, is capped at 760
            // px wide and floors at 0 on a tiny page; a 600 px wide page gives a 520 px card.
            var card = new Rectangle(40, 32, Math.Max(0, Math.Min(ClientSize.Width - 80, 760)), 330);
            Gfx.SoftShadow(g, card, 16, p.Shadow, 5, 2);
            Gfx.FillRound(g, card, 16, p.Card);

            Icons.DrawBrandMark(g, new Rectangle(card.X + 32, card.Y + 32, 64, 64), p.Accent, p.AccentAlt, 16);
            Gfx.Text(g, AppInfo.Name, Theme.FontH3, p.TextPrimary, new Rectangle(card.X + 116, card.Y + 36, card.Width - 140, 30), ContentAlignment.MiddleLeft, true);
            Gfx.Text(g, "版本 " + AppInfo.Version, Theme.FontBody, p.TextSecondary, new Rectangle(card.X + 116, card.Y + 68, card.Width - 140, 24), ContentAlignment.MiddleLeft, true);

            // The mode lines start 128 px below the card top and step 36 px, so the third ends at
            // 224 px, clear of the footer note placed at 274 px (330 - 56).
            int y = card.Y + 128;
            foreach (string line in Lines)
            {
                Icons.Draw(g, Glyph.Check, new RectangleF(card.X + 32, y + 4, 16, 16), p.Success, 2f);
                Gfx.Text(g, line, Theme.FontBody, p.TextPrimary, new Rectangle(card.X + 58, y, card.Width - 90, 24), ContentAlignment.MiddleLeft, true, StringTrimming.EllipsisCharacter);
                y += 36;
            }
            Gfx.Text(g, "本地离线运行 · 文件不上传：所有合并都在本机完成。", Theme.FontSmall, p.TextMuted,
                new Rectangle(card.X + 32, card.Bottom - 56, card.Width - 64, 24), ContentAlignment.MiddleLeft, true);
        }
    }
}
