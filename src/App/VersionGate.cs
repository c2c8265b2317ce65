using System;
using System.Text.Json;

namespace ExcelMerger.App;

/// <summary>
/// 启动时的版本门控：询问统计服务的 check 接口，当前版本低于服务端给出的最低版本时要求升级。
/// 服务不可达、超时或答复无法识别时一律放行。
/// </summary>
public static class VersionGate
{
    /// <summary>check 接口的答复。</summary>
    public sealed class CheckInfo
    {
        public string Action { get; set; } = "";
        public string MinVersion { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
    }

    /// <summary>
    /// Numeric parts of "1.2.3"; a leading "v" and any "-beta" or "+build" suffix are ignored.
    /// </summary>
    public static bool TryParseVersion(string text, out int[] parts)
    {
        parts = null;
        string s = (text ?? "").Trim().TrimStart('v', 'V');
        int cut = s.IndexOfAny(new[] { '-', '+' });
        if (cut >= 0) s = s.Substring(0, cut);
        string[] items = s.Split('.');
        var result = new int[items.Length];
        for (int i = 0; i < items.Length; i++)
            if (!int.TryParse(items[i], System.Globalization.NumberStyles.None, null, out result[i])) return false;
        parts = result;
        return true;
    }

    /// <summary>
    /// Compares part by part, missing parts counting as 0. An empty or unparsable version never
    /// asks for an upgrade.
    /// </summary>
    public static bool NeedsUpgrade(string current, string min)
    {
        if (!TryParseVersion(min, out int[] m) || !TryParseVersion(current, out int[] c)) return false;
        for (int i = 0; i < Math.Max(m.Length, c.Length); i++)
        {
            int a = i < c.Length ? c[i] : 0, b = i < m.Length ? m[i] : 0;
            if (a != b) return a < b;
        }
        return false;
    }

    /// <summary>Accepts only a JSON object with ok:true; keys action, min_version, download_url.</summary>
    public static bool TryParseCheck(string json, out CheckInfo info, out string error)
    {
        info = null;
        error = "";
        try
        {
            using (JsonDocument doc = JsonDocument.Parse(json ?? ""))
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) { error = "答复不是 JSON 对象"; return false; }
                if (!root.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True) { error = "答复 ok 不为 true"; return false; }
                info = new CheckInfo { Action = Text(root, "action"), MinVersion = Text(root, "min_version"), DownloadUrl = Text(root, "download_url") };
                return true;
            }
        }
        catch (JsonException ex)
        {
            error = ex.Message;
            return false;
        }

        string Text(JsonElement root, string key) =>
            root.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
    }

    /// <summary>
    /// An explicit checkEndpoint wins; otherwise ".../install" becomes ".../check". Any other address
    /// gives "" and no check.
    /// </summary>
    public static string ResolveCheckEndpoint(InstallReport.Config config)
    {
        if (!string.IsNullOrWhiteSpace(config.CheckEndpoint)) return config.CheckEndpoint.Trim();
        string ep = (config.Endpoint ?? "").Trim().TrimEnd('/');
        return ep.EndsWith("/install", StringComparison.OrdinalIgnoreCase) ? ep.Substring(0, ep.Length - "install".Length) + "check" : "";
    }

    /// <summary>
    /// The answer that stops this version from starting, or null to let it start: no address, a
    /// network failure, a timeout and a rejected answer all let it start.
    /// </summary>
    public static CheckInfo Check(InstallReport.Config config, string statePath)
    {
        string url = ResolveCheckEndpoint(config);
        if (url.Length == 0) return null;
        try
        {
            string installId = InstallReportState.Load(statePath).InstallId;
            var (status, body) = InstallReport.PostAsync(url, installId, TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            if (status < 200 || status > 299 || !TryParseCheck(body, out CheckInfo info, out _)) return null;
            return info.Action == "upgrade" && NeedsUpgrade(AppInfo.Version, info.MinVersion) ? info : null;
        }
        catch
        {
            return null;
        }
    }
}
