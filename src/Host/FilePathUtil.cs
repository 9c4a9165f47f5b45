namespace Fenlavia.Desktop.Host;

/// <summary>뷰어가 보낸 경로·이름 검사. 이름에 경로 구분자나 ..가 있으면 거절한다.</summary>
public static class FilePathUtil
{
    private static readonly char[] InvalidNameChars = [.. Path.GetInvalidFileNameChars(), '/', '\\'];

    public static string NormalizeExisting(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("경로가 비어 있습니다.");
        return Path.GetFullPath(path.Trim());
    }

    public static string SanitizeName(string? name)
    {
        var trimmed = name?.Trim() ?? "";
        if (trimmed is "" or "." or ".." || trimmed.IndexOfAny(InvalidNameChars) >= 0)
            throw new InvalidOperationException($"잘못된 이름입니다: {name}");
        return trimmed;
    }

    /// <summary>업로드 상대 경로: 루트 경로·.. 금지, 각 부분은 이름 규칙을 따른다.</summary>
    public static string SanitizeRelative(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new InvalidOperationException($"잘못된 경로입니다: {relativePath}");
        var parts = relativePath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Select(SanitizeName);
        return Path.Combine([.. parts]);
    }

    /// <summary>이미 있으면 "이름 (1).확장자" 식으로 비어 있는 경로를 찾는다.</summary>
    public static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return path;

        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
    }

    /// <summary>path 가 folder 자체이거나 그 아래인지. 폴더를 그 안으로 복사하면 복사본이 끝없이 중첩된다.</summary>
    public static bool IsSameOrInside(string path, string folder) =>
        (Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar).StartsWith(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
