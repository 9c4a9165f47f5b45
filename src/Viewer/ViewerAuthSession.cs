/*
 * Keeps the signed-in username and access token in process-wide static state guarded by one lock,
 * and writes the last username to a text file in the user's application-data folder so it can be
 * read back later. Only the username is written to disk here; the token lives in memory only.
 */
namespace Fenlavia.Desktop.Viewer;

public static class ViewerAuthSession
{
    private static readonly object Gate = new();
    private static string? _accessToken;
    private static string? _username;

    public static bool IsLoggedIn
    {
        get
        {
            lock (Gate)
            {
                // An empty token counts as logged out, the same as null.
                return !string.IsNullOrEmpty(_accessToken);
            }
        }
    }

    public static string? AccessToken
    {
        get
        {
            lock (Gate)
            {
                return _accessToken;
            }
        }
    }

    public static string? Username
    {
        get
        {
            lock (Gate)
            {
                return _username;
            }
        }
    }

    /// <summary>
    /// Both values are set under one lock, so readers never see a token paired with another user's
    /// name; the file write happens after the lock is released, so disk I/O does not block readers.
    /// </summary>
    public static void SetLoggedIn(string username, string accessToken)
    {
        lock (Gate)
        {
            _username = username;
            _accessToken = accessToken;
        }

        SaveLastUsername(username);
    }

    /// <summary>
    /// Clears only the token; the username stays set.
    /// </summary>
    public static void ClearToken()
    {
        lock (Gate)
        {
            _accessToken = null;
        }
    }

    /// <summary>
    /// Like ClearToken, this drops the token and keeps the username.
    /// </summary>
    public static void Logout()
    {
        lock (Gate)
        {
            _accessToken = null;
        }
    }

    /// <summary>
    /// Returns null when the file is missing, holds only whitespace or cannot be read.
    /// </summary>
    public static string? LoadLastUsername()
    {
        try
        {
            var path = UsernamePath();
            if (!File.Exists(path))
            {
                return null;
            }

            var name = File.ReadAllText(path).Trim();
            return string.IsNullOrEmpty(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder if needed; any failure is ignored, so a failed save never undoes a login.
    /// </summary>
    private static void SaveLastUsername(string username)
    {
        try
        {
            var path = UsernamePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, username.Trim());
        }
        catch
        {
        }
    }

    private static string UsernamePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Fenlavia",
            "viewer-user.txt");
}
