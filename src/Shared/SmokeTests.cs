/*
 * Runs end-to-end smoke checks of the remote-desktop stack in a single process: TCP hello between
 * Host and Viewer, hello via the signaling server, JPEG tile video, mouse and keyboard frames,
 * click-coordinate mapping, file transfer and screen-capture timing. Each public method runs one
 * scenario by itself and returns an int exit code, where 0 means success and each failure point
 * has its own non-zero value. On success most scenarios write an ".ok" marker file into the
 * application base directory. Most also write a timestamped log there, built in a StringBuilder
 * and flushed on every return path. Scenarios share only the private JPEG round-trip helper and
 * the admin-approval helper.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenlavia.Desktop.Host;
using Fenlavia.Desktop.SignalingClient;
using Fenlavia.Desktop.Viewer;

namespace Fenlavia.Desktop.Shared;

public static class SmokeTests
{
    /// <summary>
    /// Host(CONNECT) → Viewer(LISTEN) TCP hello 라운드트립.
    /// </summary>
    public static async Task<int> RunDirectHelloAsync()
    {
        // The fixed port and version are used only inside this test. The connect call below uses
        // listener.BoundPort, not settings.ListenPort, so it targets whatever port the listener
        // reports after Start.
        var settings = new AppSettings { ListenPort = 55110, ProtocolVersion = "0.3.0" };
        var listener = new InboundListener();
        try
        {
            listener.Start(settings.ListenPort);
            // The accept is started before the connect so that the listener side's hello exchange
            // is already pending when the outbound side connects. Both tasks are then awaited, so
            // neither handshake is abandoned halfway.
            var serverTask = listener.AcceptAndHelloAsync(settings.ProtocolVersion, CancellationToken.None);
            var connectTask = OutboundConnector.ConnectAndHelloAsync("127.0.0.1", listener.BoundPort, settings.ProtocolVersion, CancellationToken.None);
            var accept = await serverTask.ConfigureAwait(false);
            var connect = await connectTask.ConfigureAwait(false);
            accept.Client.Dispose();
            connect.Client.Dispose();
            // Each side records the role announced by its peer. The listener (Viewer) must have
            // seen "Host", and the connector (Host) must have seen "Viewer". The two checks return
            // distinct codes 2 and 3.
            if (!string.Equals(accept.PeerHello.Role, "Host", StringComparison.OrdinalIgnoreCase))
                return 2;
            if (!string.Equals(connect.PeerHello.Role, "Viewer", StringComparison.OrdinalIgnoreCase))
                return 3;
            await File.WriteAllTextAsync(Path.Combine(AppContext.BaseDirectory, "smoke-t2a.ok"),
                $"T2a OK host->viewer hello roles Host/Viewer port={listener.BoundPort}");
            return 0;
        }
        finally
        {
            // Disposal runs on success, on an early return and on an exception.
            await listener.DisposeAsync();
        }
    }

    /// <summary>
    /// 서버 경유 — Host(CONNECT) ↔ 서버 ↔ Viewer(LISTEN+Claim).
    /// </summary>
    public static async Task<int> RunSignalingHelloAsync()
    {
        // Unlike the loopback tests, this uses loaded settings, so the server URL, listen port,
        // advertised host and protocol version come from configuration.
        var settings = AppSettings.Load();
        using var signaling = new SignalingApiClient(settings.ServerBaseUrl);
        // The session is created before anything else, so create.Id is available for both the
        // claim and the polling below.
        var create = await signaling.CreateSessionAsync(CancellationToken.None).ConfigureAwait(false);
        var listener = new InboundListener();
        try
        {
            listener.Start(settings.ListenPort);
            var acceptTask = listener.AcceptAndHelloAsync(settings.ProtocolVersion, CancellationToken.None);

            // A GUID in "N" format is 32 hex digits, and [..8] keeps the first eight, giving a
            // fresh user such as "smoke_" plus 8 hex characters on each run. This avoids clashes
            // with accounts left from earlier runs.
            var user = "smoke_" + Guid.NewGuid().ToString("N")[..8];
            var pass = "SmokePass1!";
            var email = $"{user}@example.com";
            await signaling.RegisterAsync(user, email, pass, CancellationToken.None).ConfigureAwait(false);
            // Login runs only after admin approval, so a newly registered account that still needs
            // approval can log in.
            await AdminApproveAsync(settings.ServerBaseUrl, user, CancellationToken.None).ConfigureAwait(false);
            var login = await signaling.LoginAsync(user, pass, CancellationToken.None).ConfigureAwait(false);

            // The claim publishes the Viewer's reachable endpoint (advertised host plus the port
            // actually bound) against the session, authorized by the login token.
            await signaling.ClaimAsync(create.Id, settings.AdvertiseHost, listener.BoundPort, login.AccessToken, CancellationToken.None).ConfigureAwait(false);

            SessionDto? session = null;
            // Polls at most 50 times with a 100 ms delay, about 5 seconds, until the server
            // reports status "Claimed" with both a viewer host and a port. The loop stops early as
            // soon as all three are present.
            for (var i = 0; i < 50; i++)
            {
                session = await signaling.GetSessionAsync(create.Id, CancellationToken.None).ConfigureAwait(false);
                if ((session?.Status == "Claimed") &&
                    session.ViewerHost != null &&
                    session.ViewerPort.HasValue)
                    break;
                await Task.Delay(100).ConfigureAwait(false);
            }

            var claimedViewerHost = session?.ViewerHost;
            // If polling ran out without a usable endpoint, the method returns 4 before any
            // connect is attempted. The property pattern also extracts the port as a non-nullable
            // int.
            if (claimedViewerHost == null || session?.ViewerPort is not { } viewerPort)
                return 4;
            // The Host connects to the endpoint read back from the server rather than to loopback.
            // This exercises the address that was actually published through the claim.
            var connectTask = OutboundConnector.ConnectAndHelloAsync(claimedViewerHost, viewerPort, settings.ProtocolVersion, CancellationToken.None);
            var accept = await acceptTask.ConfigureAwait(false);
            var connect = await connectTask.ConfigureAwait(false);

            accept.Client.Dispose();
            connect.Client.Dispose();
            await File.WriteAllTextAsync(
                Path.Combine(AppContext.BaseDirectory, "smoke-t2.ok"),
                $"T2 OK id={create.Id} peer={connect.PeerHello.Role}/{accept.PeerHello.Role}");

            return 0;
        }
        finally
        {
            await listener.DisposeAsync();
        }
    }

    /// <summary>동일 PC: JPEG 왕복 + Host 비디오 타일 송신 + Viewer 수신.</summary>
    public static async Task<int> RunVideoStreamAsync()
    {
        var settings = new AppSettings { ListenPort = 55111, ProtocolVersion = "0.3.0" };
        var logPath = Path.Combine(AppContext.BaseDirectory, "smoke-t3.log");
        var log = new StringBuilder();
        try
        {
            // The codec is checked first, so a broken JPEG encoder is reported as 7 before any
            // sockets are opened.
            if (!RunJpegRoundtrip(out var jpegErr))
            {
                Log("jpeg roundtrip fail: " + jpegErr);
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 7;
            }
            Log("jpeg roundtrip ok");

            // Viewer 가 LISTEN, Host 가 CONNECT
            var listener = new InboundListener();
            try
            {
                listener.Start(settings.ListenPort);
                Log($"listen={listener.BoundPort}");
                var serverTask = listener.AcceptAndHelloAsync(settings.ProtocolVersion, CancellationToken.None);
                var connectTask = OutboundConnector.ConnectAndHelloAsync("127.0.0.1", listener.BoundPort, settings.ProtocolVersion, CancellationToken.None);
                var accept = await serverTask.ConfigureAwait(false);
                var connect = await connectTask.ConfigureAwait(false);
                Log("hello ok");

                // The Host side wraps the connector's stream and the Viewer side wraps the
                // accepted stream, so video flows Host to Viewer over the connection that was just
                // hello-checked.
                var hostChannel = new FrameChannel(connect.Client.GetStream());
                try
                {
                    var viewerChannel = new FrameChannel(accept.Client.GetStream());
                    try
                    {
                        // These settings keep traffic small for the test: 5 frames per second,
                        // 64-pixel tiles and quality 85.
                        var sender = new TileVideoSender(hostChannel)
                        {
                            TargetFps = 5,
                            TileSize = 64,
                            JpegQuality = 85
                        };
                        try
                        {
                            sender.Start();
                            Log("sender started");

                            // The receive loop is bounded at 25 seconds. Cancellation surfaces as
                            // OperationCanceledException, which is logged below, and the result is
                            // then judged by the counters.
                            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                            var receivedFull = 0;
                            var canvasW = 0;
                            var canvasH = 0;
                            var videoFrames = 0;
                            try
                            {
                                try
                                {
                                    // The loop ends after the first full frame that decodes at its
                                    // declared size. Tile frames only keep the loop going.
                                    while (receivedFull < 1 && !timeout.IsCancellationRequested)
                                    {
                                        var (kind, payload) = await viewerChannel.ReceiveFrameAsync(timeout.Token).ConfigureAwait(false);
                                        // Non-video frame kinds are logged and skipped and are not
                                        // counted in videoFrames.
                                        if (kind is not (FrameKind.VideoJpegFull or FrameKind.VideoJpegTile))
                                        {
                                            Log($"skip kind={kind}");
                                            continue;
                                        }

                                        videoFrames++;
                                        if (kind == FrameKind.VideoJpegFull)
                                        {
                                            // The full-frame header carries the canvas width and
                                            // height and the embedded JPEG. A header that fails to
                                            // parse is logged and skipped rather than ending the
                                            // test.
                                            if (!VideoFrameHeader.TryParseFull(payload, out var fw, out var fh, out _, out _, out _, out var jpeg))
                                            {
                                                Log("bad full header");
                                                continue;
                                            }

                                            canvasW = (int)fw;
                                            canvasH = (int)fh;
                                            // Three bytes per pixel for BGR. For example, a
                                            // 1920x1080 canvas needs 1920*1080*3 = 6,220,800
                                            // bytes.
                                            var bgr = new byte[canvasW * canvasH * 3];
                                            JpegUtil.DecodeJpegFullToBgr(jpeg, bgr, out var dw, out var dh);
                                            // A full frame counts only if the decoded size equals
                                            // the size declared in its header. A mismatch is
                                            // logged, and the loop keeps waiting for another full
                                            // frame.
                                            if (dw != canvasW || dh != canvasH)
                                            {
                                                Log($"full size mismatch {dw}x{dh} vs {canvasW}x{canvasH}");
                                                continue;
                                            }
                                            receivedFull++;
                                            Log($"full#{receivedFull} {canvasW}x{canvasH} jpeg={jpeg.Length}");
                                        }
                                        else if (kind == FrameKind.VideoJpegTile)
                                        {
                                            if (VideoFrameHeader.TryParseTile(payload, out var tw, out var th, out var tx, out var ty, out var tcw, out var tch, out _, out var tjpeg))
                                            {
                                                // Only tiles among the first five video frames are
                                                // logged, which keeps the log short at 5 frames per
                                                // second.
                                                if (videoFrames <= 5)
                                                    Log($"tile {tx},{ty} {tcw}x{tch} jpeg={tjpeg.Length} frame={tw}x{th}");
                                                // If a tile arrives before any full frame, its frame
                                                // dimensions fill in the canvas size. A later full
                                                // frame overwrites them.
                                                if (canvasW == 0)
                                                {
                                                    canvasW = (int)tw;
                                                    canvasH = (int)th;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    Log("timeout/cancel");
                                }
                                catch (Exception ex)
                                {
                                    // Any other receive error is logged instead of rethrown, so
                                    // the counters below still decide the exit code.
                                    Log($"recv err: {ex}");
                                }
                            }
                            finally
                            {
                                // The sender is stopped before the TCP clients under both channels
                                // are disposed, so it is halted before its connection goes away.
                                await sender.StopAsync().ConfigureAwait(false);
                                accept.Client.Dispose();
                                connect.Client.Dispose();
                            }

                            Log($"done videoFrames={videoFrames} full={receivedFull} canvas={canvasW}x{canvasH}");
                            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                            // Success needs at least one size-checked full frame and a positive
                            // canvas size. Tiles alone are not enough.
                            if (receivedFull < 1 || canvasW <= 0 || canvasH <= 0)
                                return 5;
                            await File.WriteAllTextAsync(Path.Combine(AppContext.BaseDirectory, "smoke-t3.ok"),
                                $"T3 OK full={receivedFull} canvas={canvasW}x{canvasH} videoFrames={videoFrames}");
                            return 0;
                        }
                        finally
                        {
                            // The nested finally blocks dispose in reverse order of creation:
                            // sender, Viewer channel, Host channel, then the listener.
                            await sender.DisposeAsync();
                        }
                    }
                    finally
                    {
                        await viewerChannel.DisposeAsync();
                    }
                }
                finally
                {
                    await hostChannel.DisposeAsync();
                }
            }
            finally
            {
                await listener.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            Log($"fatal: {ex}");
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 6;
        }

        // Local logging helper that prefixes each line with local time to the millisecond.
        void Log(string m) => log.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {m}");
    }

    /// <summary>자동 스모크 — JPEG 코덱 + 프로토콜 엄격 매칭.</summary>
    public static async Task<int> RunJpegAndVersionAsync()
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, "smoke-t7.log");
        var log = new StringBuilder();
        try
        {
            if (!RunJpegRoundtrip(out var jpegErr))
            {
                Log("jpeg roundtrip fail: " + jpegErr);
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 1;
            }

            Log("jpeg roundtrip ok");

            try
            {
                // Viewer 0.3.0 against Host 0.2.0 must be rejected. Returning normally from this
                // call means the strict version check let a mismatch through, which is code 2.
                ProtocolHello.EnsureCompatible(
                    new HelloMessage { Role = "Viewer", Version = "0.3.0" },
                    new HelloMessage { Role = "Host", Version = "0.2.0" });
                Log("version mismatch should have failed");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 2;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("프로토콜 버전", StringComparison.Ordinal))
            {
                Log("version reject ok: " + ex.Message);
            }

            await File.WriteAllTextAsync(Path.Combine(AppContext.BaseDirectory, "smoke-t7.ok"),
                "T7 OK jpeg roundtrip + protocol strict").ConfigureAwait(false);
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            Log($"fatal: {ex}");
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 3;
        }

        void Log(string m) => log.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {m}");
    }

    /// <summary>
    /// Encodes a 64x64 BGRA test image to JPEG at quality 85 and decodes it back into a 64x64 BGR
    /// buffer. The result is true when both calls complete without throwing. The decoded bytes are
    /// not compared with the input, and error carries the message of the first exception.
    /// </summary>
    private static bool RunJpegRoundtrip(out string? error)
    {
        error = null;
        const int n = 64;
        var bgra = new byte[n * n * 4];
        // Steps one BGRA pixel (4 bytes) at a time. Since i stays below 64*64*4 = 16384, the third
        // byte is always 0. For example, i = 260 gives bytes 4, 1, 0, 255. Alpha is opaque
        // everywhere.
        for (var i = 0; i < bgra.Length; i += 4)
        {
            bgra[i] = (byte)(i & 0xFF);
            bgra[i + 1] = (byte)((i >> 8) & 0xFF);
            bgra[i + 2] = (byte)((i >> 16) & 0xFF);
            bgra[i + 3] = 255;
        }

        byte[] jpeg;
        try
        {
            jpeg = JpegUtil.EncodeBgra(bgra, n, n, 85);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }

        // The decode target is 3 bytes per pixel (BGR), unlike the 4-byte BGRA input.
        var roundtrip = new byte[n * n * 3];
        try
        {
            JpegUtil.DecodeJpegToBgr(jpeg, roundtrip, n, n);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Times DXGI screen capture scaled to 1280x720 over 60 attempts about 16 ms apart. It reports
    /// how many reads returned a frame and their average duration. The result is 0 if any frame
    /// arrived, 1 if none did, and 2 on an exception.
    /// </summary>
    public static async Task<int> RunCaptureBenchAsync()
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, "smoke-capture.log");
        var sb = new StringBuilder();
        try
        {
            using var dxgi = new DxgiScreenCapture();
            dxgi.Initialize();
            dxgi.SetOutputSize(1280, 720);
            // The buffer is sized from OutputSize only after SetOutputSize, so it matches the
            // 1280x720 output rather than the full screen.
            var buf = new byte[dxgi.OutputSize];
            // A 1 ms acquire timeout keeps each read short. Reads with no new frame return false
            // and are left out of the count and the average.
            dxgi.AcquireTimeoutMs = 1;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            const int frames = 60;
            long sum = 0;
            var ok = 0;
            for (var i = 0; i < frames; i++)
            {
                var t = sw.ElapsedMilliseconds;
                if (dxgi.ReadSample(buf, out _))
                {
                    // Only successful reads add to the total time. For example, three successes
                    // taking 2, 4 and 6 ms give sum = 12 and an average of 4.0.
                    sum += sw.ElapsedMilliseconds - t;
                    ok++;
                }

                await Task.Delay(16).ConfigureAwait(false);
            }

            // The ok == 0 branch avoids dividing by zero when no frame was captured.
            Log(ok == 0
                ? "dxgi: no frames"
                : $"dxgi ok={ok}/{frames} avgMs={sum / (double)ok:F1} screen={dxgi.ScreenWidth}x{dxgi.ScreenHeight}→1280x720");
            await File.WriteAllTextAsync(logPath, sb.ToString()).ConfigureAwait(false);
            return ok > 0 ? 0 : 1;
        }
        catch (Exception ex)
        {
            Log(ex.ToString());
            await File.WriteAllTextAsync(logPath, sb.ToString()).ConfigureAwait(false);
            return 2;
        }

        void Log(string m) => sb.AppendLine(m);
    }

    /// <summary>마우스 프레임 TCP 왕복 (Viewer→Host 프로토콜).</summary>
    public static async Task<int> RunMouseFrameAsync()
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, "smoke-t4.log");
        var log = new StringBuilder();
        try
        {
            // The coordinates are fractions of the frame, and the wire check compares them with a
            // tolerance of 0.0001 to allow for float encoding.
            var original = new MouseInputMessage
            {
                Action = MouseInputAction.Down,
                Buttons = MouseButtons.Left,
                X = 0.25f,
                Y = 0.75f
            };
            var bytes = original.ToBytes();
            // First stage: serialize and parse in memory, without sockets. Any field that differs
            // returns 1.
            if (!MouseInputMessage.TryParse(bytes, out var parsed) ||
                parsed.Action != original.Action ||
                parsed.Buttons != original.Buttons ||
                Math.Abs(parsed.X - original.X) > 0.0001f ||
                Math.Abs(parsed.Y - original.Y) > 0.0001f)
            {
                Log("parse mismatch");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 1;
            }

            Log("parse ok");

            // Port 0 lets the OS choose a free loopback port, which is then read back from
            // LocalEndpoint.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            // The accept is started before the connect, and the listener is stopped after the
            // single accepted connection because no further clients are expected.
            var acceptTask = listener.AcceptTcpClientAsync();
            using var client = new System.Net.Sockets.TcpClient();
            await client.ConnectAsync(System.Net.IPAddress.Loopback, port).ConfigureAwait(false);
            using var server = await acceptTask.ConfigureAwait(false);
            listener.Stop();

            await using var sendCh = new FrameChannel(client.GetStream());
            await using var recvCh = new FrameChannel(server.GetStream());
            // The receive is started before the send, so the frame is read as soon as it arrives
            // on the accepted side.
            var recvTask = recvCh.ReceiveFrameAsync(CancellationToken.None);
            await sendCh.SendMouseAsync(original, CancellationToken.None).ConfigureAwait(false);
            var (kind, payload) = await recvTask.ConfigureAwait(false);
            // The wire check confirms the frame kind, the payload parse, the action and X. Y is
            // only logged.
            if (kind != FrameKind.Mouse ||
                !FrameChannel.TryParseMouse(payload, out var got) ||
                got.Action != MouseInputAction.Down ||
                Math.Abs(got.X - 0.25f) > 0.0001f)
            {
                Log($"wire fail kind={kind}");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 2;
            }

            Log($"wire ok x={got.X} y={got.Y}");
            await File.WriteAllTextAsync(Path.Combine(AppContext.BaseDirectory, "smoke-t4.ok"),
                "T4 OK mouse frame parse+tcp").ConfigureAwait(false);
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            Log($"fatal: {ex}");
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 3;
        }

        void Log(string m) => log.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {m}");
    }

    /// <summary>한/영 토글 프레임 TCP 왕복.</summary>
    public static async Task<int> RunKeyboardFrameAsync()
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, "smoke-t5.log");
        var log = new StringBuilder();
        try
        {
            var original = new KeyInputMessage
            {
                Action = KeyInputAction.Down,
                VirtualKey = 65,
                Modifiers = KeyModifiers.Shift
            };
            var bytes = original.ToBytes();
            if (!KeyInputMessage.TryParse(bytes, out var parsed) ||
                parsed.Action != original.Action ||
                parsed.VirtualKey != original.VirtualKey ||
                parsed.Modifiers != original.Modifiers)
            {
                Log("key parse mismatch");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 1;
            }

            // A message with only HangulToggle set checks that this action round-trips with all
            // other fields left at their defaults.
            var hangul = new KeyInputMessage { Action = KeyInputAction.HangulToggle };
            if (!KeyInputMessage.TryParse(hangul.ToBytes(), out var hangulParsed) ||
                hangulParsed.Action != KeyInputAction.HangulToggle)
            {
                Log("hangul parse mismatch");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 2;
            }

            Log("parse ok");

            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            var acceptTask = listener.AcceptTcpClientAsync();
            using var client = new System.Net.Sockets.TcpClient();
            await client.ConnectAsync(System.Net.IPAddress.Loopback, port).ConfigureAwait(false);
            using var server = await acceptTask.ConfigureAwait(false);
            listener.Stop();

            await using var sendCh = new FrameChannel(client.GetStream());
            await using var recvCh = new FrameChannel(server.GetStream());
            var recvTask = recvCh.ReceiveFrameAsync(CancellationToken.None);
            // Only the toggle message is sent over TCP. The Shift key message is checked in memory
            // only.
            await sendCh.SendKeyboardAsync(hangul, CancellationToken.None).ConfigureAwait(false);
            var (kind, payload) = await recvTask.ConfigureAwait(false);
            var ok = kind == FrameKind.Keyboard &&
                     FrameChannel.TryParseKeyboard(payload, out var got) &&
                     got.Action == KeyInputAction.HangulToggle;
            if (!ok)
            {
                Log($"wire fail kind={kind}");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 3;
            }

            Log("wire ok hangul toggle");
            await File.WriteAllTextAsync(Path.Combine(AppContext.BaseDirectory, "smoke-t5.ok"),
                "T5 OK key/hangul frame parse+tcp").ConfigureAwait(false);
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            Log($"fatal: {ex}");
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 4;
        }

        void Log(string m) => log.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {m}");
    }

    /// <summary>Viewer fit 매핑 + Host 가상 데스크톱 절대 좌표.</summary>
    public static async Task<int> RunClickMappingAsync()
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, "smoke-t6.log");
        var log = new StringBuilder();
        try
        {
            // 16:9 소스 → 4:3 뷰 중앙 클릭은 소스 중앙
            if (!ViewFitMapper.TryMapLetterbox(400, 300, 800, 600, 1920, 1080, out var cx, out var cy) ||
                Math.Abs(cx - 0.5f) > 0.01f || Math.Abs(cy - 0.5f) > 0.01f)
            {
                Log($"center map fail cx={cx} cy={cy}");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 1;
            }

            // 상단 맨 왼쪽 픽셀은 레터박스 안쪽 → (0,0 근처)
            if (!ViewFitMapper.TryMapLetterbox(0, 75, 800, 600, 1920, 1080, out var tx, out var ty) ||
                Math.Abs(tx) > 0.01f || Math.Abs(ty) > 0.01f)
            {
                Log($"tl map fail {tx},{ty}");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 2;
            }

            if (ViewFitMapper.TryMapLetterbox(10, 10, 800, 600, 1920, 1080, out _, out _))
            {
                Log("letterbox should reject black-bar click");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 3;
            }

            Log("letterbox ok");

            var (fw, fh) = ViewFitMapper.FitSize(3840, 2160, 1920);
            if (fw != 1920 || fh != 1080)
            {
                Log($"fitSize fail {fw}x{fh}");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 4;
            }

            var (nw, nh) = ViewFitMapper.FitSize(1920, 1080, 1920);
            if (nw != 1920 || nh != 1080)
            {
                Log($"fitSize no-op fail {nw}x{nh}");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 5;
            }

            Log("fitSize ok");

            // 1080p 모니터(offset 0), 3840x1080 가상 데스크톱
            var (nx0, ny0) = ViewFitMapper.ToAbsoluteSendInput(0f, 0f, 0, 0, 1920, 1080, 0, 0, 3840, 1080);
            if (nx0 != 0 || ny0 != 0)
            {
                Log($"abs tl fail {nx0},{ny0}");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 6;
            }

            var (nxE, nyE) = ViewFitMapper.ToAbsoluteSendInput(1f, 1f, 0, 0, 1920, 1080, 0, 0, 3840, 1080);
            if (nxE < 32000 || nxE > 34000 || nyE < 65000)
            {
                Log($"abs br fail {nxE},{nyE}");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 7;
            }

            Log($"abs ok tl=0,0 br={nxE},{nyE}");
            await File.WriteAllTextAsync(Path.Combine(AppContext.BaseDirectory, "smoke-t6.ok"),
                "T6 OK fit letterbox + 1080p FitSize + virtual-desk abs").ConfigureAwait(false);
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            Log($"fatal: {ex}");
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 8;
        }

        void Log(string m) => log.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {m}");
    }

    /// <summary>파일 frame + TCP 루프백 list/upload/download/mkdir.</summary>
    public static async Task<int> RunFileTransferAsync()
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, "smoke-t8.log");
        var log = new StringBuilder();
        // Separate temporary roots for the Host and Viewer sides, each with 8 random hex
        // characters so that concurrent or repeated runs do not collide. The finally block deletes
        // both.
        var hostRoot = Path.Combine(Path.GetTempPath(), "fenlavia-ft-host-" + Guid.NewGuid().ToString("N")[..8]);
        var viewerRoot = Path.Combine(Path.GetTempPath(), "fenlavia-ft-viewer-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(hostRoot);
        Directory.CreateDirectory(viewerRoot);
        try
        {
            // The control codec must round-trip both the operation and the path. The request id is
            // not compared.
            var control = new FileControlMessage { Op = "ListRequest", RequestId = "abc", Path = hostRoot };
            if (!FileFrameCodec.TryDecodeControl(FileFrameCodec.EncodeControl(control), out var c2) ||
                c2.Op != control.Op ||
                c2.Path != hostRoot)
            {
                Log("control codec fail");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 1;
            }

            var fid = Guid.NewGuid();
            var chunkData = System.Text.Encoding.UTF8.GetBytes("hello-ft");
            // The chunk codec must preserve the file id, the byte offset (100 here) and the body
            // bytes exactly.
            if (!FileFrameCodec.TryDecodeChunk(FileFrameCodec.EncodeChunk(fid, 100, chunkData), out var fid2, out var off2, out var body) ||
                fid2 != fid ||
                off2 != 100 ||
                System.Text.Encoding.UTF8.GetString(body) != "hello-ft")
            {
                Log("chunk codec fail");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 2;
            }

            Log("codec ok");

            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            var acceptTask = listener.AcceptTcpClientAsync();
            using var client = new System.Net.Sockets.TcpClient();
            await client.ConnectAsync(System.Net.IPAddress.Loopback, port).ConfigureAwait(false);
            using var server = await acceptTask.ConfigureAwait(false);
            listener.Stop();

            // The accepted socket plays the Host and the connecting socket plays the Viewer. The
            // await using declarations dispose in reverse order: session, service, channels, then
            // sockets.
            await using var hostCh = new FrameChannel(server.GetStream());
            await using var viewerCh = new FrameChannel(client.GetStream());
            await using var hostFs = new HostFileService(hostCh);
            await using var viewerFt = new FileTransferSession(viewerCh);
            // Each side needs its own receive loop that feeds File frames to its handler. The
            // Viewer's requests are answered only when the Host loop dispatches them, and the
            // Viewer's awaited calls complete only when its own loop delivers the replies. Frames
            // of any other kind are ignored.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var (kind, payload) = await hostCh.ReceiveFrameAsync(CancellationToken.None).ConfigureAwait(false);
                    if (kind != FrameKind.File)
                        continue;
                    hostFs.HandlePayload(payload);
                }
            });
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var (kind, payload) = await viewerCh.ReceiveFrameAsync(CancellationToken.None).ConfigureAwait(false);
                    if (kind != FrameKind.File)
                        continue;
                    viewerFt.HandlePayload(payload);
                }
            });

            // The list count is only logged, not asserted, so a non-empty root does not fail the
            // test.
            var list0 = await viewerFt.ListHostAsync(hostRoot, CancellationToken.None).ConfigureAwait(false);
            Log($"list empty count={list0.Count}");

            var srcFile = Path.Combine(viewerRoot, "sample.txt");
            await File.WriteAllTextAsync(srcFile, "Fenlavia file transfer smoke").ConfigureAwait(false);
            var up = Guid.NewGuid();
            await viewerFt.UploadFileAsync(up, srcFile, hostRoot, "sample.txt", CancellationToken.None).ConfigureAwait(false);
            var dest = Path.Combine(hostRoot, "sample.txt");
            // The upload call may return before the Host has written the file. The test therefore
            // waits up to 50 times 100 ms, about 5 seconds, for the destination to appear before
            // checking it.
            for (var i = 0; i < 50 && !File.Exists(dest); i++)
                await Task.Delay(100).ConfigureAwait(false);
            if (!File.Exists(dest))
            {
                Log("upload dest missing");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 3;
            }

            var text = await File.ReadAllTextAsync(dest).ConfigureAwait(false);
            if (text != "Fenlavia file transfer smoke")
            {
                Log("upload content mismatch: " + text);
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 4;
            }

            Log("upload ok");

            // Mkdir is checked directly on the Host file system after the call returns, with no
            // polling.
            await viewerFt.MkdirHostAsync(hostRoot, "subdir", CancellationToken.None).ConfigureAwait(false);
            if (!Directory.Exists(Path.Combine(hostRoot, "subdir")))
            {
                Log("mkdir fail");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 5;
            }

            Log("mkdir ok");

            var dl = Guid.NewGuid();
            var downLocal = Path.Combine(viewerRoot, "sample-down.txt");
            // The download is checked against the content read back from the uploaded file, which
            // ties upload and download together.
            await viewerFt.DownloadFileAsync(dl, hostRoot, "sample.txt", downLocal, CancellationToken.None).ConfigureAwait(false);
            if (!File.Exists(downLocal) || await File.ReadAllTextAsync(downLocal).ConfigureAwait(false) != text)
            {
                Log("download fail");
                await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
                return 6;
            }

            Log("download ok");
            await File.WriteAllTextAsync(Path.Combine(AppContext.BaseDirectory, "smoke-t8.ok"),
                "T8 OK file codec + list/upload/mkdir/download").ConfigureAwait(false);
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            Log($"fatal: {ex}");
            await File.WriteAllTextAsync(logPath, log.ToString()).ConfigureAwait(false);
            return 7;
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the exit code or an exception
            // already in flight.
            try { Directory.Delete(hostRoot, true); } catch { /* ignore */ }
            try { Directory.Delete(viewerRoot, true); } catch { /* ignore */ }
        }

        void Log(string m) => log.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {m}");
    }

    /// <summary>
    /// Approves a freshly registered user through the admin API: it lists pending users, finds the
    /// one whose name matches case-insensitively and posts an approve request for its id. A failing
    /// HTTP status throws, and so does a user missing from the pending list.
    /// </summary>
    private static async Task AdminApproveAsync(string serverBaseUrl, string username, CancellationToken ct)
    {
        // A trailing slash is ensured on the base address, because relative URIs resolve against
        // it. Without the slash, the last path segment of the base would be replaced instead of
        // extended.
        using var http = new HttpClient { BaseAddress = new Uri(serverBaseUrl.TrimEnd('/') + "/") };
        http.DefaultRequestHeaders.Add("X-Fenlavia-Admin-Key", "CHANGE-ME-ADMIN-KEY");
        using var listRes = await http.GetAsync("api/admin/users?status=pending", ct).ConfigureAwait(false);
        listRes.EnsureSuccessStatusCode();
        // A null JSON body is treated as an empty array, which leads to the not-found exception
        // below rather than a null dereference.
        var users = await listRes.Content.ReadFromJsonAsync<AdminUserDto[]>(ct).ConfigureAwait(false) ?? [];
        var mine = users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
        if (mine == null)
            throw new InvalidOperationException("smoke user not found in pending list");
        // The "D" format writes the id as hyphenated GUID text in the route. The request has no
        // body.
        using var approveRes = await http.PostAsync($"api/admin/users/{mine.Id:D}/approve", null, ct).ConfigureAwait(false);
        approveRes.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Holds only the two fields the approval needs, mapped from lowercase JSON names. Other fields
    /// in the response are ignored during deserialization.
    /// </summary>
    private sealed class AdminUserDto
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; } = "";
    }
}
