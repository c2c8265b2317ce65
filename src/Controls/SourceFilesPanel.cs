/*
 * Shows the source-file card and its list of files. With no files, the whole card is a drop zone,
 * and any left click raises BrowseRequested. With files, it shows a summary line and a scrollable
 * list of rows; clicking a row selects it, and clicking a hovered ✕ removes it. The panel never
 * opens files itself: it reports filtered drops through PathsDropped, and the host supplies
 * SourceFile objects through SetFiles or AddFiles. Every change to the list goes through
 * AfterChange, which lays out the buttons again, repaints, and raises FilesChanged. Layout, hit
 * testing and painting each rebuild the same geometry: a 6 px card margin, 10 px inner padding,
 * and rows placed every RowH+RowGap pixels minus _scroll. These must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExcelMerger.App;
using ExcelMerger.Core;

namespace ExcelMerger.Controls
{
    /// <summary>
    /// 原始文件卡片。
    ///  - 没文件时：整张卡片就是一个拖拽区，可点击选择；
    ///  - 有文件时：是一张纵向列表（文件名、可用工作表数、大小），支持 ✕ 移除。
    /// </summary>
    public class SourceFilesPanel : TPanel
    {
        /// <summary>
        /// Display order; _selected and _hoverRow index into this list.
        /// </summary>
        private readonly List<SourceFile> _files = new List<SourceFile>();
        private readonly FlatButton _btnPick = new FlatButton();
        private readonly FlatButton _btnClear = new FlatButton();

        /// <summary>
        /// Rows are placed every 29 px (27 px row plus 2 px gap); scrolling, hit testing and the
        /// scrollbar all use this pitch.
        /// </summary>
        private const int RowH = 27;
        private const int RowGap = 2;
        private const int RemoveBox = 20;
        /// <summary>
        /// -1 means no row is hovered.
        /// </summary>
        private int _hoverRow = -1;
        /// <summary>
        /// -1 means no selection; otherwise a valid index into _files.
        /// </summary>
        private int _selected = -1;
        private bool _dragOver;
        /// <summary>
        /// Vertical pixel offset of the list, kept between 0 and MaxScroll().
        /// </summary>
        private int _scroll;

        /// <summary>用户想把文件拖进来时。</summary>
        public event EventHandler<string[]> PathsDropped;

        /// <summary>用户点了“选择 / 添加文件”。</summary>
        public event EventHandler BrowseRequested;

        /// <summary>文件列表有增减。</summary>
        public event EventHandler FilesChanged;

        /// <summary>用户点选了另一行（预览随之切换）。</summary>
        public event EventHandler SelectionChanged;

        public IReadOnlyList<SourceFile> Files { get { return _files; } }
        public int Count { get { return _files.Count; } }
        public SourceFile SelectedFile { get { return _selected >= 0 && _selected < _files.Count ? _files[_selected] : null; } }
        /// <summary>
        /// 132 matches the height set in the constructor for the empty card; a non-empty list asks
        /// for more room.
        /// </summary>
        public int PreferredHeight { get { return _files.Count == 0 ? 132 : 176; } }

        public override Color SurfaceColor { get { return Theme.P.AppBg; } }

        public SourceFilesPanel()
        {
            AllowDrop = true;
            Cursor = Cursors.Hand;
            Height = 132;
            DoubleBuffered = true;
            BackColor = Theme.P.AppBg;

            _btnPick.Text = "选择文件";
            _btnPick.Variant = ButtonVariant.AccentSoft;
            _btnPick.Pill = true;
            _btnPick.Icon = Glyph.Plus;
            _btnPick.IconSize = 14;
            _btnPick.Height = 34;
            _btnPick.Width = 112;
            _btnPick.Click += delegate { if (BrowseRequested != null) BrowseRequested(this, EventArgs.Empty); };
            Controls.Add(_btnPick);

            _btnClear.Text = "清空";
            _btnClear.Variant = ButtonVariant.Ghost;
            _btnClear.Icon = Glyph.Trash;
            _btnClear.IconSize = 14;
            _btnClear.Bold = false;
            _btnClear.Height = 28;
            _btnClear.Width = 78;
            // The clear button is shown only once files exist; LayoutChildren toggles it.
            _btnClear.Visible = false;
            _btnClear.Click += delegate { ClearFiles(); };
            Controls.Add(_btnClear);

            LayoutChildren();
        }

        /// <summary>
        /// Replaces the whole list, selects the last file, resets scrolling, and always raises
        /// FilesChanged, even when the new list is empty.
        /// </summary>
        public void SetFiles(IEnumerable<SourceFile> files)
        {
            _files.Clear();
            _files.AddRange(files);
            _selected = _files.Count > 0 ? _files.Count - 1 : -1;
            _scroll = 0;
            AfterChange();
        }

        /// <summary>
        /// Adds only paths not already present and returns how many were added. If nothing is
        /// added, selection, scroll and events stay untouched.
        /// </summary>
        public int AddFiles(IEnumerable<SourceFile> files)
        {
            int added = 0;
            foreach (SourceFile f in files)
            {
                // Paths are compared case-insensitively against _files, which already holds
                // earlier items from the same batch, so duplicates within one call are skipped
                // too.
                if (_files.Any(delegate(SourceFile x) { return String.Equals(x.Path, f.Path, StringComparison.OrdinalIgnoreCase); })) continue;
                _files.Add(f);
                added++;
            }
            if (added > 0)
            {
                // Selects the last file in the list, which is the last one just added.
                _selected = _files.Count - 1;
                _scroll = 0;
                AfterChange();
            }
            return added;
        }

        /// <summary>
        /// Out-of-range indexes are ignored. The selection index is clamped rather than adjusted,
        /// so with A, B, C and B selected, removing A leaves index 1, now C. SelectionChanged is
        /// not raised here.
        /// </summary>
        public void RemoveAt(int index)
        {
            if (index < 0 || index >= _files.Count) return;
            _files.RemoveAt(index);
            if (_files.Count == 0) _selected = -1;
            else _selected = Num.Clamp(_selected, 0, _files.Count - 1);
            _scroll = 0;
            AfterChange();
        }

        public void ClearFiles()
        {
            // Clearing an empty list does nothing and raises no event.
            if (_files.Count == 0) return;
            _files.Clear();
            _selected = -1;
            _scroll = 0;
            AfterChange();
        }

        private void AfterChange()
        {
            // Layout runs first because the button text, width and visibility depend on the file
            // count.
            LayoutChildren();
            Invalidate();
            if (FilesChanged != null) FilesChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Matches by extension only, without regard to case; a path with no extension yields an
        /// empty string and is rejected.
        /// </summary>
        public static bool IsExcel(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".xlsx" || ext == ".xlsm" || ext == ".xltx" || ext == ".xls" || ext == ".csv";
        }

        public string SummaryText()
        {
            // Returns an empty string for an empty list; sizes are summed as long.
            if (_files.Count == 0) return "";
            long size = _files.Sum(delegate(SourceFile f) { return f.SizeBytes; });
            int sheets = _files.Sum(delegate(SourceFile f) { return f.UsableSheetCount; });
            return String.Format("已选 {0} 个文件  ·  合计 {1}  ·  可用工作表 {2} 张", _files.Count, ExcelService.HumanSize(size), sheets);
        }

        #region 拖拽

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            // The drag is accepted as a copy only if at least one dropped path passes IsExcel;
            // otherwise the cursor shows no-drop.
            string[] paths = ExtractExcel(e);
            if (paths.Length > 0)
            {
                e.Effect = DragDropEffects.Copy;
                _dragOver = true;
                Invalidate();
            }
            else e.Effect = DragDropEffects.None;
        }

        protected override void OnDragLeave(EventArgs e)
        {
            base.OnDragLeave(e);
            _dragOver = false;
            Invalidate();
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            _dragOver = false;
            Invalidate();
            // The drop is filtered again, so other files in a mixed drop are silently left out;
            // the event fires only if something remains.
            string[] paths = ExtractExcel(e);
            if (paths.Length > 0 && PathsDropped != null) PathsDropped(this, paths);
        }

        /// <summary>
        /// Always returns an array, possibly empty, never null.
        /// </summary>
        private static string[] ExtractExcel(DragEventArgs e)
        {
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return new string[0];
            string[] raw = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (raw == null) return new string[0];
            return raw.Where(IsExcel).ToArray();
        }

        #endregion

        #region 布局 / 命中

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutChildren();
        }

        /// <summary>
        /// The card and inner rectangles here are repeated in ListRect and OnPaint. With no files,
        /// the pick button is right-aligned and vertically centred. With files, the clear button
        /// sits at the top right, and the pick button sits 8 px to its left at the clear button's
        /// height.
        /// </summary>
        private void LayoutChildren()
        {
            Rectangle card = new Rectangle(6, 6, Math.Max(0, Width - 13), Math.Max(0, Height - 13));
            Rectangle inner = new Rectangle(card.X + 10, card.Y + 10, Math.Max(0, card.Width - 21), Math.Max(0, card.Height - 21));

            _btnPick.Text = _files.Count == 0 ? "选择文件" : "添加文件";
            _btnPick.Width = _files.Count == 0 ? 112 : 104;

            if (_files.Count == 0)
            {
                _btnClear.Visible = false;
                _btnPick.SetBounds(inner.Right - _btnPick.Width - 4, inner.Y + (inner.Height - _btnPick.Height) / 2, _btnPick.Width, _btnPick.Height);
            }
            else
            {
                _btnClear.Visible = true;
                _btnClear.SetBounds(inner.Right - _btnClear.Width - 4, inner.Y + 2, _btnClear.Width, _btnClear.Height);
                _btnPick.SetBounds(_btnClear.Left - 8 - _btnPick.Width, inner.Y + 2, _btnPick.Width, _btnClear.Height);
            }
        }

        /// <summary>
        /// The list starts below a 30 px summary line. Example: at Height 176 the inner area spans
        /// y 16–158, so the list runs from y 50 with a height of 106, enough for about three and a
        /// half rows.
        /// </summary>
        private Rectangle ListRect()
        {
            Rectangle card = new Rectangle(6, 6, Math.Max(0, Width - 13), Math.Max(0, Height - 13));
            Rectangle inner = new Rectangle(card.X + 10, card.Y + 10, Math.Max(0, card.Width - 21), Math.Max(0, card.Height - 21));
            if (_files.Count == 0) return Rectangle.Empty;
            const int summaryH = 30;
            int top = inner.Y + summaryH + RowGap + 2;
            return new Rectangle(inner.X + 2, top, Math.Max(0, inner.Width - 4), Math.Max(0, inner.Bottom - top - 2));
        }

        /// <summary>
        /// Example: 5 files take 145 px; in a 106 px list the maximum scroll is 39.
        /// </summary>
        private int MaxScroll()
        {
            Rectangle list = ListRect();
            int content = _files.Count * (RowH + RowGap);
            return Math.Max(0, content - list.Height);
        }

        private Rectangle RowRect(int index)
        {
            Rectangle list = ListRect();
            return new Rectangle(list.X, list.Y + index * (RowH + RowGap) - _scroll, list.Width, RowH);
        }

        /// <summary>
        /// A 20 px square inset 6 px from the row's right edge; in a 27 px row it starts 3 px below
        /// the top.
        /// </summary>
        private static Rectangle RemoveRect(Rectangle row)
        {
            return new Rectangle(row.Right - RemoveBox - 6, row.Y + (row.Height - RemoveBox) / 2, RemoveBox, RemoveBox);
        }

        /// <summary>
        /// The list rectangle is checked first, so rows scrolled under the summary or past the
        /// bottom cannot be hit.
        /// </summary>
        private int RowAt(Point p)
        {
            if (_files.Count == 0) return -1;
            Rectangle list = ListRect();
            if (!list.Contains(p)) return -1;
            for (int i = 0; i < _files.Count; i++)
            {
                Rectangle r = RowRect(i);
                if (r.Contains(p)) return i;
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int idx = RowAt(e.Location);
            if (idx != _hoverRow) { _hoverRow = idx; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hoverRow >= 0) { _hoverRow = -1; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;

            // In the empty state there are no rows, so every left click opens the file picker.
            if (_files.Count == 0)
            {
                // 空状态整体可点击
                if (BrowseRequested != null) BrowseRequested(this, EventArgs.Empty);
                return;
            }

            int idx = RowAt(e.Location);
            // With files present, clicks on the summary area or on gaps between rows also open the
            // picker.
            if (idx < 0)
            {
                if (BrowseRequested != null) BrowseRequested(this, EventArgs.Empty);
                return;
            }

            // The remove box is tested before selection, so clicking it removes the row without
            // selecting it.
            if (RemoveRect(RowRect(idx)).Contains(e.Location))
            {
                RemoveAt(idx);
                return;
            }

            // SelectionChanged fires only when a different row is chosen.
            if (idx != _selected)
            {
                _selected = idx;
                Invalidate();
                if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int max = MaxScroll();
            if (max <= 0) return;
            // Only the sign of the wheel delta is used, so each notch scrolls three rows (87 px),
            // clamped to 0..max.
            _scroll = Num.Clamp(_scroll - Math.Sign(e.Delta) * 3 * (RowH + RowGap), 0, max);
            Invalidate();
        }

        #endregion

        #region 绘制

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Gfx.SetQuality(g);
            Palette p = Theme.P;

            using (SolidBrush bd = new SolidBrush(Theme.P.AppBg)) g.FillRectangle(bd, ClientRectangle);

            Rectangle card = new Rectangle(6, 6, Width - 13, Height - 13);
            // Very small sizes skip drawing apart from the background fill.
            if (card.Width <= 10 || card.Height <= 10) return;

            Gfx.SoftShadow(g, card, 14, p.Shadow, 5, 2);
            Gfx.FillRound(g, card, 14, p.Card);

            Rectangle inner = new Rectangle(card.X + 10, card.Y + 10, card.Width - 21, card.Height - 21);
            if (inner.Width <= 12 || inner.Height <= 12) return;

            bool empty = _files.Count == 0;
            // The accent color switches from the accent color to the success color once files are
            // present; a drag in progress strengthens both the tint and the dashed outline.
            Color accent = empty ? p.Accent : p.Success;

            // 底板色调
            using (SolidBrush tint = new SolidBrush(Gfx.Blend(p.Card, accent, _dragOver ? 0.1 : (empty ? 0.012 : 0.03))))
                Gfx.FillRound(g, inner, 12, tint);

            // 虚线描边
            using (GraphicsPath path = Gfx.Round(inner, 12))
            using (Pen pen = new Pen(Gfx.Alpha(accent, _dragOver ? 220 : 110), _dragOver ? 2f : 1.4f) { DashStyle = DashStyle.Dash, DashPattern = new float[] { 6, 4 } })
                g.DrawPath(pen, path);

            if (empty)
            {
                PaintEmpty(g, inner);
                return;
            }

            PaintList(g, inner);
        }

        private void PaintEmpty(Graphics g, Rectangle rect)
        {
            Palette p = Theme.P;
            // 图标
            Rectangle box = new Rectangle(rect.X + 26, rect.Y + (rect.Height - 48) / 2, 48, 48);
            using (LinearGradientBrush bg = new LinearGradientBrush(box, p.Accent, p.AccentAlt, 45f))
                Gfx.FillRound(g, box, 13, bg);
            Icons.Draw(g, Glyph.File, new RectangleF(box.X + 14, box.Y + 14, 20, 20), Color.White, 1.7f);

            int textX = box.Right + 20;
            // The text stops 20 px before the pick button and keeps at least 80 px.
            int textW = Math.Max(80, _btnPick.Left - textX - 20);
            Gfx.Text(g, _dragOver ? "松开鼠标即可加入清单" : "拖拽 Excel 文件到此处（可多选）", Theme.FontH3, p.TextPrimary, new Rectangle(textX, rect.Y + rect.Height / 2 - 25, textW, 24), ContentAlignment.MiddleLeft, true, StringTrimming.EllipsisCharacter);
            Gfx.Text(g, "支持 .xlsx / .xlsm / .xltx / .csv    也可以点击右侧按钮一次选中多个文件", Theme.FontSmall, p.TextSecondary, new Rectangle(textX, rect.Y + rect.Height / 2 + 3, textW, 20), ContentAlignment.MiddleLeft, true, StringTrimming.EllipsisCharacter);
        }

        private void PaintList(Graphics g, Rectangle rect)
        {
            Palette p = Theme.P;

            // 摘要行
            Gfx.Text(g, SummaryText(), Theme.FontSmallBold, p.TextSecondary, new Rectangle(rect.X + 16, rect.Y + 8, Math.Max(60, _btnPick.Left - rect.X - 30), 22), ContentAlignment.MiddleLeft, true, StringTrimming.EllipsisCharacter);

            Rectangle list = ListRect();
            if (list.Height <= 4) return;

            Region oldClip = g.Clip;
            // Clipping to the list keeps partly scrolled rows from drawing over the summary line.
            g.SetClip(list);

            for (int i = 0; i < _files.Count; i++)
            {
                Rectangle row = RowRect(i);
                // Rows entirely outside the list are skipped; the clip trims rows that overlap its
                // edge.
                if (row.Bottom < list.Y || row.Y > list.Bottom) continue;

                SourceFile f = _files[i];
                bool selected = i == _selected;

                if (selected) Gfx.FillRound(g, row, 8, p.AccentSoft);
                else if (i == _hoverRow) Gfx.FillRound(g, row, 8, p.Hover);

                // 图标
                Rectangle icon = new Rectangle(row.X + 8, row.Y + (row.Height - 16) / 2, 16, 16);
                Icons.Draw(g, Glyph.Sheet, icon, selected ? p.Accent : p.TextMuted, 1.6f);

                int nameX = icon.Right + 9;
                const int statsW = 250;
                // The right 250+34 px are reserved for the stats column and the 26 px remove box;
                // the name keeps at least 80 px.
                int nameW = Math.Max(80, row.Width - (nameX - row.X) - statsW - 34);

                Gfx.Text(g, f.FileName, selected ? Theme.FontSmallBold : Theme.FontSmall, selected ? p.Accent : p.TextPrimary, new Rectangle(nameX, row.Y, nameW, row.Height), ContentAlignment.MiddleLeft, true, StringTrimming.EllipsisCharacter);

                string stats = String.Format("{0} 张表 · {1:N0} 行 · {2}", f.UsableSheetCount, f.DataRows(true), ExcelService.HumanSize(f.SizeBytes));
                // Files with no usable sheets replace the stats with a single message.
                if (f.UsableSheetCount == 0) stats = "没有可读取的工作表";
                Gfx.Text(g, stats, Theme.FontTiny, selected ? Gfx.Blend(p.Accent, p.TextSecondary, 0.4) : p.TextMuted, new Rectangle(row.Right - statsW - 34, row.Y, statsW, row.Height), ContentAlignment.MiddleRight, true, StringTrimming.EllipsisCharacter);

                // 移除按钮
                if (i == _hoverRow)
                {
                    Rectangle rm = RemoveRect(row);
                    Gfx.FillRound(g, rm, 6, Gfx.Alpha(p.Danger, 24));
                    Icons.Draw(g, Glyph.Close, new RectangleF(rm.X + 5, rm.Y + 5, 10, 10), p.Danger, 2f);
                }
            }

            // Restores the clip before the scrollbar is drawn, then disposes the copy returned by
            // Graphics.Clip.
            g.Clip = oldClip;
            oldClip.Dispose();

            // 滚动条
            int max = MaxScroll();
            if (max > 0)
            {
                int content = _files.Count * (RowH + RowGap);
                // The thumb length is proportional to the visible share and at least 20 px.
                // Example: list 106, content 145 gives a thumb of 77, which travels 29 px as the
                // scroll goes from 0 to 39.
                int thumb = Math.Max(20, (int)((float)list.Height / content * list.Height));
                int thumbY = list.Y + (int)((float)_scroll / max * (list.Height - thumb));
                Gfx.FillRound(g, new Rectangle(list.Right - 2, thumbY, 3, thumb), 2, Gfx.Alpha(p.TextMuted, 120));
            }
        }

        #endregion
    }
}
