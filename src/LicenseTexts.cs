using System.Reflection;

namespace Fenlavia.Desktop;

/// <summary>정보 창의 라이선스 전문: 루트 LICENSE 와 third_party/ 파일을 포함 리소스로 읽는다.</summary>
internal static class LicenseTexts
{
    /// <summary>
    /// These names must match the assembly's embedded resource logical names.
    /// </summary>
    public static string FenlaviaLicense => Read("Fenlavia.LICENSE");
    public static string ThirdPartyNotices => Read("Fenlavia.THIRD_PARTY_NOTICES.md");
    public static string ThirdPartyMit => Read("Fenlavia.MIT.txt");

    private static string Read(string resourceName)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        // A missing resource yields an empty string rather than an exception.
        if (stream is null) return "";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
