/*
 * Holds a fixed table of UI strings, each key mapped to a Korean and an English text, and returns
 * the text for the language in Current. Current starts as Korean; LoadSaved reads a saved choice
 * from a small file under the roaming application data folder, first moving an older file name to
 * the new one if needed. SetLanguage changes Current, writes the choice back and raises
 * LanguageChanged so open windows can re-read their text through T or Tf. LoadSaved sets Current
 * without raising the event, so it should run before any window reads strings, or those windows
 * keep the Korean default. The title helpers build window captions from a translated caption plus
 * the version suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Fenlavia.Desktop.Shared;

/// <summary>앱 UI 문구 (한국어 기본 / English).</summary>
public static class Ui
{
    /// <summary>
    /// Defaults to Korean, so a missing, unreadable or unrecognised preference leaves Korean in
    /// place; only LoadSaved and SetLanguage assign it.
    /// </summary>
    public static AppLang Current { get; private set; } = AppLang.Kor;
    /// <summary>
    /// Raised only by SetLanguage, and only when the language actually changes; subscribers run
    /// synchronously on the thread that called SetLanguage.
    /// </summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// Keys use ordinal comparison, so lookups are exact and case-sensitive and "Btn.connect" would
    /// not match "btn.connect". Entries with {0} or {1} placeholders are meant for Tf. Because the
    /// initializer uses the indexer, a repeated key would silently replace the earlier entry
    /// instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, (string Kor, string Eng)> Map = new(StringComparer.Ordinal)
    {
        ["status.starting"] = ("시작 중…", "Starting…"),
        ["label.myId"] = ("내 ID", "My ID"),
        ["label.peerId"] = ("상대 ID", "Peer ID"),
        ["label.messages"] = ("메시지", "Messages"),
        ["btn.reissueId"] = ("ID 재발급", "Reissue ID"),
        ["btn.connect"] = ("접속", "Connect"),
        ["btn.stop"] = ("중지", "Stop"),
        ["hint.idle"] = ("상대 ID로 접속하거나, 내 ID를 알려 주세요", "Enter a peer ID to connect, or share your ID."),
        ["credit"] = ("Developed by SyreRel / Built with EVVEZO", "Developed by SyreRel / Built with EVVEZO"),
        ["about.title"] = ("Fenlavia — 정보", "Fenlavia — About"),
        ["about.header"] = ("Fenlavia 정보", "About Fenlavia"),
        ["about.summary"] = (
            "Fenlavia은 MIT 라이선스입니다 (Copyright © 2026 SyreRel). 오픈소스 구성 요소 고지도 이 창에 포함되어 있습니다. 실행 파일만 배포해도 고지를 확인할 수 있습니다.",
            "Fenlavia is licensed under the MIT License (Copyright © 2026 SyreRel). Third-party notices are included in this window so a single exe distribution still carries attribution."),
        ["about.tabFenlavia"] = ("Fenlavia (MIT)", "Fenlavia (MIT)"),
        ["about.tabThirdParty"] = ("오픈소스 고지", "Third-party notices"),
        ["about.hintFenlavia"] = ("루트 LICENSE와 동일한 전문입니다.", "Full text of the root LICENSE file."),
        ["about.hintThirdParty"] = ("third_party/THIRD_PARTY_NOTICES.md 및 MIT.txt와 동일합니다.", "Same as third_party/THIRD_PARTY_NOTICES.md and MIT.txt."),
        ["about.close"] = ("닫기", "Close"),

        ["status.idle"] = ("대기 중 — 상대에게 내 ID를 알려 주세요.", "Waiting — share your ID with the peer."),
        ["status.checkingServer"] = ("서버 연결 확인 중…", "Checking server…"),
        ["status.serverFail"] = ("서버에 연결할 수 없습니다.", "Cannot connect to the server."),
        ["log.serverFail"] = ("Fenlavia 서버와 연결 실패", "Failed to reach Fenlavia server"),
        ["log.serverOk"] = ("Fenlavia 서버와 연결이 되었습니다", "Connected to Fenlavia server"),
        ["log.errorGeneric"] = ("작업에 실패했습니다. 잠시 후 다시 시도해 주세요.", "Something went wrong. Please try again later."),
        ["status.issuingSession"] = ("서버에 세션 발급 중…", "Creating session…"),
        ["log.myId"] = ("내 ID: {0}", "My ID: {0}"),
        ["status.incoming"] = ("접속 요청이 있습니다.", "Incoming connection request."),
        ["status.acceptTimeout"] = ("응답 시간이 초과되어 거절되었습니다.", "Timed out — request rejected."),
        ["status.rejected"] = ("접속을 거절했습니다.", "Connection rejected."),
        ["log.rejectNotifyFail"] = ("거절 통지에 실패했습니다. 상대는 곧 대기 상태로 돌아갑니다.", "Could not notify reject. Peer will return to waiting soon."),
        ["status.afterTimeout"] = ("대기 중 — 같은 ID로 다시 받을 수 있습니다.", "Waiting — same ID can accept again."),
        ["status.afterReject"] = ("대기 중 — 상대에게 내 ID를 알려 주세요.", "Waiting — share your ID with the peer."),
        ["status.connectingPeer"] = ("원격 PC와 연결중…", "Connecting to remote PC…"),
        ["log.connectTry"] = ("원격 PC와 연결중…", "Connecting to remote PC…"),
        ["log.remoteConnected"] = ("원격 PC와 연결됨", "Connected to remote PC"),
        ["log.fileModeEnter"] = ("작업중 - 영상 전송 일시 중지", "Working — video paused"),
        ["log.fileModeExit"] = ("작업 종료 - 영상 전송 재개", "Done — video resumed"),
        ["log.fileModeExitRetry"] = ("영상 재개 신호 재전송", "Resending video-resume signal"),
        ["status.connectFail"] = ("연결 실패", "Connection failed"),
        ["status.reconnectSameId"] = ("연결 실패 — 같은 ID로 대기 중. 상대에게 알려 주세요.", "Connect failed — waiting on same ID. Tell the peer."),
        ["msg.enterPeerId"] = ("상대 ID를 입력하세요.", "Enter a peer ID."),
        ["msg.invalidPeerId"] = ("상대 ID는 숫자 6자리여야 합니다.", "Peer ID must be exactly 6 digits."),
        ["msg.selfId"] = ("자신의 ID로는 접속할 수 없습니다.", "You cannot connect to your own ID."),
        ["status.checkingPeer"] = ("상대 ID 확인 중…", "Checking peer ID…"),
        ["status.noPeerId"] = ("연결할 ID가 없습니다.", "Peer ID not found."),
        ["log.checkPeerRunning"] = ("번호를 확인하거나, 상대 앱이 실행 중인지 확인하세요.", "Check the ID, or whether the peer app is running."),
        ["status.listenStart"] = ("수신 대기 시작…", "Starting listener…"),
        ["status.claiming"] = ("접속 준비 중…", "Preparing connection…"),
        ["status.waitAccept"] = ("상대 허용·접속 대기 중…", "Waiting for peer to accept…"),
        ["status.acceptTimedOut"] = ("상대 응답 시간이 초과되었습니다.", "Peer did not respond in time."),
        ["log.peerSessionGone"] = ("상대 세션이 종료되었거나 만료되었습니다.", "Peer session ended or expired."),
        ["status.peerRejected"] = ("상대가 접속을 거절했습니다.", "Peer rejected the connection."),
        ["status.peerCancelled"] = ("상대가 접속을 취소했습니다.", "Peer cancelled the connection."),
        ["status.connectCancelled"] = ("접속이 취소되었습니다.", "Connection cancelled."),
        ["status.connectFailed"] = ("접속 실패", "Connect failed"),
        ["log.stopConnect"] = ("접속 요청을 중지합니다…", "Stopping connection request…"),
        ["status.stoppingConnect"] = ("접속 중지 중…", "Stopping…"),
        ["log.stoppingSession"] = ("세션을 중지합니다…", "Stopping session…"),
        ["log.sessionStopped"] = ("세션이 중지되었습니다.", "Session stopped."),
        ["status.hostActive"] = ("연결됨 — 이 PC 화면을 보내는 중 (Host)", "Connected — sharing this PC (Host)"),
        ["log.captureBackend"] = ("화면 캡처: {0}", "Screen capture: {0}"),
        ["status.viewerActive"] = ("연결됨 — 원격 화면 수신 · 제어 (Viewer)", "Connected — remote view · control (Viewer)"),
        ["msg.disconnected"] = ("상대와의 연결이 끊어졌습니다.", "The peer has disconnected."),
        ["log.resolution"] = ("수신 해상도: {0}×{1}", "Receive resolution: {0}×{1}"),
        ["log.idReissued"] = ("ID 재발급: {0} (이전 ID는 서버에서 삭제됨)", "ID reissued: {0} (previous ID removed on server)"),
        ["status.reissuingId"] = ("ID 재발급 중…", "Reissuing ID…"),
        ["status.endingSameId"] = ("연결 종료 — 같은 ID로 대기 중…", "Disconnected — waiting on same ID…"),
        ["log.pollError"] = ("상태 확인 중 오류가 발생했습니다.", "Error while checking session status."),
        ["status.claimReleaseFail"] = ("연결 정리에 실패했습니다. 같은 ID로 대기합니다.", "Failed to clear connection. Waiting on same ID."),
        ["status.renewFail"] = ("새 세션을 발급하지 못했습니다. 앱을 다시 실행하세요.", "Could not create a new session. Restart the app."),
        ["status.acceptTimeoutShort"] = ("응답 시간이 지나 자동 거절했습니다…", "Timed out — auto-rejected…"),
        ["status.rejectedShort"] = ("접속 요청을 거절했습니다…", "Connection request rejected…"),
        ["status.afterTimeoutWait"] = ("시간 초과 — 같은 ID로 대기 중. 상대에게 알려 주세요.", "Timed out — waiting on same ID. Tell the peer."),
        ["status.afterRejectWait"] = ("거절함 — 같은 ID로 대기 중. 상대에게 알려 주세요.", "Rejected — waiting on same ID. Tell the peer."),
        ["status.sessionRenewed"] = ("세션이 만료되어 새 ID를 발급했습니다. 상대에게 알려 주세요.", "Session expired — new ID issued. Tell the peer."),
        ["log.langSwitched"] = ("언어: {0}", "Language: {0}"),

        ["accept.title"] = ("Fenlavia — 접속 요청", "Fenlavia — Connection request"),
        ["accept.header"] = ("Fenlavia 접속 요청", "Fenlavia connection request"),
        ["accept.headline"] = ("상대가 원격 지원을 요청했습니다", "Someone requested remote support"),
        ["accept.sub"] = ("허용하면 이 PC 화면이 상대에게 공유됩니다.", "If you allow, this PC screen will be shared."),
        ["accept.address"] = ("요청 상대", "Requester"),
        ["accept.addressValue"] = ("원격 PC", "Remote PC"),
        ["accept.remaining"] = ("남은 시간", "Time left"),
        ["accept.sec"] = ("초", "s"),
        ["accept.hint"] = ("시간 종료 시 자동 거절", "Auto-reject when time runs out"),
        ["accept.hintUrgent"] = ("응답하지 않으면 자동으로 거절됩니다.", "No response will auto-reject."),
        ["accept.reject"] = ("거절", "Reject"),
        ["accept.allow"] = ("허용하고 연결", "Allow & connect"),

        ["viewer.title"] = (
            "Fenlavia — 원격 화면  [  한/영 전환 : Ctrl+Space  ]",
            "Fenlavia — Remote screen  [  한/영 toggle : Ctrl+Space  ]"),
        ["viewer.waiting"] = ("영상 수신 대기… (화면 클릭 후 타이핑)", "Waiting for video… (click screen to type)"),

        ["viewer.tb.file"] = ("파일 송/수신", "File transfer"),
        ["viewer.tb.fileTip"] = ("내 PC ↔ Host 파일 교환", "Transfer files between PCs"),
        ["viewer.tb.capture"] = ("화면 캡처", "Capture"),
        ["viewer.tb.captureTip"] = ("현재 원격 화면 캡처 (준비 중)", "Capture remote screen (coming soon)"),
        ["viewer.tb.hint"] = ("별표(★) 버튼에 원하는 기능을 알려주세요.", "Tell us which features you want on the star (★) button."),
        ["viewer.tb.stubCapture"] = ("화면 캡처 기능은 준비 중입니다.", "Screen capture is not implemented yet."),

        ["ft.title"] = ("파일 송/수신", "File transfer"),
        ["ft.local"] = ("내 PC", "This PC"),
        ["ft.host"] = ("Host PC", "Host PC"),
        ["ft.send"] = ("→ 보내기", "→ Send"),
        ["ft.receive"] = ("← 받기", "← Receive"),
        ["ft.closeWhenDone"] = ("모든 송수신이 끝나면 이 창 닫기", "Close when all transfers finish"),
        ["ft.refresh"] = ("새로고침", "Refresh"),
        ["ft.up"] = ("상위 폴더", "Up"),
        ["ft.newFolder"] = ("새 폴더", "New folder"),
        ["ft.copy"] = ("복사", "Copy"),
        ["ft.paste"] = ("붙여넣기", "Paste"),
        ["ft.delete"] = ("삭제", "Delete"),
        ["ft.rename"] = ("이름 변경", "Rename"),
        ["ft.confirmDelete"] = ("선택한 항목을 삭제할까요?\n{0}", "Delete selected items?\n{0}"),
        ["ft.needFolder"] = ("폴더를 연 다음에 사용할 수 있습니다.", "Open a folder first."),
        ["ft.clipboardEmpty"] = ("복사된 항목이 없습니다.", "Clipboard is empty."),
        ["ft.copyIntoItself"] = ("폴더를 그 안으로 복사할 수 없습니다.", "A folder cannot be copied into itself."),
        ["ft.needHostFolder"] = ("Host에서 대상 폴더를 먼저 열어 주세요.", "Open a destination folder on the Host first."),
        ["ft.needLocalFolder"] = ("내 PC에서 저장 폴더를 먼저 열어 주세요.", "Open a local destination folder first."),
        ["ft.overwrite"] = ("파일이 이미 있습니다. 덮어쓸까요?\n{0}", "File exists. Overwrite?\n{0}"),
        ["ft.needSession"] = ("파일 전송 세션이 없습니다.", "File transfer session is not available."),
        ["ft.enterFail"] = ("파일 전송 모드 진입 실패: {0}", "Failed to enter file mode: {0}"),
        ["ft.dirUpload"] = ("보내기", "Send"),
        ["ft.dirDownload"] = ("받기", "Receive"),
        ["ft.statusRunning"] = ("전송 중", "Transferring"),
        ["ft.statusWaiting"] = ("대기", "Waiting"),
        ["ft.statusDone"] = ("완료", "Done"),
        ["ft.statusError"] = ("오류", "Error"),
        ["ft.statusCanceled"] = ("취소", "Canceled"),
        ["ft.cancel"] = ("전송 취소", "Cancel transfer"),
        ["ft.clearDone"] = ("완료 지우기", "Clear finished"),
        ["ft.clearAll"] = ("목록 비우기", "Clear list"),

        ["auth.loginTitle"] = ("Viewer 로그인", "Viewer sign-in"),
        ["auth.registerTitle"] = ("Viewer 계정 신청", "Request Viewer account"),
        ["auth.username"] = ("계정ID", "Account ID"),
        ["auth.email"] = ("이메일", "Email"),
        ["auth.password"] = ("비밀번호", "Password"),
        ["auth.passwordConfirm"] = ("비밀번호 확인", "Confirm password"),
        ["auth.login"] = ("로그인", "Sign in"),
        ["auth.register"] = ("계정 신청", "Request account"),
        ["auth.submit"] = ("신청", "Submit"),
        ["auth.cancel"] = ("취소", "Cancel"),
        ["auth.logout"] = ("Viewer 로그아웃", "Viewer sign-out"),
        ["auth.fillAll"] = ("계정ID, 이메일, 비밀번호를 입력하세요.", "Enter account ID, email, and password."),
        ["auth.passwordMismatch"] = ("비밀번호가 일치하지 않습니다.", "Passwords do not match."),
        ["auth.registerOk"] = ("신청이 접수되었습니다. 운영자 승인 후 로그인해 주세요.", "Request submitted. Sign in after the operator approves."),
        ["auth.loginSubtitle"] = ("원격 접속(Viewer)용 계정으로 로그인합니다.", "Sign in with your Viewer account for remote access."),
        ["auth.registerSubtitle"] = ("운영자 승인 후 로그인할 수 있습니다.", "You can sign in after the operator approves your request."),
        ["auth.errorPending"] = ("승인 대기 중입니다. 운영자 승인 후 다시 시도하세요.", "Account pending approval."),
        ["auth.errorRejected"] = ("계정이 거절되었습니다. 운영자에게 문의하세요.", "Account was rejected."),
        ["auth.errorCredentials"] = ("계정ID 또는 비밀번호가 올바르지 않습니다.", "Invalid account ID or password."),
        ["auth.errorLogin"] = ("로그인에 실패했습니다.", "Sign-in failed."),
        ["auth.errorTaken"] = ("이미 사용 중인 계정ID입니다.", "Account ID already taken."),
        ["auth.errorEmailTaken"] = ("이미 사용 중인 이메일입니다.", "Email already taken."),
        ["auth.errorUsername"] = ("계정ID는 3–32자, 영문·숫자·_-. 만 가능합니다.", "Account ID: 3–32 chars, letters/digits/_-."),
        ["auth.errorEmail"] = ("올바른 이메일 주소를 입력하세요.", "Enter a valid email address."),
        ["auth.errorWeakPassword"] = ("비밀번호는 8자 이상이어야 합니다.", "Password must be at least 8 characters."),
        ["auth.errorRegister"] = ("계정 신청에 실패했습니다.", "Registration failed."),
        ["auth.needLogin"] = ("원격 접속에는 Viewer 로그인이 필요합니다.", "Viewer sign-in is required to connect."),
        ["auth.loggedOut"] = ("Viewer 로그아웃됨", "Viewer signed out"),
        ["auth.viewerSignedIn"] = ("Viewer: {0}", "Viewer: {0}"),
        ["auth.viewerNotSignedIn"] = ("Viewer 로그인 필요", "Viewer sign-in required"),
        ["auth.signInLink"] = ("로그인", "Sign in"),
    };

    /// <summary>
    /// Resolves which file to read, migrates the older file if only that one exists, then maps its
    /// trimmed text to a language; every failure ends in Korean rather than an exception.
    /// </summary>
    public static void LoadSaved()
    {
        try
        {
            var path = PrefPath();
            // Older preference file in the same folder as PrefPath; it is still read when
            // migration fails.
            var legacy = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Fenlavia",
                "ui-lang.txt");
            // Migration runs only when the new file is absent and the old one exists, so an
            // existing new file always wins over the old one.
            if (!File.Exists(path) && File.Exists(legacy))
            {
                try
                {
                    // The null-forgiving operator holds because PrefPath always combines a folder
                    // with a file name.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // With overwrite disabled, a new file that appears between the check and the
                    // move makes Move throw; the catch then leaves the old file in place to be
                    // read below.
                    File.Move(legacy, path, overwrite: false);
                }
                catch
                {
                    // keep reading legacy
                }
            }

            // After a successful move the new path exists; after a failed move the old path is
            // read instead.
            var readFrom = File.Exists(path) ? path : legacy;
            // Neither file exists on a first run, so Current keeps whatever value it already had.
            if (!File.Exists(readFrom))
            {
                return;
            }

            // Trim drops surrounding whitespace and newlines, so a file holding "ENG\r\n" still
            // matches below.
            var text = File.ReadAllText(readFrom).Trim();
            // Only "eng" or "en", in any letter case, select English; "kor", an empty file or any
            // other text selects Korean.
            if (string.Equals(text, "eng", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "en", StringComparison.OrdinalIgnoreCase))
            {
                Current = AppLang.Eng;
            }
            else
            {
                Current = AppLang.Kor;
            }
        }
        catch
        {
            // Any IO, permission or path error while locating or reading the file falls back to
            // Korean.
            Current = AppLang.Kor;
        }
    }

    /// <summary>
    /// Switches the in-memory language first, tries to persist it, and raises LanguageChanged even
    /// if the write failed.
    /// </summary>
    public static void SetLanguage(AppLang lang)
    {
        // A repeated call with the current language writes nothing and raises no event, so
        // handlers that call SetLanguage cannot loop.
        if (Current == lang)
        {
            return;
        }

        // Set before the write so the new language takes effect in this run even when the file
        // cannot be saved.
        Current = lang;
        try
        {
            var dir = Path.GetDirectoryName(PrefPath());
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Writes "eng" or "kor"; LoadSaved reads "eng" as English and "kor" as Korean through
            // its fallback branch.
            File.WriteAllText(PrefPath(), lang == AppLang.Eng ? "eng" : "kor");
        }
        catch
        {
            // ignore
        }

        // The null-conditional call covers the case with no subscribers.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Returns the text for Current, or the key itself when it is not in the table, so
    /// T("btn.unknown") yields "btn.unknown" instead of throwing.
    /// </summary>
    public static string T(string key)
    {
        if (!Map.TryGetValue(key, out var tuple))
        {
            return key;
        }

        return Current == AppLang.Eng ? tuple.Eng : tuple.Kor;
    }

    /// <summary>
    /// Formats the translated template with the arguments; in English, Tf("log.resolution", 1920,
    /// 1080) gives "Receive resolution: 1920×1080". Any formatting exception, such as a template
    /// that uses {1} with only one argument, returns the unformatted template instead.
    /// </summary>
    public static string Tf(string key, params object[] args)
    {
        try
        {
            return string.Format(T(key), args);
        }
        catch
        {
            return T(key);
        }
    }

    /// <summary>창 제목 — 왼쪽 캡션 + 현재 표시 버전(예: 0.1.1.8).</summary>
    public static string FormatWindowTitle(string caption)
        => TitleLeft(caption) + " - Ver " + AppVersion.Display;

    /// <summary>시작 및 언어 전환 시 모든 Fenlavia 창 제목을 통일한다.</summary>
    public static void SetWindowTitle(Window window, string caption = "")
        => window.Title = FormatWindowTitle(caption);

    /// <summary>
    /// Builds the left part of a window title so that every title starts with the app name exactly
    /// once.
    /// </summary>
    private static string TitleLeft(string caption)
    {
        // A null or empty caption gives the bare app name, for example for the main window.
        if (string.IsNullOrEmpty(caption))
        {
            return "Fenlavia";
        }

        // Translated captions such as accept.title and viewer.title already begin with this prefix
        // in both languages, and this check keeps them from getting a doubled prefix; the match is
        // ordinal, so it needs the same em dash and spacing.
        if (caption.StartsWith("Fenlavia — ", StringComparison.Ordinal))
        {
            return caption;
        }

        // For example, "File transfer" becomes "Fenlavia — File transfer", which FormatWindowTitle
        // then extends with " - Ver " and the display version.
        return "Fenlavia — " + caption;
    }

    /// <summary>
    /// Rebuilt on each call from the roaming application data folder; both LoadSaved and
    /// SetLanguage use it, so they always read and write the same file.
    /// </summary>
    private static string PrefPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Fenlavia",
        "setting.txt");
}
