/*
 * Defines log severity levels and an immutable, timestamped log entry pairing message and level.
 */
using System;

namespace ExcelMerger.Controls;

public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error,
    /// <summary>阶段性步骤（进度里程碑），加粗显示。</summary>
    Step
}

public sealed record LogEntry(DateTime Time, string Message, LogLevel Level);
