namespace Fenlavia.Desktop.Shared;

/// <summary>창 제목에 쓰는 프로그램 버전(어셈블리 버전, 예: 0.1.1.8).</summary>
public static class AppVersion
{
    public static string Display { get; } = typeof(AppVersion).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
}
