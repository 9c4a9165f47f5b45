using System.Runtime.InteropServices;
using Fenlavia.Desktop.Host;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Tests;

/// <summary>stubs/win32 의 화면(주 모니터 960x540, 왼쪽에 1280x720)과 SendInput 기록 위에서.</summary>
public sealed class ScreenAndInputTests
{
    private const uint MouseMoveAbsoluteVirtualDesk = 0x0001 | 0x8000 | 0x4000;
    private const uint MouseLeftDown = 0x0002;
    /// <summary>
    /// Same value as MouseLeftDown, but it is read from the keyboard flags.
    /// </summary>
    private const uint KeyUp = 0x0002;

    [Fact]
    public async Task HostSenderCapturesScreenIntoFullFrame() =>
        Assert.Equal(0, await SmokeTests.RunVideoStreamAsync());

    [Fact]
    public async Task ChangedScreenArrivesAsTileOfItsRectangle()
    {
        await using var pair = await Loopback.OpenAsync();
        await using var sender = new TileVideoSender(pair.Host) { TargetFps = 10, TileSize = 64 };
        sender.Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        var (kind, payload) = await pair.Viewer.ReceiveFrameAsync(timeout.Token);
        Assert.Equal(FrameKind.VideoJpegFull, kind);
        Assert.True(VideoFrameHeader.TryParseFull(payload, out var fw, out var fh, out var tileSize, out _, out _, out _));
        // 960x540 screen: 540 rounded up to the next multiple of 16 gives 544, and 960 is already
        // a multiple.
        Assert.Equal((960u, 544u), (fw, fh));

        (kind, payload) = await pair.Viewer.ReceiveFrameAsync(timeout.Token);
        Assert.Equal(FrameKind.VideoJpegTile, kind);
        Assert.True(VideoFrameHeader.TryParseTile(payload, out _, out _, out var col, out var row, out var tw, out var th, out _, out var jpeg));
        // With 64-px tiles, 544 rows split into 8 tiles of 64 and a last row of 32, so the tile
        // size must come from the layout rather than TileSize.
        var (_, _, w, h) = new VideoTileLayout((int)fw, (int)fh, tileSize).GetTileRect(col, row);
        Assert.Equal((w, h), (tw, th));
        // Decoding must fill exactly tw × th pixels at 3 bytes each, or this throws.
        JpegUtil.DecodeJpegToBgr(jpeg, new byte[tw * th * 3], tw, th);
    }

    [Fact]
    public async Task ViewerMouseAndKeysReachSendInput()
    {
        // With expected 0 and no wait, this drains once and drops inputs that earlier tests left
        // in the stub's record.
        TakeSentInputs(0, TimeSpan.Zero);
        await using var pair = await Loopback.OpenAsync();
        await using var receiver = StartReceiver(pair, out _);
        var ct = CancellationToken.None;

        await pair.Viewer.SendMouseAsync(new MouseInputMessage { Action = MouseInputAction.Down, Buttons = MouseButtons.Left, X = 0.5f, Y = 0.5f }, ct);
        await pair.Viewer.SendKeyboardAsync(new KeyInputMessage { Action = KeyInputAction.Down, VirtualKey = 0x41 }, ct);
        await pair.Viewer.SendKeyboardAsync(new KeyInputMessage { Action = KeyInputAction.Up, VirtualKey = 0x41 }, ct);
        await pair.Viewer.SendKeyboardAsync(new KeyInputMessage { Action = KeyInputAction.HangulToggle }, ct);

        // Five inputs: the mouse down, A down and up, and the Hangul toggle as a down and an up.
        var sent = TakeSentInputs(5, TimeSpan.FromSeconds(10));
        Assert.Equal(5, sent.Length);

        var mouse = sent[0];
        Assert.Equal((0u, MouseMoveAbsoluteVirtualDesk | MouseLeftDown), (mouse.Type, mouse.Flags));
        // 가상 데스크톱 (-1280,0) 2240x720 의 절대 좌표 → 주 모니터 960x540 의 가운데
        Assert.InRange(-1280 + mouse.Dx * 2239.0 / 65535, 478.5, 480.5);
        // The ranges are centred on 479.5 and 269.5, half of the last pixel indices 959 and 539,
        // with one pixel either way.
        Assert.InRange(mouse.Dy * 719.0 / 65535, 268.5, 270.5);

        // Type 1 is keyboard and type 0 is mouse. The single HangulToggle message becomes a 0x15
        // down followed by an up.
        Assert.Equal(
            [(1u, (ushort)0x41, 0u), (1u, (ushort)0x41, KeyUp), (1u, (ushort)0x15, 0u), (1u, (ushort)0x15, KeyUp)],
            sent[1..].Select(k => (k.Type, k.Vk, k.Flags)));
    }

