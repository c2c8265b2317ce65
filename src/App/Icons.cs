/*
 * Draws a fixed set of line-art icons and a brand tile with GDI+, scaling each shape from a
 * 24-unit design grid onto whatever rectangle the caller passes. Draw maps grid coordinates
 * through its X, Y and S helpers, chooses a shape by the Glyph value, and strokes or fills it with
 * one pen and one brush of the given color. Rounded rectangles come from Gfx.Round and
 * Gfx.FillRound, and ToRect first snaps float bounds to whole pixels. Both public methods save the
 * Graphics state and turn on anti-aliasing, then restore that state before returning, so the
 * caller's settings are left as they were.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ExcelMerger.App
{
    /// <summary>The icons that <see cref="Icons.Draw"/> knows how to draw.</summary>
    public enum Glyph
    {
        /// <summary>
        /// Every member has its own case in Draw, except that Sheet and Grid share one drawing; a
        /// value outside these members falls through the switch and draws nothing.
        /// </summary>
        Min, Max, Restore, Close, Check, Play, Stop, Folder, FolderOpen, Sheet, Grid, File, Layers, Rows, Columns,
        Chart, Sliders, Info, Help, Bolt, Sparkle, ChevronDown, ChevronRight, ArrowRight, Menu, Search, Export, Copy,
        Trash, Target, Clock, Plus, Merge
    }

    /// <summary>
    /// Stateless helpers, so one Graphics can be handed to any number of calls in any order.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Coordinates and the stroke width are in grid units of a 24 by 24 square. For a 48 by 48
        /// rectangle the default stroke 1.7 becomes S(1.7) = 1.7 * 48 / 24 = 3.4 pixels.
        /// </summary>
        public static void Draw(Graphics g, Glyph glyph, RectangleF r, Color color, float stroke = 1.7f)
        {
            // X and Y stretch the grid separately along each side of r. For r at x = 10 with width
            // 48, X(12) = 10 + 12 * 48 / 24 = 34, the horizontal center.
            Func<float, float> X = delegate(float xx) { return r.X + xx * r.Width / 24f; };
            Func<float, float> Y = delegate(float yy) { return r.Y + yy * r.Height / 24f; };
            // S scales sizes by the shorter side, so circles stay round and bars keep their
            // proportions even when r is not square, though their positions still come from the
            // stretched X and Y.
            Func<float, float> S = delegate(float size) { return size * Math.Min(r.Width, r.Height) / 24f; };

            // The state is saved before SmoothingMode changes so that the Restore at the end can
            // put it back.
            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Pen width is clamped to at least one pixel. On a 12 pixel rectangle S(1.7) is only
            // 0.85, which would draw a hairline without the clamp.
            using (Pen pen = new Pen(color, Math.Max(1f, S(stroke))))
            using (SolidBrush fill = new SolidBrush(color))
            {
                // Round caps and joins make the polyline corners of Check, the chevrons and the
                // folders look like one continuous stroke.
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;

                switch (glyph)
                {
                    case Glyph.Min:
                        g.DrawLine(pen, X(6), Y(12.5f), X(18), Y(12.5f));
                        break;

                    case Glyph.Max:
                        // The corner radius is truncated to whole pixels and kept at least 1. On a
                        // 24 pixel rectangle S(2.5) = 2.5 becomes 2.
                        using (GraphicsPath p = Gfx.Round(ToRect(X(6), Y(6), S(12), S(12)), Math.Max(1, (int)S(2.5f)))) g.DrawPath(pen, p);
                        break;

                    case Glyph.Restore:
                        // Both squares are outlines, not fills, so the back square, drawn first,
                        // still shows through where the front one overlaps it.
                        using (GraphicsPath back = Gfx.Round(ToRect(X(5), Y(8), S(11), S(11)), Math.Max(1, (int)S(2.5f))))
                        using (GraphicsPath front = Gfx.Round(ToRect(X(9), Y(5), S(9), S(9)), Math.Max(1, (int)S(2.5f))))
                        {
                            g.DrawPath(pen, back);
                            g.DrawPath(pen, front);
                        }
                        break;

                    case Glyph.Close:
                        g.DrawLine(pen, X(7), Y(7), X(17), Y(17));
                        g.DrawLine(pen, X(17), Y(7), X(7), Y(17));
                        break;

                    case Glyph.Check:
                        // One open polyline of three points forms the tick, with its lowest corner
                        // at grid point (10, 17).
                        g.DrawLines(pen, new PointF[] { new PointF(X(5.5f), Y(12.6f)), new PointF(X(10), Y(17)), new PointF(X(18.5f), Y(7.2f)) });
                        break;

                    case Glyph.Play:
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            // The triangle is filled, not stroked, so the pen width does not
                            // change its size.
                            p.AddPolygon(new PointF[] { new PointF(X(8), Y(5.5f)), new PointF(X(18.5f), Y(12)), new PointF(X(8), Y(18.5f)) });
                            g.FillPath(fill, p);
                        }
                        break;

                    case Glyph.Stop:
                        using (GraphicsPath p = Gfx.Round(ToRect(X(6.5f), Y(6.5f), S(11), S(11)), Math.Max(1, (int)S(2.6f)))) g.FillPath(fill, p);
                        break;

                    case Glyph.Folder:
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            // CloseFigure joins the last point back to the first, so the top-left
                            // corner gets a round join instead of two separate caps.
                            p.AddLines(new PointF[] { new PointF(X(3.2f), Y(7.2f)), new PointF(X(3.2f), Y(18.2f)), new PointF(X(20.8f), Y(18.2f)), new PointF(X(20.8f), Y(8.4f)), new PointF(X(12), Y(8.4f)), new PointF(X(9.8f), Y(5.8f)), new PointF(X(3.2f), Y(5.8f)) });
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                        }
                        break;

                    case Glyph.FolderOpen:
                        // Both polylines start at the same bottom-left point. The first traces the
                        // back of the folder and the second the tilted front flap drawn over it.
                        g.DrawLines(pen, new PointF[] { new PointF(X(3.4f), Y(18.4f)), new PointF(X(3.4f), Y(6.2f)), new PointF(X(9.6f), Y(6.2f)), new PointF(X(11.6f), Y(8.6f)), new PointF(X(18.4f), Y(8.6f)), new PointF(X(18.4f), Y(11.4f)) });
                        g.DrawLines(pen, new PointF[] { new PointF(X(3.4f), Y(18.4f)), new PointF(X(6.6f), Y(11.4f)), new PointF(X(21.4f), Y(11.4f)), new PointF(X(18.2f), Y(18.4f)), new PointF(X(3.4f), Y(18.4f)) });
                        break;

                    case Glyph.Sheet:
                    // Sheet and Grid fall into the same case and produce identical drawings.
                    case Glyph.Grid:
                        using (GraphicsPath p = Gfx.Round(ToRect(X(5), Y(3.4f), S(14), S(17.2f)), Math.Max(1, (int)S(2.4f)))) g.DrawPath(pen, p);
                        g.DrawLine(pen, X(5.6f), Y(9), X(18.4f), Y(9));
                        g.DrawLine(pen, X(5.6f), Y(14), X(18.4f), Y(14));
                        // The vertical divider starts at 9.4, just below the first rule at 9, and
                        // runs to the bottom edge of the outline.
                        g.DrawLine(pen, X(12), Y(9.4f), X(12), Y(20.2f));
                        break;

                    case Glyph.File:
                        g.DrawLines(pen, new PointF[] { new PointF(X(5.2f), Y(3.6f)), new PointF(X(14), Y(3.6f)), new PointF(X(18.8f), Y(8.4f)), new PointF(X(18.8f), Y(20.4f)), new PointF(X(5.2f), Y(20.4f)), new PointF(X(5.2f), Y(3.6f)) });
                        g.DrawLines(pen, new PointF[] { new PointF(X(13.8f), Y(3.8f)), new PointF(X(13.8f), Y(8.6f)), new PointF(X(18.6f), Y(8.6f)) });
                        break;

                    case Glyph.Layers:
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            // The top layer is a closed diamond. The two layers below are open
                            // chevrons that repeat its lower half, 3.8 units lower each time.
                            p.AddPolygon(new PointF[] { new PointF(X(12), Y(3.8f)), new PointF(X(21), Y(8.4f)), new PointF(X(12), Y(13)), new PointF(X(3), Y(8.4f)) });
                            g.DrawPath(pen, p);
                        }
                        g.DrawLines(pen, new PointF[] { new PointF(X(3.4f), Y(12.6f)), new PointF(X(12), Y(17)), new PointF(X(20.6f), Y(12.6f)) });
                        g.DrawLines(pen, new PointF[] { new PointF(X(3.4f), Y(16.4f)), new PointF(X(12), Y(20.8f)), new PointF(X(20.6f), Y(16.4f)) });
                        break;

                    case Glyph.Rows:
                        g.DrawLine(pen, X(4), Y(7), X(20), Y(7));
                        g.DrawLine(pen, X(4), Y(12), X(20), Y(12));
                        // The third line stops at 13.5, shorter than the other two.
                        g.DrawLine(pen, X(4), Y(17), X(13.5f), Y(17));
                        break;

                    case Glyph.Columns:
                        // Three bars 4.4 units wide start 5.8 units apart, which leaves a gap of
                        // 1.4 units between them.
                        using (GraphicsPath p = Gfx.Round(ToRect(X(4), Y(5), S(4.4f), S(14)), Math.Max(1, (int)S(1.6f)))) g.DrawPath(pen, p);
                        using (GraphicsPath p = Gfx.Round(ToRect(X(9.8f), Y(5), S(4.4f), S(14)), Math.Max(1, (int)S(1.6f)))) g.DrawPath(pen, p);
                        using (GraphicsPath p = Gfx.Round(ToRect(X(15.6f), Y(5), S(4.4f), S(14)), Math.Max(1, (int)S(1.6f)))) g.DrawPath(pen, p);
                        break;

                    case Glyph.Chart:
                        g.DrawLine(pen, X(3.5f), Y(19.5f), X(20.5f), Y(19.5f));
                        // These bars use a fixed 2 pixel corner radius that does not scale with r,
                        // unlike the other rounded shapes.
                        using (GraphicsPath p = Gfx.Round(ToRect(X(5.5f), Y(12), S(3.2f), S(7)), 2)) g.FillPath(fill, p);
                        using (GraphicsPath p = Gfx.Round(ToRect(X(10.4f), Y(7.5f), S(3.2f), S(11.5f)), 2)) g.FillPath(fill, p);
                        using (GraphicsPath p = Gfx.Round(ToRect(X(15.3f), Y(10), S(3.2f), S(9)), 2)) g.FillPath(fill, p);
                        break;

                    case Glyph.Sliders:
                        g.DrawLine(pen, X(4), Y(8), X(20), Y(8));
                        g.DrawLine(pen, X(4), Y(16), X(20), Y(16));
                        // FillEllipse takes a top-left corner, so each knob's center point has the
                        // radius S(2.2) subtracted and the diameter S(4.4) passed as its size.
                        g.FillEllipse(fill, X(8.2f) - S(2.2f), Y(8) - S(2.2f), S(4.4f), S(4.4f));
                        g.FillEllipse(fill, X(15.4f) - S(2.2f), Y(16) - S(2.2f), S(4.4f), S(4.4f));
                        break;

                    case Glyph.Info:
                        g.DrawEllipse(pen, X(3.8f), Y(3.8f), S(16.4f), S(16.4f));
                        g.DrawLine(pen, X(12), Y(11), X(12), Y(16.6f));
                        // The dot sits above the stem at 7.6, centered by subtracting its radius
                        // as the slider knobs are.
                        g.FillEllipse(fill, X(12) - S(1.15f), Y(7.6f) - S(1.15f), S(2.3f), S(2.3f));
                        break;

                    case Glyph.Help:
                        g.DrawEllipse(pen, X(3.8f), Y(3.8f), S(16.4f), S(16.4f));
                        // Seven points trace the curl and stem of the question mark, ending at
                        // 14.6, above the filled dot at 17.4.
                        g.DrawLines(pen, new PointF[] { new PointF(X(9.3f), Y(9.4f)), new PointF(X(10.3f), Y(7.6f)), new PointF(X(13.2f), Y(7.4f)), new PointF(X(14.6f), Y(9.2f)), new PointF(X(13.6f), Y(11.2f)), new PointF(X(12), Y(12.6f)), new PointF(X(12), Y(14.6f)) });
                        g.FillEllipse(fill, X(12) - S(1.1f), Y(17.4f) - S(1.1f), S(2.2f), S(2.2f));
                        break;

                    case Glyph.Bolt:
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            // The six-point outline forms the zigzag bolt as one filled polygon.
                            p.AddPolygon(new PointF[] { new PointF(X(13.4f), Y(3)), new PointF(X(6.2f), Y(13.4f)), new PointF(X(11.2f), Y(13.4f)), new PointF(X(10.4f), Y(21)), new PointF(X(17.8f), Y(10.4f)), new PointF(X(12.7f), Y(10.4f)) });
                            g.FillPath(fill, p);
                        }
                        break;

                    case Glyph.Sparkle:
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            // Eight points alternate between the four tips, 8.8 units from the
                            // center (12, 12), and inner corners 2.1 units off each axis, which
                            // gives a four-pointed star.
                            p.AddPolygon(new PointF[] { new PointF(X(12), Y(3.2f)), new PointF(X(14.1f), Y(9.9f)), new PointF(X(20.8f), Y(12)), new PointF(X(14.1f), Y(14.1f)), new PointF(X(12), Y(20.8f)), new PointF(X(9.9f), Y(14.1f)), new PointF(X(3.2f), Y(12)), new PointF(X(9.9f), Y(9.9f)) });
                            g.FillPath(fill, p);
                        }
                        break;

                    case Glyph.ChevronDown:
                        g.DrawLines(pen, new PointF[] { new PointF(X(7), Y(10)), new PointF(X(12), Y(15)), new PointF(X(17), Y(10)) });
                        break;

                    case Glyph.ChevronRight:
                        g.DrawLines(pen, new PointF[] { new PointF(X(10), Y(7)), new PointF(X(15), Y(12)), new PointF(X(10), Y(17)) });
                        break;

                    case Glyph.ArrowRight:
                        g.DrawLine(pen, X(4.5f), Y(12), X(18.5f), Y(12));
                        // The arrowhead tip at 18.8 reaches slightly past the shaft end at 18.5,
                        // so the round cap of the shaft does not poke through the point.
                        g.DrawLines(pen, new PointF[] { new PointF(X(13.4f), Y(7)), new PointF(X(18.8f), Y(12)), new PointF(X(13.4f), Y(17)) });
                        break;

                    case Glyph.Menu:
                        g.DrawLine(pen, X(4.5f), Y(7), X(19.5f), Y(7));
                        g.DrawLine(pen, X(4.5f), Y(12), X(19.5f), Y(12));
                        g.DrawLine(pen, X(4.5f), Y(17), X(19.5f), Y(17));
                        break;

                    case Glyph.Search:
                        g.DrawEllipse(pen, X(4.5f), Y(4.5f), S(11), S(11));
                        // The lens has center (10, 10) and radius 5.5, so its rim on the diagonal
                        // is near 10 + 5.5 / 1.414 ≈ 13.9. The handle starting at 14.2 therefore
                        // begins just outside the ring.
                        g.DrawLine(pen, X(14.2f), Y(14.2f), X(19.5f), Y(19.5f));
                        break;

                    case Glyph.Export:
                        g.DrawLine(pen, X(12), Y(16.5f), X(12), Y(4.5f));
                        // The arrowhead apex at 4.4 sits just above the shaft top at 4.5. The tray
                        // below is an open U from 14.5 down to 19.6.
                        g.DrawLines(pen, new PointF[] { new PointF(X(7.6f), Y(9)), new PointF(X(12), Y(4.4f)), new PointF(X(16.4f), Y(9)) });
                        g.DrawLines(pen, new PointF[] { new PointF(X(4.6f), Y(14.5f)), new PointF(X(4.6f), Y(19.6f)), new PointF(X(19.4f), Y(19.6f)), new PointF(X(19.4f), Y(14.5f)) });
                        break;

                    case Glyph.Copy:
                        // The back square is drawn first and the front one over it, both with a
                        // fixed 2 pixel radius.
                        using (GraphicsPath back = Gfx.Round(ToRect(X(8.5f), Y(8.5f), S(11), S(11)), 2))
                        using (GraphicsPath front = Gfx.Round(ToRect(X(4.5f), Y(4.5f), S(11), S(11)), 2))
                        {
                            g.DrawPath(pen, back);
                            g.DrawPath(pen, front);
                        }
                        break;

                    case Glyph.Trash:
                        g.DrawLine(pen, X(4.5f), Y(7), X(19.5f), Y(7));
                        // The can body is an open polyline that hangs from the lid line at y 7.
                        // The three strokes after it form the handle on top.
                        g.DrawLines(pen, new PointF[] { new PointF(X(6.6f), Y(7)), new PointF(X(7.6f), Y(19.8f)), new PointF(X(16.4f), Y(19.8f)), new PointF(X(17.4f), Y(7)) });
                        g.DrawLine(pen, X(9.6f), Y(7), X(10.4f), Y(4.2f));
                        g.DrawLine(pen, X(14.4f), Y(7), X(13.6f), Y(4.2f));
                        g.DrawLine(pen, X(10.4f), Y(4.2f), X(13.6f), Y(4.2f));
                        break;

                    case Glyph.Target:
                        g.DrawEllipse(pen, X(3.5f), Y(3.5f), S(17), S(17));
                        g.DrawEllipse(pen, X(8.2f), Y(8.2f), S(7.6f), S(7.6f));
                        // The center dot is a fill that uses the same center-minus-radius
                        // placement as the other dots.
                        g.FillEllipse(fill, X(12) - S(1.5f), Y(12) - S(1.5f), S(3), S(3));
                        break;

                    case Glyph.Clock:
                        g.DrawEllipse(pen, X(3.6f), Y(3.6f), S(16.8f), S(16.8f));
                        // The hands meet at (12, 12.4), slightly below the true center, with the
                        // hour hand pointing toward the lower right.
                        g.DrawLines(pen, new PointF[] { new PointF(X(12), Y(7.2f)), new PointF(X(12), Y(12.4f)), new PointF(X(16), Y(14.8f)) });
                        break;

                    case Glyph.Plus:
                        g.DrawLine(pen, X(12), Y(5.5f), X(12), Y(18.5f));
                        g.DrawLine(pen, X(5.5f), Y(12), X(18.5f), Y(12));
                        break;

                    case Glyph.Merge:
                        // Two small boxes on the left and one taller box on the right, joined by a
                        // chevron that points right toward the box on the right.
                        using (GraphicsPath p = Gfx.Round(ToRect(X(2.8f), Y(4.6f), S(8.2f), S(5.6f)), Math.Max(1, (int)S(1.8f)))) g.DrawPath(pen, p);
                        using (GraphicsPath p = Gfx.Round(ToRect(X(2.8f), Y(13.8f), S(8.2f), S(5.6f)), Math.Max(1, (int)S(1.8f)))) g.DrawPath(pen, p);
                        using (GraphicsPath p = Gfx.Round(ToRect(X(15.6f), Y(7.6f), S(5.8f), S(8.8f)), Math.Max(1, (int)S(1.8f)))) g.DrawPath(pen, p);
                        g.DrawLines(pen, new PointF[] { new PointF(X(11.2f), Y(7.4f)), new PointF(X(13.9f), Y(12)), new PointF(X(11.2f), Y(16.6f)) });
                        break;
                }
            }
            // Restore brings back the SmoothingMode and any other Graphics settings saved at the
            // start.
            g.Restore(state);
        }

        /// <summary>
        /// The tile, its corner radius and the grid lines are all sized from box.Width only, so a
        /// box that is not square gets a tile sized from its width.
        /// </summary>
        public static void DrawBrandMark(Graphics g, Rectangle box, Color from, Color to, int radius = 10)
        {
            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The gradient runs at 45 degrees across box, from the from color to the to color.
            using (LinearGradientBrush brush = new LinearGradientBrush(box, from, to, 45f))
                Gfx.FillRound(g, box, radius, brush);

            float w = box.Width;
            // The white tile is inset by 23.5% and is 53% of the width, with a floor of 7 pixels.
            // For a width of 40 the offset is round(9.4) = 9 and the size is round(21.2) = 21.
            Rectangle tile = new Rectangle(
                (int)Math.Round(box.X + w * 0.235f),
                (int)Math.Round(box.Y + w * 0.235f),
                Math.Max(7, (int)Math.Round(w * 0.53f)),
                Math.Max(7, (int)Math.Round(w * 0.53f)));
            // The tile radius is 7.5% of the width but never below 2. For a width of 40 that is
            // round(3.0) = 3.
            Gfx.FillRound(g, tile, Math.Max(2, (int)Math.Round(w * 0.075f)), Color.White);

            // The line weight is 6.2% of the width, at least one pixel. The pen uses the from
            // color so the lines match the start of the gradient.
            float grid = Math.Max(1f, w * 0.062f);
            using (Pen pen = new Pen(from, grid))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                float mx = tile.X + tile.Width / 2f;
                float my = tile.Y + tile.Height / 2f;
                // Lines stop 17% of the tile width short of each edge, so they never touch the
                // tile's rounded corners.
                float inset = tile.Width * 0.17f;
                g.DrawLine(pen, mx, tile.Y + inset, mx, tile.Bottom - inset);
                // The two horizontal rules sit at 42% and 68% of the tile height, so together with
                // the centered vertical line they read as a small grid.
                g.DrawLine(pen, tile.X + inset, tile.Y + tile.Height * 0.42f, tile.Right - inset, tile.Y + tile.Height * 0.42f);
                g.DrawLine(pen, tile.X + inset, tile.Y + tile.Height * 0.68f, tile.Right - inset, tile.Y + tile.Height * 0.68f);
            }
            g.Restore(state);
        }

        /// <summary>
        /// Each value is rounded to the nearest pixel, with width and height kept at least 1. For
        /// example, ToRect(10.6, 3.4, 0.3, 5.5) gives (11, 3, 1, 6), because 0.3 rounds to 0 and is
        /// raised to 1.
        /// </summary>
        private static Rectangle ToRect(float x, float y, float w, float h)
        {
            return new Rectangle((int)Math.Round(x), (int)Math.Round(y), Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h)));
        }
    }
}
