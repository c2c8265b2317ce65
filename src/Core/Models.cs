/*
 * Data types shared by the merge engine and the UI. They hold cached per-file sheet summaries, the
 * options chosen for a merge, and the report and progress records the merge produces. SourceFile
 * derives its usable-sheet count, row total and widest column count from its SheetInfo list. Only
 * visible, non-empty sheets count as usable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExcelMerger.Core
{
    /// <summary>三种合并方式，每种对应一个功能页。</summary>
    public enum MergeMode
    {
        /// <summary>所有工作表合并为一张工作表。</summary>
        ToOneSheet,
        /// <summary>所有工作表并入一个工作簿，各自保留为一张表。</summary>
        ToOneWorkbook,
        /// <summary>同名工作表合并为一张，每个表名一张。</summary>
        BySheetName
    }

    /// <summary>工作表摘要信息（用于添加文件时的快速分析）。</summary>
    public sealed class SheetInfo
    {
        public string Name { get; set; } = "";
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }
        /// <summary>
        /// A hidden sheet is never usable, and a visible sheet needs at least one row and one
        /// column to be usable.
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>是否为可合并的可见工作表。</summary>
        public bool Usable { get { return !Hidden && RowCount > 0 && ColumnCount > 0; } }
    }

    /// <summary>来源文件的一列信息。</summary>
    public sealed class ColumnInfo
    {
        public int Index { get; set; }
        public string Name { get; set; } = "";

        /// <summary>基于列序号（0 起）的 A、B、C … AA 形式。</summary>
        public string Letter { get { return IndexToLetter(Index); } }

        /// <summary>
        /// Converts a zero-based index to a column name in bijective base 26. Subtracting one after
        /// each division makes 25 give "Z" and 26 give "AA"; likewise 701 gives "ZZ" and 702 gives
        /// "AAA".
        /// </summary>
        public static string IndexToLetter(int index)
        {
            string s = string.Empty;
            int n = index;
            do { s = (char)('A' + n % 26) + s; n = n / 26 - 1; } while (n >= 0);
            return s;
        }
    }

    /// <summary>一个待合并的来源文件。</summary>
    public sealed class SourceFile
    {
        public string Path { get; set; } = "";
        public List<SheetInfo> Sheets { get; set; } = new List<SheetInfo>();
        public long SizeBytes { get; set; }
        public DateTime LastWrite { get; set; }

        /// <summary>
        /// An empty Path yields an empty name. The property named Path hides System.IO.Path, so the
        /// class is fully qualified.
        /// </summary>
        public string FileName { get { return Path.Length == 0 ? "" : System.IO.Path.GetFileName(Path); } }
        public string FileNameWithoutExtension { get { return Path.Length == 0 ? "" : System.IO.Path.GetFileNameWithoutExtension(Path); } }

        /// <summary>可合并的可见工作表。</summary>
        public IEnumerable<SheetInfo> UsableSheets { get { return Sheets.Where(s => s.Usable); } }
        public int UsableSheetCount { get { return Sheets.Count(s => s.Usable); } }
        public int HiddenSheetCount { get { return Sheets.Count(s => s.Hidden); } }

        /// <summary>所有可见工作表合计的数据行数。</summary>
        public int DataRows(bool firstRowIsHeader)
        {
            // With headers on, each usable sheet loses one row, never going below zero: sheets of
            // 10 and 1 rows give 9 + 0 = 9.
            return UsableSheets.Sum(s => Math.Max(0, s.RowCount - (firstRowIsHeader ? 1 : 0)));
        }

        /// <summary>
        /// This is 0 when no sheet is usable; the one-sheet merge raises its width to at least 1.
        /// </summary>
        public int MaxColumns
        {
            get
            {
                int c = 0;
                foreach (var s in UsableSheets) if (s.ColumnCount > c) c = s.ColumnCount;
                return c;
            }
        }
    }

    /// <summary>预览表格数据。</summary>
    public sealed class PreviewTable
    {
        public List<string[]> Rows { get; set; } = new List<string[]>();
        public string[] Headers { get; set; } = Array.Empty<string>();
        public int TotalRows { get; set; }
        public int TotalColumns { get; set; }
        public bool Truncated { get; set; }
    }

    /// <summary>合并选项。</summary>
    public sealed class MergeOptions
    {
        public List<SourceFile> Sources { get; set; } = new List<SourceFile>();
        /// <summary>
        /// Returns the paths of sources that currently exist, in list order.
        /// </summary>
        public List<string> Paths() { return Sources.Select(s => s.Path).Where(File.Exists).ToList(); }

        public string OutputDir { get; set; } = "";
        public string OutputFileName { get; set; } = "合并结果";
        public bool CreateSubfolder { get; set; } = true;

        /// <summary>
        /// The default value is ToOneSheet, the enum's first member.
        /// </summary>
        public MergeMode Mode { get; set; }
        public bool FirstRowIsHeader { get; set; } = true;
        /// <summary>
        /// This only matters when FirstRowIsHeader is true; it then drops the header row of every
        /// sheet after the first in a merged output sheet.
        /// </summary>
        public bool SkipRepeatedHeader { get; set; } = true;
        public bool AddSourceColumns { get; set; }
        public bool PrefixSheetNameWithFile { get; set; }
        public bool KeepFormatting { get; set; } = true;
        public bool OpenOutputAfterFinish { get; set; } = true;
    }

    /// <summary>单个合并结果文件。</summary>
    public sealed class MergeFileResult
    {
        public string FileName { get; set; } = "";
        public string FullPath { get; set; } = "";
        public int DataRows { get; set; }
        public int SheetCount { get; set; }
        public long SizeBytes { get; set; }
        public string Group { get; set; } = "";
    }

    /// <summary>一次合并的执行报告。</summary>
    public sealed class MergeReport
    {
        public List<MergeFileResult> Files { get; set; } = new List<MergeFileResult>();
        public string OutputDir { get; set; } = "";
        public int TotalRows { get; set; }
        public int SourceFileCount { get; set; }
        public int SourceSheetCount { get; set; }
        public int SkippedHiddenSheets { get; set; }
        public TimeSpan Elapsed { get; set; }
        /// <summary>
        /// MergeEngine.Run does not set this; a canceled merge ends with an
        /// OperationCanceledException instead of a report.
        /// </summary>
        public bool Canceled { get; set; }
    }

    /// <summary>后台任务上报的进度。</summary>
    public sealed class ProgressInfo
    {
        public int Percent { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// MergeEngine sets this only on the save report and the final 100 percent report.
        /// </summary>
        public bool IsStep { get; set; }
    }
}
