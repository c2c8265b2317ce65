/*
 * Merges the visible, non-empty worksheets of several Excel files into one new .xlsx file using
 * ClosedXML. Run keeps only the sources that still exist on disk, prepares the output folder and
 * base name, then picks one of three merge routines by MergeMode. Each routine writes exactly one
 * workbook and records it through AddResult. The routines share helpers for copying rows, values,
 * styles and column widths. Progress runs from 2 to 96 percent inside a routine, and Run adds the
 * final 100; cancellation is checked for each source and every 500 copied rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;

namespace ExcelMerger.Core
{
    public static class MergeEngine
    {
        public static Task<MergeReport> RunAsync(MergeOptions options, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            // Runs the synchronous merge on the thread pool; passing the token also keeps the task
            // from starting if cancellation was already requested.
            return Task.Run(() => Run(options, progress, ct), ct);
        }

        /// <summary>
        /// Throws InvalidOperationException when no listed source file exists, and the chosen
        /// routine throws it again when no visible sheet contributed. An OperationCanceledException
        /// propagates unchanged, so this method never sets report.Canceled.
        /// </summary>
        public static MergeReport Run(MergeOptions o, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            var report = new MergeReport();

            var sources = o.Sources.Where(s => File.Exists(s.Path)).ToList();
            if (sources.Count == 0) throw new InvalidOperationException("没有可用的源文件，请先添加至少一个 Excel 文件。");

            report.SourceFileCount = sources.Count;
            // Hidden sheets are counted from each SourceFile's cached Sheets list; the files are
            // not reopened for this.
            report.SkippedHiddenSheets = sources.Sum(s => s.HiddenSheetCount);

            // A blank name falls back to the default before being sanitized with a limit of 90.
            // With CreateSubfolder the same name also becomes the folder, so the output lands at
            // OutputDir/name/name.xlsx.
            string baseName = ExcelService.SanitizeFileName(
                string.IsNullOrWhiteSpace(o.OutputFileName) ? "合并结果" : o.OutputFileName, 90);
            string outDir = o.CreateSubfolder ? Path.Combine(o.OutputDir, baseName) : o.OutputDir;
            Directory.CreateDirectory(outDir);
            report.OutputDir = outDir;

            // Any Mode other than the first two, BySheetName included, takes the
            // grouping-by-sheet-name path.
            switch (o.Mode)
            {
                case MergeMode.ToOneSheet:
                    MergeToOneSheet(sources, outDir, baseName, o, report, progress, ct);
                    break;
                case MergeMode.ToOneWorkbook:
                    MergeToOneWorkbook(sources, outDir, baseName, o, report, progress, ct);
                    break;
                default:
                    MergeBySheetName(sources, outDir, baseName, o, report, progress, ct);
                    break;
            }

            sw.Stop();
            report.Elapsed = sw.Elapsed;
            // TotalRows sums each output's DataRows. In ToOneWorkbook that figure is estimated
            // from source row numbers rather than counted while copying.
            report.TotalRows = report.Files.Sum(f => f.DataRows);
            if (progress != null) progress.Report(new ProgressInfo { Percent = 100, Message = "全部完成", IsStep = true });
            return report;
        }

        // ---------- 模式一：所有工作表合并为一张 ----------

        private static void MergeToOneSheet(List<SourceFile> sources, string outDir, string baseName,
            MergeOptions o, MergeReport report, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            // This is the widest usable sheet across all sources, taken from cached SheetInfo. The
            // two source columns go at maxCols+1 and maxCols+2, so they line up even below
            // narrower sheets. Math.Max keeps the width at least 1 when every cached width is 0.
            int maxCols = Math.Max(1, sources.Max(s => s.MaxColumns));

            // Each routine passes a fresh set, so the name is only checked against files already
            // in outDir: if report.xlsx exists, the output becomes report_2.xlsx.
            string name = UniqueName(outDir, new HashSet<string>(StringComparer.OrdinalIgnoreCase), baseName);
            string path = Path.Combine(outDir, name + ".xlsx");

            int nextRow = 1;
            int dataRows = 0;
            int processed = 0;
            bool headerWritten = false;

            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet(ExcelService.SanitizeSheetName("合并结果", 31));

                for (int si = 0; si < sources.Count; si++)
                {
                    var src = sources[si];
                    ct.ThrowIfCancellationRequested();
                    // Progress spreads 2 to 94 over the sources: with 4 sources the reports are 2,
                    // 25, 48 and 71.
                    if (progress != null)
                        progress.Report(new ProgressInfo { Percent = 2 + (int)(92.0 * si / sources.Count), Message = "合并：" + src.FileName });

                    using (var s = ExcelService.Open(src.Path))
                    {
                        foreach (var srcWs in s.Worksheets)
                        {
                            if (srcWs.Visibility != XLWorksheetVisibility.Visible) continue;
                            // The last used row and column numbers are indexes, not counts, so
                            // leading blank rows still fall inside the copy range.
                            int rows = srcWs.LastRowUsed() != null ? srcWs.LastRowUsed().RowNumber() : 0;
                            int cols = srcWs.LastColumnUsed() != null ? srcWs.LastColumnUsed().ColumnNumber() : 0;
                            if (rows == 0 || cols == 0) continue;

                            // 确定本表起始数据行：首表保留表头行，后续按需去掉重复表头
                            bool first = !headerWritten;
                            // With headers on, the first contributing sheet starts at row 2
                            // because its header is written separately. Later sheets start at 2
                            // only with SkipRepeatedHeader; otherwise their header row is copied
                            // as data. Without headers, every row from 1 is data.
                            int from = o.FirstRowIsHeader && (o.SkipRepeatedHeader || first) ? 2 : 1;
                            // A sheet holding only a header row is skipped before it can write the
                            // header or count as processed, so the header comes from the first
                            // sheet that also has data.
                            if (rows < from) continue;

                            if (!headerWritten)
                            {
                                if (o.FirstRowIsHeader)
                                {
                                    // The header covers only this sheet's own columns. Blank
                                    // columns up to maxCols are filled later, either from other
                                    // sheets' headers or with column letters.
                                    CopyRow(srcWs, ws, 1, nextRow, cols, o.KeepFormatting, headerStyle: true);
                                    if (o.AddSourceColumns)
                                    {
                                        ws.Cell(nextRow, maxCols + 1).Value = "来源文件";
                                        ws.Cell(nextRow, maxCols + 2).Value = "来源工作表";
                                        StyleAsHeader(ws, nextRow, maxCols + 1);
                                        StyleAsHeader(ws, nextRow, maxCols + 2);
                                    }
                                    nextRow++;
                                }
                                // This flag is set even when FirstRowIsHeader is false, so it also
                                // marks that the first contributing sheet has been seen.
                                headerWritten = true;
                            }
                            else if (o.FirstRowIsHeader)
                            {
                                // 表头行可能比首表窄/宽，尽量补齐空白表头单元格
                                for (int c = 1; c <= cols; c++)
                                {
                                    var hc = ws.Cell(1, c);
                                    // Only blank header cells are filled, so the first non-blank
                                    // name for a column wins. If the first sheet had 3 columns and
                                    // this one has 5, columns 4 and 5 take this sheet's names; a
                                    // style copy that fails is ignored.
                                    if (string.IsNullOrWhiteSpace(hc.GetFormattedString()))
                                    {
                                        string headerName = srcWs.Cell(1, c).GetFormattedString().Trim();
                                        if (headerName.Length > 0)
                                        {
                                            hc.Value = headerName;
                                            if (o.KeepFormatting)
                                            {
                                                try { hc.Style = srcWs.Cell(1, c).Style; } catch { }
                                            }
                                        }
                                    }
                                }
                            }

                            // Every sheet counted here copies at least one row, because rows >=
                            // from.
                            processed++;
                            for (int r = from; r <= rows; r++)
                            {
                                // Cancellation is polled at the first row and then every 500 rows.
                                // The half-built workbook is disposed with its using block and
                                // never saved.
                                if ((r - from) % 500 == 0) ct.ThrowIfCancellationRequested();
                                CopyRow(srcWs, ws, r, nextRow, cols, o.KeepFormatting, headerStyle: false);
                                if (o.AddSourceColumns)
                                {
                                    ws.Cell(nextRow, maxCols + 1).Value = src.FileName;
                                    ws.Cell(nextRow, maxCols + 2).Value = srcWs.Name;
                                }
                                dataRows++;
                                nextRow++;
                            }

                            // Widths are copied sheet by sheet, so the last contributing sheet
                            // sets the final width of a shared column; nothing happens when
                            // KeepFormatting is off.
                            CopyColumnWidths(srcWs, ws, cols, o.KeepFormatting);
                        }
                    }
                }

                // 表头中为空的补一个列字母，避免产生无名列
                if (o.FirstRowIsHeader && headerWritten)
                {
                    // A blank header gets the letter from IndexToLetter's zero-based index; column
                    // 28 becomes "AB". Filling stops at maxCols, so the source-column titles are
                    // left alone.
                    for (int c = 1; c <= maxCols; c++)
                    {
                        var hc = ws.Cell(1, c);
                        if (string.IsNullOrWhiteSpace(hc.GetFormattedString()))
                            hc.Value = ColumnInfo.IndexToLetter(c - 1);
                    }
                }

                // This is thrown inside the using block, so no file is saved when every sheet was
                // hidden, empty or header-only.
                if (processed == 0)
                    throw new InvalidOperationException("所有源文件都没有可合并的可见工作表。");

                if (o.AddSourceColumns && dataRows > 0)
                {
                    try
                    {
                        // The source columns get fixed widths only when rows were written; a
                        // failure here does not stop the save.
                        ws.Column(maxCols + 1).Width = 26;
                        ws.Column(maxCols + 2).Width = 16;
                    }
                    catch { }
                }

                // 96 percent is reported just before saving; the final 100 comes from Run.
                if (progress != null) progress.Report(new ProgressInfo { Percent = 96, Message = "正在写出合并文件…", IsStep = true });
                wb.SaveAs(path);
            }

            // The output counts as one result whose sheet count is the number of contributing
            // source sheets.
            AddResult(report, path, name + ".xlsx", dataRows, "全部源表", processed);
            report.SourceSheetCount = processed;
        }

        // ---------- 模式二：每个文件合并为一个工作簿 ----------

        private static void MergeToOneWorkbook(List<SourceFile> sources, string outDir, string baseName,
            MergeOptions o, MergeReport report, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            string name = UniqueName(outDir, new HashSet<string>(StringComparer.OrdinalIgnoreCase), baseName);
            string path = Path.Combine(outDir, name + ".xlsx");

            int processed = 0;
            int dataRows = 0;

            using (var wb = new XLWorkbook())
            {
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < sources.Count; i++)
                {
                    var src = sources[i];
                    ct.ThrowIfCancellationRequested();
                    if (progress != null)
                        progress.Report(new ProgressInfo { Percent = 2 + (int)(88.0 * i / sources.Count), Message = "并入：" + src.FileName });

                    using (var s = ExcelService.Open(src.Path))
                    {
                        foreach (var srcWs in s.Worksheets)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (srcWs.Visibility != XLWorksheetVisibility.Visible) continue;
                            int rows = srcWs.LastRowUsed() != null ? srcWs.LastRowUsed().RowNumber() : 0;
                            int cols = srcWs.LastColumnUsed() != null ? srcWs.LastColumnUsed().ColumnNumber() : 0;
                            if (rows == 0 || cols == 0) continue;

                            // With PrefixSheetNameWithFile, sheet Data from a.xlsx becomes a_Data
                            // before UniqueSheetName makes it unique against the names already in
                            // used.
                            string sheetName = o.PrefixSheetNameWithFile
                                ? src.FileNameWithoutExtension + "_" + srcWs.Name
                                : srcWs.Name;
                            string target = ExcelService.UniqueSheetName(wb, used, sheetName);

                            bool copiedNatively = false;
                            // With KeepFormatting, the sheet is first copied whole with CopyTo. If
                            // that throws, the code falls back to CopyByValue, which still copies
                            // styles and widths when KeepFormatting is on. Without KeepFormatting,
                            // only values are copied.
                            if (o.KeepFormatting)
                            {
                                try
                                {
                                    srcWs.CopyTo(wb, target);
                                    copiedNatively = true;
                                }
                                catch { }
                            }

                            if (!copiedNatively)
                            {
                                var dst = wb.AddWorksheet(target);
                                CopyByValue(srcWs, dst, o.KeepFormatting);
                            }

                            // Recording the target reserves its name for later sheets and keeps
                            // PruneEmptySheets from deleting it. Pruning after each sheet removes
                            // any blank sheet that was not recorded.
                            used.Add(target);
                            processed++;
                            // Rows are estimated as the last used row minus one header row and are
                            // not counted during the copy. SkipRepeatedHeader has no effect here,
                            // since each sheet keeps its own header.
                            dataRows += Math.Max(0, rows - (o.FirstRowIsHeader ? 1 : 0));

                            // 移除可能带来的空白附加工作表
                            PruneEmptySheets(wb, used);
                        }
                    }
                }

                // No file is written when no visible, non-empty sheet was found in any source.
                if (processed == 0)
                    throw new InvalidOperationException("所有源文件都没有可合并的可见工作表。");

                if (progress != null) progress.Report(new ProgressInfo { Percent = 96, Message = "正在写出合并工作簿…", IsStep = true });
                wb.SaveAs(path);
            }

            // The group text carries the number of copied sheets, which is also the sheet count.
            AddResult(report, path, name + ".xlsx", dataRows, $"{processed} 张工作表", processed);
            report.SourceSheetCount = processed;
        }

        // ---------- 模式三：同名工作表合并 ----------

        private sealed class SheetGroup
        {
            /// <summary>
            /// Output state for one sheet name. DataColumns is the widest cached width for that
            /// name across all sources, and MaxColumns the widest width copied so far. Sheet is
            /// created when the first sheet contributes. NextRow is the next output row, and Rows
            /// counts the data rows written.
            /// </summary>
            public string Name { get; }
            public int DataColumns { get; set; }
            public int MaxColumns { get; set; }
            public IXLWorksheet Sheet { get; set; }
            public int NextRow { get; set; }
            public int Rows { get; set; }
            public bool HeaderWritten { get; set; }
            public SheetGroup(string name) { Name = name; }
        }

        /// <summary>
        /// Works in two passes. The first pass builds one group per usable sheet name from cached
        /// SheetInfo, in first-seen order; names compare case-insensitively, so "Sales" and "SALES"
        /// share a group. The second pass opens each file and appends its visible sheets to their
        /// group's output sheet.
        /// </summary>
        private static void MergeBySheetName(List<SourceFile> sources, string outDir, string baseName,
            MergeOptions o, MergeReport report, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            var order = new List<SheetGroup>();
            var map = new Dictionary<string, SheetGroup>(StringComparer.OrdinalIgnoreCase);

            foreach (var src in sources)
                foreach (var sh in src.UsableSheets)
                {
                    SheetGroup g;
                    if (!map.TryGetValue(sh.Name, out g))
                    {
                        g = new SheetGroup(sh.Name);
                        map[sh.Name] = g;
                        order.Add(g);
                    }
                    if (sh.ColumnCount > g.DataColumns) g.DataColumns = sh.ColumnCount;
                }

            if (order.Count == 0)
                throw new InvalidOperationException("所有源文件都没有可合并的可见工作表。");

            string name = UniqueName(outDir, new HashSet<string>(StringComparer.OrdinalIgnoreCase), baseName);
            string path = Path.Combine(outDir, name + ".xlsx");

            int dataRows = 0;
            int produced = 0;
            int processed = 0;

            using (var wb = new XLWorkbook())
            {
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < sources.Count; i++)
                {
                    var src = sources[i];
                    ct.ThrowIfCancellationRequested();
                    if (progress != null)
                        progress.Report(new ProgressInfo { Percent = 2 + (int)(92.0 * i / sources.Count), Message = "按表名归并：" + src.FileName });

                    using (var s = ExcelService.Open(src.Path))
                    {
                        foreach (var srcWs in s.Worksheets)
                        {
                            if (srcWs.Visibility != XLWorksheetVisibility.Visible) continue;
                            int rows = srcWs.LastRowUsed() != null ? srcWs.LastRowUsed().RowNumber() : 0;
                            int cols = srcWs.LastColumnUsed() != null ? srcWs.LastColumnUsed().ColumnNumber() : 0;
                            SheetGroup g;
                            // A sheet whose name got no group in the first pass is skipped, as is
                            // an empty one.
                            if (rows == 0 || cols == 0 || !map.TryGetValue(srcWs.Name, out g)) continue;

                            // The source columns sit just after the group's widest width: with
                            // DataColumns 5, the file name goes in column 6 and the sheet name in
                            // 7. With source columns on, copying is clipped to that width so data
                            // cannot overwrite them; otherwise all of this sheet's columns are
                            // copied.
                            int gcols = Math.Max(1, g.DataColumns);
                            int outCols = o.AddSourceColumns ? Math.Min(cols, gcols) : cols;
                            int fileCol = gcols + 1;
                            int sheetCol = gcols + 2;

                            bool first = !g.HeaderWritten;
                            // Start rows follow the same rules as the one-sheet mode, but are
                            // tracked per group through HeaderWritten.
                            int from = o.FirstRowIsHeader && (o.SkipRepeatedHeader || first) ? 2 : 1;
                            if (rows < from) continue;

                            // The output sheet is created when the first sheet contributes. A
                            // group that never gets here produces no sheet and is not counted in
                            // produced.
                            if (g.Sheet == null)
                            {
                                g.Sheet = wb.AddWorksheet(ExcelService.UniqueSheetName(wb, used, g.Name));
                                used.Add(g.Sheet.Name);
                                produced++;
                            }

                            if (first)
                            {
                                if (o.FirstRowIsHeader)
                                {
                                    CopyRow(srcWs, g.Sheet, 1, 1, outCols, o.KeepFormatting, headerStyle: true);
                                    if (o.AddSourceColumns)
                                    {
                                        g.Sheet.Cell(1, fileCol).Value = "来源文件";
                                        g.Sheet.Cell(1, sheetCol).Value = "来源工作表";
                                        StyleAsHeader(g.Sheet, 1, fileCol);
                                        StyleAsHeader(g.Sheet, 1, sheetCol);
                                    }
                                    g.NextRow = 2;
                                }
                                else
                                {
                                    g.NextRow = 1;
                                }
                                g.HeaderWritten = true;
                            }
                            else if (o.FirstRowIsHeader)
                            {
                                // Later sheets in the group fill only blank header cells, so the
                                // first non-blank name for a column wins.
                                for (int c = 1; c <= outCols; c++)
                                {
                                    var hc = g.Sheet.Cell(1, c);
                                    if (string.IsNullOrWhiteSpace(hc.GetFormattedString()))
                                    {
                                        string headerName = srcWs.Cell(1, c).GetFormattedString().Trim();
                                        if (headerName.Length > 0)
                                        {
                                            hc.Value = headerName;
                                            if (o.KeepFormatting) { try { hc.Style = srcWs.Cell(1, c).Style; } catch { } }
                                        }
                                    }
                                }
                            }

                            processed++;
                            // MaxColumns bounds the later letter filling, so blank headers are
                            // filled only across copied data columns.
                            g.MaxColumns = Math.Max(g.MaxColumns, outCols);
                            for (int r = from; r <= rows; r++)
                            {
                                // As in the one-sheet mode, cancellation is polled every 500 rows.
                                if ((r - from) % 500 == 0) ct.ThrowIfCancellationRequested();
                                CopyRow(srcWs, g.Sheet, r, g.NextRow, outCols, o.KeepFormatting, headerStyle: false);
                                if (o.AddSourceColumns)
                                {
                                    g.Sheet.Cell(g.NextRow, fileCol).Value = src.FileName;
                                    g.Sheet.Cell(g.NextRow, sheetCol).Value = srcWs.Name;
                                }
                                g.Rows++;
                                dataRows++;
                                g.NextRow++;
                            }

                            CopyColumnWidths(srcWs, g.Sheet, outCols, o.KeepFormatting);
                        }
                    }
                }

                if (processed == 0)
                    throw new InvalidOperationException("所有源文件都没有可合并的可见工作表。");

                // Output sheets are finished in first-seen order: blank headers get column
                // letters, and the source columns get fixed widths.
                foreach (var g in order)
                {
                    if (g.Sheet == null) continue;
                    if (o.FirstRowIsHeader)
                    {
                        for (int c = 1; c <= g.MaxColumns; c++)
                        {
                            var hc = g.Sheet.Cell(1, c);
                            if (string.IsNullOrWhiteSpace(hc.GetFormattedString()))
                                hc.Value = ColumnInfo.IndexToLetter(c - 1);
                        }
                    }
                    if (o.AddSourceColumns && g.Rows > 0)
                    {
                        try
                        {
                            g.Sheet.Column(Math.Max(1, g.DataColumns) + 1).Width = 26;
                            g.Sheet.Column(Math.Max(1, g.DataColumns) + 2).Width = 16;
                        }
                        catch { }
                    }
                }

                if (progress != null) progress.Report(new ProgressInfo { Percent = 96, Message = "正在写出合并文件…", IsStep = true });
                wb.SaveAs(path);
            }

            // produced counts output sheets, while SourceSheetCount counts contributing source
            // sheets. Three files that each hold Sales and Costs give 2 and 6.
            AddResult(report, path, name + ".xlsx", dataRows, $"{produced} 张同名表", produced);
            report.SourceSheetCount = processed;
        }

        // ---------- 公共辅助 ----------

        private static void StyleAsHeader(IXLWorksheet ws, int row, int col)
        {
            // Styles one appended header cell as bold with a light fill and a thin bottom border;
            // only the two source-column titles use it.
            var cell = ws.Cell(row, col);
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#FCEFE3");
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        }

        /// <summary>
        /// Copies cells 1 to cols of one row by value and, with withStyle, assigns each source
        /// cell's style; a style that fails is skipped cell by cell. The header pass runs after the
        /// copy, so the cells always end up bold. The fill is added only when source styles were
        /// not copied, so copied header colors are kept.
        /// </summary>
        private static void CopyRow(IXLWorksheet src, IXLWorksheet dst, int srcRow, int dstRow, int cols, bool withStyle, bool headerStyle)
        {
            for (int c = 1; c <= cols; c++)
            {
                var sc = src.Cell(srcRow, c);
                var dc = dst.Cell(dstRow, c);
                dc.Value = sc.Value;
                if (withStyle)
                {
                    try { dc.Style = sc.Style; } catch { }
                }
            }
            if (headerStyle)
            {
                for (int c = 1; c <= cols; c++)
                {
                    var dc = dst.Cell(dstRow, c);
                    dc.Style.Font.Bold = true;
                    if (!withStyle)
                        dc.Style.Fill.BackgroundColor = XLColor.FromHtml("#FCEFE3");
                }
            }
        }

        private static void CopyByValue(IXLWorksheet src, IXLWorksheet dst, bool withStyle)
        {
            // Copies the rectangle from A1 to the last used row and column, one cell at a time,
            // then the widths when withStyle is true.
            int rows = src.LastRowUsed() != null ? src.LastRowUsed().RowNumber() : 0;
            int cols = src.LastColumnUsed() != null ? src.LastColumnUsed().ColumnNumber() : 0;
            for (int r = 1; r <= rows; r++)
                for (int c = 1; c <= cols; c++)
                {
                    var dc = dst.Cell(r, c);
                    dc.Value = src.Cell(r, c).Value;
                    if (withStyle)
                    {
                        try { dc.Style = src.Cell(r, c).Style; } catch { }
                    }
                }
            CopyColumnWidths(src, dst, cols, withStyle);
        }

        private static void CopyColumnWidths(IXLWorksheet src, IXLWorksheet dst, int cols, bool enabled)
        {
            // When disabled this does nothing; a width that cannot be copied is skipped without
            // stopping the rest.
            if (!enabled) return;
            for (int c = 1; c <= cols; c++)
            {
                try { dst.Column(c).Width = src.Column(c).Width; } catch { }
            }
        }

        private static void PruneEmptySheets(XLWorkbook wb, HashSet<string> keep)
        {
            // Sheets not in keep that have no used cells are deleted. Nothing happens when the
            // workbook has at most one sheet, and a failed delete is ignored.
            if (wb.Worksheets.Count <= 1) return;
            foreach (var ws in wb.Worksheets.ToList())
            {
                if (keep.Contains(ws.Name)) continue;
                int rows = ws.LastRowUsed() != null ? ws.LastRowUsed().RowNumber() : 0;
                int cols = ws.LastColumnUsed() != null ? ws.LastColumnUsed().ColumnNumber() : 0;
                if (rows == 0 && cols == 0)
                {
                    try { ws.Delete(); } catch { }
                }
            }
        }

        private static string UniqueName(string dir, HashSet<string> used, string baseName)
        {
            // Returns baseName, or baseName_2, baseName_3 and so on, until the name is neither in
            // used nor an existing .xlsx in dir. The result is added to used; a blank base falls
            // back to the default name.
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "合并结果";
            string name = baseName;
            int i = 2;
            while (used.Contains(name) || File.Exists(Path.Combine(dir, name + ".xlsx")))
            {
                name = baseName + "_" + i;
                i++;
            }
            used.Add(name);
            return name;
        }

        private static void AddResult(MergeReport report, string path, string fileName, int dataRows, string group, int sheetCount)
        {
            long size = 0;
            // The size is read after saving; if it cannot be read it stays 0 rather than failing
            // the merge.
            try { size = new FileInfo(path).Length; } catch { }
            report.Files.Add(new MergeFileResult
            {
                FileName = fileName,
                FullPath = path,
                DataRows = dataRows,
                SizeBytes = size,
                Group = group,
                SheetCount = sheetCount
            });
        }
    }
}
