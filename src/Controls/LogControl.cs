using System;
using System.Windows.Forms;

namespace ExcelMerger.Controls;

public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error
}

/// <summary>
/// Positional record, so entries with equal time, message and level compare equal.
/// </summary>
public sealed record LogEntry(DateTime Time, string Message, LogLevel Level);
