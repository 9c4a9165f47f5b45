using System.Runtime.InteropServices;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Host;

/// <summary>
/// 호스트 수신 루프: 마우스·키 프레임은 Win32 SendInput 으로 주입하고, 파일 프레임은 HostFileService 로,
/// 제어 프레임은 파일 화면 진입/종료 응답과 종료(Bye) 처리로 보낸다.
/// </summary>
public sealed class HostInputReceiver : IAsyncDisposable
{
    /// <summary>
    /// These indexes read the primary screen size and the virtual desktop's origin and size. With
    /// MouseAbsolute and MouseVirtualDesk set, Windows reads Dx/Dy as normalized coordinates across
    /// the whole virtual desktop, so the mapper needs both sets of metrics.
    /// </summary>
    private const int SmCxScreen = 0;
    private const int SmCyScreen = 1;
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;

    /// <summary>
    /// These values are the Win32 INPUT type codes and the MOUSEEVENTF_/KEYEVENTF_ flags that
    /// SendInput reads, so they must keep these exact values.
    /// </summary>
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMove = 0x0001;
    private const uint MouseLeftDown = 0x0002;
    private const uint MouseLeftUp = 0x0004;
    private const uint MouseRightDown = 0x0008;
    private const uint MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020;
    private const uint MouseMiddleUp = 0x0040;
    private const uint MouseWheel = 0x0800;
    private const uint MouseVirtualDesk = 0x4000;
    private const uint MouseAbsolute = 0x8000;
    private const uint KeyEventKeyUp = 0x0002;
    /// <summary>
    /// VK_HANGUL, the Korean IME toggle key.
    /// </summary>
    private const ushort VkHangul = 0x15;

    private readonly FrameChannel _channel;
    private readonly HostFileService _fileService;
    private readonly Func<Task> _enterFileMode;
    private readonly Action _exitFileMode;
    private readonly Action _onPeerDisconnected;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public HostInputReceiver(
        FrameChannel channel,
        HostFileService fileService,
        Func<Task> enterFileMode,
        Action exitFileMode,
        Action onPeerDisconnected)
    {
        _channel = channel;
        _fileService = fileService;
        _enterFileMode = enterFileMode;
        _exitFileMode = exitFileMode;
        _onPeerDisconnected = onPeerDisconnected;
    }

