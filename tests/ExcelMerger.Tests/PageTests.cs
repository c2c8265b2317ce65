/*
 * These tests drive the main window the way a user would. Each test starts from a fresh temporary
 * folder, and OnFirstPage points the shared AppSettings.Current output at that folder before
 * building MainForm and running the test body inside Ui.Run. Work is started with simulated F5 and
 * Escape key presses, and Ui.Pump lets awaited steps finish on the UI thread. The results are
 * checked through the page's LogView entries, the Toast controls and the merged file on disk.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using ExcelMerger.App;
using ExcelMerger.Controls;
using ExcelMerger.Forms;
using ExcelMerger.Forms.Pages;
using Xunit;

namespace ExcelMerger.Tests;

public class PageTests
{
    /// <summary>Opens the main window on the first page with the output going to a fresh folder.</summary>
    private static void OnFirstPage(string outDir, System.Action<MainForm, WorkspacePage, LogView> body)
    {
        Ui.Run(() =>
        {
            // These settings are written before MainForm is constructed, so the output file is
            // expected directly at outDir/页面结果.xlsx with no subfolder.
            AppSettings s = AppSettings.Current;
            s.DefaultOutputDir = outDir;
            s.OutputFileName = "页面结果";
            s.CreateSubfolder = false;
            s.OpenOutputAfterFinish = false;
            using (var form = new MainForm())
            {
                // Reading Handle creates the window handle without showing the form, so the
                // controls exist and can take input.
                _ = form.Handle;
                WorkspacePage page = form.Work;
                // Single throws unless the page holds exactly one LogView.
                body(form, page, Ui.Find<LogView>(page).Single());
            }
        });
    }

    [Fact]
    public void AddedFilesMergeToTheOutputFolderOnF5()
    {
        string dir = Files.NewDir(), outDir = Path.Combine(dir, "out");
        string a = Files.Workbook(dir, "a.xlsx", "A", 2), b = Files.Workbook(dir, "b.xlsx", "B", 3);
        string broken = Files.Text(dir, "broken.xlsx", "not a zip");
        OnFirstPage(outDir, (form, page, log) =>
        {
            // The duplicate a and the non-workbook file are expected to be dropped, leaving 2
            // sources, and the bad file is logged as an error.
            Ui.Wait(page.AddSourcesAsync(new[] { a, broken, b, a }));
            Assert.Equal(2, page.SourceCount);
            Assert.Contains(log.Entries, e => e.Level == LogLevel.Error && e.Message.Contains("broken.xlsx"));
            // The two newest recent files are a and b, in either order.
            Assert.Equal(new[] { a, b }, AppSettings.Current.RecentFiles.Take(2).OrderBy(p => p));
            Assert.Equal(dir, AppSettings.Current.LastSourceDir);

            // IsRunning is checked right after the key handler returns, so the merge must still be
            // in progress at that point.
            Ui.Key(form, Keys.F5);
            Assert.True(page.IsRunning);
            Ui.Pump(() => !page.IsRunning);
            Assert.Contains(log.Entries, e => e.Level == LogLevel.Step && e.Message.StartsWith("开始合并 2 个文件"));
            // The header comes once, followed by A-1, A-2, B-1, B-2 and B-3, so B-3 lands on row
            // 6; the hidden and empty sheets add no extra worksheet.
            using (var wb = new XLWorkbook(Path.Combine(outDir, "页面结果.xlsx")))
                Assert.Equal("B-3", wb.Worksheets.Single().Cell(6, 1).GetString());
            Assert.Contains(log.Entries, e => e.Level == LogLevel.Success && e.Message.Contains("页面结果.xlsx"));
            Assert.Single(Ui.Find<Toast>(form));
        });
    }

    [Fact]
    public void StartWithNoFilesWarnsAndWritesNothing()
    {
        string outDir = Path.Combine(Files.NewDir(), "out");
        OnFirstPage(outDir, (form, page, log) =>
        {
            // On the About page no merge page is in view, so F5 must reach none of them.
            form.SwitchPage(3);
            // Page 3 is the About page, and F5 there must neither start a merge nor show a toast.
            Ui.Key(form, Keys.F5);
            Assert.Empty(Ui.Find<Toast>(form));
            form.SwitchPage(0);

            Ui.Key(form, Keys.F5);
            Assert.False(page.IsRunning);
            // With no sources, the only log entry is a single warning.
            Assert.Equal(LogLevel.Warning, log.Entries.Single().Level);
            Assert.Single(Ui.Find<Toast>(form));
            Assert.False(Directory.Exists(outDir));
        });
    }

    [Fact]
    public void EscCancelsARunningMerge()
    {
        string dir = Files.NewDir(), outDir = Path.Combine(dir, "out");
        // 2000 rows keep the merge running long enough for the Escape that follows immediately.
        string a = Files.Workbook(dir, "a.xlsx", "A", 2000);
        OnFirstPage(outDir, (form, page, log) =>
        {
            Ui.Wait(page.AddSourcesAsync(new[] { a }));
            Ui.Key(form, Keys.F5);
            Ui.Key(form, Keys.Escape);
            Ui.Pump(() => !page.IsRunning);
            Assert.Contains(log.Entries, e => e.Level == LogLevel.Warning && e.Message == "合并已取消");
            // A cancelled merge leaves no output file behind.
            Assert.False(File.Exists(Path.Combine(outDir, "页面结果.xlsx")));
        });
    }
}
