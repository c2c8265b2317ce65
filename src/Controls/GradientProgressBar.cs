/*
 * Draws a thin, pill-shaped progress bar. Value is kept in the range 0 to 100 and sets the width
 * of a gradient fill. A white highlight band moves back and forth inside that fill, clipped to its
 * shape. When Indeterminate is true, the fill is replaced by a gradient segment that slides across
 * the whole track. A timer advances a shared phase in [0, 2] and repaints the control. The timer
 * runs only while Indeterminate is true, so in determinate mode the highlight position changes
 * only with Value.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ExcelMerger.App;

namespace ExcelMerger.Controls
{
    /// <summary>
    /// 线性进度条。
    ///  - 确定进度：渐变填充 + 填充区内扫光。
    ///  - 不确定进度：一段沿轨道滑动的渐变光带。
    /// </summary>
    public class GradientProgressBar : TControl
    {
        /// <summary>
        /// Progress percentage as last clamped by the Value setter.
        /// </summary>
        private double _value;
        private bool _indeterminate;
        private readonly Timer _timer;
        /// <summary>
        /// Animation phase; the timer wraps it into [0, 2], and both the sliding segment and the
        /// highlight band read it.
        /// </summary>
        private float _phase;

        public double Value
        {
            get { return _value; }
            set
            {
                // Out-of-range input is clamped rather than rejected, so 130 is stored as 100 and
                // -5 as 0.
                _value = Num.Clamp(value, 0d, 100d);
                Invalidate();
            }
        }

        public bool Indeterminate
        {
            get { return _indeterminate; }
            set
            {
                _indeterminate = value;
                // Starting or stopping the timer here is the only thing that switches the
                // animation on or off.
                if (value) _timer.Start(); else _timer.Stop();
                Invalidate();
            }
        }

        public GradientProgressBar()
        {
            Height = 6;
            SetStyle(ControlStyles.Selectable, false);
            // At 16 ms per tick the phase gains 0.022, so one full 0–2 cycle takes about 91 ticks,
            // roughly 1.45 s.
            _timer = new Timer { Interval = 16 };
            _timer.Tick += delegate
            {
                _phase += 0.022f;
                if (_phase > 2f) _phase -= 2f;
                Invalidate();
            };
        }

        public override Color SurfaceColor { get { return this.ResolveBackdrop(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Gfx.SetQuality(g);
            Palette p = Theme.P;

            using (SolidBrush bg = new SolidBrush(SurfaceColor)) g.FillRectangle(bg, ClientRectangle);

            // Half the height as the corner radius makes both ends of the track fully round.
            int radius = Height / 2;
            Rectangle track = new Rectangle(0, 0, Width - 1, Height - 1);

            // 轨道
            Gfx.FillRound(g, track, radius, Gfx.Blend(p.Field, p.AppBg, 0.5));

            if (_indeterminate)
            {
                // The segment is 30% of the width but never narrower than 60 px; a width of 400
                // gives 120.
                int seg = Math.Max(60, (int)(Width * 0.30));
                // sin(phase·π) is mapped to 0..1 and then to -seg..Width, so the segment slides
                // fully off each side. With Width 400 and seg 120: phase 0 gives 140, phase 0.5
                // gives 400, and phase 1.5 gives -120.
                float x = (float)((Math.Sin(_phase * Math.PI) * 0.5 + 0.5) * (Width + seg)) - seg;

                Rectangle segment = new Rectangle((int)x, 0, seg, track.Height);
                // The brush rectangle is forced to at least 1×1 because LinearGradientBrush throws
                // on an empty rectangle; both ends of the blend are transparent, so the segment
                // fades in and out.
                using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(segment.X, 0, Math.Max(1, segment.Width), Math.Max(1, segment.Height)), Gfx.Alpha(p.Accent, 0), p.AccentAlt, 0f))
                {
                    br.InterpolationColors = new ColorBlend
                    {
                        Colors = new Color[] { Gfx.Alpha(p.Accent, 0), p.Accent, p.AccentAlt, Gfx.Alpha(p.AccentAlt, 0) },
                        Positions = new float[] { 0f, 0.3f, 0.7f, 1f }
                    };
                    Gfx.FillRound(g, segment, radius, br);
                }
                // Indeterminate mode never draws the value fill or the highlight.
                return;
            }

            // A zero value leaves only the empty track.
            if (_value <= 0) return;

            // Example: track width 399 at 50% gives Math.Round(199.5) = 200. The width is then
            // raised to at least the track height, so a tiny value still draws a round dot: at 1%
            // of 399 the width is 4, raised to 5.
            int width = (int)Math.Round(track.Width * _value / 100.0);
            width = Num.Clamp(width, track.Height, track.Width);
            Rectangle fill = new Rectangle(0, 0, width, track.Height);

            using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, width), Math.Max(1, track.Height)), p.AccentDeep, p.AccentAlt, 0f))
            {
                Gfx.FillRound(g, fill, radius, br);
            }

            // 扫光：在填充区上做一次裁剪
            float sweep = (float)((_value / 100.0 * 3.0 + _phase) % 2.0);
            // The sweep folds value·3 plus phase into [0, 2]. The band is a quarter of the fill
            // but at least 24 px.
            int band = Math.Max(24, width / 4);
            // A triangle wave: sweep 0→1 moves the band right and 1→2 moves it back, across
            // -band..width. With width 200, band 50 and sweep 0.4, bx = 0.4·250 − 50 = 50.
            int bx = (int)((sweep < 1 ? sweep : 2 - sweep) * (width + band)) - band;

            using (GraphicsPath clip = Gfx.Round(fill, radius))
            {
                // Graphics.Clip returns a Region copy; it is restored afterwards so later painting
                // is not limited to the fill shape, and the copy is then disposed.
                Region old = g.Clip;
                g.SetClip(clip);
                using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(Math.Max(0, bx), 0, Math.Max(1, band), Math.Max(1, track.Height)), Gfx.Alpha(Color.White, 0), Gfx.Alpha(Color.White, 90), 0f))
                {
                    g.FillRectangle(br, bx, 0, band, track.Height);
                }
                g.Clip = old;
                old.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is owned by this control and is released only on explicit disposal.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
