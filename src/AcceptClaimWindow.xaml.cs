using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop;

public partial class AcceptClaimWindow : Window
{
    public enum AcceptResult
    {
        Accepted,
        Rejected,
        TimedOut,
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool FlashWindow(IntPtr hWnd, bool invert);

    public AcceptResult Result { get; private set; } = AcceptResult.Rejected;
    private readonly int _timeoutSeconds;
    private int _remaining;
    private bool _closedByChoice;
    private CancellationTokenSource? _countdownCts;

    public AcceptClaimWindow(string viewerHost, int viewerPort, int timeoutSeconds)
    {
        InitializeComponent();
        // Keeps the countdown between 5 and 300 seconds, so 0 becomes 5 and 600 becomes 300.
        _timeoutSeconds = Math.Clamp(timeoutSeconds, 5, 300);
        _remaining = _timeoutSeconds;
        // Pairing does not reveal the viewer's real address. Keep the prompt generic.
        AddressText.Text = Ui.T("accept.addressValue");
        ApplyLanguage();
        UpdateCountdown();
        Loaded += OnLoaded;
        // Cancelling stops a pending delay so the countdown loop ends once the window is gone.
        Closed += (_, _) =>
        {
            _countdownCts?.Cancel();
            _countdownCts?.Dispose();
            _countdownCts = null;
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Resumes on the UI thread because the countdown updates controls and DialogResult.
            await RunCountdownAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RunCountdownAsync()
    {
        _countdownCts = new CancellationTokenSource();
        var ct = _countdownCts.Token;
        try
        {
            while (_remaining > 0 && !_closedByChoice)
            {
                await Task.Delay(1000, ct).ConfigureAwait(true);
                // A button press during the one-second delay wins over the countdown.
                if (_closedByChoice || ct.IsCancellationRequested) return;
                _remaining--;
                UpdateCountdown();
            }

            if (_closedByChoice) return;
            Result = AcceptResult.TimedOut;
            _closedByChoice = true;
            // Setting DialogResult throws when the window was not opened with ShowDialog, so fall
            // back to a plain Close.
            try { DialogResult = false; }
            catch (InvalidOperationException) { Close(); }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void UpdateCountdown()
    {
        CountdownText.Text = _remaining.ToString();
        // The urgent hint shows for the last 10 seconds.
        HintText.Text = _remaining <= 10
            ? Ui.T("accept.hintUrgent")
            : Ui.T("accept.hint");
    }

    public void ApplyLanguage()
    {
        Ui.SetWindowTitle(this, Ui.T("accept.title"));
        HeaderText.Text = Ui.T("accept.header");
        HeadlineText.Text = Ui.T("accept.headline");
        SubText.Text = Ui.T("accept.sub");
        AddressLabel.Text = Ui.T("accept.address");
        AddressText.Text = Ui.T("accept.addressValue");
        RemainingLabel.Text = Ui.T("accept.remaining");
        SecLabel.Text = Ui.T("accept.sec");
        RejectButton.Content = Ui.T("accept.reject");
        AcceptButton.Content = Ui.T("accept.allow");
        UpdateCountdown();
    }

    private void AcceptButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancel first so the countdown cannot mark a timeout after the choice.
        _countdownCts?.Cancel();
        Result = AcceptResult.Accepted;
        _closedByChoice = true;
        DialogResult = true;
    }

    private void RejectButton_Click(object sender, RoutedEventArgs e)
    {
        _countdownCts?.Cancel();
        Result = AcceptResult.Rejected;
        _closedByChoice = true;
        DialogResult = false;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        _countdownCts?.Cancel();
        // Any other close, such as the title bar, counts as a rejection unless the countdown
        // already timed out.
        if (!_closedByChoice && Result != AcceptResult.TimedOut)
            Result = AcceptResult.Rejected;
        base.OnClosing(e);
    }

    public void BringToFront()
    {
        try
        {
            Activate();
            // Toggling Topmost lifts the window above others without leaving it pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();

            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero until the window has been shown.
            if (hwnd != IntPtr.Zero)
            {
                FlashWindow(hwnd, true);
                SetForegroundWindow(hwnd);
            }
        }
        catch
        {
        }
    }
}
