/*
 * Builds sample Excel and CSV files in a temp folder, then runs them through probing, the three
 * merge modes, preview, the main form's feature pages, window-edge hit testing, install-report
 * state and response checks, and version gating. Each assertion goes through the local Check
 * function, which shares the pass/fail counters and the log list with the rest of Run. The merge
 * checks depend on the exact row counts written into the samples, so changing a sample means
 * recomputing the expected rows and cell addresses below. Any exception stops the remaining checks
 * and counts as one failure. The results go to the console and to selftest.log, and the final exit
 * code is 0 only when nothing failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ClosedXML.Excel;
using ExcelMerger.Core;

namespace ExcelMerger.App;

/// <summary>
/// 开发者自检：构造样例 Excel 与 CSV，走一遍"探测 → 三种合并 → 预览 → 功能页 → 窗口命中 → 统计与版本门控"的链路，
/// 结果逐项对账，最后以退出码体现是否全部通过。
/// - 一个文件 = 一个工作表（样例 A、样例 B 各一个）
/// - 同一工作簿里多个工作表（样例 A 里有"汇总"表）与同名工作表（样例 A/B 都有"销售数据"表）
/// - 隐藏工作表（合并时跳过）
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// These values match the standard Win32 WM_NCHITTEST codes (client, left, right, bottom,
    /// bottom-left, bottom-right), so they can be compared directly with what WindowChrome.EdgeHit
    /// returns.
    /// </summary>
    private const int HtClient = 1;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;

    /// <summary>
    /// Mirrors Environment.ExitCode after a run, so a caller can read the result without ending the
    /// process.
    /// </summary>
    public static int LastExitCode { get; private set; }

    /// <summary>
    /// Each run starts from an empty sample folder, writes fresh inputs and outputs there, and
    /// leaves the folder and its log behind for inspection.
    /// </summary>
    public static void Run()
    {
        string root = Path.Combine(Path.GetTempPath(), "ExcelMergerSelfTest");
        // A leftover folder from an earlier run is removed so stale outputs cannot satisfy the
        // file-existence checks. Deletion errors, such as a file still open elsewhere, are
        // ignored, and CreateDirectory then reuses whatever remains.
        try { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); } catch { }
        Directory.CreateDirectory(root);

        // Check updates these counters through closure, and the final summary and exit code are
        // computed from them.
        int pass = 0, fail = 0;
        var log = new List<string>();

        try
        {
            // Rows choose a city with i % 4, so the four names cycle through the data rows.
            string[] cities = ["北京", "上海", "广州", "深圳"];

            // ---------- 样例 A：多工作表，含同名表 ----------
            string fileA = Path.Combine(root, "样例A.xlsx");
            // Sample A has three sheets: 60 sales rows, a 5-row summary with a different
            // two-column layout, and an empty sheet. Together they cover multi-sheet files,
            // differing headers and sheets with no data.
            using (var wbA = new XLWorkbook())
            {
                var sheet = wbA.AddWorksheet("销售数据");
                sheet.Cell(1, 1).Value = "订单号"; sheet.Cell(1, 2).Value = "城市";
                sheet.Cell(1, 3).Value = "金额";   sheet.Cell(1, 4).Value = "日期";
                sheet.Cell(1, 5).Value = "备注";
                // Data occupies rows 2 to 61 under a header on row 1. The D4 format makes the
                // order numbers sortable strings such as A-0001, and the later checks look for
                // that value.
                for (int i = 1; i <= 60; i++)
                {
                    int r = i + 1;
                    sheet.Cell(r, 1).Value = $"A-{i:D4}";
                    sheet.Cell(r, 2).Value = cities[i % cities.Length];
                    sheet.Cell(r, 3).Value = i * 13.5;
                    sheet.Cell(r, 4).Value = new DateTime(2026, 1, 1).AddDays(i % 200);
                    sheet.Cell(r, 5).Value = i % 7 == 0 ? "加急" : "普通";
                }
                sheet.Cell(1, 1).Style.Font.Bold = true;

                var sum = wbA.AddWorksheet("汇总");
                sum.Cell(1, 1).Value = "指标"; sum.Cell(1, 2).Value = "数值";
                for (int i = 1; i <= 5; i++)
                {
                    sum.Cell(i + 1, 1).Value = $"指标{i}";
                    sum.Cell(i + 1, 2).Value = i * 100;
                }
                // The probe check expects 2 usable sheets out of 3 and the workbook-mode check
                // expects 3 output sheets, so this empty sheet must count as neither usable nor
                // merged.
                wbA.AddWorksheet("空表"); // 无数据的工作表
                wbA.SaveAs(fileA);
            }

            // 样例 B：第二个文件；同名"销售数据" + 一个隐藏表
            string fileB = Path.Combine(root, "样例B.xlsx");
            // Sample B fills only the first three of the five header columns, so the date and note
            // cells of its 40 rows are blank.
            using (var wbB = new XLWorkbook())
            {
                var sheet = wbB.AddWorksheet("销售数据");
                sheet.Cell(1, 1).Value = "订单号"; sheet.Cell(1, 2).Value = "城市";
                sheet.Cell(1, 3).Value = "金额";   sheet.Cell(1, 4).Value = "日期";
                sheet.Cell(1, 5).Value = "备注";
                for (int i = 1; i <= 40; i++)
                {
                    int r = i + 1;
                    sheet.Cell(r, 1).Value = $"B-{i:D4}";
                    sheet.Cell(r, 2).Value = cities[i % cities.Length];
                    sheet.Cell(r, 3).Value = i * 7.5;
                }
                // The hidden sheet holds a header and 3 data rows. None of them may appear in any
                // row total, which is how the skip is detected.
                var hidden = wbB.AddWorksheet("隐藏表");
                hidden.Cell(1, 1).Value = "x"; hidden.Cell(1, 2).Value = "y";
                for (int i = 1; i <= 3; i++) { hidden.Cell(i + 1, 1).Value = i; hidden.Cell(i + 1, 2).Value = i * 2; }
                hidden.Visibility = XLWorksheetVisibility.Hidden;   // 隐藏状态
                wbB.SaveAs(fileB);
            }

            // ---------- 样例 C：CSV ----------
            string csv = Path.Combine(root, "样例C.csv");
            // One header line plus 25 data lines, so a header-aware merge should report exactly 25
            // rows.
            var csvLines = new List<string> { "编号,名称,数量" };
            for (int i = 1; i <= 25; i++) csvLines.Add($"{i},物品{i},{i * 2}");
            File.WriteAllLines(csv, csvLines, Encoding.UTF8);

            Console.WriteLine("样例目录：" + root);
            // The merge API requires a progress sink. This one discards updates so the console
            // shows only check results.
            var noProgress = new Progress<ProgressInfo>(_ => { });

            // ---------- 探测 ----------
            var infoA = ExcelService.Probe(fileA);
            var infoB = ExcelService.Probe(fileB);

            Check("探测·样例A工作表数", infoA.Sheets.Count == 3, $"期望 3 实际 {infoA.Sheets.Count}");
            Check("探测·样例A可用工作表", infoA.UsableSheetCount == 2, $"期望 2 实际 {infoA.UsableSheetCount}");
            Check("探测·样例B隐藏表被识别", infoB.HiddenSheetCount == 1, $"期望 1 实际 {infoB.HiddenSheetCount}");

            // ---------- 单表合并 ----------
            string out1 = Path.Combine(root, "out1");
            // One output sheet from both files with the shared header kept once. The folder and
            // file name are fixed so the result path can be checked exactly.
            var r1 = MergeEngine.Run(new MergeOptions
            {
                Mode = MergeMode.ToOneSheet,
                Sources = [infoA, infoB],
                OutputDir = out1,
                CreateSubfolder = false,
                OutputFileName = "合并总表",
                FirstRowIsHeader = true,
                SkipRepeatedHeader = true,
            }, noProgress, CancellationToken.None);

            // A(3 sheets: 销售数据60+汇总5+空表0, hidden skipped) + B(销售数据40) = 105 rows, 1 hidden skipped
            Check("单表·文件数", r1.Files.Count == 1, $"期望 1 实际 {r1.Files.Count}");
            // 60 sales + 5 summary + 0 from the empty sheet in A, plus 40 from B, gives 105. The
            // hidden sheet's 3 rows must not be counted.
            Check("单表·数据行合计", r1.TotalRows == 105, $"期望 105 实际 {r1.TotalRows}");
            Check("单表·跳过隐藏表", r1.SkippedHiddenSheets == 1, $"期望 1 实际 {r1.SkippedHiddenSheets}");
            // The empty detail string makes Check trim the line to just the status and name.
            Check("单表·文件存在", r1.Files.All(f => File.Exists(f.FullPath) && f.SizeBytes > 0), "");
            Check("单表·输出文件名", r1.Files[0].FileName == "合并总表.xlsx", r1.Files[0].FileName);

            // 核对内容：表头 + 数据接续
            using (var wbOut = new XLWorkbook(r1.Files[0].FullPath))
            {
                // The merged output is read back from disk, so these checks cover the saved file
                // and not only the returned counts.
                var ws = wbOut.Worksheets.First();
                bool headerOk = ws.Cell(1, 1).GetString() == "订单号" && ws.Cell(1, 5).GetString() == "备注";
                bool firstData = ws.Cell(2, 1).GetString() == "A-0001";
                // Row 1 is the header and rows 2 to 61 are A's 60 sales rows. The summary's own
                // header is expected to be skipped, so its first data row lands on row 62.
                bool aSummaryTail = ws.Cell(62, 1).GetString() == "指标1"; // 1 表头 + 60 条数据之后是汇总
                // The summary's 5 data rows fill 62 to 66, so B's first row is at 67.
                bool bData = ws.Cell(67, 1).GetString() == "B-0001";
                // LastRowUsed can return null on an empty sheet, and here that would throw into
                // the outer catch. The detail strings use ?. for the same reason.
                bool lastRow = ws.LastRowUsed().RowNumber() == 106;       // 1 + 105
                Check("单表·表头", headerOk, "A1=" + ws.Cell(1, 1).GetString());
                Check("单表·首行数据", firstData, "A2=" + ws.Cell(2, 1).GetString());
                Check("单表·第一个文件末段接续", aSummaryTail, "A62=" + ws.Cell(62, 1).GetString());
                Check("单表·第二个文件接续", bData, "A67=" + ws.Cell(67, 1).GetString());
                Check("单表·末行位置", lastRow, $"末行={ws.LastRowUsed()?.RowNumber()}");
            }

            // ---------- 附带来源列 ----------
            string out2 = Path.Combine(root, "out2");
            // With source columns on, the two extra columns follow the last data column. A's sales
            // sheet has five columns, so they land in columns 6 and 7.
            var r2 = MergeEngine.Run(new MergeOptions
            {
                Mode = MergeMode.ToOneSheet,
                Sources = [infoA],
                OutputDir = out2,
                CreateSubfolder = false,
                OutputFileName = "带来源",
                FirstRowIsHeader = true,
                AddSourceColumns = true,
            }, noProgress, CancellationToken.None);
            using (var wbOut = new XLWorkbook(r2.Files[0].FullPath))
            {
                var ws = wbOut.Worksheets.First();
                bool h1 = ws.Cell(1, 6).GetString() == "来源文件";
                bool h2 = ws.Cell(1, 7).GetString() == "来源工作表";
                bool d = ws.Cell(2, 6).GetString() == "样例A.xlsx" && ws.Cell(2, 7).GetString() == "销售数据";
                // Row 62 is the summary's first data row, as in the single-sheet check, so the
                // sheet-name column must switch there.
                bool tail = ws.Cell(62, 7).GetString() == "汇总"; // 60 数据行后是汇总表
                Check("来源列·表头", h1 && h2, $"F1={ws.Cell(1, 6).GetString()} G1={ws.Cell(1, 7).GetString()}");
                Check("来源列·数据", d && tail, $"F2={ws.Cell(2, 6).GetString()} G62={ws.Cell(62, 7).GetString()}");
            }

            // ---------- 合并成工作簿 ----------
            string out3 = Path.Combine(root, "out3");
            // Workbook mode copies each sheet into one output workbook. Name collisions between
            // files have to be resolved, because both samples contain the same sales-sheet name.
            var r3 = MergeEngine.Run(new MergeOptions
            {
                Mode = MergeMode.ToOneWorkbook,
                Sources = [infoA, infoB],
                OutputDir = out3,
                CreateSubfolder = false,
                OutputFileName = "合订本",
                FirstRowIsHeader = true,
            }, noProgress, CancellationToken.None);

            Check("工作簿·文件数", r3.Files.Count == 1, $"期望 1 实际 {r3.Files.Count}");
            Check("工作簿·数据行合计", r3.TotalRows == 105, $"期望 105 实际 {r3.TotalRows}");
            using (var wbOut = new XLWorkbook(r3.Files[0].FullPath))
            {
                var names = wbOut.Worksheets.Select(w => w.Name).ToList();
                // 期望 3 个表：B 的隐藏表未并入；重名表加后缀
                Check("工作簿·表数量", names.Count == 3, $"期望 3 实际 {names.Count}（{string.Join("|", names)}）");
                // The second sales sheet, from B, is expected to receive the _2 suffix while A's
                // keeps the plain name.
                Check("工作簿·同名表自动加后缀", names.Any(n => n == "销售数据_2"), string.Join("|", names));
                Check("工作簿·隐藏表未并入", !names.Contains("隐藏表"), string.Join("|", names));
                // Reading B-0001 from the suffixed sheet confirms that the suffix went to the
                // later source and not to A's sheet.
                bool datOk = wbOut.Worksheets.First(w => w.Name == "销售数据_2").Cell(2, 1).GetString() == "B-0001";
                Check("工作簿·内容归属正确", datOk);
            }

            // 工作簿模式 + 表名加文件名前缀
            string out4 = Path.Combine(root, "out4");
            // With the file-name prefix, the sheet names no longer collide, so no suffix is
            // expected. The prefix is the file name without its extension, joined with an
            // underscore.
            var r4 = MergeEngine.Run(new MergeOptions
            {
                Mode = MergeMode.ToOneWorkbook,
                Sources = [infoA, infoB],
                OutputDir = out4,
                CreateSubfolder = false,
                OutputFileName = "带前缀",
                FirstRowIsHeader = true,
                PrefixSheetNameWithFile = true,
            }, noProgress, CancellationToken.None);
            using (var wbOut = new XLWorkbook(r4.Files[0].FullPath))
            {
                var names = wbOut.Worksheets.Select(w => w.Name).ToList();
                // Exactly three names confirms that the empty and hidden sheets still stay out
                // when prefixes are used.
                bool ok = names.Count == 3 && names.Contains("样例A_销售数据")
                          && names.Contains("样例A_汇总") && names.Contains("样例B_销售数据");
                Check("工作簿·表名加前缀", ok, string.Join("|", names));
            }

            // ---------- CSV 参与合并 ----------
            string out7 = Path.Combine(root, "out7");
            // A CSV source is probed like a workbook and merged through the same engine. The
            // output name contains a space, so the name handling must accept it.
            var r7 = MergeEngine.Run(new MergeOptions
            {
                Mode = MergeMode.ToOneSheet,
                Sources = [ExcelService.Probe(csv)],
                OutputDir = out7,
                CreateSubfolder = false,
                OutputFileName = "CSV 合并",
                FirstRowIsHeader = true,
            }, noProgress, CancellationToken.None);
            Check("CSV·文件数", r7.Files.Count == 1, $"期望 1 实际 {r7.Files.Count}");
            Check("CSV·行数合计", r7.TotalRows == 25, $"期望 25 实际 {r7.TotalRows}");

            // ---------- 预览 ----------
            using (var wbA = ExcelService.Open(fileA))
            {
                var ws = wbA.Worksheets.First(w => w.Name == "销售数据");
                // Caps the preview at 20 rows and 5 columns, while TotalRows should still report
                // the full sheet size.
                var prev = ExcelService.LoadPreview(ws, maxRows: 20, maxColumns: 5);
                Check("预览·行数", prev.Rows.Count == 20, $"期望 20 实际 {prev.Rows.Count}");
                // 61 is the header row plus 60 data rows. Rows therefore counts data rows only,
                // while TotalRows includes the header.
                Check("预览·总行数", prev.TotalRows == 61, $"期望 61 实际 {prev.TotalRows}");
                Check("预览·列名", prev.Headers[1] == "城市", string.Join("|", prev.Headers));
                Check("预览·首行数据", prev.Rows[0][0] == "A-0001", string.Join("|", prev.Rows[0]));
                // Truncated must be set because only 20 of the available rows were returned.
                Check("预览·截断标记", prev.Truncated);
            }

            // ---------- 按工作表名合并 ----------
            string outB = Path.Combine(root, "out9");
            // Grouping by sheet name makes one output sheet per distinct visible name, so A's
            // sales rows and B's sales rows stack on one sheet and the summary stays separate.
            var rB = MergeEngine.Run(new MergeOptions
            {
                Mode = MergeMode.BySheetName,
                Sources = [infoA, infoB],
                OutputDir = outB,
                CreateSubfolder = false,
                OutputFileName = "同名表合并",
                FirstRowIsHeader = true,
                SkipRepeatedHeader = true,
            }, noProgress, CancellationToken.None);
            // A 与 B 都有"销售数据"；A 的"汇总" B 没有 → 一个文件、每个表名一张表
            Check("同名表·文件数", rB.Files.Count == 1, $"期望 1 实际 {rB.Files.Count}");
            // The total matches the single-sheet merge: 60 + 40 sales rows plus 5 summary rows.
            Check("同名表·数据行合计", rB.TotalRows == 105, $"期望 105 实际 {rB.TotalRows}");
            using (var wbOut = new XLWorkbook(rB.Files[0].FullPath))
            {
                var names = wbOut.Worksheets.Select(w => w.Name).ToList();
                Check("同名表·保留原表名", names.Count == 2 && names.Contains("销售数据") && names.Contains("汇总"),
                    string.Join("|", names));
                Check("同名表·隐藏表未并入", !names.Contains("隐藏表"), string.Join("|", names));
                var ws = wbOut.Worksheets.First(w => w.Name == "销售数据");
                bool h = ws.Cell(1, 1).GetString() == "订单号" && ws.Cell(1, 5).GetString() == "备注";
                bool first = ws.Cell(2, 1).GetString() == "A-0001";
                // A's 60 rows fill 2 to 61, and the repeated header from B is skipped, so B starts
                // directly at 62.
                bool seg2 = ws.Cell(62, 1).GetString() == "B-0001";
                // 1 header + 60 + 40 gives a last row of 101.
                bool last = ws.LastRowUsed().RowNumber() == 101;
                Check("同名表·表头只保留一次", h && first, "A1=" + ws.Cell(1, 1).GetString() + " A2=" + ws.Cell(2, 1).GetString());
                Check("同名表·纵向接续", seg2, "A62=" + ws.Cell(62, 1).GetString());
                Check("同名表·末行位置", last, $"末行={ws.LastRowUsed()?.RowNumber()}");
                var sum = wbOut.Worksheets.First(w => w.Name == "汇总");
                // A 的汇总：1 表头 + 5 行；B 没有"汇总" → 仅 A 的数据
                Check("同名表·各组独立表头", sum.Cell(1, 1).GetString() == "指标" && sum.LastRowUsed().RowNumber() == 6,
                    $"A1={sum.Cell(1, 1).GetString()} 末行={sum.LastRowUsed()?.RowNumber()}");
            }

            // 同名表 + 附带来源列
            string outC = Path.Combine(root, "out10");
            // Here the source columns are placed per group, after each group's own last column,
            // and not at a fixed position.
            var rC = MergeEngine.Run(new MergeOptions
            {
                Mode = MergeMode.BySheetName,
                Sources = [infoA, infoB],
                OutputDir = outC,
                CreateSubfolder = false,
                OutputFileName = "同名表带来源",
                FirstRowIsHeader = true,
                AddSourceColumns = true,
            }, noProgress, CancellationToken.None);
            using (var wbOut = new XLWorkbook(rC.Files[0].FullPath))
            {
                var ws = wbOut.Worksheets.First(w => w.Name == "销售数据");
                bool h = ws.Cell(1, 6).GetString() == "来源文件" && ws.Cell(1, 7).GetString() == "来源工作表";
                // Column 5 must still hold A's note value. This shows the source file name went
                // into column 6 and did not overwrite it.
                bool d = ws.Cell(2, 5).GetString() == "普通" && ws.Cell(2, 6).GetString() == "样例A.xlsx" && ws.Cell(2, 7).GetString() == "销售数据";
                bool seg = ws.Cell(62, 6).GetString() == "样例B.xlsx";
                Check("同名表·来源列", h && d && seg, "F1=" + ws.Cell(1, 6).GetString() + " E2=" + ws.Cell(2, 5).GetString() + " G62=" + ws.Cell(62, 7).GetString());
                // 汇总表只有两列，来源列接在第 3 列，不覆盖原有数据。
                var sum = wbOut.Worksheets.First(w => w.Name == "汇总");
                // The summary has two columns, so its source-file column is column 3.
                bool tableKeptData = sum.Cell(2, 3).GetString() == "样例A.xlsx";
                Check("同名表·窄表来源列不压数据", tableKeptData, "C2=" + sum.Cell(2, 3).GetString());
            }

            // ---------- 功能页：统一侧栏 ----------
            var savedRecent = AppSettings.Current.RecentFiles.ToList();
            // The feature-page checks go through the real settings object, so the recent-file list
            // and last folder are copied here and restored in the finally block.
            var savedDir = AppSettings.Current.LastSourceDir;
            try
            {
                // Accessing Handle creates the window and its controls without showing them. The
                // form is disposed when the try block ends.
                using var appForm = new Forms.MainForm();
                _ = appForm.Handle;   // 强制创建句柄（不展示窗口）

                // 每个功能一个独立实例；同一类型不会被 new 出两份。
                var pages = new List<Forms.Pages.WorkspacePage>();
                // Switching to each of the three pages and reading Work collects the page instance
                // that is current after each switch.
                for (int i = 0; i < 3; i++)
                {
                    appForm.SwitchPage(i);
                    pages.Add(appForm.Work);
                }
                // Both distinct instances and distinct modes are required, so sharing one page or
                // reusing a mode would fail.
                Check("功能页·三个功能各一个独立实例",
                    pages.Distinct().Count() == 3 && pages.Select(p => p.Mode).Distinct().Count() == 3,
                    string.Join("|", pages.Select(p => p.Mode.ToString())));

                // 拖放/添加文件只进当前功能；其余功能的清单保持为空。
                var addTask = pages[0].AddSourcesAsync([fileA]);
                // Task continuations queued to this UI thread run only while messages are pumped,
                // so the loop pumps and sleeps in 10 ms steps until the add finishes. After 400
                // rounds it gives up, and the count checks then report the failure.
                for (int i = 0; i < 400 && !addTask.IsCompleted; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Check("功能页·第一个功能收到文件", pages[0].SourceCount == 1, $"实际 {pages[0].SourceCount}");
                Check("功能页·其余功能不继承文件",
                    pages.Skip(1).All(p => p.SourceCount == 0),
                    string.Join(",", pages.Select(p => p.SourceCount)));

                // 切回去再切过来，清单不丢（功能页只切换显示，不重建）。
                appForm.SwitchPage(1);
                // Switching away and back returns page 0's instance, which must still hold the
                // file it received.
                appForm.SwitchPage(0);
                Check("功能页·切回后清单保留", appForm.Work.SourceCount == 1, $"实际 {appForm.Work.SourceCount}");
            }
            finally
            {
                // 清掉会话内留下的最近记录，别污染用户自己的历史
                AppSettings.Current.LastSourceDir = savedDir;
                // The list is cleared and refilled rather than replaced, so the object that
                // AppSettings holds stays the same. A failed save is ignored so it cannot count as
                // a test failure.
                AppSettings.Current.RecentFiles.Clear();
                AppSettings.Current.RecentFiles.AddRange(savedRecent);
                try { AppSettings.Current.Save(); } catch { }
            }

            // ---------- 命中：标题栏保护区 + 边缘缩放 ----------
            Check("命中·主窗体声明了标题栏保护区", typeof(IChromeForm).IsAssignableFrom(typeof(Forms.MainForm)));
            // 命中测试只读几何字段，不必 Show()
            using (var probe = new ProbeForm())
            {
                // EdgeHit takes a screen point, so client coordinates are converted first. A null
                // result means no resize edge and is reported as the client code.
                int Hit(int cx, int cy)
                {
                    var p = probe.PointToScreen(new System.Drawing.Point(cx, cy));
                    return WindowChrome.EdgeHit(probe, p) ?? HtClient;
                }
                // PointToScreen and ClientSize need a created handle, so the handle is forced
                // here.
                _ = probe.Handle;
                int w = probe.ClientSize.Width, h = probe.ClientSize.Height;
                // With the probe's caption height of 58, this is y = 29, the vertical middle of
                // the title bar.
                int capMid = probe.CaptionHeight / 2;
                // The probe asks for 1200 x 800, and this confirms the window actually received a
                // usable size before any edge is tested.
                Check("命中·探针窗口尺寸正常", w >= 600 && h >= 400, $"{probe.ClientSize.Width}x{probe.ClientSize.Height}");

                // 标题栏整条是保护区
                Check("命中·标题栏顶部中央不可拉伸", Hit(w / 2, 0) == HtClient, $"得到 {Hit(w / 2, 0)}");
                // The top-left corner lies inside the title bar, so it must not resize even though
                // it is on the left edge.
                Check("命中·标题栏左上角不可拉伸", Hit(0, 0) == HtClient, $"得到 {Hit(0, 0)}");
                Check("命中·标题栏右上角不可拉伸", Hit(w - 1, 0) == HtClient, $"得到 {Hit(w - 1, 0)}");
                Check("命中·标题栏左端不可拉伸", Hit(0, capMid) == HtClient, $"得到 {Hit(0, capMid)}");
                Check("命中·标题栏右端(按钮区)不可拉伸", Hit(w - 1, capMid) == HtClient, $"得到 {Hit(w - 1, capMid)}");
                // 57 is the last pixel row of the 58-pixel caption, so the protected zone must
                // cover the caption's full height.
                Check("命中·标题栏下沿整条不可拉伸", Hit(w / 2, probe.CaptionHeight - 1) == HtClient);
                // 内容区不触发缩放
                Check("命中·内容区不触发缩放", Hit(w / 2, h / 2) == HtClient);
                // 左、右、下边缘与两个下角可缩放
                Check("命中·左边缘可缩放", Hit(0, h / 2) == HtLeft, $"得到 {Hit(0, h / 2)}");
                // w - 1 and h - 1 are the last pixel column and row inside the client area.
                Check("命中·右边缘可缩放", Hit(w - 1, h / 2) == HtRight, $"得到 {Hit(w - 1, h / 2)}");
                Check("命中·下边缘可缩放", Hit(w / 2, h - 1) == HtBottom, $"得到 {Hit(w / 2, h - 1)}");
                Check("命中·左下角可缩放", Hit(0, h - 1) == HtBottomLeft);
                Check("命中·右下角可缩放", Hit(w - 1, h - 1) == HtBottomRight);
                // 最大化时不缩放
                probe.WindowState = FormWindowState.Maximized;
                // w and h were captured in normal state and are reused on purpose. Whatever the
                // new size, a maximized window must report no resize edge.
                Check("命中·最大化时不缩放", Hit(w / 2, h - 1) == HtClient);
                // The state is restored before the probe is disposed.
                probe.WindowState = FormWindowState.Normal;
            }

            // ---------- 统计：机器码稳定性 ----------
            string m1 = InstallReport.MachineCode();
            // Two calls must give the same code, so the value has to be derived deterministically,
            // not randomly per call.
            string m2 = InstallReport.MachineCode();
            Check("统计·机器码稳定且为 32 位", m1.Length == 32 && m1 == m2, m1);
            // Every character must be lowercase hex. Uppercase digits or separators fail this
            // check.
            Check("统计·机器码为小写十六进制", m1.All(c => "0123456789abcdef".IndexOf(c) >= 0), m1);
            Check("统计·状态文件名固定", Path.GetFileName(InstallReport.StatePath) == "install-report.json", InstallReport.StatePath);

            // ---------- 统计：状态文件读写与判定 ----------
            string stateDir = Path.Combine(root, "state");
            // The state round-trip uses a path inside the sample folder, so the real state file at
            // InstallReport.StatePath is never touched.
            Directory.CreateDirectory(stateDir);
            string statePath = Path.Combine(stateDir, "install-report.json");

            // 找不到文件 → 生成新实例，默认未上报
            var st = InstallReportState.Load(statePath);
            // The file does not exist yet, so Load must create a fresh state with a generated id.
            // The id is checked only for its 36-character length.
            Check("统计·新状态自动生成 InstallId", st.InstallId.Length == 36, st.InstallId);
            Check("统计·新状态默认未上报", !st.Reported && st.Attempts == 0);

            // 往返
            st.TouchMachine(m1);
            // Every persisted field is set so the reload can compare each one, including the
            // InstallId generated on first load.
            st.Reported = true;
            st.ReportedVersion = "1.1.0";
            st.Attempts = 2;
            st.Save(statePath);
            // Reloading from disk proves the values were written and read back, not just kept in
            // memory.
            var st2 = InstallReportState.Load(statePath);
            Check("统计·状态可往返", st2.Reported && st2.ReportedVersion == "1.1.0"
                && st2.MachineCode == m1 && st2.Attempts == 2 && st2.InstallId == st.InstallId);

            // 判定：同机器 + 同版本 → 不重发；换机器或换版本 → 重发
            Check("统计·同机器同版本判定为已上报", st2.Matches(m1, "1.1.0"));
            // Matches requires both the machine code and the version to be equal. A newer version
            // alone must trigger a new report.
            Check("统计·版本升级后需重新上报", !st2.Matches(m1, "1.2.0"));
            Check("统计·换机器后需重新上报", !st2.Matches("00000000000000000000000000000000", "1.1.0"));

            // 再次落盘覆盖
            st2.Attempts = 3;
            // Saving a second time to the same path must overwrite the file. A reload then returns
            // the new attempt count of 3.
            st2.Save(statePath);
            Check("统计·状态可覆盖保存", InstallReportState.Load(statePath).Attempts == 3);

            // ---------- 统计：响应判定 ----------
            Check("统计·2xx + ok:true 视为成功", InstallReport.IsOkResponse(200, "{\"ok\":true}"));
            // A 2xx status counts as success with a JSON ok:true body, a plain ok body, or an
            // empty body.
            Check("统计·2xx + 纯文本 ok 视为成功", InstallReport.IsOkResponse(200, "ok"));
            Check("统计·2xx + 空响应体视为成功", InstallReport.IsOkResponse(204, ""));
            // A 2xx status alone is not enough: an explicit ok:false or a body of another shape is
            // not confirmed.
            Check("统计·ok:false 视为未确认", !InstallReport.IsOkResponse(200, "{\"ok\":false}"));
            // A non-2xx status fails even when the body says ok:true.
            Check("统计·5xx 视为失败", !InstallReport.IsOkResponse(500, "{\"ok\":true}"));
            Check("统计·401 视为失败", !InstallReport.IsOkResponse(401, ""));
            Check("统计·非约定结构视为未确认", !InstallReport.IsOkResponse(200, "{\"received\":1}"));

            // ---------- 版本门控 ----------
            Check("版本·低于最低允许版本需升级", VersionGate.NeedsUpgrade("1.1.0", "1.1.1"));
            // The first argument is the current version and the second is the minimum. Only a
            // current version strictly lower than the minimum needs an upgrade.
            Check("版本·等于最低允许版本放行", !VersionGate.NeedsUpgrade("1.1.0", "1.1.0"));
            Check("版本·高于最低允许版本放行", !VersionGate.NeedsUpgrade("1.2.0", "1.1.0"));
            // 不按字典序："1.0.9" < "1.0.10" 是错的，得按数值段比
            Check("版本·按数值比较 1.0.9 < 1.0.10", VersionGate.NeedsUpgrade("1.0.9", "1.0.10"));
            // A leading v on the current version is ignored, so it compares as 1.1.0 and needs an
            // upgrade.
            Check("版本·容忍 v 前缀", VersionGate.NeedsUpgrade("v1.1.0", "1.1.1"));
            // The -beta suffix is dropped, so 1.1.1-beta compares equal to 1.1.1 and passes.
            Check("版本·容忍 -beta 后缀", !VersionGate.NeedsUpgrade("1.1.1-beta", "1.1.1"));
            Check("版本·缺段按 0 补齐", !VersionGate.NeedsUpgrade("1.1", "1.1.0"));
            // An empty or unparsable minimum version always allows the current version, so bad
            // server data cannot block users.
            Check("版本·最低版本为空一律放行", !VersionGate.NeedsUpgrade("1.1.0", ""));
            Check("版本·最低版本是乱码一律放行", !VersionGate.NeedsUpgrade("1.1.0", "abc"));
            // TryParseVersion yields the numeric parts as an array: "1.2.3" gives three elements,
            // the first 1 and the last 3.
            Check("版本·解析 1.2.3", VersionGate.TryParseVersion("1.2.3", out var v) && v.Length == 3 && v[0] == 1 && v[2] == 3);
            Check("版本·解析失败返回 false", !VersionGate.TryParseVersion("x", out _));

            // 校验响应判定始终按"check"接口约定
            string upgradeJson = "{\"ok\":true,\"action\":\"upgrade\",\"min_version\":\"1.1.1\",\"download_url\":\"https://a/b\"}";
            // A check reply with ok:true is parsed into action, minimum version and download
            // address. All three are compared with the values in the JSON text.
            Check("版本·解析后端响应（需升级）",
                VersionGate.TryParseCheck(upgradeJson, out var ci, out _)
                && ci.Action == "upgrade" && ci.MinVersion == "1.1.1" && ci.DownloadUrl == "https://a/b");
            Check("版本·后端 ok 不为 true 时拒绝", !VersionGate.TryParseCheck("{\"ok\":false}", out _, out _));
            // 非 JSON / 结构不对 → 拒绝（调用点据此按"放行"处理）
            Check("版本·非 JSON 响应拒绝（按放行处理）", !VersionGate.TryParseCheck("<html>502</html>", out _, out _));
            // A valid JSON array is still rejected because the reply must be an object with the
            // expected fields.
            Check("版本·JSON 数组响应拒绝", !VersionGate.TryParseCheck("[1,2]", out _, out _));

            // check 地址：优先显式配置，否则由上报地址推导
            Check("版本·由上报地址推导出校验地址", VersionGate.ResolveCheckEndpoint(
                new InstallReport.Config { Endpoint = "https://x/api/v1/install" }) == "https://x/api/v1/check");
            Check("版本·显式 checkEndpoint 优先", VersionGate.ResolveCheckEndpoint(
                new InstallReport.Config { Endpoint = "https://x/api/v1/install",
                                           CheckEndpoint = "https://y/api/v1/check" }) == "https://y/api/v1/check");
            // An endpoint whose last segment is not install cannot be converted, so an empty
            // string is returned and version checking is skipped.
            Check("版本·推导不出就不校验", VersionGate.ResolveCheckEndpoint(
                new InstallReport.Config { Endpoint = "https://x/api/v1/report" }) == "");
        }
        catch (Exception ex)
        {
            // An unexpected exception skips every remaining check. It is counted as one failure
            // and logged with its type, message and stack trace.
            fail++;
            string failLine = "[FAIL] 异常：" + ex.GetType().Name + ": " + ex.Message;
            log.Add(failLine);
            Console.WriteLine(failLine);
            log.Add(ex.StackTrace ?? "");
        }

        // The summary goes both to the console and as the last line of the log file.
        string summary = $"---------- 自检结果：{pass} 通过 / {fail} 失败 ----------";
        log.Add(summary);
        Console.WriteLine(summary);
        // The log is written into the sample folder. Write errors are ignored so they cannot
        // change the result.
        try { File.WriteAllText(Path.Combine(root, "selftest.log"), string.Join(Environment.NewLine, log), Encoding.UTF8); }
        catch { }

        // Any failure, whether a failed check or an exception, gives exit code 1.
        Environment.ExitCode = fail == 0 ? 0 : 1;
        LastExitCode = Environment.ExitCode;

        // A local function, so every check shares the counters and log of this run. The detail
        // text is shown only to explain a result and never affects pass or fail.
        void Check(string name, bool ok, string detail = "")
        {
            // TrimEnd removes the trailing space left when detail is empty.
            string line = ((ok ? "[PASS]" : "[FAIL]") + " " + name + " " + detail).TrimEnd();
            if (ok) pass++; else fail++;
            log.Add(line);
            Console.WriteLine(line);
        }
    }

    /// <summary>只读几何的探针窗体，供命中测试（EdgeHit）使用。</summary>
    private sealed class ProbeForm : Form, IChromeForm
    {
        /// <summary>
        /// A fixed 58-pixel caption, from which the title-bar hit checks derive their y
        /// coordinates.
        /// </summary>
        public int CaptionHeight => 58;

        /// <summary>
        /// A borderless window placed at the screen origin with a 1200 x 800 client area gives
        /// predictable geometry for the hit points.
        /// </summary>
        public ProbeForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Location = new System.Drawing.Point(0, 0);
            ClientSize = new System.Drawing.Size(1200, 800);
        }
    }
}
