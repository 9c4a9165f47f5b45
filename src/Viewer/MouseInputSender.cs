using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Viewer;

public sealed class MouseInputSender : IDisposable
{
    private readonly FrameChannel _channel;
    private readonly Image _image;
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private bool _attached;
    private long _lastMoveTicks;
    /// <summary>
    /// A tick is 100 ns, so 160000 ticks is 16 ms, about 60 hover moves per second.
    /// </summary>
    private const long MoveMinIntervalTicks = 160000L; // 16 ms
    // Keep the last mapped position so release events (which may land outside
    // the image) can still emit an Up message at the captured position.
    private float _lastX = 0.5f;
    private float _lastY = 0.5f;
    // The set of buttons whose Down has been sent but Up has not. Used to
    // release them on focus loss / capture loss so they cannot get stuck.
    private MouseButtons _pressed = MouseButtons.None;

    public MouseInputSender(FrameChannel channel, Image image)
    {
        _channel = channel;
        _image = image;
    }

    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        _image.MouseMove += OnMouseMove;
        _image.MouseLeftButtonDown += OnLeftDown;
        _image.MouseLeftButtonUp += OnLeftUp;
        _image.MouseRightButtonDown += OnRightDown;
        _image.MouseRightButtonUp += OnRightUp;
        // MouseDown/MouseUp fire for every button; the middle handlers filter on ChangedButton so
        // left and right are not sent twice.
        _image.MouseDown += OnMiddleDown;
        _image.MouseUp += OnMiddleUp;
        _image.MouseWheel += OnMouseWheel;
        _image.LostMouseCapture += OnLostMouseCapture;
        _image.Focusable = true;
        // Mirror the keyboard sender: releasing buttons when the window loses
        // focus prevents a stuck-button state if the OS drops our capture.
        var window = Window.GetWindow(_image);
        // GetWindow is null until the image is in a window; in that case Deactivated is not hooked
        // and only LostMouseCapture releases buttons.
        if (window != null)
            window.Deactivated += OnWindowDeactivated;
    }

    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _image.MouseMove -= OnMouseMove;
        _image.MouseLeftButtonDown -= OnLeftDown;
        _image.MouseLeftButtonUp -= OnLeftUp;
        _image.MouseRightButtonDown -= OnRightDown;
        _image.MouseRightButtonUp -= OnRightUp;
        _image.MouseDown -= OnMiddleDown;
        _image.MouseUp -= OnMiddleUp;
        _image.MouseWheel -= OnMouseWheel;
        _image.LostMouseCapture -= OnLostMouseCapture;
        var window = Window.GetWindow(_image);
        if (window != null)
            window.Deactivated -= OnWindowDeactivated;
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // Foreground window changed — release any button we believe is held so
        // host cannot stay stuck-down when the viewer is no longer focused.
        FlushPressedButtons();
    }

    private void OnLostMouseCapture(object? sender, MouseEventArgs e)
    {
        // System dropped our capture (e.g. Alt+Tab, UAC dialog, screensaver
        // unlock). Pressed buttons would never see their Up — release now.
        FlushPressedButtons();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var now = DateTime.UtcNow.Ticks;
        // Throttle pure hover. Bypass the throttle whenever the left or right
        // button is down — a drag from x to x+1 inside the throttle interval
        // would otherwise never reach the host.
        if (now - _lastMoveTicks < MoveMinIntervalTicks
            && e.LeftButton != MouseButtonState.Pressed
            && e.RightButton != MouseButtonState.Pressed)
        {
            return;
        }
        // The timestamp advances before mapping, so a move over the letterbox area still uses up
        // the interval.
        _lastMoveTicks = now;

        var pos = e.GetPosition(_image);
        // Outside the mapped picture nothing is sent and the last position is kept.
        if (!TryMap(pos, out var nx, out var ny)) return;
        _lastX = nx;
        _lastY = ny;

        // Buttons comes from the live button state, not from _pressed.
        var buttons = MouseButtons.None;
        if (e.LeftButton == MouseButtonState.Pressed) buttons |= MouseButtons.Left;
        if (e.RightButton == MouseButtonState.Pressed) buttons |= MouseButtons.Right;
        if (e.MiddleButton == MouseButtonState.Pressed) buttons |= MouseButtons.Middle;

        _ = SendAsync(new MouseInputMessage
        {
            Action = MouseInputAction.Move,
            Buttons = buttons,
            X = nx,
            Y = ny
        });
    }

    private void OnLeftDown(object sender, MouseButtonEventArgs e)
        => SendButton(e, MouseInputAction.Down, MouseButtons.Left);
    private void OnLeftUp(object sender, MouseButtonEventArgs e)
        => SendButton(e, MouseInputAction.Up, MouseButtons.Left);

    private void OnRightDown(object sender, MouseButtonEventArgs e)
        => SendButton(e, MouseInputAction.Down, MouseButtons.Right);
    private void OnRightUp(object sender, MouseButtonEventArgs e)
        => SendButton(e, MouseInputAction.Up, MouseButtons.Right);

    private void OnMiddleDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle) return;
        SendButton(e, MouseInputAction.Down, MouseButtons.Middle);
    }

    private void OnMiddleUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle) return;
        SendButton(e, MouseInputAction.Up, MouseButtons.Middle);
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta == 0) return;
        if (!TryMap(e.GetPosition(_image), out var nx, out var ny)) return;
        _lastX = nx;
        _lastY = ny;
        // WHEEL_DELTA unit; clamp to the range of a short.
        short delta = (short)Math.Clamp(e.Delta, short.MinValue, short.MaxValue);
        // Marking the wheel event handled stops it from bubbling to parent elements.
        e.Handled = true;
        _ = SendAsync(new MouseInputMessage
        {
            Action = MouseInputAction.Wheel,
            Buttons = MouseButtons.None,
            X = nx,
            Y = ny,
            WheelDelta = delta
        });
    }

    /// <summary>
    /// A Down outside the picture is dropped; an Up is always sent, at the last mapped position if
    /// needed.
    /// </summary>
    private void SendButton(MouseButtonEventArgs e, MouseInputAction action, MouseButtons button)
    {
        if (!TryMap(e.GetPosition(_image), out var nx, out var ny))
        {
            // A release outside the image still goes out, at the last mapped position.
            if (action != MouseInputAction.Up) return;
            (nx, ny) = (_lastX, _lastY);
        }
        _lastX = nx;
        _lastY = ny;
        if (action == MouseInputAction.Down)
        {
            _pressed |= button;
            // Capture keeps the matching Up routed to the image even if the button is released
            // outside it.
            _image.CaptureMouse();
        }
        else
        {
            _pressed &= ~button;
            // 다른 버튼이 아직 눌려 있으면 캡처를 유지한다: 놓으면 LostMouseCapture 가 그 버튼도 뗀다
            if (_pressed == MouseButtons.None)
                _image.ReleaseMouseCapture();
        }
        e.Handled = true;
        _ = SendAsync(new MouseInputMessage
        {
            Action = action,
            Buttons = button,
            X = nx,
            Y = ny
        });
    }

    /// <summary>Send Up for every button we believe is currently down, then
    /// clear the pressed-state mask. Idempotent — calling when the mask is
    /// empty is a no-op.</summary>
    private void FlushPressedButtons()
    {
        if (_pressed == MouseButtons.None) return;
        var lost = _pressed;
        // The mask is cleared before ReleaseMouseCapture, because that raises LostMouseCapture,
        // which re-enters this method; it then sees an empty mask and sends no duplicate Ups.
        _pressed = MouseButtons.None;
        try
        {
            _image.ReleaseMouseCapture();
        }
        catch
        {
            // capture may already be gone — best-effort to clear our state.
        }
        // Use last known mapped position for the release coordinate.
        if (lost.HasFlag(MouseButtons.Left))
            _ = SendAsync(new MouseInputMessage
            {
                Action = MouseInputAction.Up,
                Buttons = MouseButtons.Left,
                X = _lastX,
                Y = _lastY
            });
        if (lost.HasFlag(MouseButtons.Right))
            _ = SendAsync(new MouseInputMessage
            {
                Action = MouseInputAction.Up,
                Buttons = MouseButtons.Right,
                X = _lastX,
                Y = _lastY
            });
        if (lost.HasFlag(MouseButtons.Middle))
            _ = SendAsync(new MouseInputMessage
            {
                Action = MouseInputAction.Up,
                Buttons = MouseButtons.Middle,
                X = _lastX,
                Y = _lastY
            });
    }

    /// <summary>Same as FlushPressedButtons but synchronous — used from
    /// Dispose so the Up frames are flushed before the channel closes.</summary>
    private void FlushPressedButtonsBlocking()
    {
        if (_pressed == MouseButtons.None) return;
        var lost = _pressed;
        _pressed = MouseButtons.None;
        try
        {
            _image.ReleaseMouseCapture();
        }
        catch { }
        SendUpBlocking(MouseButtons.Left, lost);
        SendUpBlocking(MouseButtons.Right, lost);
        SendUpBlocking(MouseButtons.Middle, lost);
    }

    private void SendUpBlocking(MouseButtons button, MouseButtons held)
    {
        if (!held.HasFlag(button)) return;
        try
        {
            // Each Up waits at most 500 ms, so Dispose can block for up to 1.5 s when all three
            // buttons are held.
            _ = _channel.SendMouseAsync(new MouseInputMessage
            {
                Action = MouseInputAction.Up,
                Buttons = button,
                X = _lastX,
                Y = _lastY
            }, System.Threading.CancellationToken.None)
                .Wait(TimeSpan.FromMilliseconds(500));
        }
        catch { }
    }

    private async System.Threading.Tasks.Task SendAsync(MouseInputMessage msg)
    {
        try
        {
            // The token is cancelled in Dispose, so sends still in flight then may be abandoned;
            // errors are swallowed.
            await _channel.SendMouseAsync(msg, _cts.Token).ConfigureAwait(false);
        }
        catch
        {
            // best-effort during teardown
        }
    }

    /// <summary>
    /// Returns false when no BitmapSource is shown yet or the mapper rejects the point.
    /// </summary>
    private bool TryMap(Point pos, out float nx, out float ny)
    {
        nx = 0;
        ny = 0;
        if (_image.Source is not System.Windows.Media.Imaging.BitmapSource bs)
            return false;
        return ViewFitMapper.TryMapLetterbox(
            pos.X,
            pos.Y,
            _image.ActualWidth,
            _image.ActualHeight,
            bs.PixelWidth,
            bs.PixelHeight,
            out nx,
            out ny);
    }

    public void Dispose()
    {
        // Detach first so no new Down can be recorded while the held buttons are flushed.
        Detach();
        // Synchronous flush so Up frames land on the wire before the channel
        // goes away — an async SendAsync(...).ConfigureAwait in flight at
        // teardown could be cancelled mid-frame and leave the host stuck.
        FlushPressedButtonsBlocking();
        // Cancel only after the blocking flush, which uses its own token, so the Up frames are not
        // cut off.
        _cts.Cancel();
        _cts.Dispose();
    }
}