    /// <summary>
    /// Calling Start again while a loop exists does nothing. DisposeAsync clears the loop, so Start
    /// can run again after it.
    /// </summary>
    public void Start()
    {
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// The loop ends on cancellation, on Bye, on end of stream or an IO error, or when the channel
    /// is disposed. Any other exception drops only the current frame.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var (kind, payload) = await _channel.ReceiveFrameAsync(ct).ConfigureAwait(false);
                switch (kind)
                {
                    // The when-guards mean a payload that fails to parse matches no case, so the
                    // frame is dropped. Unknown kinds are dropped the same way.
                    case FrameKind.Mouse when FrameChannel.TryParseMouse(payload, out var mouse):
                        InjectMouse(mouse);
                        break;
                    case FrameKind.Keyboard when FrameChannel.TryParseKeyboard(payload, out var key):
                        InjectKey(key);
                        break;
                    case FrameKind.File:
                        // The file handler is awaited inline. Mouse and key frames behind a slow
                        // file payload wait until it finishes.
                        await _fileService.HandlePayloadAsync(payload).ConfigureAwait(false);
                        break;
                    case FrameKind.Control when FrameChannel.TryParseControl(payload, out var control):
                        // Bye reports the disconnect and stops reading. The return leaves the loop
                        // without going through any catch.
                        if (control.IsBye)
                        {
                            _onPeerDisconnected();
                            return;
                        }

                        if (control.IsFileModeEnter)
                        {
                            // Video is paused before FileModeReady is sent, so the viewer only
                            // sees Ready once the host has stopped sending frames. Exit follows
                            // the same order with FileModeExited.
                            await _enterFileMode().ConfigureAwait(false);
                            await _channel.SendControlAsync(ControlMessage.FileModeReady(), ct).ConfigureAwait(false);
                        }
                        else if (control.IsFileModeExit)
                        {
                            _exitFileMode();
                            await _channel.SendControlAsync(ControlMessage.FileModeExited(), ct).ConfigureAwait(false);
                        }

                        break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException)
            {
                // Cancellation from DisposeAsync can also break the stream. Only a failure that
                // was not caused by our own cancellation counts as the peer leaving.
                if (!ct.IsCancellationRequested)
                    _onPeerDisconnected();
                break;
            }
            catch (ObjectDisposedException)
            {
                // A disposed channel means local teardown, so the peer is not reported as gone.
                break;
            }
            catch
            {
                // 주입 실패 등은 다음 프레임으로
            }
        }
    }

    /// <summary>
    /// Every mouse frame carries an absolute position that is mapped into SendInput's normalized
    /// range.
    /// </summary>
    private static void InjectMouse(MouseInputMessage msg)
    {
        var (x, y) = ViewFitMapper.ToAbsoluteSendInput(
            msg.X,
            msg.Y,
            0,
            0,
            GetSystemMetrics(SmCxScreen),
            GetSystemMetrics(SmCyScreen),
            GetSystemMetrics(SmXVirtualScreen),
            GetSystemMetrics(SmYVirtualScreen),
            GetSystemMetrics(SmCxVirtualScreen),
            GetSystemMetrics(SmCyVirtualScreen));

        // MouseMove is always set, so a button or wheel event happens at the position the frame
        // reports.
        var flags = MouseMove | MouseAbsolute | MouseVirtualDesk;
        uint data = 0;
        switch (msg.Action)
        {
            case MouseInputAction.Down:
                // Several buttons in one frame combine their down (or up) flags into a single
                // INPUT.
                flags |= ButtonFlags(msg.Buttons, MouseLeftDown, MouseRightDown, MouseMiddleDown);
                break;
            case MouseInputAction.Up:
                flags |= ButtonFlags(msg.Buttons, MouseLeftUp, MouseRightUp, MouseMiddleUp);
                break;
            case MouseInputAction.Wheel:
                flags |= MouseWheel;
                // WheelDelta is signed, but mouseData is a DWORD. A negative delta keeps its bit
                // pattern, for example -120 becomes 0xFFFFFF88, and unchecked stops a checked
                // build from throwing.
                data = unchecked((uint)msg.WheelDelta);
                break;
        }

        Send(new Input
        {
            Type = InputMouse,
            Union = new InputUnion { Mouse = new MouseInput { Dx = (int)x, Dy = (int)y, MouseData = data, Flags = flags } }
        });
    }

    private static uint ButtonFlags(MouseButtons buttons, uint left, uint right, uint middle) =>
        (buttons.HasFlag(MouseButtons.Left) ? left : 0)
        | (buttons.HasFlag(MouseButtons.Right) ? right : 0)
        | (buttons.HasFlag(MouseButtons.Middle) ? middle : 0);

    private static void InjectKey(KeyInputMessage msg)
    {
        switch (msg.Action)
        {
            case KeyInputAction.Down:
                Send(KeyInput(msg.VirtualKey, 0));
                break;
            case KeyInputAction.Up:
                Send(KeyInput(msg.VirtualKey, KeyEventKeyUp));
                break;
            case KeyInputAction.HangulToggle:
                // The down and up go in one SendInput call, so no other input is inserted between
                // the two halves of the toggle.
                Send(KeyInput(VkHangul, 0), KeyInput(VkHangul, KeyEventKeyUp));
                break;
        }
    }

    /// <summary>
    /// Scan, Time and ExtraInfo stay zero. Windows then uses the virtual key and stamps its own
    /// time.
    /// </summary>
    private static Input KeyInput(ushort vk, uint flags) => new()
    {
        Type = InputKeyboard,
        Union = new InputUnion { Keyboard = new KeybdInput { VirtualKey = vk, Flags = flags } }
    };

    /// <summary>
    /// cbSize must be the marshalled size of the whole INPUT, including union padding. That size
    /// differs between 32-bit and 64-bit processes because of IntPtr.
    /// </summary>
    private static void Send(params Input[] inputs) =>
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());

    /// <summary>
    /// Cancels and then awaits the loop, so nothing is injected after this returns. Loop exceptions
    /// are swallowed. If Start was never called, this does nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_cts is null) return;
        _cts.Cancel();
        try
        {
            if (_loop is not null)
                await _loop.ConfigureAwait(false);
        }
        catch
        {
        }

        _cts.Dispose();
        _cts = null;
        _loop = null;
    }

    /// <summary>
    /// Must match the Win32 INPUT layout: the type, then the union. Sequential layout puts the
    /// union at the platform's alignment, which is offset 8 on 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    /// <summary>
    /// Both members overlay offset 0. The union takes the size of the larger MOUSEINPUT, which is
    /// the size SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeybdInput Keyboard;
    }

    /// <summary>
    /// Field order and types must match Win32 MOUSEINPUT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    /// <summary>
    /// Field order and types must match Win32 KEYBDINPUT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
