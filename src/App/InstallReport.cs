using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ExcelMerger.App;

/// <summary>
/// 安装统计：每台机器、每个版本向统计服务上报一次（安装号、机器码、版本、程序名、系统）。
/// 地址来自程序旁的 install-report.config.json；地址为空即不上报，也不做版本校验。
/// </summary>
public static class InstallReport
{
    public const string ConfigFileName = "install-report.config.json";

    private static readonly JsonSerializerOptions ConfigJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>统计服务地址。</summary>
    public sealed class Config
    {
        public string Endpoint { get; set; } = "";
        /// <summary>版本校验地址；为空时由 Endpoint 推导（见 VersionGate.ResolveCheckEndpoint）。</summary>
        public string CheckEndpoint { get; set; } = "";

        /// <summary>A missing or unreadable file gives empty addresses, which turn reporting off.</summary>
        public static Config Load(string path)
        {
            try
            {
                if (File.Exists(path)) return JsonSerializer.Deserialize<Config>(File.ReadAllText(path), ConfigJson) ?? new Config();
            }
            catch { }
            return new Config();
        }
    }

    public static string StatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Name, "install-report.json");

    /// <summary>32 lowercase hex digits derived from the machine, the same on every call.</summary>
    public static string MachineCode()
    {
        string seed = string.Join("|", Environment.MachineName, Environment.ProcessorCount, Environment.OSVersion.Platform, Environment.Is64BitOperatingSystem);
        using (var sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            return string.Concat(hash.Take(16).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>
    /// Accepted: a 2xx status whose body is empty, the plain word "ok", or a JSON object with
    /// ok:true. Any other body is unconfirmed.
    /// </summary>
    public static bool IsOkResponse(int status, string body)
    {
        if (status < 200 || status > 299) return false;
        string text = (body ?? "").Trim();
        if (text.Length == 0 || string.Equals(text, "ok", StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            using (JsonDocument doc = JsonDocument.Parse(text))
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends the report unless this machine and version were reported already; the outcome is kept
    /// in the state file. Runs in the background and never throws, so statistics cannot disturb the UI.
    /// </summary>
    public static async Task ReportAsync(Config config, string statePath)
    {
        if (string.IsNullOrWhiteSpace(config.Endpoint)) return;
        try
        {
            InstallReportState state = InstallReportState.Load(statePath);
            string machine = MachineCode();
            state.TouchMachine(machine);
            if (state.Matches(machine, AppInfo.Version)) return;
            state.Attempts++;
            try
            {
                var (status, body) = await PostAsync(config.Endpoint, state.InstallId, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                if (IsOkResponse(status, body))
                {
                    state.Reported = true;
                    state.ReportedVersion = AppInfo.Version;
                }
            }
            finally
            {
                state.Save(statePath);
            }
        }
        catch
        {
            /* 统计失败不影响主流程，下次启动再试 */
        }
    }

    /// <summary>Posts this installation's facts as JSON; the report and the version check send the same body.</summary>
    internal static async Task<(int status, string body)> PostAsync(string url, string installId, TimeSpan timeout)
    {
        var payload = new Dictionary<string, string>
        {
            ["install_id"] = installId,
            ["machine_code"] = MachineCode(),
            ["version"] = AppInfo.Version,
            ["app"] = AppInfo.Name,
            ["os"] = Environment.OSVersion.ToString(),
        };
        using (var http = new HttpClient { Timeout = timeout })
        using (var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"))
        using (HttpResponseMessage resp = await http.PostAsync(url, content).ConfigureAwait(false))
            return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
    }
}

/// <summary>本机的上报状态，存于 install-report.json。</summary>
public sealed class InstallReportState
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string InstallId { get; set; } = "";
    public string MachineCode { get; set; } = "";
    public bool Reported { get; set; }
    public string ReportedVersion { get; set; } = "";
    public int Attempts { get; set; }

    /// <summary>
    /// A missing or unreadable file gives a fresh state. A new install id is saved at once, so the
    /// version check and the report send the same id.
    /// </summary>
    public static InstallReportState Load(string path)
    {
        InstallReportState state = null;
        try
        {
            if (File.Exists(path)) state = JsonSerializer.Deserialize<InstallReportState>(File.ReadAllText(path));
        }
        catch { }
        state ??= new InstallReportState();
        if (string.IsNullOrWhiteSpace(state.InstallId))
        {
            state.InstallId = Guid.NewGuid().ToString();
            state.Save(path);
        }
        return state;
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
        }
        catch
        {
            /* 写不进去就下次再报 */
        }
    }

    /// <summary>Another machine (a copied profile, say) makes the earlier report void.</summary>
    public void TouchMachine(string code)
    {
        if (MachineCode == code) return;
        MachineCode = code;
        Reported = false;
        ReportedVersion = "";
    }

    public bool Matches(string code, string version)
    {
        return Reported && MachineCode == code && ReportedVersion == version;
    }
}
