/*
 * Hosts the remote screen of a viewer session, along with a toolbar that opens a single
 * file-transfer window. The owner pushes frames through PresentFrame and ClearFrame, and supplies
 * BeginFileTransferAsync and EndFileTransferAsync to enter and leave file mode. A busy flag and
 * the disabled button block re-entry from the moment file mode starts until the transfer window
 * closes or fails to open. A user-initiated close takes two passes: the first is cancelled while
 * file mode is ended, then the window closes again and raises UserClosed. CloseFromOwner skips
 * that cleanup and does not raise UserClosed.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Fenlavia.Desktop.Shared;
using Fenlavia.Desktop.Viewer;

namespace Fenlavia.Desktop;

public partial class ViewerSessionWindow : Window
{
    /// <summary>
    /// Set only by CloseFromOwner. It lets Window_Closing pass straight through without cleanup or
    /// raising UserClosed.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Set by CleanupThenCloseAsync once cleanup is done, so the second Closing pass is allowed and
    /// raises UserClosed.
    /// </summary>
    private bool _cleanupClose;
    /// <summary>
    /// Only one transfer window is tracked. It is cleared when that window closes or through
    /// CloseFileTransferWindow.
    /// </summary>
    private FileTransferWindow? _fileTransferWindow;
    /// <summary>
    /// True from the start of a file-mode entry until the transfer window closes or the entry
    /// fails.
    /// </summary>
    private bool _fileModeBusy;

    public ViewerSessionWindow()
    {
        InitializeComponent();
        ApplyLanguage();
    }

    public Image RemoteView => RemoteImage;

    public event System.Action? UserClosed;

    /// <summary>
    /// A null result means no session is available, and the user is shown ft.needSession.
    /// </summary>
    public Func<Task<FileTransferSession?>>? BeginFileTransferAsync { get; set; }

    public Func<Task>? EndFileTransferAsync { get; set; }

    public void ApplyLanguage()
    {
        Ui.SetWindowTitle(this, Ui.T("viewer.title"));
        WaitingText.Text = Ui.T("viewer.waiting");
        FileTransferButton.Content = Ui.T("viewer.tb.file");
        FileTransferButton.ToolTip = Ui.T("viewer.tb.fileTip");
        CaptureButton.Content = Ui.T("viewer.tb.capture");
        CaptureButton.ToolTip = Ui.T("viewer.tb.captureTip");
    }

    public void PresentFrame(WriteableBitmap bitmap)
    {
        // Source is reassigned only when a different bitmap object arrives. The waiting text is
        // hidden once the first frame appears.
        if (!ReferenceEquals(RemoteImage.Source, bitmap))
            RemoteImage.Source = bitmap;
        if (WaitingText.Visibility != Visibility.Collapsed)
            WaitingText.Visibility = Visibility.Collapsed;
    }

    public void ClearFrame()
    {
        RemoteImage.Source = null;
        WaitingText.Visibility = Visibility.Visible;
    }

    public void FocusRemote() => RemoteImage.Focus();

    /// <summary>원격 세션 종료 시 탐색기 창 닫기 (파일전송 단일 인스턴스)</summary>
    public void CloseFileTransferWindow()
    {
        // The field is cleared before Close, so the window's Closed handler finds nothing to
        // clear, although that handler still ends file mode. Any exception from Close is ignored.
        var win = _fileTransferWindow;
        _fileTransferWindow = null;
        try
        {
            win?.Close();
        }
        catch
        {
        }
    }

    public void CloseFromOwner()
    {
        _allowClose = true;
        CloseFileTransferWindow();
        Close();
    }

    private void RemoteImage_MouseDown(object sender, MouseButtonEventArgs e) => RemoteImage.Focus();

    private async void FileTransferButton_Click(object sender, RoutedEventArgs e)
    {
        // If the window is already open it is simply brought forward, and no second transfer
        // session is started.
        if (_fileTransferWindow is { IsLoaded: true })
        {
            _fileTransferWindow.Activate();
            return;
        }
        // This return also catches a second click arriving while an earlier BeginFileTransferAsync
        // is still awaiting.
        if (_fileModeBusy || BeginFileTransferAsync == null) return;
        _fileModeBusy = true;
        FileTransferButton.IsEnabled = false;
        // Decides in finally whether the busy state is released here, or left for the transfer
        // window's Closed handler to release.
        var windowOpened = false;
        try
        {
            var session = await BeginFileTransferAsync();
            if (session == null)
            {
                MessageBox.Show(this, Ui.T("ft.needSession"), Ui.T("ft.title"));
                FocusRemote();
                return;
            }
            var win = new FileTransferWindow(session) { Owner = this };
            // The field is cleared only if it still points to this window. File mode is ended
            // whichever way the window closes.
            win.Closed += (_, _) =>
            {
                if (ReferenceEquals(_fileTransferWindow, win))
                    _fileTransferWindow = null;
                _ = EndFileTransferAfterCloseAsync();
            };
            _fileTransferWindow = win;
            win.Show();
            windowOpened = true;
        }
        catch (Exception ex)
        {
            // After showing the error, it tries to leave file mode and ignores any failure from
            // that attempt.
            MessageBox.Show(this, Ui.Tf("ft.enterFail", ex.Message), Ui.T("ft.title"));
            try
            {
                if (EndFileTransferAsync != null)
                    await EndFileTransferAsync();
            }
            catch
            {
            }
            FocusRemote();
        }
        finally
        {
            // When a window did open, the button stays disabled and the busy flag stays set until
            // EndFileTransferAfterCloseAsync runs.
            if (!windowOpened)
            {
                _fileModeBusy = false;
                FileTransferButton.IsEnabled = true;
            }
        }
    }

    private async Task EndFileTransferAfterCloseAsync()
    {
        try
        {
            if (EndFileTransferAsync != null)
                await EndFileTransferAsync();
        }
        catch
        {
        }
        finally
        {
            // 요청이 끝났는지가 아니라 탐색기 창이 닫혔는지 기준으로 복구한다.
            _fileModeBusy = false;
            FileTransferButton.IsEnabled = true;
            FocusRemote();
        }
    }

    private void CaptureButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this, Ui.T("viewer.tb.stubCapture"), Ui.T("viewer.tb.capture"),
            MessageBoxButton.OK, MessageBoxImage.Information);
        FocusRemote();
    }

    /// <summary>
    /// There are three cases: an owner close passes through, a first user close is cancelled and
    /// sent to cleanup, and the post-cleanup close raises UserClosed.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowClose) return;
        if (!_cleanupClose)
        {
            e.Cancel = true;
            _ = CleanupThenCloseAsync();
            return;
        }

        UserClosed?.Invoke();
    }

    private async Task CleanupThenCloseAsync()
    {
        try
        {
            if (EndFileTransferAsync != null)
                await EndFileTransferAsync();
        }
        catch
        {
        }

        CloseFileTransferWindow();
        _fileModeBusy = false;
        // Set before Close so the re-entered Window_Closing takes the UserClosed branch instead of
        // cancelling again.
        _cleanupClose = true;
        try
        {
            Close();
        }
        catch
        {
        }
    }
}
