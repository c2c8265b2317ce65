/*
 * Draws a scrolling log list by hand. Append stores timestamped entries and turns auto-scroll back
 * on. OnPaint draws the rows in view at a fixed 22 px height, each with a level-colored dot, the
 * time and the message, and adds a thin scrollbar thumb when the content overflows. Mouse wheel
 * input turns auto-scroll off until the next Append or Clear. While auto-scroll is on, each paint
 * pins the offset to the bottom. With no entries a placeholder is drawn instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ExcelMerger.App;

namespace ExcelMerger.Controls;

public class LogView : TControl
{
    private readonly List<LogEntry> _entries = new();
    private int _scroll;
    private bool _autoScroll = true;
    private const int RowH = 22;

    public Color? Fill { get; set; }

    public LogView()
    {
        SetStyle(ControlStyles.Selectable, false);
        Font = Theme.FontSmall;
        MouseWheel += (_, e) =>
        {
            _autoScroll = false;
            // Only the sign of the delta is used, so each wheel event moves three rows (66 px),
            // clamped to 0..MaxScroll.
            _scroll = Num.Clamp(_scroll - Math.Sign(e.Delta) * 3 * RowH, 0, MaxScroll);
            Invalidate();
        };
    }

    public override Color SurfaceColor => this.ResolveBackdrop();

    /// <summary>
    /// Content height minus view height plus 8 px of padding; for example 10 entries in a 200 px
    /// view gives 220 - 200 + 8 = 28.
    /// </summary>
    private int MaxScroll => Math.Max(0, _entries.Count * RowH - Height + 8);

    public void Append(string message, LogLevel level = LogLevel.Info)
    {
        _entries.Add(new LogEntry(DateTime.Now, message, level));
        _autoScroll = true;
        Invalidate();
    }

    public void Clear()
    {
        _entries.Clear();
        _scroll = 0;
        _autoScroll = true;
        Invalidate();
    }

    public IReadOnlyList<LogEntry> Entries => _entries;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Gfx.SetQuality(g);
        var p = Theme.P;
        using (var bg = new SolidBrush(Fill ?? SurfaceColor)) g.FillRectangle(bg, ClientRectangle);

        if (_entries.Count == 0)
        {
            Icons.Draw(g, Glyph.Clock, new RectangleF(16, Height / 2f - 9, 18, 18), Gfx.Alpha(p.TextMuted, 130), 1.6f);
            Gfx.Text(g, "等待任务开始…", Theme.FontSmall, p.TextMuted, new Rectangle(44, 0, Width - 60, Height), ContentAlignment.MiddleLeft);
            return;
        }

        // The offset is pinned at paint time, so it matches the current height after a resize.
        if (_autoScroll) _scroll = MaxScroll;
        g.SetClip(ClientRectangle);
        for (int i = 0; i < _entries.Count; i++)
        {
            // Rows start 4 px down. Any row entirely above or below the view is skipped.
            int y = 4 + i * RowH - _scroll;
            if (y + RowH < 0 || y > Height) continue;
            var entry = _entries[i];
            Color levelColor = entry.Level switch
            {
                LogLevel.Success => p.Success, LogLevel.Warning => p.Warning,
                LogLevel.Error => p.Danger, LogLevel.Step => p.Accent, _ => p.TextMuted
            };
            // A 6 px dot is centered on the row's midline: y + 11 is the center and minus 3 is the
            // radius.
            using (var dot = new SolidBrush(levelColor)) g.FillEllipse(dot, 16, y + 11 - 3, 6, 6);
            Gfx.Text(g, entry.Time.ToString("HH:mm:ss"), Theme.FontNum, Gfx.Alpha(p.TextMuted, 210),
                new Rectangle(30, y, 58, RowH), ContentAlignment.MiddleLeft);
            Gfx.Text(g, entry.Message, entry.Level == LogLevel.Step ? Theme.FontSmallBold : Theme.FontSmall,
                entry.Level == LogLevel.Error ? p.Danger : entry.Level == LogLevel.Step ? p.TextPrimary : p.TextSecondary,
                new Rectangle(92, y, Width - 104, RowH), ContentAlignment.MiddleLeft);
        }
        g.ResetClip();

        // scrollbar
        if (MaxScroll > 0)
        {
            // The thumb is sized by the visible fraction, with a minimum of 24 px. For example, a
            // 200 px view over 20 entries (440 px) gives 200 / 440 * 200, about 90 px.
            int barH = Math.Max(24, (int)((float)Height / (_entries.Count * RowH) * Height));
            // Maps the scroll offset 0..MaxScroll onto a thumb position of 0..Height - barH.
            int barY = (int)((float)_scroll / MaxScroll * (Height - barH));
            Gfx.FillRound(g, new Rectangle(Width - 5, barY, 3, barH), 2, Gfx.Alpha(p.TextMuted, 120));
        }
    }
}
