/*
 * Shows a floating notification card that animates itself from a 16 ms timer. Opacity rises by
 * 0.14 per tick until it reaches 1, then holds until the counted time passes 3000 ms. It then
 * falls by 0.08 per tick, and the control removes itself from its parent and disposes. Painting
 * scales every color's alpha by the current opacity. CloseNow starts the fade-out early.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelMerger.App;

namespace ExcelMerger.Controls;

/// <summary>轻量 Toast：浮动卡片，自动淡出。</summary>
public class Toast : TControl
{
    private readonly string _message;
    private readonly Glyph _icon;
    private readonly Color _accent;
    private readonly System.Windows.Forms.Timer _timer;
    private float _alpha;
    private int _elapsed;
    private bool _closing, _fadeIn = true;

    public Toast(string message, Glyph icon, Color accent)
    {
        _message = message;
        _icon = icon;
        _accent = accent;
        Height = 48;
        using (var g = CreateGraphics())
            Width = Math.Max(220, TextRenderer.MeasureText(message, Theme.FontBodyBold).Width + 92);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        _timer = new System.Windows.Forms.Timer { Interval = 16 };
        _timer.Tick += Tick;
        _timer.Start();
    }

    public override Color SurfaceColor => Theme.P.AppBg;

    private void Tick(object sender, EventArgs e)
    {
        // This counts the nominal interval per tick rather than real time, so the 3000 ms hold is
        // about 188 ticks, counted from the start of the fade-in.
        _elapsed += 16;
        if (_fadeIn)
        {
            _alpha = Math.Min(1f, _alpha + 0.14f);
            if (_alpha >= 1f) _fadeIn = false;
        }
        else if (!_closing && _elapsed > 3000)
        {
            _closing = true;
        }
        else if (_closing)
        {
            // Starting from 1, opacity drops to 0 or below after 13 ticks (1 - 0.08 * 13 = -0.04).
            _alpha -= 0.08f;
            if (_alpha <= 0f)
            {
                _timer.Stop();
                // The card is detached before Dispose, and the return skips Invalidate on the
                // disposed control.
                Parent?.Controls.Remove(this);
                Dispose();
                return;
            }
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Gfx.SetQuality(g);
        var p = Theme.P;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        // Opacity is mapped to 0–255. The clamp keeps the alpha inside that range even if opacity
        // falls below 0.
        int sa = (int)(255 * Num.Clamp(_alpha, 0f, 1f));
        Gfx.SoftShadow(g, rect, 11, Gfx.Alpha(Color.Black, (int)(70 * _alpha)), 6, 3);
        Gfx.FillRound(g, rect, 11, Gfx.Alpha(p.Card, sa));
        Gfx.StrokeRound(g, rect, 11, Gfx.Alpha(p.CardBorder, sa), 1);
        using (var b = new SolidBrush(Gfx.Alpha(_accent, sa))) g.FillEllipse(b, 14, Height / 2 - 10, 20, 20);
        Icons.Draw(g, _icon, new RectangleF(18.5f, Height / 2f - 5.5f, 11, 11), Gfx.Alpha(Color.White, sa), 2f);
        Gfx.Text(g, _message, Theme.FontBodyBold, Gfx.Alpha(p.TextPrimary, sa), new Rectangle(44, 0, Width - 58, Height),
            ContentAlignment.MiddleLeft, true);
    }

    /// <summary>
    /// This only sets the flag. If the fade-in is still running it finishes first, and the fade-out
    /// begins on a later tick.
    /// </summary>
    public void CloseNow() => _closing = true;

    protected override void Dispose(bool disposing)
    {
        // The timer is owned by this control and is disposed with it.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
