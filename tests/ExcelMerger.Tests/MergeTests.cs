/*
 * Tests ExcelService and MergeEngine against small files written to a fresh folder by the Files
 * helper. Merge feeds the same workbook and CSV pair to each of the three modes. Separate tests
 * cover CSV parsing, sheet-name cleaning and suffixing, the message for an unreadable file, and
 * preview cutting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ClosedXML.Excel;
using ExcelMerger.Core;
using Xunit;

namespace ExcelMerger.Tests;

public class MergeTests
{
    /// <summary>
    /// A workbook (3 rows in 数据, a hidden sheet, an empty sheet) and 数据.csv (2 rows), so the CSV's
    /// sheet shares its name with the workbook's.
    /// </summary>
    private static MergeReport Merge(MergeMode mode, out string dir)
    {
        dir = Files.NewDir();
        string book = Files.Workbook(dir, "甲.xlsx", "A", 3);
        string csv = Files.Text(dir, "数据.csv", "编号,数量\r\nC-1,\"1,5\"\r\nC-2,2\r\n");
        // The synchronous Run is given no progress sink and a token that never cancels.
        return MergeEngine.Run(new MergeOptions
        {
            Mode = mode,
            Sources = new List<SourceFile> { ExcelService.Probe(book), ExcelService.Probe(csv) },
            OutputDir = Path.Combine(dir, "out"),
            OutputFileName = "结果",
        }, null, CancellationToken.None);
    }

    [Fact]
    public void OneSheetStacksWorkbookAndCsvUnderOneHeader()
    {
        MergeReport r = Merge(MergeMode.ToOneSheet, out _);
        // 3 workbook rows plus 2 CSV rows make 5; the hidden sheet is counted once as skipped.
        Assert.Equal(5, r.TotalRows);
        Assert.Equal(1, r.SkippedHiddenSheets);
        using (var wb = new XLWorkbook(r.Files.Single().FullPath))
        {
            var ws = wb.Worksheets.Single();
            Assert.Equal("编号", ws.Cell(1, 1).GetString());
            Assert.Equal("A-3", ws.Cell(4, 1).GetString());
            Assert.Equal("C-1", ws.Cell(5, 1).GetString());
            // "1,5" stays one text cell, since the quotes keep the comma inside the field and a
            // comma does not parse under NumberStyles.Float.
            Assert.Equal("1,5", ws.Cell(5, 2).GetString());
            // One header row plus 5 data rows puts the last used row at 6.
            Assert.Equal(6, ws.LastRowUsed().RowNumber());
        }
    }

    [Fact]
    public void OneWorkbookKeepsEachVisibleSheetAndSuffixesTheClash()
    {
        MergeReport r = Merge(MergeMode.ToOneWorkbook, out string dir);
        Assert.Equal(Path.Combine(dir, "out", "结果", "结果.xlsx"), r.Files.Single().FullPath);
        using (var wb = new XLWorkbook(r.Files.Single().FullPath))
        {
            // The CSV's sheet is also named 数据, so it gets the _2 suffix; the hidden and empty
            // sheets are absent from the list.
            Assert.Equal(new[] { "数据", "数据_2" }, wb.Worksheets.Select(w => w.Name));
            // The copied CSV sheet keeps its own header in row 1, which puts C-2 in row 3.
            Assert.Equal("C-2", wb.Worksheet("数据_2").Cell(3, 1).GetString());
        }
    }

    [Fact]
    public void SameNameSheetsOfWorkbookAndCsvBecomeOne()
    {
        MergeReport r = Merge(MergeMode.BySheetName, out _);
        using (var wb = new XLWorkbook(r.Files.Single().FullPath))
        {
            var ws = wb.Worksheets.Single();
            Assert.Equal("数据", ws.Name);
            // Both sheets named 数据 become one: a header plus 3 + 2 rows ends at row 6.
            Assert.Equal(6, ws.LastRowUsed().RowNumber());
            Assert.Equal("C-2", ws.Cell(6, 1).GetString());
        }
    }

    [Fact]
    public void CsvReadsQuotesBreaksAndBomAndKeepsCodesAsText()
    {
        // The input covers a byte order mark, mixed \r\n and \n line ends, a quoted comma, doubled
        // quotes, a quoted line break and an empty last field.
        string csv = Files.Text(Files.NewDir(), "q.csv", "\uFEFF名称,代码,数\r\n\"a,b\",007,12.5\n\"say \"\"hi\"\"\",\"x\r\ny\",\n");
        using (var wb = ExcelService.Open(csv))
        {
            var ws = wb.Worksheets.Single();
            Assert.Equal("q", ws.Name);
            Assert.Equal("名称", ws.Cell(1, 1).GetString());
            Assert.Equal("a,b", ws.Cell(2, 1).GetString());
            // "007" parses to 7, which prints as "7", so it is kept as text; "12.5" prints back
            // unchanged and is stored as a number.
            Assert.Equal("007", ws.Cell(2, 2).GetString());
            Assert.Equal(12.5, ws.Cell(2, 3).GetDouble());
            Assert.Equal("say \"hi\"", ws.Cell(3, 1).GetString());
            Assert.Equal("x\r\ny", ws.Cell(3, 2).GetString());
            // The trailing \n adds no fourth row, and the empty last field writes no cell.
            Assert.Equal(3, ws.LastRowUsed().RowNumber());
        }
    }

    [Fact]
    public void SheetNamesAreCleanedCutAndSuffixedWithin31()
    {
        string longName = new string('表', 40);
        using (var wb = new XLWorkbook())
        {
            wb.AddWorksheet(new string('表', 31));
            var used = new HashSet<string> { "A_B" };
            string second = ExcelService.UniqueSheetName(wb, used, longName);
            // The 40-character name is cut to 31 and clashes with the existing sheet, so 29
            // characters plus "_2" keeps it at 31.
            Assert.Equal(new string('表', 29) + "_2", second);
            // "a/b" becomes "a_b", which clashes with "A_B" in used when compared
            // case-insensitively, giving "a_b_2".
            Assert.Equal("a_b_2", ExcelService.UniqueSheetName(wb, used, "a/b"));
            // Trimming the apostrophes leaves an empty name, which falls back to "Sheet".
            Assert.Equal("Sheet", ExcelService.SanitizeSheetName("''", 31));
        }
    }

    [Fact]
    public void UnreadableFileNamesItself()
    {
        string broken = Files.Text(Files.NewDir(), "坏文件.xlsx", "not a zip");
        var ex = Assert.ThrowsAny<System.Exception>(() => ExcelService.Probe(broken));
        // Open rethrows the read failure with the file name in its message.
        Assert.Contains("坏文件.xlsx", ex.Message);
    }

    [Fact]
    public void PreviewCutsColumnsAndFlagsOnlyRealCuts()
    {
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("s");
            for (int c = 1; c <= 4; c++) { ws.Cell(1, c).Value = "h" + c; ws.Cell(2, c).Value = c; }
            PreviewTable cut = ExcelService.LoadPreview(ws, 10, 3);
            Assert.Equal(new[] { "h1", "h2", "h3" }, cut.Headers);
            Assert.Equal(3, cut.Rows.Single().Length);
            // Rows fit within 10, but 4 columns exceed the limit of 3, so Truncated is set.
            Assert.True(cut.Truncated);
            PreviewTable whole = ExcelService.LoadPreview(ws, 1, 4);
            Assert.Equal(2, whole.TotalRows);
            // With 2 rows, 1 data row does not exceed maxRows 1 and 4 columns do not exceed 4, so
            // nothing is flagged.
            Assert.False(whole.Truncated);
        }
    }
}
