/*
 * Works out the app version once from assembly metadata and holds user settings as one shared
 * AppSettings instance, saved as indented JSON under the local application data folder. Load
 * replaces Current from disk, or resets it to defaults when reading or parsing fails, and then
 * fills in a blank output folder and file name. Save writes an instance back and ignores any write
 * failure. PushRecent keeps a most-recent-first path list capped at 12.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExcelMerger.App;

public static class AppInfo
{
    public const string Name = "ExcelMerger";

    private static string Resolve()
    {
        try
        {
            var asm = typeof(AppInfo).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Only the part before the first '+' is kept, so "1.2.3+abc" becomes "1.2.3".
            if (!string.IsNullOrWhiteSpace(info)) return info.Split('+')[0].Trim();

            // ToString(3) keeps major.minor.build; a missing version or any exception falls back
            // to the fixed string.
            return asm.GetName().Version?.ToString(3) ?? "1.1.0";
        }
        catch
        {
            return "1.1.0";
        }
    }

    /// <summary>应用版本号。</summary>
    public static string Version { get; } = Resolve();
}

public sealed class AppSettings
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Holds defaults until Load replaces it; JsonIgnore keeps this static out of the saved file.
    /// </summary>
    [JsonIgnore] public static AppSettings Current { get; private set; } = new();

    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExcelMerger");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static void Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOpts);
                // A JSON literal null deserializes to null, and in that case the current instance
                // is kept.
                if (loaded != null) Current = loaded;
            }
        }
        catch
        {
            Current = new AppSettings();
        }

        // These fill-ins run after both the success and the failure path, so a blank value from
        // the file or from the defaults gets a folder under Documents.
        if (string.IsNullOrWhiteSpace(Current.DefaultOutputDir))
            Current.DefaultOutputDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ExcelMerger 输出");
        if (string.IsNullOrWhiteSpace(Current.OutputFileName)) Current.OutputFileName = "合并结果";
    }

    public void Save()
    {
        try
        {
            // The folder must exist before the first write; calling this when it already exists
            // does nothing.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch
        {
            /* 持久化失败不影响主流程 */
        }
    }

    public void PushRecent(string path)
    {
        // Matching entries are removed case-insensitively first, so the path appears once and
        // moves to the front. With 12 entries and a new path, the list grows to 13 and the last
        // entry is dropped.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > 12) RecentFiles.RemoveRange(12, RecentFiles.Count - 12);
    }

    public string DefaultOutputDir { get; set; } = "";
    public string LastSourceDir { get; set; } = "";
    public bool OpenOutputAfterFinish { get; set; } = true;
    public bool CreateSubfolder { get; set; } = true;
    public string OutputFileName { get; set; } = "合并结果";
    public bool FirstRowIsHeader { get; set; } = true;
    public bool SkipRepeatedHeader { get; set; } = true;
    public bool KeepFormatting { get; set; } = true;
    public bool AddSourceColumns { get; set; }
    public bool PrefixSheetNameWithFile { get; set; }
    public List<string> RecentFiles { get; set; } = new();
}
