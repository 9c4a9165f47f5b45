/*
 * A WPF window that shows local and host file lists side by side and moves files between them as a
 * queue of tracked jobs. Each side keeps its own current path, where an empty path means the drive
 * list, and each refresh is numbered so that an older listing finishing late is thrown away. Send
 * and Receive expand selected folders into one work item per file, create a job row for every item
 * first, then run the transfers one at a time, listening to the session's shared progress events
 * filtered by job id. One token source lives as long as the window: Closing asks active jobs to
 * cancel, and Closed cancels and disposes the source. Explorer-style keys drive copy, paste,
 * delete and rename on each side, with a separate in-memory clipboard per side.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Fenlavia.Desktop.Host;
using Fenlavia.Desktop.Shared;
using Fenlavia.Desktop.Viewer;

namespace Fenlavia.Desktop;

public partial class FileTransferWindow : Window
{
    /// <summary>
    /// Every host-side action goes through this session: listing, upload, download, copy, delete,
    /// rename and folder creation.
    /// </summary>
    private readonly FileTransferSession _session;
    private readonly ObservableCollection<FileRow> _localRows = new();
    private readonly ObservableCollection<FileRow> _hostRows = new();
    private readonly ObservableCollection<TransferJobVm> _jobs = new();
    /// <summary>창 수명 — 닫힘·전역 취소</summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Set in Closing and read after awaits, so late results and error dialogs are skipped once the
    /// window is going away.
    /// </summary>
    private volatile bool _closing;
    /// <summary>
    /// Each local refresh takes the next number and keeps it across its await. Example: refresh A
    /// takes 1, a double-click starts refresh B with 2, and when A finishes it sees 1 != 2 and adds
    /// nothing.
    /// </summary>
    private int _localRefreshSeq;
    /// <summary>
    /// Same numbering scheme as the local counter, but for host listings.
    /// </summary>
    private int _hostRefreshSeq;
    /// <summary>
    /// An empty local path switches the list to ready drives, which is where Up ends after the
    /// drive root.
    /// </summary>
    private string _localPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Empty, so the host list opens on its drive list.
    /// </summary>
    private string _hostPath = "";
    /// <summary>
    /// Holds source paths only, not file contents, and is filled only by local copy; host copy
    /// writes the other field, so a paste never crosses sides.
    /// </summary>
    private List<ClipItem>? _localClip;
    private List<ClipItem>? _hostClip;

    public FileTransferWindow(FileTransferSession session)
    {
        InitializeComponent();
        _session = session;
        LocalList.ItemsSource = _localRows;
        HostList.ItemsSource = _hostRows;
        JobsList.ItemsSource = _jobs;
        ApplyLanguage();

        // Local is listed before host, and the host listing is skipped if the window started
        // closing during the local one.
        Loaded += async (_, _) =>
        {
            await RefreshLocalAsync();
            if (!_closing)
                await RefreshHostAsync();
        };

        // Only flags the window and asks active jobs to cancel; the shared token source is still
        // usable until Closed.
        Closing += (_, _) =>
        {
            _closing = true;
            foreach (var j in _jobs.Where(x => x.IsActive))
                j.RequestCancel();
        };

        // Cancel runs before Dispose; the catch keeps an exception from a cancellation callback
        // from escaping the Closed handler.
        Closed += (_, _) =>
        {
            try { _cts.Cancel(); } catch { }
            _cts.Dispose();
        };
    }

    /// <summary>
    /// Runs once from the constructor, filling every caption and tooltip from Ui.T keys.
    /// </summary>
    private void ApplyLanguage()
    {
        Ui.SetWindowTitle(this, Ui.T("ft.title"));
        LocalHeader.Text = Ui.T("ft.local");
        HostHeader.Text = Ui.T("ft.host");
        SendButton.Content = Ui.T("ft.send");
        ReceiveButton.Content = Ui.T("ft.receive");
        CancelJobButton.Content = Ui.T("ft.cancel");
        ClearDoneButton.Content = Ui.T("ft.clearDone");
        ClearAllJobsButton.Content = Ui.T("ft.clearAll");
        CloseWhenDoneCheck.Content = Ui.T("ft.closeWhenDone");
        RefreshLocalButton.ToolTip = Ui.T("ft.refresh");
        RefreshHostButton.ToolTip = Ui.T("ft.refresh");
        UpLocalButton.ToolTip = Ui.T("ft.up");
        UpHostButton.ToolTip = Ui.T("ft.up");
    }

    /// <summary>
    /// Clears the list at once, builds rows on the thread pool, then fills the collection back on
    /// the UI thread after the staleness check.
    /// </summary>
    private async Task RefreshLocalAsync()
    {
        var seq = Interlocked.Increment(ref _localRefreshSeq);
        var path = _localPath;
        LocalPathBox.Text = string.IsNullOrEmpty(path) ? "(드라이브)" : path;
        _localRows.Clear();
        try
        {
            // The window token only stops the work from starting after cancellation; a listing
            // already running finishes, and its result is then dropped by the checks below.
            var rows = await Task.Run(() => BuildLocalRows(path), _cts.Token);
            // Drops the result if the window is closing or a newer local refresh has started since
            // this one began.
            if (_closing || seq != Volatile.Read(ref _localRefreshSeq))
                return;
            foreach (var row in rows)
                _localRows.Add(row);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (!_closing)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.local"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Runs off the UI thread and touches no UI. Access errors from the enumerations propagate to
    /// RefreshLocalAsync, which shows them.
    /// </summary>
    private static List<FileRow> BuildLocalRows(string path)
    {
        var rows = new List<FileRow>();
        // Drive mode waits at most 1.5 seconds for drives to report ready. A drive named "C:\" is
        // shown as "C:" but keeps "C:\" as its path.
        if (string.IsNullOrEmpty(path))
        {
            foreach (var d in DriveListing.GetReadyDrives(TimeSpan.FromSeconds(1.5)))
                rows.Add(FileRow.Dir(d.Name.TrimEnd('\\'), d.Name, isDrive: true));

            return rows;
        }

        // Folders are listed before files, each in enumeration order, with no sorting.
        var full = Path.GetFullPath(path);
        foreach (var dir in Directory.EnumerateDirectories(full))
        {
            var di = new DirectoryInfo(dir);
            rows.Add(FileRow.Dir(di.Name, di.FullName, di.LastWriteTimeUtc));
        }

        foreach (var file in Directory.EnumerateFiles(full))
        {
            var fi = new FileInfo(file);
            rows.Add(FileRow.File(fi.Name, fi.FullName, fi.Length, fi.LastWriteTimeUtc));
        }

        return rows;
    }

    /// <summary>
    /// Unlike the local refresh, this lists on the session and its continuation stays on the UI
    /// thread, so the collection is edited there.
    /// </summary>
    private async Task RefreshHostAsync()
    {
        var seq = Interlocked.Increment(ref _hostRefreshSeq);
        _hostRows.Clear();
        HostPathBox.Text = string.IsNullOrEmpty(_hostPath) ? "(드라이브)" : _hostPath;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the dispatcher, which the
            // ObservableCollection edits below require.
            var items = await _session.ListHostAsync(_hostPath, _cts.Token).ConfigureAwait(true);
            if (seq != Volatile.Read(ref _hostRefreshSeq))
                return;
            foreach (var f in items)
            {
                // At the drive level the entry name becomes a root path: "D:\" is kept as is and
                // "D:" becomes "D:\". Below that, the name is joined to the current host path.
                var full = string.IsNullOrEmpty(_hostPath)
                    ? (f.Name.EndsWith(":\\", StringComparison.Ordinal) ? f.Name : f.Name + "\\")
                    : Path.Combine(_hostPath, f.Name);

                // The host reports times as UTC ticks, and entries listed at the drive level get
                // the drive icon.
                if (f.IsDirectory)
                    _hostRows.Add(FileRow.Dir(f.Name, full, DateTime.SpecifyKind(new DateTime(f.ModifiedUtcTicks), DateTimeKind.Utc), string.IsNullOrEmpty(_hostPath)));
                else
                    _hostRows.Add(FileRow.File(f.Name, full, f.Size, DateTime.SpecifyKind(new DateTime(f.ModifiedUtcTicks), DateTimeKind.Utc)));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (!_closing)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.host"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void UpLocalButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_localPath))
            return;

        // A null parent, as for a drive root, turns into the empty path, so the list shows drives.
        _localPath = Directory.GetParent(_localPath)?.FullName ?? "";
        await RefreshLocalAsync();
    }

    private async void UpHostButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_hostPath))
            return;

        // The trailing backslash is trimmed first so the parent is taken, e.g. "D:\Data\" becomes
        // "D:\Data", whose directory is "D:\". A null result falls back to the drive list.
        _hostPath = Path.GetDirectoryName(_hostPath.TrimEnd('\\')) ?? "";
        await RefreshHostAsync();
    }

    private async void RefreshLocalButton_Click(object? sender, RoutedEventArgs e) => await RefreshLocalAsync();

    private async void RefreshHostButton_Click(object? sender, RoutedEventArgs e) => await RefreshHostAsync();

    /// <summary>
    /// Only folders and drives navigate; double-clicking a file does nothing.
    /// </summary>
    private async void LocalList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LocalList.SelectedItem is not FileRow row || !row.IsDirectory)
            return;

        _localPath = row.FullPath;
        await RefreshLocalAsync();
    }

    private async void HostList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (HostList.SelectedItem is not FileRow row || !row.IsDirectory)
            return;

        _hostPath = row.FullPath;
        await RefreshHostAsync();
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        // Uploading needs a real host folder as the target, not the drive list.
        if (string.IsNullOrEmpty(_hostPath))
        {
            MessageBox.Show(this, Ui.T("ft.needHostFolder"), Ui.T("ft.send"));
            return;
        }

        // The selection is copied before any await, so later clicks cannot change what gets
        // queued.
        var selected = LocalList.SelectedItems.Cast<FileRow>().ToList();
        if (selected.Count == 0)
            return;

        try
        {
            await RunQueuedTransfersAsync(selected, upload: true);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (!_closing)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.send"));
        }
    }

    private async void ReceiveButton_Click(object sender, RoutedEventArgs e)
    {
        // Downloads need a real local folder as the target.
        if (string.IsNullOrEmpty(_localPath))
        {
            MessageBox.Show(this, Ui.T("ft.needLocalFolder"), Ui.T("ft.receive"));
            return;
        }

        var selected = HostList.SelectedItems.Cast<FileRow>().ToList();
        if (selected.Count == 0)
            return;

        try
        {
            await RunQueuedTransfersAsync(selected, upload: false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (!_closing)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.receive"));
        }
    }

    /// <summary>
    /// Works in three phases: expand the selection into per-file work items, add a job row for
    /// every item so the whole queue shows up at once, then run the jobs one after another.
    /// Afterwards it may close the window and refreshes the side that received files.
    /// </summary>
    private async Task RunQueuedTransfersAsync(IReadOnlyList<FileRow> selected, bool upload)
    {
        // 창이 닫히면 _cts 는 Dispose 되므로 토큰은 await 전에 한 번 읽는다
        var ct = _cts.Token;
        var work = new List<TransferWorkItem>();
        foreach (var row in selected)
        {
            if (row.IsDirectory)
            {
                if (upload)
                {
                    var files = new List<(FileRow, string)>();
                    // Host folders are created during this walk, before any file is sent.
                    await PrepareUploadTreeAsync(row.FullPath, _hostPath, row.Name, files, ct);

                    foreach (var (f, dir) in files)
                        work.Add(new TransferWorkItem(f, dir, _localPath, upload: true));
                }
                else
                {
                    // A host folder whose name is not a single plain segment is skipped without
                    // notice.
                    if (!IsPlainName(row.Name))
                        continue;

                    var files = new List<(FileRow, string, string)>();
                    // The host folder is recreated under the current local folder with the same
                    // name.
                    await PrepareDownloadTreeAsync(row.FullPath, Path.Combine(_localPath, row.Name), files, ct);

                    foreach (var (f, hostDir, localDir) in files)
                        work.Add(new TransferWorkItem(f, hostDir, localDir, upload: false));
                }

                continue;
            }

            // A plain file uses the paths current at this point as its target folders.
            work.Add(new TransferWorkItem(row, _hostPath, _localPath, upload));
        }

        foreach (var item in work)
        {
            var vm = new TransferJobVm
            {
                JobId = Guid.NewGuid(),
                Name = item.Row.Name,
                Direction = upload ? Ui.T("ft.dirUpload") : Ui.T("ft.dirDownload"),
                Status = Ui.T("ft.statusWaiting"),
                TotalBytes = item.Row.Size,
                DoneBytes = 0,
            };
            // Each job is tied to the window token before it is queued; RunTransferJobAsync later
            // reads the job's own Token.
            vm.AttachToken(ct);
            item.Vm = vm;
            _jobs.Add(vm);
        }

        foreach (var item in work)
        {
            // Jobs cancelled while waiting for their turn are skipped.
            if (item.Vm == null || item.Vm.IsCanceled)
                continue;

            // Awaited one by one, so at most one transfer from this batch runs at a time, in
            // work-list order.
            await RunTransferJobAsync(item, upload);
        }

        MaybeCloseWhenDone();

        // Refreshes the receiving side, local for downloads and host for uploads, unless the
        // window is closing.
        if (!_closing)
        {
            if (upload)
                await RefreshHostAsync();
            else
                await RefreshLocalAsync();
        }
    }

    /// <summary>
    /// Every path ends with a status on the job: done, cancelled, or error with the message.
    /// Exceptions are caught here, so a failed file does not stop the files after it.
    /// </summary>
    private async Task RunTransferJobAsync(TransferWorkItem item, bool upload)
    {
        var row = item.Row;
        var vm = item.Vm!;
        var jobId = vm.JobId;

        if (vm.IsCanceled)
        {
            vm.Status = Ui.T("ft.statusCanceled");
            return;
        }

        vm.Status = Ui.T("ft.statusRunning");
        vm.ResetSpeed();
        var token = vm.Token;

        try
        {
            if (upload)
            {
                // The session's progress event is shared by all jobs, so events for other job ids
                // are ignored. Reports raised off the UI thread are posted to the dispatcher.
                void OnUpload(Guid id, long done, long total)
                {
                    if (id != jobId)
                        return;

                    if (Dispatcher.CheckAccess())
                        vm.ReportProgress(done, total);
                    else
                        Dispatcher.BeginInvoke(() => vm.ReportProgress(done, total));
                }

                // Subscribing just before the call and unsubscribing in finally keeps handlers
                // from piling up across jobs.
                _session.UploadProgress += OnUpload;
                try
                {
                    await _session.UploadFileAsync(jobId, row.FullPath, item.HostDir, row.Name, token);
                }
                finally
                {
                    _session.UploadProgress -= OnUpload;
                }

                // Forces the bar to full even if the last progress report fell short of the total.
                vm.ReportProgress(vm.TotalBytes, vm.TotalBytes);
                vm.Status = Ui.T("ft.statusDone");
                vm.SpeedText = "";
            }
            else
            {
                // The name becomes part of a local path, so anything other than one plain segment
                // is refused before Path.Combine.
                if (!IsPlainName(row.Name))
                    throw new IOException($"Invalid file name: {row.Name}");

                var localPath = Path.Combine(item.LocalDir, row.Name);
                // Asks per file. No and Cancel both cancel only this file; the rest of the queue
                // still runs.
                if (File.Exists(localPath))
                {
                    var overwrite = MessageBox.Show(
                        this,
                        Ui.Tf("ft.overwrite", row.Name),
                        Ui.T("ft.receive"),
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);
                    if (overwrite != MessageBoxResult.Yes)
                    {
                        vm.Status = Ui.T("ft.statusCanceled");
                        return;
                    }
                }

                // Same id filter and dispatcher marshalling as the upload handler, for download
                // progress.
                void OnDownload(Guid id, long done, long total)
                {
                    if (id != jobId)
                        return;

                    if (Dispatcher.CheckAccess())
                        vm.ReportProgress(done, total);
                    else
                        Dispatcher.BeginInvoke(() => vm.ReportProgress(done, total));
                }

                // Attached only for the length of this download and removed in finally.
                _session.DownloadProgress += OnDownload;
                try
                {
                    await _session.DownloadFileAsync(jobId, item.HostDir, row.Name, localPath, token);
                }
                finally
                {
                    _session.DownloadProgress -= OnDownload;
                }

                vm.ReportProgress(vm.TotalBytes, vm.TotalBytes);
                vm.Status = Ui.T("ft.statusDone");
                vm.SpeedText = "";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as a status, not rethrown.
            vm.Status = Ui.T("ft.statusCanceled");
            vm.SpeedText = "";
        }
        catch (Exception ex)
        {
            // The message is stored on the job, and the queue goes on with the next item.
            vm.Status = Ui.T("ft.statusError");
            vm.Error = ex.Message;
            vm.SpeedText = "";
        }
        finally
        {
            // Runs on every outcome, including the early return after the overwrite prompt.
            vm.DetachToken();
        }
    }

    /// <summary>
    /// Walks a local folder depth-first, creating each matching host folder and adding one entry
    /// per file with its host target folder. Empty subfolders are still created on the host,
    /// because creation happens before files are listed.
    /// </summary>
    private async Task PrepareUploadTreeAsync(
        string localDir,
        string hostParent,
        string folderName,
        List<(FileRow Row, string HostDir)> acc,
        CancellationToken ct)
    {
        try
        {
            // Any exception from folder creation is swallowed, and the walk continues into the
            // folder anyway.
            await _session.MkdirHostAsync(hostParent, folderName, ct).ConfigureAwait(false);
        }
        catch { }

        // Host paths are built with the local Path.Combine, so they use backslash separators.
        var hostDir = Path.Combine(hostParent, folderName);
        foreach (var file in Directory.EnumerateFiles(localDir))
        {
            var fi = new FileInfo(file);
            acc.Add((FileRow.File(fi.Name, file, fi.Length, fi.LastWriteTimeUtc), hostDir));
        }

        foreach (var dir in Directory.EnumerateDirectories(localDir))
            await PrepareUploadTreeAsync(dir, hostDir, Path.GetFileName(dir), acc, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Mirrors a host folder tree locally, creating each local folder before listing it, so empty
    /// host folders also appear locally. Only plain-named files and folders are taken.
    /// </summary>
    private async Task PrepareDownloadTreeAsync(
        string hostDir,
        string localDir,
        List<(FileRow Row, string HostDir, string LocalDir)> acc,
        CancellationToken ct)
    {
        Directory.CreateDirectory(localDir);
        var items = await _session.ListHostAsync(hostDir, ct).ConfigureAwait(false);
        foreach (var f in items.Where(x => !x.IsDirectory && IsPlainName(x.Name)))
        {
            var full = Path.Combine(hostDir, f.Name);
            // FullPath here is the host path; the download itself uses HostDir and the name.
            acc.Add((FileRow.File(f.Name, full, f.Size, DateTime.SpecifyKind(new DateTime(f.ModifiedUtcTicks), DateTimeKind.Utc)), hostDir, localDir));
        }

        foreach (var d in items.Where(x => x.IsDirectory && IsPlainName(x.Name)))
            await PrepareDownloadTreeAsync(Path.Combine(hostDir, d.Name), Path.Combine(localDir, d.Name), acc, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// True only for a single path segment. "a.txt" passes; "", "..", "..." and "  " fail the trim
    /// test; "C:\x" is rooted; "sub\a" fails because its file name is "a".
    /// </summary>
    private static bool IsPlainName(string? name) =>
        !string.IsNullOrEmpty(name)
        && name.Trim(' ', '.').Length > 0
        && !Path.IsPathRooted(name)
        && name == Path.GetFileName(name);

    /// <summary>
    /// With nothing selected in the job list, every active job is asked to cancel.
    /// </summary>
    private void CancelJobButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = JobsList.SelectedItems.Cast<TransferJobVm>().ToList();
        if (selected.Count == 0)
            selected = _jobs.Where(j => j.IsActive).ToList();

        foreach (var job in selected)
            job.RequestCancel();
    }

    private void ClearDoneButton_Click(object sender, RoutedEventArgs e)
    {
        // The ToList copy lets rows be removed without editing the collection being enumerated.
        foreach (var job in _jobs.Where(j => !j.IsActive).ToList())
            _jobs.Remove(job);
    }

    private void ClearAllJobsButton_Click(object sender, RoutedEventArgs e)
    {
        // Active jobs are asked to cancel before their rows are removed. A running transfer keeps
        // going until it sees the cancel, but it no longer has a visible row.
        foreach (var job in _jobs.Where(x => x.IsActive).ToList())
            job.RequestCancel();

        _jobs.Clear();
    }

    // --- 탐색기식: 로컬 ---

    private void LocalList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (HandleExplorerKeys(e, isLocal: true))
            e.Handled = true;
    }

    private void HostList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (HandleExplorerKeys(e, isLocal: false))
            e.Handled = true;
    }

    /// <summary>
    /// Returns true for the keys it handles, so the list's PreviewKeyDown marks them handled.
    /// KeyEventArgs is passed on as the handlers' RoutedEventArgs. Delete and F2 act whatever the
    /// modifiers.
    /// </summary>
    private bool HandleExplorerKeys(KeyEventArgs e, bool isLocal)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        if (ctrl && e.Key == Key.C)
        {
            if (isLocal) LocalCopy_Click(this, e);
            else HostCopy_Click(this, e);
            return true;
        }

        if (ctrl && e.Key == Key.V)
        {
            if (isLocal) LocalPaste_Click(this, e);
            else HostPaste_Click(this, e);
            return true;
        }

        if (e.Key == Key.Delete)
        {
            if (isLocal) LocalDelete_Click(this, e);
            else HostDelete_Click(this, e);
            return true;
        }

        if (e.Key == Key.F2)
        {
            if (isLocal) LocalRename_Click(this, e);
            else HostRename_Click(this, e);
            return true;
        }

        return false;
    }

    private async void NewFolderLocal_Click(object sender, RoutedEventArgs e)
    {
        // Folder creation is refused in drive-list mode.
        if (string.IsNullOrEmpty(_localPath))
            return;

        var name = PromptName();
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            // The name is trimmed, and CreateDirectory does not fail if the folder already exists.
            var path = Path.Combine(_localPath, name.Trim());
            Directory.CreateDirectory(path);
            await RefreshLocalAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.newFolder"));
        }
    }

    private void LocalCopy_Click(object sender, RoutedEventArgs e)
    {
        var sel = LocalList.SelectedItems.Cast<FileRow>().ToList();
        if (sel.Count == 0)
            return;

        // Records the path and the folder flag of each selected row.
        _localClip = sel.Select(r => new ClipItem(r.FullPath, r.IsDirectory)).ToList();
    }

    private async void LocalPaste_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_localPath))
        {
            MessageBox.Show(this, Ui.T("ft.needFolder"), Ui.T("ft.paste"));
            return;
        }

        if (_localClip == null || _localClip.Count == 0)
        {
            MessageBox.Show(this, Ui.T("ft.clipboardEmpty"), Ui.T("ft.paste"));
            return;
        }

        try
        {
            foreach (var item in _localClip)
            {
                // Trimming the trailing backslash lets folder paths yield their name. A drive root
                // such as "C:\" gives an empty name and is skipped.
                var name = Path.GetFileName(item.Path.TrimEnd('\\'));
                if (string.IsNullOrEmpty(name))
                    continue;
                // Throws when FilePathUtil.IsSameOrInside matches the current folder against a
                // copied folder, which stops the whole paste.
                if (item.IsDirectory && FilePathUtil.IsSameOrInside(_localPath, item.Path))
                    throw new IOException(Ui.T("ft.copyIntoItself"));

                // Never overwrites: a taken name gets a numbered variant. An exception partway
                // leaves the items already pasted in place and skips the refresh.
                var dest = UniqueLocalPath(Path.Combine(_localPath, name));
                if (item.IsDirectory)
                    CopyLocalDirectory(item.Path, dest);
                else
                    File.Copy(item.Path, dest);
            }

            await RefreshLocalAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.paste"));
        }
    }

    private async void LocalDelete_Click(object sender, RoutedEventArgs e)
    {
        var sel = LocalList.SelectedItems.Cast<FileRow>().ToList();
        if (sel.Count == 0 || string.IsNullOrEmpty(_localPath))
            return;

        // The confirmation lists at most 8 names. With 10 selected, it shows 8 names followed by a
        // line with "…".
        var names = string.Join("\n", sel.Take(8).Select(i => i.Name));
        if (sel.Count > 8)
            names += "\n…";

        if (MessageBox.Show(this, Ui.Tf("ft.confirmDelete", names), Ui.T("ft.delete"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            foreach (var row in sel)
            {
                if (row.IsDirectory)
                    Directory.Delete(row.FullPath, recursive: true);
                else
                    File.Delete(row.FullPath);
            }

            await RefreshLocalAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.delete"));
        }
    }

    private async void LocalRename_Click(object sender, RoutedEventArgs e)
    {
        if (LocalList.SelectedItem is not FileRow row || string.IsNullOrEmpty(_localPath))
            return;

        var newName = PromptName(row.Name, titleKey: "ft.rename");
        // The trimmed name is compared to the original, so unchanged input does nothing.
        if (string.IsNullOrWhiteSpace(newName) || newName.Trim() == row.Name)
            return;

        try
        {
            // The target stays in the current folder; Move throws if the name is already taken.
            var dest = Path.Combine(_localPath, newName.Trim());
            if (row.IsDirectory)
                Directory.Move(row.FullPath, dest);
            else
                File.Move(row.FullPath, dest);

            await RefreshLocalAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.rename"));
        }
    }

    // --- 탐색기식: 호스트 ---

    private void HostCopy_Click(object sender, RoutedEventArgs e)
    {
        var sel = HostList.SelectedItems.Cast<FileRow>().ToList();
        if (sel.Count == 0)
            return;

        // Stores host paths for a later host-side paste; nothing is downloaded.
        _hostClip = sel.Select(r => new ClipItem(r.FullPath, r.IsDirectory)).ToList();
    }

    private async void HostPaste_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_hostPath))
        {
            MessageBox.Show(this, Ui.T("ft.needFolder"), Ui.T("ft.paste"));
            return;
        }

        if (_hostClip == null || _hostClip.Count == 0)
        {
            MessageBox.Show(this, Ui.T("ft.clipboardEmpty"), Ui.T("ft.paste"));
            return;
        }

        try
        {
            // Items are copied on the host one by one in clipboard order, and the first failure
            // stops the rest.
            foreach (var item in _hostClip)
                await _session.CopyHostAsync(item.Path, _hostPath, _cts.Token);

            await RefreshHostAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.paste"));
        }
    }

    private async void HostDelete_Click(object sender, RoutedEventArgs e)
    {
        var sel = HostList.SelectedItems.Cast<FileRow>().ToList();
        if (sel.Count == 0 || string.IsNullOrEmpty(_hostPath))
            return;

        var names = string.Join("\n", sel.Take(8).Select(i => i.Name));
        if (sel.Count > 8)
            names += "\n…";

        if (MessageBox.Show(this, Ui.Tf("ft.confirmDelete", names), Ui.T("ft.delete"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // Deleted one at a time; a failure leaves later rows in place and skips the refresh.
            foreach (var row in sel)
                await _session.DeleteHostAsync(row.FullPath, _cts.Token);

            await RefreshHostAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.delete"));
        }
    }

    private async void HostRename_Click(object sender, RoutedEventArgs e)
    {
        if (HostList.SelectedItem is not FileRow row || string.IsNullOrEmpty(_hostPath))
            return;

        var newName = PromptName(row.Name, titleKey: "ft.rename");
        if (string.IsNullOrWhiteSpace(newName) || newName.Trim() == row.Name)
            return;

        try
        {
            // Sends the full old path and the trimmed new name; the host decides the result.
            await _session.RenameHostAsync(row.FullPath, newName.Trim(), _cts.Token);
            await RefreshHostAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.rename"));
        }
    }

    /// <summary>
    /// Recursive copy: files of each level first, then its subfolders. Only the top-level target
    /// gets a unique name, so File.Copy inside a fresh folder does not clash.
    /// </summary>
    private static void CopyLocalDirectory(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(src))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));

        foreach (var dir in Directory.EnumerateDirectories(src))
            CopyLocalDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Returns dest if free, otherwise the first free numbered name: "report.txt" becomes "report
    /// (1).txt", then "report (2).txt". After 9999 taken numbers it returns the original, taken
    /// path.
    /// </summary>
    private static string UniqueLocalPath(string dest)
    {
        if (!File.Exists(dest) && !Directory.Exists(dest))
            return dest;

        var dir = Path.GetDirectoryName(dest) ?? "";
        var baseName = Path.GetFileNameWithoutExtension(dest);
        var ext = Path.GetExtension(dest);
        for (var i = 1; i < 10000; i++)
        {
            var candidate = Path.Combine(dir, $"{baseName} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }

        return dest;
    }

    private async void NewFolderHost_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_hostPath))
        {
            MessageBox.Show(this, Ui.T("ft.needHostFolder"), Ui.T("ft.newFolder"));
            return;
        }

        var name = PromptName();
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            // The host creates the folder under the current host path using the trimmed name.
            await _session.MkdirHostAsync(_hostPath, name.Trim(), _cts.Token);
            await RefreshHostAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Ui.T("ft.newFolder"));
        }
    }

    /// <summary>
    /// Builds a small modal dialog in code and returns the text only when OK is pressed. Closing
    /// the dialog any other way returns null.
    /// </summary>
    private string? PromptName(string? initial = null, string titleKey = "ft.newFolder")
    {
        var dlg = new Window
        {
            Width = 360,
            Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
        };
        Ui.SetWindowTitle(dlg, Ui.T(titleKey));

        var box = new System.Windows.Controls.TextBox
        {
            Margin = new Thickness(12),
            Height = 28,
            Text = initial ?? "",
        };
        // For rename the old name is preselected, so typing replaces it.
        if (!string.IsNullOrEmpty(initial))
            box.SelectAll();

        var ok = new System.Windows.Controls.Button
        {
            Content = "OK",
            Width = 72,
            Height = 28,
            Margin = new Thickness(12, 0, 12, 12),
            IsDefault = true,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };

        var panel = new System.Windows.Controls.DockPanel();
        // OK is docked at the bottom before the text box is added, so the box, as the last child,
        // fills the rest.
        System.Windows.Controls.DockPanel.SetDock(ok, System.Windows.Controls.Dock.Bottom);
        panel.Children.Add(ok);
        panel.Children.Add(box);
        dlg.Content = panel;

        dlg.Loaded += (_, _) => box.Focus();

        string? result = null;
        ok.Click += (_, _) =>
        {
            result = box.Text;
            // Setting DialogResult closes the modal dialog, and ShowDialog then returns true.
            dlg.DialogResult = true;
        };

        return dlg.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Closes only when the option is checked and every job's status text equals the localized
    /// done, error or cancelled text; a job still waiting keeps the window open.
    /// </summary>
    private void MaybeCloseWhenDone()
    {
        if (CloseWhenDoneCheck.IsChecked != true)
            return;

        if (_jobs.All(j => j.Status != null && (j.Status == Ui.T("ft.statusDone") || j.Status == Ui.T("ft.statusError") || j.Status == Ui.T("ft.statusCanceled"))))
            Close();
    }

    private sealed record ClipItem(string Path, bool IsDirectory);

    /// <summary>
    /// Vm stays null until the second phase of RunQueuedTransfersAsync gives each item its job row.
    /// </summary>
    private sealed class TransferWorkItem
    {
        public FileRow Row { get; }
        public string HostDir { get; }
        public string LocalDir { get; }
        public TransferJobVm? Vm { get; set; }

        public TransferWorkItem(FileRow row, string hostDir, string localDir, bool upload)
        {
            Row = row;
            HostDir = hostDir;
            LocalDir = localDir;
        }
    }

    private sealed class FileRow
    {
        public string Name { get; init; } = "";
        public string FullPath { get; init; } = "";
        public bool IsDirectory { get; init; }
        public long Size { get; init; }
        public string ModifiedText { get; init; } = "";

        public string SizeText => IsDirectory ? "" : FormatSize(Size);

        public ImageSource Icon { get; init; } = null!;

        /// <summary>
        /// A missing date or zero ticks shows a blank date; otherwise it is shown in local time as
        /// "yyyy-MM-dd HH:mm".
        /// </summary>
        public static FileRow Dir(string name, string full, DateTime? m = null, bool isDrive = false) =>
            new()
            {
                Name = name,
                FullPath = full,
                IsDirectory = true,
                ModifiedText = m is { Ticks: not 0 } ? m.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "",
                Icon = isDrive ? ShellIconCache.ForDrive() : ShellIconCache.ForFolder(),
            };

        public static FileRow File(string name, string full, long size, DateTime m) =>
            new()
            {
                Name = name,
                FullPath = full,
                IsDirectory = false,
                Size = size,
                ModifiedText = m.Ticks == 0 ? "" : m.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                Icon = ShellIconCache.ForFile(name),
            };

        /// <summary>
        /// Binary units. 1023 gives "1023 B", 1536 gives "1.5 KB", and GB values keep up to two
        /// decimals.
        /// </summary>
        private static string FormatSize(long n)
        {
            if (n < 1024)
                return $"{n} B";
            if (n < 1024L * 1024)
                return $"{n / 1024.0:0.#} KB";
            if (n < 1024L * 1024 * 1024)
                return $"{n / (1024.0 * 1024):0.#} MB";
            return $"{n / (1024.0 * 1024 * 1024):0.##} GB";
        }
    }
}
