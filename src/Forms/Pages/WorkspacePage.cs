/*
 * Hosts one merge page: a source-file list, an options card, a preview grid, start and cancel
 * buttons with a progress bar, and a log. OnActivated loads the option controls from
 * AppSettings.Current, and every change writes them back through StoreOptions, with _loading
 * suppressing that write-back during a load. Added files are probed on worker tasks. StartMerge
 * saves the settings, builds MergeOptions and awaits MergeEngine.RunAsync under a
 * CancellationTokenSource whose presence marks a running merge. The preview reads the selected
 * file's first usable sheet off the UI thread. LayoutPage places every control and card rectangle
 * by hand, and OnPaint draws the cards behind them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelMerger.App;
using ExcelMerger.Controls;
using ExcelMerger.Core;

namespace ExcelMerger.Forms.Pages
{
    /// <summary>
    /// 合并功能页（每种合并模式一个实例，各有自己的文件清单）：
    /// 来源文件 → 合并选项 / 预览 → 开始 / 取消与进度 → 运行日志。
    /// 选项读自并写回 AppSettings。
    /// </summary>
    public class WorkspacePage : TPanel
    {
        private const int Pad = 20;
        private const int OptionsW = 430;
        private const int MiddleH = 290;
        private const int RowH = 26;
        /// <summary>
        /// Preview limits: at most 50 data rows after the header and 30 columns; LoadPreview sets
        /// Truncated when the sheet exceeds either.
        /// </summary>
        private const int PreviewRows = 50;
        private const int PreviewColumns = 30;

        private readonly MainForm _owner;
        private readonly SourceFilesPanel _files = new SourceFilesPanel();
        private readonly CheckBox _chkHeader = NewCheck("首行是表头");
        private readonly CheckBox _chkSkipHeader = NewCheck("跳过后续工作表的重复表头");
        private readonly CheckBox _chkFormat = NewCheck("保留原格式（样式与列宽）");
        private readonly CheckBox _chkSource = NewCheck("追加“来源文件 / 来源工作表”两列");
        private readonly CheckBox _chkPrefix = NewCheck("工作表名前加上来源文件名");
        private readonly CheckBox _chkSubfolder = NewCheck("在输出目录下新建同名子文件夹");
        private readonly CheckBox _chkOpen = NewCheck("完成后打开输出目录");
        private readonly Label _lblDir = NewLabel("输出目录");
        private readonly Label _lblName = NewLabel("文件名");
        private readonly TextBox _txtDir = NewField();
        private readonly TextBox _txtName = NewField();
        private readonly FlatButton _btnDir = new FlatButton { Text = "浏览", Variant = ButtonVariant.AccentSoft, Icon = Glyph.FolderOpen, Height = RowH };
        private readonly FlatButton _btnStart = new FlatButton { Text = "开始合并", Icon = Glyph.Play, Pill = true };
        private readonly FlatButton _btnCancel = new FlatButton { Text = "取消", Variant = ButtonVariant.Ghost, Icon = Glyph.Stop, Pill = true, Enabled = false };
        private readonly GradientProgressBar _progress = new GradientProgressBar();
        private readonly LogView _log = new LogView { Fill = Theme.P.Card };
        private readonly DataGridView _grid = new DataGridView();
        /// <summary>
        /// The six boxes laid out on this page, in display order; whether the fourth is the
        /// source-column box or the prefix box depends on the mode.
        /// </summary>
        private readonly CheckBox[] _shownChecks;
        private Rectangle _optionsCard, _previewCard, _logCard;
        /// <summary>
        /// Doubles as the preview card's title, so status and error text show where the title is
        /// drawn.
        /// </summary>
        private string _previewText = "预览：在上方清单中选中文件";
        /// <summary>
        /// Non-null only between the start of a merge and its finally block; IsRunning, CancelMerge
        /// and the start guard all depend on this.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _loading;

        public MergeMode Mode { get; }
        public bool IsRunning { get { return _cts != null; } }
        public int SourceCount { get { return _files.Count; } }

        public WorkspacePage(MainForm owner, MergeMode mode)
        {
            _owner = owner;
            Mode = mode;

            _files.BrowseRequested += delegate { BrowseSources(); };
            _files.PathsDropped += async delegate(object _, string[] paths) { await AddSourcesAsync(paths); };
            // A changed list can change the panel's PreferredHeight, which LayoutPage reads, so
            // the layout is redone before the preview refreshes.
            _files.FilesChanged += delegate { LayoutPage(); ShowPreview(); };
            _files.SelectionChanged += delegate { ShowPreview(); };
            _btnDir.Click += delegate { BrowseOutputDir(); };
            _btnStart.Click += delegate { StartMerge(); };
            _btnCancel.Click += delegate { CancelMerge(); };

            // The source-column option belongs to the one-sheet and same-name modes, the file-name
            // prefix to the workbook mode.
            _shownChecks = new[] { _chkHeader, _chkSkipHeader, _chkFormat, mode == MergeMode.ToOneWorkbook ? _chkPrefix : _chkSource, _chkSubfolder, _chkOpen };
            // All seven boxes are wired and added even when hidden, so the hidden option is still
            // loaded and written back and keeps its stored value for the other pages.
            CheckBox[] checks = { _chkHeader, _chkSkipHeader, _chkFormat, _chkSource, _chkPrefix, _chkSubfolder, _chkOpen };
            foreach (CheckBox c in checks)
            {
                c.Visible = _shownChecks.Contains(c);
                // Any single change writes every option back, not only the one that changed.
                c.CheckedChanged += delegate { StoreOptions(); };
            }
            _txtDir.TextChanged += delegate { StoreOptions(); };
            _txtName.TextChanged += delegate { StoreOptions(); };

            _grid.BackgroundColor = Theme.P.Card;
            _grid.BorderStyle = BorderStyle.None;
            _grid.GridColor = Theme.P.CardBorder;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersVisible = false;
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.P.AccentSoft;
            _grid.ColumnHeadersDefaultCellStyle.Font = Theme.FontSmallBold;
            _grid.DefaultCellStyle.Font = Theme.FontSmall;

            Controls.AddRange(checks);
            Controls.AddRange(new Control[] { _files, _lblDir, _lblName, _txtDir, _txtName, _btnDir, _btnStart, _btnCancel, _progress, _log, _grid });
            // This first layout may run at zero client size; the Math.Max clamps in LayoutPage
            // keep widths from going negative.
            LayoutPage();
        }

        private static CheckBox NewCheck(string text)
        {
            return new CheckBox { Text = text, Font = Theme.FontBody, ForeColor = Theme.P.TextPrimary, BackColor = Theme.P.Card, Height = RowH };
        }

        private static Label NewLabel(string text)
        {
            return new Label { Text = text, Font = Theme.FontBody, ForeColor = Theme.P.TextSecondary, BackColor = Theme.P.Card, TextAlign = ContentAlignment.MiddleLeft };
        }

        private static TextBox NewField()
        {
            return new TextBox { Font = Theme.FontBody, BackColor = Theme.P.Field, ForeColor = Theme.P.TextPrimary, BorderStyle = BorderStyle.FixedSingle };
        }

        /// <summary>切到本页时，从设置刷新选项。</summary>
        public void OnActivated()
        {
            AppSettings s = AppSettings.Current;
            // Each assignment below raises CheckedChanged or TextChanged; without the flag
            // StoreOptions would run midway and overwrite the settings with a mix of new and old
            // values.
            _loading = true;
            _chkHeader.Checked = s.FirstRowIsHeader;
            _chkSkipHeader.Checked = s.SkipRepeatedHeader;
            _chkFormat.Checked = s.KeepFormatting;
            _chkSource.Checked = s.AddSourceColumns;
            _chkPrefix.Checked = s.PrefixSheetNameWithFile;
            _chkSubfolder.Checked = s.CreateSubfolder;
            _chkOpen.Checked = s.OpenOutputAfterFinish;
            _txtDir.Text = s.DefaultOutputDir;
            _txtName.Text = s.OutputFileName;
            _loading = false;
        }

        /// <summary>
        /// Keeps the settings in step with the controls; the file is written when a merge starts and
        /// when the program closes. A blank folder leaves the last one in place, so blank means the
        /// default folder.
        /// </summary>
        private void StoreOptions()
        {
            if (_loading) return;
            AppSettings s = AppSettings.Current;
            s.FirstRowIsHeader = _chkHeader.Checked;
            s.SkipRepeatedHeader = _chkSkipHeader.Checked;
            s.KeepFormatting = _chkFormat.Checked;
            s.AddSourceColumns = _chkSource.Checked;
            s.PrefixSheetNameWithFile = _chkPrefix.Checked;
            s.CreateSubfolder = _chkSubfolder.Checked;
            s.OpenOutputAfterFinish = _chkOpen.Checked;
            if (_txtDir.Text.Trim().Length > 0) s.DefaultOutputDir = _txtDir.Text.Trim();
            // The file name is stored even when blank, unlike the folder.
            s.OutputFileName = _txtName.Text.Trim();
        }

        #region 添加文件

        public async void BrowseSources()
        {
            if (IsRunning) return;
            string[] paths;
            using (var dlg = new OpenFileDialog
            {
                Title = "选择要合并的文件",
                Multiselect = true,
                Filter = "Excel / CSV 文件|*.xlsx;*.xlsm;*.xltx;*.csv|所有文件|*.*",
                InitialDirectory = Directory.Exists(AppSettings.Current.LastSourceDir) ? AppSettings.Current.LastSourceDir : ""
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The paths are copied out so the dialog is disposed before the slower probing
                // starts.
                paths = dlg.FileNames;
            }
            await AddSourcesAsync(paths);
        }

        /// <summary>
        /// Probes each supported file off the UI thread. A file that cannot be read is logged and
        /// the rest still come in.
        /// </summary>
        public async Task AddSourcesAsync(string[] paths)
        {
            var probed = new List<SourceFile>();
            // Paths that IsExcel rejects are dropped without a log entry.
            foreach (string path in paths.Where(SourceFilesPanel.IsExcel))
            {
                try
                {
                    // Each file is probed on its own task and awaited before the next, so log
                    // lines follow the order of the input.
                    probed.Add(await Task.Run(() => ExcelService.Probe(path)));
                }
                catch (Exception ex)
                {
                    // Errors from Open already name the file, so the message is logged unchanged.
                    _log.Append(ex.Message, LogLevel.Error);
                }
            }
            // When nothing could be read, no settings are saved and no summary is logged.
            if (probed.Count == 0) return;

            // AddFiles returns how many were new; for 3 probed files with 1 already listed it
            // returns 2 and the summary adds the skipped note. The recent list below still gets
            // all 3.
            int added = _files.AddFiles(probed);
            foreach (SourceFile f in probed) AppSettings.Current.PushRecent(f.Path);
            // The last probed file's folder becomes the next dialog's starting folder.
            AppSettings.Current.LastSourceDir = Path.GetDirectoryName(probed[probed.Count - 1].Path);
            AppSettings.Current.Save();
            _log.Append(String.Format("已添加 {0} 个文件{1}", added, added < probed.Count ? "（重复的已跳过）" : ""));
        }

        #endregion

        #region 合并

        public async void StartMerge()
        {
            if (IsRunning) return;
            if (_files.Count == 0)
            {
                _log.Append("清单里还没有文件：请先添加要合并的 Excel / CSV 文件。", LogLevel.Warning);
                _owner.Toast("请先添加要合并的文件", Glyph.Info, Theme.P.Warning);
                return;
            }

            // BuildOptions takes most values from AppSettings.Current rather than from the
            // controls, so the controls are stored first, then saved to file.
            StoreOptions();
            AppSettings.Current.Save();
            MergeOptions o = BuildOptions();
            // Assigned before SetRunning, so IsRunning is true from here until the finally block
            // clears it.
            _cts = new CancellationTokenSource();
            SetRunning(true);
            _log.Clear();
            _log.Append(String.Format("开始合并 {0} 个文件…", _files.Count), LogLevel.Step);
            // Progress<T> created on the UI thread posts each report back to that thread, so the
            // handler can update the bar and the log directly.
            var progress = new Progress<ProgressInfo>(delegate(ProgressInfo p)
            {
                _progress.Value = p.Percent;
                _log.Append(p.Message, p.IsStep ? LogLevel.Step : LogLevel.Info);
            });

            try
            {
                MergeReport report = await MergeEngine.RunAsync(o, progress, _cts.Token);
                foreach (MergeFileResult f in report.Files)
                    _log.Append(String.Format("已生成 {0}：{1:N0} 行 · {2} 张表 · {3}", f.FileName, f.DataRows, f.SheetCount, ExcelService.HumanSize(f.SizeBytes)), LogLevel.Success);
                if (report.SkippedHiddenSheets > 0)
                    _log.Append(String.Format("已跳过隐藏工作表 {0} 张", report.SkippedHiddenSheets), LogLevel.Warning);
                _log.Append(String.Format("完成：共 {0:N0} 行，用时 {1:0.0} 秒，输出到 {2}", report.TotalRows, report.Elapsed.TotalSeconds, report.OutputDir), LogLevel.Success);
                _owner.Toast(String.Format("合并完成，共 {0:N0} 行", report.TotalRows));
                // The snapshot in o is read rather than the check box, which may have changed
                // during the run.
                if (o.OpenOutputAfterFinish)
                {
                    // A failure to open the folder only logs a warning; the merge still counts as
                    // finished.
                    try { Process.Start(report.OutputDir); }
                    catch (Exception ex) { _log.Append("无法打开输出目录：" + ex.Message, LogLevel.Warning); }
                }
            }
            catch (OperationCanceledException)
            {
                _log.Append("合并已取消", LogLevel.Warning);
                _owner.Toast("合并已取消", Glyph.Stop, Theme.P.Warning);
            }
            catch (Exception ex)
            {
                _log.Append("合并失败：" + ex.Message, LogLevel.Error);
                _owner.Toast("合并失败：" + ex.Message, Glyph.Info, Theme.P.Danger);
            }
            finally
            {
                // Runs on success, cancel and failure alike, so the buttons always return to the
                // idle state.
                _cts.Dispose();
                _cts = null;
                SetRunning(false);
            }
        }

        public void CancelMerge()
        {
            // Only requests cancellation; the run ends through StartMerge's
            // OperationCanceledException handler.
            if (_cts != null) _cts.Cancel();
        }

        private MergeOptions BuildOptions()
        {
            AppSettings s = AppSettings.Current;
            // Sources is copied with ToList, so list edits during the run do not reach the merge.
            // A blank folder box falls back to the stored default. Each of the source-column and
            // prefix flags is forced off in the mode that hides its box, so a value carried over
            // from another page has no effect.
            return new MergeOptions
            {
                Sources = _files.Files.ToList(),
                Mode = Mode,
                OutputDir = _txtDir.Text.Trim().Length > 0 ? _txtDir.Text.Trim() : s.DefaultOutputDir,
                OutputFileName = s.OutputFileName,
                CreateSubfolder = s.CreateSubfolder,
                FirstRowIsHeader = s.FirstRowIsHeader,
                SkipRepeatedHeader = s.SkipRepeatedHeader,
                KeepFormatting = s.KeepFormatting,
                AddSourceColumns = Mode != MergeMode.ToOneWorkbook && s.AddSourceColumns,
                PrefixSheetNameWithFile = Mode == MergeMode.ToOneWorkbook && s.PrefixSheetNameWithFile,
                OpenOutputAfterFinish = s.OpenOutputAfterFinish
            };
        }

        private void SetRunning(bool running)
        {
            _btnStart.Enabled = !running;
            _btnCancel.Enabled = running;
            // The bar is reset only on start and keeps its last value after the run ends.
            if (running) _progress.Value = 0;
        }

        private void BrowseOutputDir()
        {
            // Writing the chosen folder into the box raises TextChanged, which stores it.
            using (var dlg = new FolderBrowserDialog { Description = "选择输出目录", SelectedPath = _txtDir.Text })
                if (dlg.ShowDialog(this) == DialogResult.OK) _txtDir.Text = dlg.SelectedPath;
        }

        #endregion

        #region 预览

        /// <summary>
        /// Shows the first usable sheet of the selected file. A result that arrives after the
        /// selection moved on is dropped.
        /// </summary>
        private async void ShowPreview()
        {
            SourceFile f = _files.SelectedFile;
            // Only the first entry of UsableSheets is previewed.
            SheetInfo sheet = f == null ? null : f.UsableSheets.FirstOrDefault();
            // Cleared at once so the previous file's columns do not stay visible while the new
            // load runs.
            _grid.Columns.Clear();
            if (sheet == null)
            {
                _previewText = f == null ? "预览：在上方清单中选中文件" : "预览：" + f.FileName + " 没有可读取的工作表";
                Invalidate(_previewCard);
                return;
            }
            try
            {
                // The workbook is opened and disposed inside the task; only the PreviewTable comes
                // back to the UI thread.
                PreviewTable t = await Task.Run(delegate
                {
                    using (var wb = ExcelService.Open(f.Path))
                        return ExcelService.LoadPreview(wb.Worksheet(sheet.Name), PreviewRows, PreviewColumns);
                });
                // If the user selects A and then B, and A's load finishes last, A's result is
                // dropped here because SelectedFile is now B.
                if (f != _files.SelectedFile) return;
                // Cleared again because another call for the same file may have filled the grid
                // while this one loaded.
                _grid.Columns.Clear();
                // Column names are built from the index, so blank or repeated header texts still
                // get distinct names.
                for (int c = 0; c < t.Headers.Length; c++) _grid.Columns.Add("c" + c, t.Headers[c]);
                foreach (string[] row in t.Rows) _grid.Rows.Add(row);
                _previewText = String.Format("预览：{0} · {1}（共 {2:N0} 行{3}）", f.FileName, sheet.Name, t.TotalRows, t.Truncated ? "，仅显示前面部分" : "");
            }
            catch (Exception ex)
            {
                // Errors from a load that is no longer current are dropped as well.
                if (f != _files.SelectedFile) return;
                _previewText = "预览失败：" + ex.Message;
            }
            Invalidate(_previewCard);
        }

        #endregion

        #region 布局 / 绘制

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutPage();
        }

        private void LayoutPage()
        {
            int w = Math.Max(0, ClientSize.Width - 2 * Pad);
            // The files panel draws its card 6 px inside its bounds, so it is widened to line up.
            _files.SetBounds(Pad - 6, 8, w + 12, _files.PreferredHeight);
            int top = _files.Bottom + 8;

            _optionsCard = new Rectangle(Pad, top, OptionsW, MiddleH);
            int x = _optionsCard.X + 16, cw = OptionsW - 32, y = top + 40;
            foreach (CheckBox c in _shownChecks)
            {
                // Six 26 px rows take 156 px, so the folder row starts at top+204 and the name row
                // at top+238, ending at top+264, inside the 290 px card.
                c.SetBounds(x, y, cw, RowH);
                y += RowH;
            }
            y += 8;
            _lblDir.SetBounds(x, y, 64, RowH);
            // With cw = 398, the box is 254 px wide and ends 6 px before the 70 px browse button
            // at x + cw - 70.
            _txtDir.SetBounds(x + 68, y + 1, cw - 68 - 76, RowH);
            _btnDir.SetBounds(x + cw - 70, y, 70, RowH);
            y += RowH + 8;
            _lblName.SetBounds(x, y, 64, RowH);
            _txtName.SetBounds(x + 68, y + 1, cw - 68, RowH);

            // The preview card takes the width left after the 430 px options card and a 16 px gap;
            // a 1000 px page gives w = 960 and a 514 px preview.
            _previewCard = new Rectangle(_optionsCard.Right + 16, top, Math.Max(0, w - OptionsW - 16), MiddleH);
            _grid.SetBounds(_previewCard.X + 12, top + 40, Math.Max(0, _previewCard.Width - 24), MiddleH - 52);

            int actions = _optionsCard.Bottom + 14;
            _btnStart.SetBounds(Pad, actions, 132, 38);
            _btnCancel.SetBounds(Pad + 144, actions, 96, 38);
            // The bar starts 20 px past the cancel button's right edge (144 + 96 = 240), and its 6
            // px height sits centred in the 38 px button row.
            _progress.SetBounds(Pad + 260, actions + 16, Math.Max(0, w - 260), 6);

            // The log card stays at least 60 px tall even if that runs past the bottom edge.
            _logCard = new Rectangle(Pad, actions + 52, w, Math.Max(60, ClientSize.Height - actions - 52 - Pad));
            _log.SetBounds(_logCard.X + 8, _logCard.Y + 38, Math.Max(0, _logCard.Width - 16), Math.Max(0, _logCard.Height - 46));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Gfx.SetQuality(g);
            Palette p = Theme.P;
            foreach (Rectangle card in new[] { _optionsCard, _previewCard, _logCard })
            {
                // Empty rectangles, which occur before the first layout or on a narrow page, are
                // skipped.
                if (card.Width <= 0 || card.Height <= 0) continue;
                Gfx.SoftShadow(g, card, 14, p.Shadow, 5, 2);
                Gfx.FillRound(g, card, 14, p.Card);
            }
            Card(g, _optionsCard, Glyph.Sliders, "合并选项");
            Card(g, _previewCard, Glyph.Grid, _previewText);
            Card(g, _logCard, Glyph.Rows, "运行日志");
        }

        /// <summary>
        /// Shared title layout for all three cards; ellipsis trimming matters for the preview
        /// title, which can hold a long file and sheet name.
        /// </summary>
        private static void Card(Graphics g, Rectangle card, Glyph icon, string title)
        {
            Icons.Draw(g, icon, new RectangleF(card.X + 16, card.Y + 13, 16, 16), Theme.P.Accent);
            Gfx.Text(g, title, Theme.FontBodyBold, Theme.P.TextPrimary, new Rectangle(card.X + 40, card.Y + 8, card.Width - 56, 26),
                ContentAlignment.MiddleLeft, true, StringTrimming.EllipsisCharacter);
        }

        #endregion
    }
}
