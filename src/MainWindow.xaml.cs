/*
 * Runs the main window of a peer-to-peer remote screen tool. On load it checks the signaling
 * server, obtains this machine's session ID and polls that ID for claims. Accepting a claim makes
 * this side the host: it dials the viewer's advertised host and port, then starts screen capture
 * and input handling. The Connect button makes this side the viewer: it opens a listener, claims
 * the peer's ID with its own address and waits for the host's hello. Either role wraps the TCP
 * stream in one FrameChannel shared by its sender and receiver components, and
 * TeardownPipelineAsync and CleanupSessionAsync undo that setup. The flags _sessionActive,
 * _connectInProgress and _claimHandled decide which buttons are enabled, and viewer file mode is
 * serialized by a semaphore and backed by ping and video-resume background tasks.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenlavia.Desktop.Shared;
using Fenlavia.Desktop.SignalingClient;
using Fenlavia.Desktop.Host;
using Fenlavia.Desktop.Viewer;

namespace Fenlavia.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// Loaded once in the constructor; supplies the server URL, listen port, advertised host,
        /// protocol version, accept timeout and video limits used throughout.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Created from the settings' server URL and disposed only in the Closed handler, after the
        /// lifetime token is cancelled.
        /// </summary>
        private readonly SignalingApiClient _api;
        /// <summary>
        /// Window-wide token: the claim poll, ID issue and release calls and every connect
        /// attempt's linked source hang off it, so cancelling it in OnClosing stops them all.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();

        /// <summary>
        /// This machine's ID, null until issued, after a failed renewal and while closing; the poll
        /// loop exits when it turns null, and the Connect button stays disabled while it is null.
        /// </summary>
        private string? _mySessionId;
        /// <summary>
        /// Viewer-side listener for the host's dial-back; StartAsViewerAsync takes it over and
        /// stops it once the connection is accepted, and the connect finally block stops it if no
        /// session started.
        /// </summary>
        private InboundListener? _inbound;
        /// <summary>
        /// The live TCP connection; it is closed only when TeardownPipelineAsync runs with
        /// closeTransport set.
        /// </summary>
        private TcpClient? _sessionClient;
        /// <summary>
        /// Framing over the TCP stream, shared by every sender and receiver of the current session;
        /// null whenever no pipeline exists.
        /// </summary>
        private FrameChannel? _channel;
        /// <summary>
        /// Only the host role fills _videoSender, _inputReceiver and _hostFileService, and only the
        /// viewer role fills _videoReceiver and _fileTransferSession; teardown disposes whichever
        /// are non-null.
        /// </summary>
        private TileVideoSender? _videoSender;
        private TileVideoReceiver? _videoReceiver;
        private HostInputReceiver? _inputReceiver;
        private HostFileService? _hostFileService;
        private FileTransferSession? _fileTransferSession;
        /// <summary>viewer 가 현재 화면(파일 화면) 중일 때 1(Interlocked).</summary>
        private int _viewerFileMode;
        /// <summary>파일 화면 진입 성공 여부 — 뷰어 창 닫기/피어 이탈 시 ExitFileModeAsync 보장용.</summary>
        private bool _viewerFileModeEntered;
        /// <summary>수신 정지 감시 취소용.</summary>
        private CancellationTokenSource? _videoResumeWatchCts;
        /// <summary>FileMode 중 정기 ping — IDLE 해제·회선 관찰용.</summary>
        private CancellationTokenSource? _fileModePingCts;
        /// <summary>
        /// Serializes EnterViewerFileModeAsync and ExitViewerFileModeAsync so an enter and an exit
        /// never interleave their detach, send and reattach steps.
        /// </summary>
        private readonly SemaphoreSlim _fileModeGate = new(1, 1);
        /// <summary>
        /// Viewer-only input forwarders bound to the viewer window; they are detached while file
        /// mode is active and disposed in teardown.
        /// </summary>
        private MouseInputSender? _mouseSender;
        private KeyboardInputSender? _keyboardSender;
        /// <summary>
        /// The open viewer window, cleared before it is closed so the window's UserClosed handler
        /// can tell an owner close apart from a user close.
        /// </summary>
        private ViewerSessionWindow? _viewerWindow;

        /// <summary>
        /// Result of WatchPeerOutcomeAsync while the viewer waits for the host to accept.
        /// </summary>
        private enum PeerWatchOutcome
        {
            /// <summary>
            /// The peer's session status became Rejected.
            /// </summary>
            Rejected,
            /// <summary>
            /// The peer's session no longer exists on the server.
            /// </summary>
            Gone,
            /// <summary>
            /// The peer's session went back to Waiting, so the claim was dropped without a
            /// rejection.
            /// </summary>
            Cleared
        }

        /// <summary>
        /// True from a validated Connect click until that handler's finally block, including while
        /// Stop is cancelling the attempt.
        /// </summary>
        private bool _connectInProgress;
        private CancellationTokenSource? _connectCts;
        /// <summary>수락 대기 중인 상대 세션 ID(취소 시 Reject 용).</summary>
        private string? _connectingPeerId;
        /// <summary>최근 Remote Desktop 세션 감사 로그 ID.</summary>
        private string? _auditSessionId;

        /// <summary>수신 슬롯 수락 처리 중.</summary>
        private bool _claimHandled;
        /// <summary>Remote Desktop 파이프라인이 살아 있는지.</summary>
        private bool _sessionActive;
        /// <summary>
        /// Set on the first Closing event; it stops repeated close cleanup and suppresses
        /// disconnect handling and popups while the window shuts down.
        /// </summary>
        private bool _localClosing;
        /// <summary>닫기 전 정리(종료 알림·ID 반납)를 마쳤는지 — 마칠 때까지 창 닫기를 미룬다.</summary>
        private bool _closeCleanupDone;
        /// <summary>상대 이탈 팝업을 이미 표시했는지.</summary>
        private bool _disconnectNotified;

        /// <summary>실제 프레임으로 Present 된 횟수 — 수신 정지/해제 판정.</summary>
        private int _presentedFrames;
        /// <summary>
        /// Last resolution written to the log, reset to zero by ResetToIdleUi so the first frame of
        /// the next session is logged again.
        /// </summary>
        private int _loggedVideoWidth;
        private int _loggedVideoHeight;

        /// <summary>
        /// Order matters here: controls must exist before the ID box is attached, saved UI language
        /// must be loaded before ApplyChromeLanguage, and settings must load before the API client
        /// that needs their server URL.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            SessionIdInput.Attach(PeerIdBox, SessionIdInput.DefaultMaxDigits);
            Ui.LoadSaved();
            _settings = AppSettings.Load();
            _api = new SignalingApiClient(_settings.ServerBaseUrl);

            Loaded += OnLoaded;
            Closing += OnClosing;
            // On final close the language handler is removed first, so the Ui event no longer
            // calls into this window, and then the token and the client are released.
            Closed += (_, _) =>
            {
                Ui.LanguageChanged -= OnUiLanguageChanged;
                _lifetime.Cancel();
                _api.Dispose();
                _lifetime.Dispose();
            };
            Ui.LanguageChanged += OnUiLanguageChanged;
            ApplyChromeLanguage();
        }

        /// <summary>
        /// The language event can be raised from any thread; Invoke runs the relabel synchronously
        /// on the UI thread.
        /// </summary>
        private void OnUiLanguageChanged()
        {
            Dispatcher.Invoke(ApplyChromeLanguage);
        }

        /// <summary>
        /// UpdateActionChrome disables both language links during a connect or a session, so
        /// switching only happens while idle.
        /// </summary>
        private void LangEngLink_Click(object sender, MouseButtonEventArgs e)
        {
            Ui.SetLanguage(AppLang.Eng);
            AppendLog(Ui.Tf("log.langSwitched", "ENG"));
        }

        private void LangKorLink_Click(object sender, MouseButtonEventArgs e)
        {
            Ui.SetLanguage(AppLang.Kor);
            AppendLog(Ui.Tf("log.langSwitched", "KOR"));
        }

        private void CreditText_Click(object sender, MouseButtonEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// The auth controls are always collapsed by UpdateAuthChrome, so this handler only acts if
        /// it is reached some other way.
        /// </summary>
        private void LogoutLink_Click(object sender, MouseButtonEventArgs e)
        {
            ViewerAuthSession.Logout();
            AppendLog(Ui.T("auth.loggedOut"));
            UpdateAuthChrome();
        }

        /// <summary>
        /// Refuses to open a second sign-in when a token is already held.
        /// </summary>
        private void LoginLink_Click(object sender, MouseButtonEventArgs e)
        {
            if (ViewerAuthSession.IsLoggedIn)
                return;
            ShowLoginDialog();
        }

        /// <summary>Remote ID 입력칸으로 포커스 — STA 아이들/노 피어 경로에서도 UI 스레드로만 디스패치.</summary>
        private void FocusPeerIdBox()
        {
            // Checked here and again inside the queued callback, because a connect can disable the
            // box between queuing and running at Input priority.
            if (!PeerIdBox.IsEnabled)
                return;
            Dispatcher.BeginInvoke(() =>
            {
                if (!PeerIdBox.IsEnabled)
                    return;
                PeerIdBox.Focus();
                PeerIdBox.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>미발급 ID(404)는 작은 안내창을 띄우고 Remote ID 입력칸으로 포커스한다.</summary>
        private void ShowNoPeerIdDialog()
        {
            // Used both before and after a claim when the server does not know the entered peer
            // ID.
            MessageBox.Show(
                this,
                Ui.T("status.noPeerId") + Environment.NewLine + Ui.T("log.checkPeerRunning"),
                "Fenlavia",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            FocusPeerIdBox();
        }

        /// <summary>
        /// Success requires both a true dialog result and a logged-in session; otherwise focus goes
        /// back to the peer ID box for another try.
        /// </summary>
        private bool ShowLoginDialog()
        {
            bool ok = new ViewerLoginWindow(_api, ViewerAuthSession.LoadLastUsername())
            {
                Owner = this
            }.ShowDialog() == true && ViewerAuthSession.IsLoggedIn;
            UpdateAuthChrome();
            if (ok)
                AppendLog(Ui.Tf("auth.viewerSignedIn", ViewerAuthSession.Username ?? ""));
            else
                FocusPeerIdBox();
            return ok;
        }

        /// <summary>뷰어 로그인 UI는 최종 익명 전용 뷰어 모드에서 숨긴다.</summary>
        private void UpdateAuthChrome()
        {
            // Every auth element is collapsed whatever the login state, so the Login and Logout
            // links are never visible in this window.
            void Apply()
            {
                ViewerAuthText.Visibility = Visibility.Collapsed;
                AuthSep1.Visibility = Visibility.Collapsed;
                LoginLink.Visibility = Visibility.Collapsed;
                AuthSep2.Visibility = Visibility.Collapsed;
                LogoutLink.Visibility = Visibility.Collapsed;
            }

            // Runs inline on the UI thread and is queued otherwise, since it is also called from
            // background continuations.
            if (Dispatcher.CheckAccess())
                Apply();
            else
                Dispatcher.InvokeAsync(Apply);
        }

        /// <summary>
        /// Relabels all chrome from the current language; it runs at construction and on every
        /// language change.
        /// </summary>
        private void ApplyChromeLanguage()
        {
            Ui.SetWindowTitle(this);
            MyIdLabel.Text = Ui.T("label.myId");
            PeerIdLabel.Text = Ui.T("label.peerId");
            MessagesLabel.Text = Ui.T("label.messages");
            ReissueMyIdButton.Content = Ui.T("btn.reissueId");
            ConnectButton.Content = Ui.T("btn.connect");
            StopButton.Content = Ui.T("btn.stop");
            RemotePlaceholder.Text = Ui.T("hint.idle");
            CreditText.Text = Ui.T("credit");
            CreditText.ToolTip = Ui.T("about.title");

            bool eng = Ui.Current == AppLang.Eng;
            LangEngLink.FontWeight = eng ? FontWeights.Bold : FontWeights.Normal;
            LangEngLink.Foreground = eng
                ? (Brush)FindResource("Brush.Accent")
                : (Brush)FindResource("Brush.Muted");
            LangKorLink.FontWeight = eng ? FontWeights.Normal : FontWeights.Bold;
            LangKorLink.Foreground = eng
                ? (Brush)FindResource("Brush.Muted")
                : (Brush)FindResource("Brush.Accent");
            UpdateAuthChrome();

            // While a connect or session is running, the status line carries live state and is
            // left alone, except for the starting text, which is retranslated.
            if (!_sessionActive && !_connectInProgress)
                SetIdleStatus();
            else
            {
                var s = StatusText.Text;
                if (s == "시작 중…" || s == "Starting…")
                    StatusText.Text = Ui.T("status.starting");
            }

            // The open viewer window relabels itself as well.
            _viewerWindow?.ApplyLanguage();
        }

        /// <summary>
        /// Two-pass close: the first Closing cancels the close and runs the async cleanup, then
        /// sets _closeCleanupDone and calls Close again, and that second Closing returns at the
        /// first check and lets the window close.
        /// </summary>
        private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_closeCleanupDone) return;
            // Every pass before cleanup finishes is cancelled, including a second close request
            // that arrives during cleanup.
            e.Cancel = true;
            // A repeated close request while cleanup is running returns here instead of starting a
            // second cleanup.
            if (_localClosing) return;
            _localClosing = true;
            // Cancelling the lifetime first stops the claim poll and any pending connect attempt
            // before the session is torn down.
            _lifetime.Cancel();
            CloseViewerWindow();
            await CleanupSessionAsync(sendBye: true).ConfigureAwait(true);

            // The field is cleared before the release call so the poll loop, which checks it each
            // pass, stops instead of renewing the ID.
            var sid = _mySessionId;
            _mySessionId = null;
            if (sid != null)
            {
                try
                {
                    // The lifetime token is already cancelled, so the release gets its own
                    // two-second limit; any failure is ignored so the window can still close.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _api.ReleaseAsync(sid, cts.Token).ConfigureAwait(true);
                }
                catch { }
            }
            _closeCleanupDone = true;
            Close();
        }

        /// <summary>
        /// Startup: a failed health check or a failed ID issue leaves _mySessionId null, which
        /// keeps Connect disabled while Reissue stays enabled so the user can retry.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus(Ui.T("status.checkingServer"));
                AppendLog(Ui.T("status.checkingServer"));
                var ok = await _api.CheckHealthAsync(_lifetime.Token).ConfigureAwait(true);
                if (!ok)
                {
                    SetStatus(Ui.T("status.serverFail"));
                    AppendLog(Ui.T("log.serverFail"));
                    UpdateActionChrome();
                    return;
                }

                AppendLog(Ui.T("log.serverOk"));
                SetStatus(Ui.T("status.issuingSession"));
                AppendLog(Ui.T("status.issuingSession"));
                var session = await _api.CreateSessionAsync(_lifetime.Token);
                _mySessionId = session.Id;
                MyIdText.Text = FormatSessionId(session.Id);
                SetIdleStatus();
                AppendLog(Ui.Tf("log.myId", FormatSessionId(session.Id)));
                UpdateActionChrome();
                // Fire-and-forget; the loop keeps running on this window's lifetime token until
                // close or until the ID is lost.
                _ = PollForClaimAsync(_lifetime.Token);
            }
            catch (Exception)
            {
                SetStatus(Ui.T("status.serverFail"));
                AppendLog(Ui.T("log.serverFail"));
                UpdateActionChrome();
            }
        }

        /// <summary>
        /// Every 800 ms it sends a heartbeat for this ID and reads the session; a refused heartbeat
        /// or a missing session renews the ID, and a Claimed status that carries a viewer host and
        /// port starts the accept flow.
        /// </summary>
        private async Task PollForClaimAsync(CancellationToken ct)
        {
            // The loop reads _mySessionId on each pass, so a reissued ID is picked up, and a
            // renewal failure that nulls it ends the loop.
            while (!ct.IsCancellationRequested && _mySessionId != null)
            {
                try
                {
                    if (!await _api.HeartbeatAsync(_mySessionId, ct))
                    {
                        // continue skips the delay, so the new ID gets its heartbeat straight
                        // away.
                        await RenewMySessionAsync(Ui.T("status.sessionRenewed"));
                        continue;
                    }

                    var session = await _api.GetSessionAsync(_mySessionId, ct);
                    if (session == null)
                    {
                        await RenewMySessionAsync(Ui.T("status.sessionRenewed"));
                        continue;
                    }

                    // _claimHandled stops the same claim from opening a second dialog while the
                    // first is still being handled or the session is running.
                    if (!_claimHandled && !_sessionActive &&
                        string.Equals(session.Status, "Claimed", StringComparison.OrdinalIgnoreCase) &&
                        session.ViewerHost != null &&
                        session.ViewerPort is int port)
                    {
                        _claimHandled = true;
                        // Awaited in the loop, so polling pauses while the accept dialog is open
                        // and resumes once the host pipeline has started or the claim has been
                        // rejected.
                        await HandleIncomingClaimAsync(session.ViewerHost, port, ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Other errors are only logged; the loop keeps polling after the normal delay.
                    await Dispatcher.InvokeAsync(() => { AppendLog(Ui.T("log.pollError")); });
                }

                try
                {
                    await Task.Delay(800, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Touches the UI only through Dispatcher.InvokeAsync, so it does not depend on which
        /// thread the poll loop resumes on.
        /// </summary>
        private async Task HandleIncomingClaimAsync(string host, int port, CancellationToken ct)
        {
            var displayHost = OutboundConnector.NormalizeHost(host);
            // Blocks on a modal accept dialog that closes itself after the configured accept
            // timeout and reports accepted, timed out or another result.
            var decision = await Dispatcher.InvokeAsync(() =>
            {
                WindowActivation.BringToForeground(this);
                var win = new AcceptClaimWindow(displayHost, port, _settings.AcceptTimeoutSeconds) { Owner = this };
                win.ShowDialog();
                return win.Result;
            });

            // Any result other than Accepted is a refusal: the server is told to reject, and the
            // claim flag is reset so the next claim can be shown.
            if (decision != AcceptClaimWindow.AcceptResult.Accepted)
            {
                var status = decision == AcceptClaimWindow.AcceptResult.TimedOut
                    ? Ui.T("status.acceptTimeoutShort")
                    : Ui.T("status.rejectedShort");
                await Dispatcher.InvokeAsync(() =>
                {
                    SetStatus(status);
                    AppendLog(status);
                });
                try
                {
                    // A failed reject notice is only logged; the local state is still reset.
                    if (_mySessionId != null)
                        await _api.RejectAsync(_mySessionId, ct).ConfigureAwait(true);
                }
                catch (Exception)
                {
                    await Dispatcher.InvokeAsync(() => { AppendLog(Ui.T("log.rejectNotifyFail")); });
                }

                _claimHandled = false;
                var statusAfter = decision == AcceptClaimWindow.AcceptResult.TimedOut
                    ? Ui.T("status.afterTimeoutWait")
                    : Ui.T("status.afterRejectWait");
                await Dispatcher.InvokeAsync(() =>
                {
                    SetStatus(statusAfter);
                    AppendLog(statusAfter);
                });
                return;
            }

            try
            {
                var connectHost = OutboundConnector.NormalizeHost(host);
                await Dispatcher.InvokeAsync(() =>
                {
                    SetStatus(Ui.T("status.connectingPeer"));
                    AppendLog(Ui.T("log.connectTry"));
                });
                // Dials the viewer's listener and exchanges hello messages at the configured
                // protocol version; a failure here falls to the catch below.
                var (client, peer) = await OutboundConnector.ConnectAndHelloAsync(
                    connectHost,
                    port,
                    _settings.ProtocolVersion,
                    ct);

                // A failed connected mark is ignored, so the session still starts.
                if (_mySessionId != null)
                {
                    try { await _api.MarkConnectedAsync(_mySessionId, ct).ConfigureAwait(true); }
                    catch { /* ignore */ }
                }

                // Starts the host pipeline on the connected client; any exception while starting
                // also lands in the catch below.
                await StartAsHostAsync(client, peer);
            }
            catch (Exception)
            {
                // On a failed dial or start, the claim is rejected on the server and the ID is
                // kept, so the viewer can claim it again.
                await Dispatcher.InvokeAsync(() =>
                {
                    SetStatus(Ui.T("status.connectFail"));
                    AppendLog(Ui.T("status.connectFail"));
                });
                try
                {
                    if (_mySessionId != null)
                        await _api.RejectAsync(_mySessionId, ct).ConfigureAwait(true);
                }
                catch { }

                // Drop the claim state so the dead slot does not block new claims.
                _claimHandled = false;
                await Dispatcher.InvokeAsync(() =>
                {
                    var line = Ui.T("status.reconnectSameId");
                    SetStatus(line);
                    AppendLog(line);
                });
            }
        }

        /// <summary>
        /// Enter in the ID box goes through the same validation and connect path as the button.
        /// </summary>
        private void PeerIdBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            ConnectButton_Click(ConnectButton, new RoutedEventArgs());
            e.Handled = true;
        }

        /// <summary>
        /// Viewer connect: it checks the ID, confirms the peer exists, opens a listener, claims the
        /// peer with this machine's advertised address, and then races the host's dial-back against
        /// a peer-status watch and a local timeout.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while an attempt or a session is already running.
            if (_connectInProgress || _sessionActive) return;

            // Checks run in order: empty, incomplete for the maximum digit count, then equal to
            // this machine's own ID.
            var peerId = SessionIdInput.Normalize(PeerIdBox.Text);
            if (string.IsNullOrEmpty(peerId))
            {
                MessageBox.Show(this, Ui.T("msg.enterPeerId"), "Fenlavia");
                FocusPeerIdBox();
                return;
            }

            if (!SessionIdInput.IsComplete(peerId, SessionIdInput.DefaultMaxDigits))
            {
                MessageBox.Show(this, Ui.T("msg.invalidPeerId"), "Fenlavia");
                FocusPeerIdBox();
                return;
            }

            if (string.Equals(peerId, _mySessionId, StringComparison.Ordinal))
            {
                MessageBox.Show(this, Ui.T("msg.selfId"), "Fenlavia");
                FocusPeerIdBox();
                return;
            }

            _connectInProgress = true;
            _connectingPeerId = peerId;
            UpdateActionChrome();
            // Any leftover source is cancelled and disposed; the new one is linked to the lifetime
            // token, so closing the window also cancels this attempt.
            _connectCts?.Cancel();
            _connectCts?.Dispose();
            _connectCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // This attempt keeps its own reference, so the finally block disposes only the source
            // it created.
            var acceptCts = _connectCts;
            try
            {
                SetStatus(Ui.T("status.checkingPeer"));
                AppendLog(Ui.T("status.checkingPeer"));
                var peer = await _api.GetSessionAsync(peerId, acceptCts.Token).ConfigureAwait(true);
                // A null result means the server does not know this ID; a modal box says so and
                // focus returns to the box.
                if (peer == null)
                {
                    SetStatus(Ui.T("status.noPeerId"));
                    AppendLog(Ui.T("status.noPeerId"));
                    ShowNoPeerIdDialog();
                    return;
                }

                SetStatus(Ui.T("status.listenStart"));
                AppendLog(Ui.T("status.listenStart"));
                // A previous listener is stopped before a new one binds to the configured port.
                _inbound?.Stop();
                _inbound = new InboundListener();
                _inbound.Start(_settings.ListenPort);
                SetStatus(Ui.T("status.claiming"));
                AppendLog(Ui.T("log.connectTry"));
                var viewerAccessToken = ViewerAuthSession.AccessToken;
                // The server is told where the host should dial: the advertised host plus the port
                // the listener actually bound; a blank viewer token is sent as null, which claims
                // anonymously.
                await _api.ClaimAsync(
                    peerId,
                    _settings.AdvertiseHost,
                    _inbound.BoundPort,
                    string.IsNullOrWhiteSpace(viewerAccessToken) ? null : viewerAccessToken,
                    acceptCts.Token);
                SetStatus(Ui.T("status.waitAccept"));
                AppendLog(Ui.T("status.waitAccept"));

                var acceptTask = _inbound.AcceptAndHelloAsync(_settings.ProtocolVersion, acceptCts.Token);
                var rejectWatch = WatchPeerOutcomeAsync(peerId, acceptCts.Token);
                // The local limit is the accept timeout clamped to 5–300 seconds plus 5: a setting
                // of 30 gives 35 s, 2 gives 10 s and 1000 gives 305 s.
                var localTimeout = Task.Delay(
                    TimeSpan.FromSeconds(
                        Math.Clamp(_settings.AcceptTimeoutSeconds, 5, 300) + 5),
                    acceptCts.Token);
                var done = await Task.WhenAny(acceptTask, rejectWatch, localTimeout).ConfigureAwait(true);
                // When the accept did not win, the shared token stops the other waits, the
                // listener is stopped, and the accept task is awaited with its error swallowed so
                // it is always observed.
                if (done != acceptTask)
                {
                    acceptCts.Cancel();
                    _inbound?.Stop();
                    _inbound = null;
                    try { await acceptTask.ConfigureAwait(true); } catch { }

                    if (done == localTimeout)
                    {
                        var msg = Ui.T("status.acceptTimedOut");
                        SetStatus(msg);
                        AppendLog(msg);
                        return;
                    }

                    // Here the completed task must be the watch, so awaiting it returns its result
                    // at once.
                    var outcome = await rejectWatch.ConfigureAwait(true);
                    if (outcome == PeerWatchOutcome.Rejected)
                    {
                        SetStatus(Ui.T("status.peerRejected"));
                        AppendLog(Ui.T("status.peerRejected"));
                        return;
                    }
                    if (outcome == PeerWatchOutcome.Gone)
                    {
                        SetStatus(Ui.T("status.noPeerId"));
                        AppendLog(Ui.T("log.peerSessionGone"));
                        return;
                    }
                    // The Cleared outcome means the peer's session went back to Waiting.
                    SetStatus(Ui.T("status.peerCancelled"));
                    AppendLog(Ui.T("status.peerCancelled"));
                    return;
                }

                // The winning accept returns the socket and the host's hello; cancelling
                // afterwards ends the status watch and the timeout delay.
                var (client, hello) = await acceptTask.ConfigureAwait(true);
                acceptCts.Cancel();

                // A fresh token is used because acceptCts was just cancelled; a failed mark does
                // not stop the session from starting.
                try { await _api.MarkConnectedAsync(peerId, CancellationToken.None).ConfigureAwait(true); }
                catch { }

                await StartAsViewerAsync(client, hello, peerId);
            }
            catch (SessionNotFoundException)
            {
                SetStatus(Ui.T("status.noPeerId"));
                AppendLog(Ui.T("status.noPeerId"));
                ShowNoPeerIdDialog();
            }
            catch (AuthApiException)
            {
                // Stored viewer token no longer matches the server account(s) (e.g. after a server DB reset). Drop it so the next connect is anonymous.
                ViewerAuthSession.ClearToken();
                UpdateAuthChrome();
                SetStatus(Ui.T("status.connectFailed"));
                AppendLog(Ui.T("status.connectFailed"));
            }
            catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
            {
                SetStatus(Ui.T("status.connectCancelled"));
                AppendLog(Ui.T("status.connectCancelled"));
            }
            catch (Exception)
            {
                SetStatus(Ui.T("status.connectFailed"));
                AppendLog(Ui.T("status.connectFailed"));
            }
            finally
            {
                // On any path that did not start a session, the listener is stopped.
                if (!_sessionActive)
                {
                    _inbound?.Stop();
                    _inbound = null;
                }
                _connectInProgress = false;
                _connectingPeerId = null;
                // The field is disposed and cleared only if it still holds this attempt's source.
                if (ReferenceEquals(_connectCts, acceptCts))
                {
                    _connectCts.Dispose();
                    _connectCts = null;
                }
                UpdateActionChrome();
            }
        }

        /// <summary>
        /// Stop has two modes: during a connect attempt it aborts the attempt, and during a session
        /// it ends the session.
        /// </summary>
        private async void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (_connectInProgress)
            {
                var pendingPeerId = _connectingPeerId;
                AppendLog(Ui.T("log.stopConnect"));
                SetStatus(Ui.T("status.stoppingConnect"));
                // Cancelling wakes the awaits in ConnectButton_Click, whose finally block resets
                // the connect flags; rejecting the pending peer ID frees the slot this side
                // claimed.
                try { _connectCts?.Cancel(); }
                catch { }
                try { _inbound?.Stop(); }
                catch { }
                if (!string.IsNullOrWhiteSpace(pendingPeerId))
                {
                    try { await _api.RejectAsync(pendingPeerId, CancellationToken.None).ConfigureAwait(true); }
                    catch { }
                }
                return;
            }

            if (!_sessionActive) return;

            // Disabled at once so a second click cannot start another cleanup while this one runs.
            StopButton.IsEnabled = false;
            try
            {
                // Setting this first makes a disconnect report raised by the teardown return
                // early, so no extra popup appears.
                _disconnectNotified = true;
                AppendLog(Ui.T("log.stoppingSession"));
                await CleanupSessionAsync(sendBye: true).ConfigureAwait(true);
                ResetToIdleUi();
                AppendLog(Ui.T("log.sessionStopped"));
            }
            finally
            {
                UpdateActionChrome();
            }
        }

        /// <summary>
        /// Busy means connecting or in session: then only Stop is enabled; when idle, Stop is
        /// disabled, Reissue, the ID box and the language links are enabled, and Connect is enabled
        /// only once an ID has been issued.
        /// </summary>
        private void UpdateActionChrome()
        {
            void Apply()
            {
                var busy = _connectInProgress || _sessionActive;
                StopButton.IsEnabled = busy;
                var canRenew = !busy;
                ReissueMyIdButton.IsEnabled = canRenew;
                PeerIdBox.IsEnabled = canRenew;
                LangEngLink.IsEnabled = canRenew;
                LangKorLink.IsEnabled = canRenew;
                ConnectButton.IsEnabled = canRenew && _mySessionId != null;
            }

            if (Dispatcher.CheckAccess())
                Apply();
            else
                Dispatcher.InvokeAsync(Apply);
        }

        /// <summary>
        /// Polls the peer's session every 300 ms; a status still marked Claimed keeps waiting,
        /// transient errors are swallowed, and cancellation always surfaces as an exception.
        /// </summary>
        private async Task<PeerWatchOutcome> WatchPeerOutcomeAsync(string peerId, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // No UI is touched here, so continuations run off the UI thread.
                    var peer = await _api.GetSessionAsync(peerId, ct).ConfigureAwait(false);
                    if (peer == null)
                        return PeerWatchOutcome.Gone;
                    if (string.Equals(peer.Status, "Rejected", StringComparison.OrdinalIgnoreCase))
                        return PeerWatchOutcome.Rejected;
                    if (string.Equals(peer.Status, "Waiting", StringComparison.OrdinalIgnoreCase))
                        return PeerWatchOutcome.Cleared;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch { /* transient */ }

                await Task.Delay(300, ct).ConfigureAwait(false);
            }

            // A loop that ended through its condition still throws, so callers see a cancellation
            // rather than an outcome.
            ct.ThrowIfCancellationRequested();
            return PeerWatchOutcome.Cleared;
        }

        /// <summary>
        /// Host start: any old pipeline is torn down together with its socket, then the channel is
        /// built and shared by the file service, the screen sender and the input receiver.
        /// </summary>
        private async Task StartAsHostAsync(TcpClient client, HelloMessage peerHello)
        {
            // After this ConfigureAwait(false) the method may continue off the UI thread, which is
            // why the UI updates at the end go through the dispatcher.
            await TeardownPipelineAsync(closeTransport: true).ConfigureAwait(false);
            _disconnectNotified = false;

            _sessionActive = true;
            _auditSessionId = _mySessionId;
            _sessionClient = client;
            _channel = new FrameChannel(client.GetStream());

            _hostFileService = new HostFileService(_channel);

            // Settings are clamped: tile size 8–256, JPEG quality 1–100 and frame rate 1–60, so a
            // tile size of 500 becomes 256 and a frame rate of 0 becomes 1; the maximum width is
            // passed through unclamped.
            _videoSender = new TileVideoSender(_channel)
            {
                MaxWidth = _settings.VideoMaxWidth,
                TileSize = Math.Clamp(_settings.VideoTileSize, 8, 256),
                JpegQuality = Math.Clamp(_settings.VideoJpegQuality, 1, 100),
                TargetFps = Math.Clamp(_settings.VideoTargetFps, 1, 60),
                OnCaptureBackendChanged = backend =>
                {
                    _ = Dispatcher.InvokeAsync(() => AppendLog(Ui.Tf("log.captureBackend", backend)));
                }
            };
            // File mode requests from the viewer pause screen capture on entry and resume it on
            // exit; the peer disconnect path is shared with the viewer role.
            _inputReceiver = new HostInputReceiver(
                _channel,
                _hostFileService,
                enterFileMode: () =>
                {
                    _videoSender?.Pause();
                    _ = Dispatcher.InvokeAsync(() => AppendLog(Ui.T("log.fileModeEnter")));
                    return Task.CompletedTask;
                },
                exitFileMode: () =>
                {
                    _videoSender?.Resume();
                    _ = Dispatcher.InvokeAsync(() => AppendLog(Ui.T("log.fileModeExit")));
                },
                onPeerDisconnected: OnPeerDisconnected);
            // The input receiver starts before the sender, so incoming control frames are read
            // from the first video frame on.
            _inputReceiver.Start();
            _videoSender.Start();

            await Dispatcher.InvokeAsync(() =>
            {
                SetStatus(Ui.T("status.hostActive"), connected: true);
                AppendLog(Ui.T("log.remoteConnected"));
                UpdateActionChrome();
                // The host window is minimized once the session is running.
                WindowState = WindowState.Minimized;
            });
        }

        /// <summary>
        /// Viewer start: the old pipeline is torn down without closing its transport, then the
        /// receiver is built to draw frames, report disconnects and pass file payloads on to the
        /// file transfer session.
        /// </summary>
        private async Task StartAsViewerAsync(TcpClient client, HelloMessage peerHello, string peerSessionId)
        {
            await TeardownPipelineAsync(closeTransport: false).ConfigureAwait(false);
            _disconnectNotified = false;

            _sessionActive = true;
            _auditSessionId = peerSessionId;
            _sessionClient = client;
            _channel = new FrameChannel(client.GetStream());

            _fileTransferSession = new FileTransferSession(_channel);
            _videoReceiver = new TileVideoReceiver(
                _channel,
                OnRemoteFrame,
                OnPeerDisconnected,
                payload => _fileTransferSession?.HandlePayloadAsync(payload));
            _videoReceiver.Start();

            // The listener is taken out of the field before it is stopped, since the connection it
            // produced is already in use.
            var pendingInbound = _inbound;
            _inbound = null;
            pendingInbound?.Stop();

            SetStatus(Ui.T("status.viewerActive"), connected: true);
            AppendLog(Ui.T("log.remoteConnected"));
            UpdateActionChrome();

            // The viewer window opens last, after the channel exists, because the input senders
            // need it.
            OpenViewerWindow();
        }

        /// <summary>
        /// Any previous viewer window is closed first; a user close of this window ends the session
        /// and sends a bye.
        /// </summary>
        private void OpenViewerWindow()
        {
            CloseViewerWindow();
            var win = new ViewerSessionWindow
            {
                Owner = this,
                BeginFileTransferAsync = EnterViewerFileModeAsync,
                EndFileTransferAsync = ExitViewerFileModeAsync
            };
            win.UserClosed += () =>
            {
                // The reference check ignores a close from a window that is no longer current, so
                // it cannot end a newer session.
                if (!ReferenceEquals(_viewerWindow, win))
                    return;
                _viewerWindow = null;
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    // Skipped while the app is closing or once the session has already ended
                    // elsewhere.
                    if (_localClosing || !_sessionActive)
                        return;
                    await EndSessionWithDisconnectUiAsync(sendBye: true).ConfigureAwait(true);
                });
            };
            _viewerWindow = win;

            // _channel was just set by StartAsViewerAsync, which calls this method right after
            // building it.
            _mouseSender = new MouseInputSender(_channel!, win.RemoteView);
            _mouseSender.Attach();
            _keyboardSender = new KeyboardInputSender(_channel!, win);
            _keyboardSender.Attach();
            win.Show();
            win.Activate();
            win.FocusRemote();
        }

        /// <summary>
        /// Viewer file mode: input is detached, the host is told to enter file mode, and the method
        /// waits for the receiver to confirm within 15 s, then returns the shared transfer session.
        /// </summary>
        private async Task<FileTransferSession?> EnterViewerFileModeAsync()
        {
            // Checked before and after the gate, since the session can end while this call waits
            // its turn.
            if (!_sessionActive || _channel == null || _videoReceiver == null || _fileTransferSession == null)
                return null;
            await _fileModeGate.WaitAsync().ConfigureAwait(true);
            try
            {
                if (!_sessionActive || _channel == null || _videoReceiver == null || _fileTransferSession == null)
                    return null;
                // A second entry while already in file mode returns the same session and sends
                // nothing.
                if (Interlocked.Exchange(ref _viewerFileMode, 1) != 0)
                    return _fileTransferSession;
                // A pending resume watch from an earlier exit would resend exits, so it is
                // cancelled before entering.
                CancelVideoResumeWatch();
                try
                {
                    _mouseSender?.Detach();
                    _keyboardSender?.Detach();
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                    {
                        // The receiver's wait is started before the enter frame is sent, so it is
                        // in place before the host can answer.
                        var readyTask = _videoReceiver.BeginFileModeAsync(cts.Token);
                        await _channel.SendControlAsync(ControlMessage.FileModeEnter(), cts.Token).ConfigureAwait(true);
                        await readyTask.ConfigureAwait(true);
                        _viewerFileModeEntered = true;
                        AppendLog(Ui.T("log.fileModeEnter"));
                        StartFileModePing();
                        return _fileTransferSession;
                    }
                }
                catch
                {
                    Interlocked.Exchange(ref _viewerFileMode, 0);
                    _viewerFileModeEntered = false;
                    CancelFileModePing();
                    _videoReceiver.EndFileMode();
                    var exitSent = await TrySendFileModeExitAsync(2, TimeSpan.FromSeconds(3)).ConfigureAwait(true);
                    _mouseSender?.Attach();
                    _keyboardSender?.Attach();
                    if (exitSent == SendExitResult.TransportDead)
                        OnPeerDisconnected();
                    throw;
                }
            }
            finally
            {
                _fileModeGate.Release();
            }
        }

        /// <summary>파일 화면 종료: 수신 정리 → 원격에 종료 알림 → 입력/수신 복구.</summary>
        private async Task ExitViewerFileModeAsync()
        {
            // Clearing the flag first also makes the ping loop and any resume watch stop at their
            // next check.
            await _fileModeGate.WaitAsync().ConfigureAwait(true);
            try
            {
                Interlocked.Exchange(ref _viewerFileMode, 0);
                var wasEntered = _viewerFileModeEntered;
                _viewerFileModeEntered = false;
                CancelFileModePing();
                CancelVideoResumeWatch();
                _videoReceiver?.EndFileMode();

                // If entry never finished or the session is gone, no exit is sent; input is
                // reattached only while the session still lives.
                if (!wasEntered || !_sessionActive)
                {
                    if (_sessionActive)
                    {
                        _mouseSender?.Attach();
                        _keyboardSender?.Attach();
                    }
                    return;
                }

                // Snapshot of the frame count, for example 120, so the resume watch can tell
                // whether frame 121 ever arrives.
                var framesAtExit = Volatile.Read(ref _presentedFrames);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // The ack wait starts before the exit send so a fast reply is not missed; it is
                // bounded by 5 s from here, while the send has its own retry limits.
                var ackTask = _videoReceiver?.WaitFileModeExitedAsync(cts.Token);
                var exitResult = await TrySendFileModeExitAsync(3, TimeSpan.FromSeconds(5)).ConfigureAwait(true);
                if (exitResult == SendExitResult.TransportDead)
                {
                    _videoReceiver?.EndFileMode();
                    OnPeerDisconnected();
                    return;
                }

                // A timeout or error waiting for the ack is ignored; the resume watch started
                // below covers a host that never resumes.
                if (ackTask != null)
                {
                    try
                    {
                        await ackTask.ConfigureAwait(true);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch { }
                }

                // Called again after the ack wait so the receiver is back in normal mode whatever
                // the wait did.
                _videoReceiver?.EndFileMode();
                if (_sessionActive)
                {
                    _mouseSender?.Attach();
                    _keyboardSender?.Attach();
                    // The retry text is logged when no send attempt succeeded without the
                    // transport being dead.
                    AppendLog(exitResult == SendExitResult.Ok
                        ? Ui.T("log.fileModeExit")
                        : Ui.T("log.fileModeExitRetry"));
                }
                if (_sessionActive)
                    StartVideoResumeWatch(framesAtExit);
            }
            finally
            {
                _fileModeGate.Release();
            }
        }

        /// <summary>파일 화면 종료 제어 프레임 재시도 — 단발성 전송 실패 때문에 호스트만 FileMode에 남는 일을 줄인다.</summary>
        private enum SendExitResult
        {
            /// <summary>
            /// Ok means one send completed, Failed covers timeouts, other errors and a session that
            /// was already gone, and TransportDead means no send succeeded and at least one hit an
            /// IO or disposed error.
            /// </summary>
            Ok,
            Failed,
            TransportDead
        }

        /// <summary>
        /// Tries up to the given number of sends, each with its own timeout, and returns at the
        /// first success.
        /// </summary>
        private async Task<SendExitResult> TrySendFileModeExitAsync(int attempts, TimeSpan perAttemptTimeout)
        {
            if (_channel == null || !_sessionActive)
                return SendExitResult.Failed;
            bool transportDead = false;
            for (var i = 0; i < attempts; i++)
            {
                // Re-checked on each attempt, so a session ended between attempts stops the
                // retries.
                if (_channel == null || !_sessionActive)
                    return transportDead ? SendExitResult.TransportDead : SendExitResult.Failed;
                try
                {
                    using var cts = new CancellationTokenSource(perAttemptTimeout);
                    await _channel.SendControlAsync(ControlMessage.FileModeExit(), cts.Token).ConfigureAwait(false);
                    return SendExitResult.Ok;
                }
                catch (System.IO.IOException)
                {
                    transportDead = true;
                }
                catch (ObjectDisposedException)
                {
                    transportDead = true;
                }
                catch (OperationCanceledException) { }
                catch { }

                // Back-off grows by 200 ms per attempt: with three attempts it waits 200 ms after
                // the first and 400 ms after the second, and never after the last.
                if (i + 1 < attempts && _sessionActive)
                {
                    try { await Task.Delay(200 * (i + 1)).ConfigureAwait(false); }
                    catch { }
                }
            }
            return transportDead ? SendExitResult.TransportDead : SendExitResult.Failed;
        }

        /// <summary>파일 화면(FileMode) 중 정기 ping — 유휴 연결 붕괴 방지·상대 회선 관찰.</summary>
        private void StartFileModePing()
        {
            // Any earlier pinger is cancelled so at most one runs at a time.
            CancelFileModePing();
            var cts = new CancellationTokenSource();
            _fileModePingCts = cts;
            _ = RunFileModePingAsync(cts.Token);
        }

        /// <summary>
        /// Interlocked.Exchange hands the source to exactly one caller, so concurrent calls from
        /// the UI and from background tasks never cancel or dispose it twice.
        /// </summary>
        private void CancelFileModePing()
        {
            var cts = Interlocked.Exchange(ref _fileModePingCts, null);
            if (cts == null)
                return;
            try { cts.Cancel(); }
            catch { }
            cts.Dispose();
        }

        /// <summary>
        /// Sends a ping every 4 s while the session is active and file mode is on; the first ping
        /// goes out 4 s after entry.
        /// </summary>
        private async Task RunFileModePingAsync(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested && _sessionActive && Volatile.Read(ref _viewerFileMode) != 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
                    if (_channel == null || !_sessionActive || Volatile.Read(ref _viewerFileMode) == 0)
                        return;
                    try
                    {
                        // Each ping is bounded by 3 s and also stops when the loop is cancelled.
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
                        await _channel.SendControlAsync(ControlMessage.Ping(), linked.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (System.IO.IOException)
                    {
                        // 소켓 자체가 닫힘 → 연결 종료 처리
                        OnPeerDisconnected();
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        // 채널이 닫힘 → 연결 종료 처리
                        OnPeerDisconnected();
                        return;
                    }
                    catch
                    {
                        // ping 자체 실패(타임아웃 등) — 연결은 살아 있을 수 있으므로 다음 주기 재시도
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        /// <summary>
        /// Same single-owner pattern as CancelFileModePing, for the resume watch.
        /// </summary>
        private void CancelVideoResumeWatch()
        {
            var cts = Interlocked.Exchange(ref _videoResumeWatchCts, null);
            if (cts == null)
                return;
            try { cts.Cancel(); }
            catch { }
            cts.Dispose();
        }

        /// <summary>
        /// 뷰어가 해제했다고 보내도 호스트에 도달하지 않으면 호스트만 FileMode에 남는다.
        /// 프레임이 다시 오지 않으면 종료 신호를 재전송하고, 마지막에 ping으로 연결을 확인한다.
        /// </summary>
        private void StartVideoResumeWatch(int framesAtExit)
        {
            // Replaces any running watch, so only the latest exit snapshot is checked.
            CancelVideoResumeWatch();
            var cts = new CancellationTokenSource();
            _videoResumeWatchCts = cts;
            _ = WatchVideoResumeAsync(framesAtExit, cts.Token);
        }

        /// <summary>
        /// Up to 6 checks, 2 s apart (about 12 s): any new presented frame, a new file mode entry
        /// or a session end stops it, and otherwise one more exit frame is sent.
        /// </summary>
        private async Task WatchVideoResumeAsync(int framesAtExit, CancellationToken ct)
        {
            try
            {
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                    if (!_sessionActive || Volatile.Read(ref _viewerFileMode) != 0)
                        return;
                    // With a snapshot of 120, a count of 121 or more means video has resumed and
                    // the watch ends.
                    if (Volatile.Read(ref _presentedFrames) > framesAtExit)
                        return;

                    _videoReceiver?.EndFileMode();
                    var exitResult = await TrySendFileModeExitAsync(1, TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    if (exitResult == SendExitResult.TransportDead)
                    {
                        OnPeerDisconnected();
                        return;
                    }
                    if (exitResult == SendExitResult.Ok)
                    {
                        await Dispatcher.InvokeAsync(() => AppendLog(Ui.T("log.fileModeExitRetry")));
                    }
                }

                // After the sixth check, still no frames: one ping with a 3 s limit tests the
                // line, and an IO or disposed error ends the session.
                if (_sessionActive && Volatile.Read(ref _viewerFileMode) == 0 &&
                    Volatile.Read(ref _presentedFrames) <= framesAtExit)
                {
                    _videoReceiver?.EndFileMode();
                    try
                    {
                        // Read into a local so a teardown that nulls the field cannot change the
                        // channel between the check and the send.
                        var channel = _channel;
                        if (channel == null)
                        {
                            OnPeerDisconnected();
                            return;
                        }
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                        await channel.SendControlAsync(ControlMessage.Ping(), timeout.Token).ConfigureAwait(false);
                        await Dispatcher.InvokeAsync(() => AppendLog(Ui.T("log.fileModeExitRetry")));
                    }
                    catch (System.IO.IOException)
                    {
                        OnPeerDisconnected();
                    }
                    catch (ObjectDisposedException)
                    {
                        OnPeerDisconnected();
                    }
                    catch { }
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        /// <summary>
        /// The field is cleared before CloseFromOwner, so if the window raises UserClosed while
        /// closing, the reference check in OpenViewerWindow no longer matches and the session is
        /// not ended twice.
        /// </summary>
        private void CloseViewerWindow()
        {
            var win = _viewerWindow;
            _viewerWindow = null;
            win?.CloseFromOwner();
        }

        /// <summary>상대가 연결을 끊은 경우 — 화면·연결을 비우고, 뷰어 세션이면 팝업을 띄운다.</summary>
        private void OnPeerDisconnected()
        {
            // Callers include background receivers and ping tasks; the work is queued to the UI
            // thread, and because EndSessionWithDisconnectUiAsync sets _disconnectNotified before
            // its first await, only the first of several reports ends the session.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                if (_localClosing || _disconnectNotified || !_sessionActive)
                    return;
                await EndSessionWithDisconnectUiAsync(sendBye: false).ConfigureAwait(true);
            });
        }

        private async Task EndSessionWithDisconnectUiAsync(bool sendBye)
        {
            // Read before cleanup nulls the receiver; only a viewer session gets the popup, while
            // the host only logs.
            var isViewerSession = _videoReceiver != null;
            _disconnectNotified = true;
            await CleanupSessionAsync(sendBye).ConfigureAwait(true);
            ResetToIdleUi();
            AppendLog(Ui.T("msg.disconnected"));

            if (!isViewerSession)
                return;

            // Yields until the dispatcher reaches ApplicationIdle, so queued work such as closing
            // the viewer window runs before the modal box.
            await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            WindowActivation.BringToForeground(this);
            MessageBox.Show(this, Ui.T("msg.disconnected"), "Fenlavia", MessageBoxButton.OK, MessageBoxImage.Information);
            WindowActivation.BringToForeground(this);
            FocusPeerIdBox();
        }

        /// <summary>
        /// Called by the video receiver for each decoded frame; the string argument is ignored.
        /// </summary>
        private void OnRemoteFrame(WriteableBitmap bitmap, string _)
        {
            _viewerWindow?.PresentFrame(bitmap);

            var w = bitmap.PixelWidth;
            var h = bitmap.PixelHeight;
            // The resolution is logged only when it changes, so a steady stream adds one log line
            // per size.
            if (w > 0 && h > 0 && (w != _loggedVideoWidth || h != _loggedVideoHeight))
            {
                _loggedVideoWidth = w;
                _loggedVideoHeight = h;
                AppendLog(Ui.Tf("log.resolution", w, h));
            }

            // This counter is what the resume watch compares against its snapshot.
            _presentedFrames++;
        }

        /// <summary>
        /// Reissuing is refused during a connect or a session.
        /// </summary>
        private async void ReissueMyIdButton_Click(object sender, RoutedEventArgs e)
        {
            if (_connectInProgress || _sessionActive)
                return;

            await ReissueMyIdAsync();
        }

        /// <summary>이 PC의 수신 슬롯을 폐기하고 새 ID를 발급한다. 상대가 보낸 미수락 요청은 404가 된다.</summary>
        private async Task ReissueMyIdAsync()
        {
            // The old ID is released first, but a failed release only logs, so a new ID is still
            // issued.
            ReissueMyIdButton.IsEnabled = false;
            try
            {
                SetStatus(Ui.T("status.reissuingId"));
                AppendLog(Ui.T("status.reissuingId"));
                var oldId = _mySessionId;
                if (!string.IsNullOrWhiteSpace(oldId))
                {
                    try { await _api.ReleaseAsync(oldId, _lifetime.Token).ConfigureAwait(true); }
                    catch (Exception)
                    {
                        // 폐기 실패해도 새 ID를 띄운다.
                        AppendLog(Ui.T("log.errorGeneric"));
                    }
                }
                var session = await _api.CreateSessionAsync(_lifetime.Token).ConfigureAwait(true);
                _mySessionId = session.Id;
                // A new ID has no claim yet, so the accept flow is unblocked for it.
                _claimHandled = false;
                MyIdText.Text = FormatSessionId(session.Id);
                SetIdleStatus();
                AppendLog(Ui.Tf("log.idReissued", FormatSessionId(session.Id)));
                // ID 가 없어 폴링이 끝났거나 시작되지 않았으면 새 ID 로 다시 시작한다.
                if (oldId == null)
                    _ = PollForClaimAsync(_lifetime.Token);
            }
            catch (Exception)
            {
                SetStatus(Ui.T("status.renewFail"));
                AppendLog(Ui.T("status.renewFail"));
            }
            finally
            {
                UpdateActionChrome();
            }
        }

        /// <summary>세션 ID의 영숫자를 3글자씩 끊어 표시한다.</summary>
        private static string FormatSessionId(string id)
        {
            // Only letters and digits are kept and grouped by three: "abc-12345" becomes
            // "abc12345", (8+2)/3 gives 3 groups, and the result is "abc 123 45".
            if (string.IsNullOrEmpty(id))
                return id;

            var chars = id.Where(char.IsLetterOrDigit).ToArray();
            // An ID with no letters or digits is returned unchanged.
            if (chars.Length == 0)
                return id;

            return string.Join(" ",
                Enumerable.Range(0, (chars.Length + 2) / 3)
                    .Select(i => new string(chars.Skip(i * 3).Take(3).ToArray()))
                    .Where(s => s.Length > 0));
        }

        private void SetIdleStatus()
        {
            SetStatus(Ui.T("status.idle"));
        }

        /// <summary>
        /// The accent brush marks a connected state, and every other status uses the muted brush.
        /// </summary>
        private void SetStatus(string text, bool connected = false)
        {
            StatusText.Text = text;
            StatusText.Foreground = connected
                ? (Brush)FindResource("Brush.Accent")
                : (Brush)FindResource("Brush.Muted");
        }

        /// <summary>
        /// Blank messages are dropped; the list keeps at most 200 entries, removing the oldest
        /// first, and scrolls to the newest.
        /// </summary>
        private void AppendLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            void DoAppend()
            {
                MessageLog.Items.Add(message);
                while (MessageLog.Items.Count > 200)
                    MessageLog.Items.RemoveAt(0);
                if (MessageLog.Items.Count > 0)
                    MessageLog.ScrollIntoView(MessageLog.Items[^1]);
            }

            // Callers include background continuations, so the append is queued when off the UI
            // thread.
            if (Dispatcher.CheckAccess())
                DoAppend();
            else
                Dispatcher.InvokeAsync(DoAppend);
        }

        /// <summary>연결이 끝난 뒤 UI를 대기 상태로 되돌린다.</summary>
        private void ResetToIdleUi()
        {
            // Read before anything else changes; only an accepted incoming claim (the host role)
            // leaves a slot to release, while the viewer role goes straight to idle.
            var hadClaimedSlot = _claimHandled;
            // Cleared before the chrome update so the buttons are computed for the idle state.
            _sessionActive = false;
            UpdateActionChrome();
            CloseViewerWindow();
            _loggedVideoWidth = 0;
            _loggedVideoHeight = 0;

            if (hadClaimedSlot)
            {
                SetStatus(Ui.T("status.endingSameId"));
                AppendLog(Ui.T("status.endingSameId"));
                // Fire-and-forget; it rejects on this machine's own ID to free the slot and then
                // shows the idle status.
                _ = ReleaseClaimKeepIdAsync(Ui.T("status.idle"));
            }
            else
            {
                SetIdleStatus();
            }
        }

        /// <summary>세션 종료 시 수신 슬롯 점유를 해제한다. 내 ID는 유지한다.</summary>
        private async Task ReleaseClaimKeepIdAsync(string statusAfter)
        {
            // The claim flag is reset whether or not the reject succeeded, so the poll loop can
            // accept the next claim.
            try
            {
                if (_mySessionId != null)
                {
                    try { await _api.RejectAsync(_mySessionId, _lifetime.Token).ConfigureAwait(true); }
                    catch { /* ignore */ }
                }

                _claimHandled = false;

                await Dispatcher.InvokeAsync(() =>
                {
                    if (_mySessionId != null)
                        MyIdText.Text = FormatSessionId(_mySessionId);
                    SetStatus(statusAfter);
                    AppendLog(statusAfter);
                });
            }
            catch (Exception)
            {
                _claimHandled = false;
                await Dispatcher.InvokeAsync(() =>
                {
                    SetStatus(Ui.T("status.claimReleaseFail"));
                    AppendLog(Ui.T("status.claimReleaseFail"));
                });
            }
        }

        /// <summary>404(세션 없음) 등 폴링 실패 시 새 ID 발급 후 다시 대기한다 — 기존 ID는 폐기한다.</summary>
        private async Task RenewMySessionAsync(string statusAfter)
        {
            // Releases the old ID and issues a new one; called by the poll loop when a heartbeat
            // is refused or the session is missing.
            var previousId = _mySessionId;
            try
            {
                if (!string.IsNullOrWhiteSpace(previousId))
                {
                    try { await _api.ReleaseAsync(previousId, _lifetime.Token).ConfigureAwait(true); }
                    catch { /* ignore */ }
                }

                var session = await _api.CreateSessionAsync(_lifetime.Token).ConfigureAwait(true);
                _mySessionId = session.Id;
                _claimHandled = false;
                await Dispatcher.InvokeAsync(() =>
                {
                    MyIdText.Text = FormatSessionId(session.Id);
                    SetStatus(statusAfter);
                    AppendLog(statusAfter);
                    UpdateActionChrome();
                });
            }
            catch (Exception)
            {
                // 새 세션 발급 실패 시 낡은 ID로 다시 쓰지 않도록 내부 ID를 비운다.
                if (!string.IsNullOrWhiteSpace(previousId) && _mySessionId == previousId)
                    _mySessionId = null;

                await Dispatcher.InvokeAsync(() =>
                {
                    SetStatus(Ui.T("status.renewFail"));
                    AppendLog(Ui.T("status.renewFail"));
                    UpdateActionChrome();
                });
            }
        }

        /// <summary>
        /// Ends a session: an optional bye, pipeline teardown with the socket closed, the listener
        /// stopped, and the server told the session ended.
        /// </summary>
        private async Task CleanupSessionAsync(bool sendBye)
        {
            // Both are captured first because the teardown clears _sessionActive, and the end mark
            // is sent only for a session that was active.
            var auditId = _auditSessionId;
            var wasActive = _sessionActive;

            var ch = _channel;
            if (sendBye && ch != null && _sessionActive)
            {
                try
                {
                    // The bye gets only 400 ms and its failure is ignored, so a dead link cannot
                    // hold up cleanup or closing.
                    using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(400));
                    await ch.SendControlAsync(ControlMessage.Bye("closed"), cts.Token).ConfigureAwait(false);
                }
                catch { }
            }

            await TeardownPipelineAsync(closeTransport: true).ConfigureAwait(false);

            _inbound?.Stop();
            _inbound = null;
            if (wasActive && !string.IsNullOrWhiteSpace(auditId))
            {
                try
                {
                    // The end mark uses the ID saved at session start (the host's own ID or the
                    // peer's ID for the viewer) and is limited to 2 s.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _api.MarkEndedAsync(auditId, "disconnect", cts.Token).ConfigureAwait(false);
                }
                catch { }
            }

            _auditSessionId = null;
        }

        /// <summary>
        /// _sessionActive is cleared first so the ping loop, the resume watch and the exit retries
        /// stop at their next check; background tasks are cancelled and input senders disposed
        /// before the components.
        /// </summary>
        private async Task TeardownPipelineAsync(bool closeTransport)
        {
            _sessionActive = false;
            Interlocked.Exchange(ref _viewerFileMode, 0);
            _viewerFileModeEntered = false;
            CancelVideoResumeWatch();
            CancelFileModePing();
            _viewerWindow?.CloseFileTransferWindow();

            _mouseSender?.Dispose();
            _mouseSender = null;
            _keyboardSender?.Dispose();
            _keyboardSender = null;

            // Each component is disposed before the channel it writes to, and the channel before
            // the optional socket close.
            if (_fileTransferSession != null)
            {
                await _fileTransferSession.DisposeAsync().ConfigureAwait(false);
                _fileTransferSession = null;
            }
            if (_inputReceiver != null)
            {
                await _inputReceiver.DisposeAsync().ConfigureAwait(false);
                _inputReceiver = null;
            }
            if (_hostFileService != null)
            {
                await _hostFileService.DisposeAsync().ConfigureAwait(false);
                _hostFileService = null;
            }
            if (_videoSender != null)
            {
                await _videoSender.DisposeAsync().ConfigureAwait(false);
                _videoSender = null;
            }
            if (_videoReceiver != null)
            {
                await _videoReceiver.DisposeAsync().ConfigureAwait(false);
                _videoReceiver = null;
            }
            if (_channel != null)
            {
                await _channel.DisposeAsync().ConfigureAwait(false);
                _channel = null;
            }

            // With closeTransport false, the old socket is left open and the _sessionClient field
            // is overwritten by the next session.
            if (closeTransport)
            {
                try { _sessionClient?.Close(); }
                catch { }
                _sessionClient = null;
            }
        }

        /// <summary>
        /// Passes a file payload to the viewer's transfer session; when there is none, the call is
        /// skipped.
        /// </summary>
        private void HandleRemoteHostFilePayload(byte[] payload)
        {
            _fileTransferSession?.HandlePayloadAsync(payload);
        }
    }
}
