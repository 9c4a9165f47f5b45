/*
 * Modal sign-in dialog for the viewer. It prefills the username and sends the credentials to the
 * signaling API. On success it records the session in ViewerAuthSession and closes with
 * DialogResult true. Known server error codes become localized messages, and any other failure
 * shows a generic login error. The register link opens ViewerRegisterWindow as a child dialog and
 * copies its registered username back into the form.
 */
using System.Windows;
using Fenlavia.Desktop.Shared;
using Fenlavia.Desktop.SignalingClient;
using Fenlavia.Desktop.Viewer;

namespace Fenlavia.Desktop;

public partial class ViewerLoginWindow : Window
{
    private readonly SignalingApiClient _api;

    /// <summary>
    /// A non-blank presetUsername takes priority. A null or whitespace preset falls back to the
    /// last username stored by ViewerAuthSession.
    /// </summary>
    public ViewerLoginWindow(SignalingApiClient api, string? presetUsername = null)
    {
        InitializeComponent();
        _api = api;
        ApplyLanguage();
        AccountIdInput.Attach(UsernameBox);

        if (!string.IsNullOrWhiteSpace(presetUsername))
            UsernameBox.Text = presetUsername;
        else
        {
            var last = ViewerAuthSession.LoadLastUsername();
            if (!string.IsNullOrWhiteSpace(last))
                UsernameBox.Text = last;
        }

        // Once the window has loaded, focus goes to the first field still needing input: the
        // username box if it is blank, otherwise the password box.
        Loaded += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(UsernameBox.Text))
                UsernameBox.Focus();
            else
                PasswordBox.Focus();
        };
    }

    /// <summary>Viewer 연결 흐름이 이어갈지(DialogResult) 여부</summary>
    public bool LoggedIn { get; private set; }

    private void ApplyLanguage()
    {
        Ui.SetWindowTitle(this, Ui.T("auth.loginTitle"));
        TitleText.Text = Ui.T("auth.loginTitle");
        SubtitleText.Text = Ui.T("auth.loginSubtitle");
        UserLabel.Text = Ui.T("auth.username");
        PassLabel.Text = Ui.T("auth.password");
        RegisterLink.Content = Ui.T("auth.register");
        CancelButton.Content = Ui.T("auth.cancel");
        LoginButton.Content = Ui.T("auth.login");
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // The username is trimmed, but the password is used exactly as typed, so leading or
        // trailing spaces in a password count.
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;
        if (username.Length == 0 || password.Length == 0)
        {
            ErrorText.Text = Ui.T("auth.fillAll");
            return;
        }

        // Disabling the button stops a second login request while one is in flight. The finally
        // block re-enables it on every path.
        LoginButton.IsEnabled = false;
        try
        {
            var resp = await _api.LoginAsync(username, password, CancellationToken.None);
            ViewerAuthSession.SetLoggedIn(resp.Username, resp.AccessToken);
            LoggedIn = true;
            // Assigning DialogResult ends ShowDialog. LoggedIn is set first so the caller can read
            // it once the dialog returns.
            DialogResult = true;
        }
        catch (AuthApiException ex)
        {
            // For example, ErrorCode "rejected" shows auth.errorRejected, while any code not
            // listed here falls back to auth.errorLogin.
            ErrorText.Text = ex.ErrorCode switch
            {
                "pending" => Ui.T("auth.errorPending"),
                "rejected" => Ui.T("auth.errorRejected"),
                "invalid_credentials" => Ui.T("auth.errorCredentials"),
                _ => Ui.T("auth.errorLogin"),
            };
        }
        catch
        {
            // Exceptions that are not AuthApiException get the same generic message as an unknown
            // error code.
            ErrorText.Text = Ui.T("auth.errorLogin");
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void RegisterLink_Click(object sender, RoutedEventArgs e)
    {
        var win = new ViewerRegisterWindow(_api) { Owner = this };
        win.ShowDialog();
        // RegisteredUsername stays null when registration was cancelled or never succeeded, and
        // then the username field is left unchanged.
        if (!string.IsNullOrWhiteSpace(win.RegisteredUsername))
            UsernameBox.Text = win.RegisteredUsername;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
