using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Tests;

/// <summary>
/// Shares a collection with SignalingTests, so xUnit never runs them in parallel; both write the
/// one appsettings.json.
/// </summary>
[Collection(AppSettingsFile.Collection)]
public sealed class SettingsTests
{
    [Fact]
    public void LoadReadsAppSettingsBesideTheAssembly()
    {
        using var file = new AppSettingsFile("""{ "serverBaseUrl": "http://127.0.0.1:5999", "listenPort": 56000 }""");
        var settings = AppSettings.Load();
        Assert.Equal("http://127.0.0.1:5999", settings.ServerBaseUrl);
        Assert.Equal(56000, settings.ListenPort);
        // advertiseHost is missing from the JSON, so the default "auto" must apply.
        Assert.Equal("auto", settings.AdvertiseHost);
    }
}

/// <summary>테스트 어셈블리 옆의 appsettings.json — 사용자가 exe 옆에 두는 것과 같다.</summary>
internal sealed class AppSettingsFile : IDisposable
{
    public const string Collection = "appsettings.json";

    private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public AppSettingsFile(string json) => File.WriteAllText(FilePath, json);

    /// <summary>
    /// Deleting the file keeps the next test from reading these settings.
    /// </summary>
    public void Dispose() => File.Delete(FilePath);
}
