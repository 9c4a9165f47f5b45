/*
 * Builds settings from built-in defaults, then overlays appsettings.json from the executable's
 * folder. It then overlays appsettings.Local.json if that file exists, or otherwise the embedded
 * local resource. Each layer overwrites only keys that are present with the expected JSON kind.
 * Later layers therefore win key by key, and missing keys keep their earlier values.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Fenlavia.Desktop.Shared;

/// <summary>
/// 로컬 appsettings.json 또는 appsettings.Local.json 을 읽어 EXE 실행 시 서버 주소·포트를 덮어씁니다.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Manifest resource read by Load only when no appsettings.Local.json file exists; if the
    /// assembly has no such resource, nothing is applied.
    /// </summary>
    public const string LocalSettingsResource = "Fenlavia.appsettings.Local.json";

    /// <summary>기본 서버 주소 (로컬 설정이 우선)</summary>
    public string ServerBaseUrl { get; set; } = "http://localhost:5048";

    /// <summary>Desktop TCP 리스너 목표 포트.</summary>
    public int ListenPort { get; set; } = 55100;

    /// <summary>auto 또는 명시 IP</summary>
    public string AdvertiseHost { get; set; } = "auto";

    public string ProtocolVersion { get; set; } = "0.3.0";

    public int AcceptTimeoutSeconds { get; set; } = 30;

    public int VideoMaxWidth { get; set; } = 1920;
    public int VideoTileSize { get; set; } = 64;
    public int VideoJpegQuality { get; set; } = 85;
    public int VideoTargetFps { get; set; } = 30;

    public static AppSettings Load()
    {
        var settings = new AppSettings();
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var localPath = Path.Combine(AppContext.BaseDirectory, "appsettings.Local.json");

        // The base file goes first so the local layer can override it; a missing base file is
        // skipped silently.
        ApplyFile(settings, path);

        if (File.Exists(localPath))
            ApplyFile(settings, localPath);
        else
            ApplyEmbedded(settings, LocalSettingsResource);

        return settings;
    }

    private static void ApplyEmbedded(AppSettings target, string resourceName)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        if (stream is null) return;

        using var reader = new StreamReader(stream);
        ApplyJson(target, reader.ReadToEnd());
    }

    private static void ApplyFile(AppSettings target, string path)
    {
        if (!File.Exists(path)) return;
        ApplyJson(target, File.ReadAllText(path));
    }

    private static void ApplyJson(AppSettings target, string json)
    {
        // Malformed JSON makes Parse throw JsonException, which propagates out of Load.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A root that is not an object, such as an array or a number, is ignored instead of
        // failing. Keys are camelCase and TryGetProperty matches them case-sensitively.
        if (root.ValueKind != JsonValueKind.Object) return;

        if (TryString(root, "serverBaseUrl", out var url)) target.ServerBaseUrl = url;
        if (TryInt(root, "listenPort", out var port)) target.ListenPort = port;
        if (TryString(root, "advertiseHost", out var host)) target.AdvertiseHost = host;
        if (TryString(root, "protocolVersion", out var v)) target.ProtocolVersion = v;
        if (TryInt(root, "acceptTimeoutSeconds", out var timeout)) target.AcceptTimeoutSeconds = timeout;
        if (TryInt(root, "videoMaxWidth", out var vw)) target.VideoMaxWidth = vw;
        if (TryInt(root, "videoTileSize", out var ts)) target.VideoTileSize = ts;
        if (TryInt(root, "videoJpegQuality", out var jq)) target.VideoJpegQuality = jq;
        if (TryInt(root, "videoTargetFps", out var fps)) target.VideoTargetFps = fps;
    }

    private static bool TryString(JsonElement root, string name, out string value)
    {
        value = "";
        // A JSON null or a number under a string key counts as absent, so the earlier value stays.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return false;
        value = el.GetString() ?? "";
        return true;
    }

    private static bool TryInt(JsonElement root, string name, out int value)
    {
        value = 0;
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number)
            return false;
        // Non-integers and values outside Int32, such as 30.5 or 3000000000, return false and
        // leave the setting unchanged.
        return el.TryGetInt32(out value);
    }
}
