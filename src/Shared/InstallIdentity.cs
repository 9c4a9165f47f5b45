namespace Fenlavia.Desktop.Shared;

/// <summary>이 PC 이름과 설치 ID(%AppData%\Fenlavia\install-id.txt 에 한 번 만든 GUID).</summary>
public static class InstallIdentity
{
    /// <summary>
    /// Lazy makes the file read or creation happen once per process, on first access to InstallId.
    /// </summary>
    private static readonly Lazy<string> Id = new(LoadOrCreate);

    public static string PcName => Environment.MachineName;

    public static string InstallId => Id.Value;

    private static string LoadOrCreate()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Fenlavia",
            "install-id.txt");
        // A read error or unparseable content falls through to a new ID. A saved ID is
        // re-formatted as "D" so it matches the format of newly created ones.
        try
        {
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var saved))
                return saved.ToString("D");
        }
        catch
        {
        }

        var id = Guid.NewGuid().ToString("D");
        // Write failures are ignored: the new ID serves this process, but the next run creates
        // another.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, id);
        }
        catch
        {
        }

        return id;
    }
}
