/*
 * Modal account-registration dialog. Local checks run first, in order: every required field is
 * filled, the two passwords match, then the email format. Only then does it call RegisterAsync on
 * the signaling API. On success it keeps the trimmed username in RegisteredUsername, shows a
 * confirmation and closes with DialogResult true. Server error codes map to specific localized
 * messages.
 */
using System;
using System.Windows;
using Fenlavia.Desktop.Shared;
using Fenlavia.Desktop.SignalingClient;

namespace Fenlavia.Desktop;

public partial class ViewerRegisterWindow : Window
{
    private readonly SignalingApiClient _api;

    public ViewerRegisterWindow(SignalingApiClient api)
    {
        InitializeComponent();
        _api = api;
        ApplyLanguage();
        AccountIdInput.Attach(UsernameBox);
    }

    /// <summary>
    /// Null until a registration succeeds. The login window reads it after ShowDialog returns to
    /// prefill its username box.
    /// </summary>
    public string? RegisteredUsername { get; private set; }

    private void ApplyLanguage()
    {
        Ui.SetWindowTitle(this, Ui.T("auth.registerTitle"));
        TitleText.Text = Ui.T("auth.registerTitle");
        SubtitleText.Text = Ui.T("auth.registerSubtitle");
        UserLabel.Text = Ui.T("auth.username");
        EmailLabel.Text = Ui.T("auth.email");
        PassLabel.Text = Ui.T("auth.password");
        Pass2Label.Text = Ui.T("auth.passwordConfirm");
        CancelButton.Content = Ui.T("auth.cancel");
        SubmitButton.Content = Ui.T("auth.submit");
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        var user = UsernameBox.Text.Trim();
        var email = EmailBox.Text.Trim();
        var pw = PasswordBox.Password;
        var pw2 = PasswordBox2.Password;

        // The confirmation box is not checked for emptiness here. A blank confirmation against a
        // non-empty password fails the mismatch check that follows.
        if (user.Length == 0 || email.Length == 0 || pw.Length == 0)
        {
            ErrorText.Text = Ui.T("auth.fillAll");
            return;
        }
        if (pw != pw2)
        {
            ErrorText.Text = Ui.T("auth.passwordMismatch");
            return;
        }
        // Because the email format is checked last, the empty-field and mismatch messages take
        // precedence over it.
        if (!InputValidators.IsValidEmail(email))
        {
            ErrorText.Text = Ui.T("auth.errorEmail");
            return;
        }

        SubmitButton.IsEnabled = false;
        try
        {
            await _api.RegisterAsync(user, email, pw, CancellationToken.None);
            // Set before DialogResult closes the window, so the value is available to the owner as
            // soon as ShowDialog returns.
            RegisteredUsername = user;
            MessageBox.Show(this, Ui.T("auth.registerOk"), "Fenlavia");
            DialogResult = true;
        }
        catch (AuthApiException ex)
        {
            // For example, "email_taken" shows auth.errorEmailTaken, while any unlisted code shows
            // auth.errorRegister.
            ErrorText.Text = ex.ErrorCode switch
            {
                "username_taken" => Ui.T("auth.errorTaken"),
                "email_taken" => Ui.T("auth.errorEmailTaken"),
                "invalid_username" => Ui.T("auth.errorUsername"),
                "invalid_email" => Ui.T("auth.errorEmail"),
                "weak_password" => Ui.T("auth.errorWeakPassword"),
                _ => Ui.T("auth.errorRegister"),
            };
        }
        catch
        {
            ErrorText.Text = Ui.T("auth.errorRegister");
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
