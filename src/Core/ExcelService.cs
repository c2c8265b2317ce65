using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace ExcelMerger.Core
{
    /// <summary>
    /// 读取来源文件（.xlsx / .xlsm / .xltx，以及读成单表工作簿的 .csv）、生成预览，
    /// 以及文件名、工作表名的清理与去重。
    /// </summary>
    public static class ExcelService
    {
        private static readonly char[] FileNameForbidden = "<>:\"/\\|?*".ToCharArray();
        private static readonly char[] SheetNameForbidden = "[]:*?/\\".ToCharArray();

        /// <summary>
        /// Reads the sheet summary of a file. Sheet names come from Open, so they are the names the
        /// merge later sees, which same-name merging depends on.
        /// </summary>
        public static SourceFile Probe(string path)
        {
            var file = new SourceFile();
            using (var wb = Open(path))
            {
                foreach (var ws in wb.Worksheets)
                {
                    file.Sheets.Add(new SheetInfo
                    {
                        Name = ws.Name,
                        RowCount = LastRow(ws),
                        ColumnCount = LastColumn(ws),
                        Hidden = ws.Visibility != XLWorksheetVisibility.Visible
                    });
                }
            }
            var info = new FileInfo(path);
            file.Path = info.FullName;
            file.SizeBytes = info.Length;
            file.LastWrite = info.LastWriteTime;
            return file;
        }

        /// <summary>
        /// Opens a workbook. Any failure is rethrown with the file's name, since the page logs only
        /// the message.
        /// </summary>
        public static XLWorkbook Open(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".csv" && ext != ".xlsx" && ext != ".xlsm" && ext != ".xltx")
                throw new NotSupportedException($"不支持的文件格式：{Path.GetFileName(path)}（请另存为 .xlsx 后再添加）");
            try
            {
                return ext == ".csv" ? ReadCsv(path) : new XLWorkbook(path);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException($"无法读取文件 {Path.GetFileName(path)}：{ex.Message}", ex);
            }
        }

        /// <summary>
        /// One sheet named after the file. A value that reads back unchanged as a number is stored
        /// as a number, so codes such as "007" stay text.
        /// </summary>
        private static XLWorkbook ReadCsv(string path)
        {
            // Encoding.UTF8 still honours a byte order mark, so files with and without one read alike.
            List<List<string>> rows = ParseCsv(File.ReadAllText(path, Encoding.UTF8));
            var wb = new XLWorkbook();
            var ws = wb.AddWorksheet(SanitizeSheetName(Path.GetFileNameWithoutExtension(path), 31));
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < rows[r].Count; c++)
                {
                    string text = rows[r][c];
                    if (text.Length == 0) continue;
                    double number;
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                        && number.ToString(CultureInfo.InvariantCulture) == text)
                        ws.Cell(r + 1, c + 1).Value = number;
                    else
                        ws.Cell(r + 1, c + 1).Value = text;
                }
            }
            return wb;
        }

        /// <summary>
        /// RFC 4180: fields in double quotes may hold commas, line breaks and doubled quotes. A
        /// trailing line break does not start another row.
        /// </summary>
        private static List<List<string>> ParseCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    if (ch != '"') field.Append(ch);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (ch == '\r' || ch == '\n')
                {
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString());
                    field.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else field.Append(ch);
            }
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Row 1 gives the headers and up to maxRows rows follow it. TotalRows counts the header
        /// row.
        /// </summary>
        public static PreviewTable LoadPreview(IXLWorksheet ws, int maxRows, int maxColumns)
        {
            int rows = LastRow(ws);
            int cols = LastColumn(ws);
            int shownCols = Math.Min(cols, maxColumns);
            var table = new PreviewTable
            {
                TotalRows = rows,
                TotalColumns = cols,
                Truncated = rows - 1 > maxRows || cols > maxColumns,
                Headers = RowText(ws, 1, shownCols)
            };
            for (int r = 2; r <= Math.Min(rows, maxRows + 1); r++) table.Rows.Add(RowText(ws, r, shownCols));
            return table;
        }

        private static string[] RowText(IXLWorksheet ws, int row, int cols)
        {
            var cells = new string[cols];
            for (int c = 1; c <= cols; c++) cells[c - 1] = ws.Cell(row, c).GetFormattedString();
            return cells;
        }

        private static int LastRow(IXLWorksheet ws) { return ws.LastRowUsed() != null ? ws.LastRowUsed().RowNumber() : 0; }

        private static int LastColumn(IXLWorksheet ws) { return ws.LastColumnUsed() != null ? ws.LastColumnUsed().ColumnNumber() : 0; }

        /// <summary>Characters that Windows forbids in file names become "_".</summary>
        public static string SanitizeFileName(string name, int maxLength)
        {
            var sb = new StringBuilder();
            foreach (char ch in name ?? "") sb.Append(ch < 32 || FileNameForbidden.Contains(ch) ? '_' : ch);
            string s = sb.ToString().Trim();
            return s.Length > maxLength ? s.Substring(0, maxLength).Trim() : s;
        }

        /// <summary>
        /// Excel rejects []:*?/\ in sheet names, an apostrophe at either end and an empty name.
        /// </summary>
        public static string SanitizeSheetName(string name, int maxLength)
        {
            var sb = new StringBuilder();
            foreach (char ch in name ?? "") sb.Append(SheetNameForbidden.Contains(ch) ? '_' : ch);
            string s = sb.ToString();
            if (s.Length > maxLength) s = s.Substring(0, maxLength);
            s = s.Trim().Trim('\'');
            return s.Length == 0 ? "Sheet" : s;
        }

        /// <summary>
        /// A valid sheet name that is neither in used nor in the workbook, compared case-insensitively
        /// as Excel does. Clashes get "_2", "_3"…, cutting the name so it stays within 31 characters.
        /// </summary>
        public static string UniqueSheetName(XLWorkbook wb, HashSet<string> used, string name)
        {
            string baseName = SanitizeSheetName(name, 31);
            string candidate = baseName;
            for (int i = 2; Taken(candidate); i++)
            {
                string suffix = "_" + i;
                candidate = baseName.Substring(0, Math.Min(baseName.Length, 31 - suffix.Length)) + suffix;
            }
            return candidate;

            bool Taken(string n)
            {
                return used.Any(u => string.Equals(u, n, StringComparison.OrdinalIgnoreCase))
                    || wb.Worksheets.Any(w => string.Equals(w.Name, n, StringComparison.OrdinalIgnoreCase));
            }
        }

        public static string HumanSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            string[] units = { "KB", "MB", "GB" };
            double value = bytes;
            int unit = -1;
            do { value /= 1024; unit++; } while (value >= 1024 && unit < units.Length - 1);
            return String.Format("{0:0.#} {1}", value, units[unit]);
        }
    }
}