    [Fact]
    public async Task FileModeIsAnsweredAndByeDisconnects()
    {
        await using var pair = await Loopback.OpenAsync();
        await using var receiver = StartReceiver(pair, out var events);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        await pair.Viewer.SendControlAsync(ControlMessage.FileModeEnter(), timeout.Token);
        // Each mode change is answered with a control frame, and the next step waits for it.
        Assert.True(await ReceiveControlAsync(pair.Viewer, timeout.Token) is { IsFileModeReady: true });
        await pair.Viewer.SendControlAsync(ControlMessage.FileModeExit(), timeout.Token);
        Assert.True(await ReceiveControlAsync(pair.Viewer, timeout.Token) is { IsFileModeExited: true });

        await pair.Viewer.SendControlAsync(ControlMessage.Bye("closed"), timeout.Token);
        // Bye is handled on the receiver's own loop, so this polls up to 100 × 50 ms = 5 s for the
        // third event.
        for (var i = 0; i < 100 && events.Count < 3; i++)
            await Task.Delay(50);
        Assert.Equal(["enter", "exit", "disconnected"], events);
    }

    /// <summary>MainWindow.StartAsHostAsync 와 같이 HostInputReceiver 를 띄운다.</summary>
    private static HostInputReceiver StartReceiver(Loopback pair, out List<string> events)
    {
        // log copies the out parameter because a lambda cannot capture an out parameter.
        var log = events = [];
        var receiver = new HostInputReceiver(
            pair.Host,
            new HostFileService(pair.Host),
            enterFileMode: () =>
            {
                log.Add("enter");
                return Task.CompletedTask;
            },
            exitFileMode: () => log.Add("exit"),
            onPeerDisconnected: () => log.Add("disconnected"));
        receiver.Start();
        return receiver;
    }

    private static async Task<ControlMessage?> ReceiveControlAsync(FrameChannel channel, CancellationToken ct)
    {
        var (kind, payload) = await channel.ReceiveFrameAsync(ct);
        return kind == FrameKind.Control && FrameChannel.TryParseControl(payload, out var message) ? message : null;
    }

    /// <summary>
    /// Polls every 20 ms until expected inputs arrive or the deadline passes. On timeout it returns
    /// fewer, and the caller's length check fails.
    /// </summary>
    private static SentInput[] TakeSentInputs(int expected, TimeSpan wait)
    {
        var all = new List<SentInput>();
        var buffer = new SentInput[64];
        var deadline = DateTime.UtcNow + wait;
        do
        {
            // The stub copies at most buffer.Length records and returns how many it copied.
            all.AddRange(buffer.Take(FenlaviaStub_TakeSentInputs(buffer, buffer.Length)));
            if (all.Count >= expected && expected > 0)
                break;
            Thread.Sleep(20);
        }
        while (DateTime.UtcNow < deadline);
        return [.. all];
    }

    /// <summary>
    /// Sequential layout so the array marshals field for field as the stub writes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SentInput
    {
        public uint Type;
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public ushort Vk;
    }

    /// <summary>
    /// Only the stub user32.dll exports this. It is not a Windows function.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int FenlaviaStub_TakeSentInputs([Out] SentInput[] inputs, int max);
}
