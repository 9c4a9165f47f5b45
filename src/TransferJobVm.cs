using System.ComponentModel;
using System.Runtime.CompilerServices;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop;

public sealed class TransferJobVm : INotifyPropertyChanged
{
    /// <summary>Identifier of the transfer job.</summary>
    public Guid JobId { get; init; }

    private CancellationTokenSource? _jobCts;

    /// <summary>Token of the job's linked cancellation source, or <see cref="CancellationToken.None"/> when none is attached.</summary>
    public CancellationToken Token => _jobCts?.Token ?? CancellationToken.None;

    /// <summary>
    /// The job has been aborted, either through a cancellation request on its token
    /// or because its status is the canceled status.
    /// </summary>
    public bool IsCanceled =>
        (_jobCts?.IsCancellationRequested ?? false)
        || string.Equals(_status, Ui.T("ft.statusCanceled"), StringComparison.Ordinal);

    /// <summary>Queued or running.</summary>
    public bool IsActive =>
        string.Equals(_status, Ui.T("ft.statusWaiting"), StringComparison.Ordinal)
        || string.Equals(_status, Ui.T("ft.statusRunning"), StringComparison.Ordinal);

    public string Name { get; init; } = "";

    public string Direction { get; init; } = "";

    private string _status = "";

    public string Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            OnPropertyChanged();
        }
    }

    private string _error;

    public string Error
    {
        get => _error;
        set
        {
            if (_error == value) return;
            _error = value;
            OnPropertyChanged();
        }
    }

    private long _doneBytes;

    public long DoneBytes
    {
        get => _doneBytes;
        set
        {
            if (_doneBytes == value) return;
            _doneBytes = value;
            OnPropertyChanged();
            // Progress and ProgressText are derived from the byte counts, so they are raised here
            // as well.
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(ProgressText));
        }
    }

    private long _totalBytes;

    public long TotalBytes
    {
        get => _totalBytes;
        set
        {
            if (_totalBytes == value) return;
            _totalBytes = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(ProgressText));
        }
    }

    private string _speedText = "";

    /// <summary>Live transfer speed (e.g. «1.2 MB/s»). Empty when no transfer is running or before the first sample.</summary>
    public string SpeedText
    {
        get => _speedText;
        set
        {
            if (_speedText == value) return;
            _speedText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>0–100 percent of the total bytes done; 0 when the total is unknown.</summary>
    public double Progress
    {
        get
        {
            if (TotalBytes > 0)
                return Math.Clamp(100.0 * DoneBytes / TotalBytes, 0, 100);
            return 0;
        }
    }

    public string ProgressText =>
        TotalBytes > 0 ? $"{DoneBytes} / {TotalBytes}" : $"{DoneBytes}";

    public void AttachToken(CancellationToken parent)
    {
        // The previous source is disposed first so that re-attaching does not leak it. The new
        // source is linked, so canceling the parent also cancels this job.
        DetachToken();
        _jobCts = CancellationTokenSource.CreateLinkedTokenSource(parent);
    }

    public void DetachToken()
    {
        try
        {
            _jobCts?.Dispose();
        }
        catch
        {
        }

        // After this, Token returns None and IsCanceled depends only on the status text.
        _jobCts = null;
    }

    public void RequestCancel()
    {
        try
        {
            _jobCts?.Cancel();
        }
        catch
        {
            /* unexpected */
        }

        // Only a waiting or running job is relabelled as canceled, so a finished or failed status
        // is kept. The speed text is cleared either way.
        if (IsActive)
            Status = Ui.T("ft.statusCanceled");
        SpeedText = "";
    }

    /// <summary>Resets the speed baseline at the start of a transfer so the first sample covers only this job.</summary>
    public void ResetSpeed()
    {
        _speedMarkBytes = DoneBytes;
        _speedMarkTicks = Environment.TickCount64;
        SpeedText = "";
    }

    private long _speedMarkBytes;
    private long _speedMarkTicks;

    /// <summary>Sets byte totals and derives live speed from sample windows of at least 400 ms.</summary>
    public void ReportProgress(long done, long total)
    {
        DoneBytes = done;
        TotalBytes = total;

        var now = Environment.TickCount64;
        // Speed is only recomputed once at least 400 ms have passed since the last baseline, so
        // very short windows do not produce jumpy readings.
        var elapsed = now - _speedMarkTicks;
        if (elapsed >= 400)
        {
            var delta = done - _speedMarkBytes;
            // A negative delta means the done count went backwards. The speed text is then left as
            // it was, but the baseline below is still moved to the new values.
            if (delta >= 0)
            {
                // For example, 2,000,000 bytes over 500 ms gives 4,000,000 B/s, which shows as
                // "3.81 MB/s".
                var bytesPerSec = delta * 1000.0 / elapsed;
                SpeedText = FormatSpeed(bytesPerSec);
            }
            _speedMarkBytes = done;
            _speedMarkTicks = now;
        }
    }

    private static string FormatSpeed(double bytesPerSec)
    {
        const double kib = 1024, mib = 1024 * 1024;
        if (bytesPerSec < kib) return $"{bytesPerSec:0} B/s";
        // For example, 1536 B/s shows as "1.5 KB/s".
        if (bytesPerSec < mib) return $"{bytesPerSec / kib:0.#} KB/s";
        return $"{bytesPerSec / mib:0.##} MB/s";
    }

    /// <summary>
    /// This raises every bound property even when no value has changed, which forces a full
    /// refresh.
    /// </summary>
    public void NotifyProgress()
    {
        OnPropertyChanged(nameof(DoneBytes));
        OnPropertyChanged(nameof(TotalBytes));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Error));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
