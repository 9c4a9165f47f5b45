/*
 * Turns WPF key events on a window into keyboard messages sent over a FrameChannel, and remembers
 * which virtual keys were sent down so they can be released later. Attach and Detach add and
 * remove the preview-key and activation handlers. Ctrl+Space without Alt is swallowed and sent as
 * one HangulToggle action instead of raw keys. Each message goes out fire-and-forget through
 * SendAsync, which hides failures. Dispose detaches, then sends Up for each held key and waits up
 * to 500 ms for each, then cancels any sends still running.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.Generic;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Viewer;

public sealed class KeyboardInputSender : IDisposable
{
    private readonly FrameChannel _channel;
    private readonly Window _window;
    private bool _attached;
    /// <summary>
    /// Cancelled in Dispose to stop async sends that are still in flight; the blocking flush does
    /// not use it.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private readonly object _sync = new();
    /// <summary>
    /// Virtual keys whose Down was sent but whose Up was not; every access goes through _sync.
    /// </summary>
    private readonly HashSet<ushort> _pressed = new();

    public KeyboardInputSender(FrameChannel channel, Window window)
    {
        _channel = channel;
        _window = window;
    }

    public void Attach()
    {
        // A second Attach returns early so the handlers are not added twice, which would send
        // every key twice.
        if (_attached) return;
        _attached = true;
        _window.PreviewKeyDown += OnPreviewKeyDown;
        _window.PreviewKeyUp += OnPreviewKeyUp;
        _window.Activated += OnActivated;
        _window.Deactivated += OnDeactivated;
    }

    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _window.PreviewKeyDown -= OnPreviewKeyDown;
        _window.PreviewKeyUp -= OnPreviewKeyUp;
        _window.Activated -= OnActivated;
        _window.Deactivated -= OnDeactivated;
    }

    private void OnActivated(object? sender, EventArgs e)
    {
        if (_window is ViewerSessionWindow v)
            v.FocusRemote();
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        FlushPressedKeys();
    }

    /// <summary>View 한글 토글 버튼 — 원격 IME 키 합성</summary>
    public void SendHangulToggle()
    {
        // VirtualKey stays 0 because the action alone marks the toggle.
        _ = SendAsync(new KeyInputMessage
        {
            Action = KeyInputAction.HangulToggle,
            VirtualKey = 0,
            Modifiers = KeyModifiers.None
        });
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys that come from a Button are left alone, so that button still gets them locally.
        if (e.OriginalSource is Button) return;
        // Keys with no virtual-key code pass through unhandled and are never sent.
        if (!TryMap(e, out var vk, out var mods)) return;

        // Hangul toggle hotkey — sent as a single toggle action instead of raw keys.
        if (IsHangulHotkey(vk, mods))
        {
            e.Handled = true;
            SendHangulToggle();
            return;
        }

        e.Handled = true;
        // Handled is set before this check, so auto-repeats are swallowed locally and are not
        // forwarded either.
        if (e.IsRepeat) return; // host auto-repeat — do not forward
        // The key is recorded before the send starts, so a flush during the send still releases
        // it.
        TrackDown(vk);
        _ = SendAsync(new KeyInputMessage { Action = KeyInputAction.Down, VirtualKey = vk, Modifiers = mods });
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is Button) return;
        if (!TryMap(e, out var vk, out var mods)) return;

        // The hotkey's key-up is swallowed because its key-down sent only a toggle; sending Up
        // here would release a Space that was never sent down.
        if (IsHangulHotkey(vk, mods))
        {
            e.Handled = true;
            return;
        }

        e.Handled = true;
        TrackUp(vk);
        _ = SendAsync(new KeyInputMessage { Action = KeyInputAction.Up, VirtualKey = vk, Modifiers = mods });
    }

    private void TrackDown(ushort vk)
    {
        lock (_sync) _pressed.Add(vk);
    }

    private void TrackUp(ushort vk)
    {
        lock (_sync) _pressed.Remove(vk);
    }

    /// <summary>Focus loss — release any held keys so pressed state cannot stick on host.</summary>
    private void FlushPressedKeys()
    {
        ushort[] toRelease;
        lock (_sync)
        {
            if (_pressed.Count == 0) return;
            // A snapshot is taken and the set cleared under the lock, so the sends run outside it.
            toRelease = System.Linq.Enumerable.ToArray(_pressed);
            _pressed.Clear();
        }
        foreach (var vk in toRelease)
            _ = SendAsync(new KeyInputMessage
            {
                Action = KeyInputAction.Up,
                VirtualKey = vk,
                Modifiers = KeyModifiers.None
            });
    }

    /// <summary>Dispose path — flush synchronously so host matches client after disconnect.</summary>
    private void FlushPressedKeysBlocking()
    {
        ushort[] toRelease;
        lock (_sync)
        {
            if (_pressed.Count == 0) return;
            toRelease = System.Linq.Enumerable.ToArray(_pressed);
            _pressed.Clear();
        }
        foreach (var vk in toRelease)
        {
            try
            {
                // Each Up waits at most 500 ms, and a timeout is ignored; it uses
                // CancellationToken.None because _cts may be cancelled later. A failing key is
                // caught so the rest are still sent.
                _ = _channel.SendKeyboardAsync(
                    new KeyInputMessage
                    {
                        Action = KeyInputAction.Up,
                        VirtualKey = vk,
                        Modifiers = KeyModifiers.None
                    },
                    System.Threading.CancellationToken.None)
                    .Wait(TimeSpan.FromMilliseconds(500));
            }
            catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Ctrl+Space and Ctrl+Shift+Space match; Ctrl+Alt+Space does not and is forwarded as raw keys.
    /// </summary>
    private static bool IsHangulHotkey(ushort vk, KeyModifiers mods) =>
        vk == 0x20 // VK_SPACE
        && mods.HasFlag(KeyModifiers.Ctrl)
        && !mods.HasFlag(KeyModifiers.Alt);

    private static bool TryMap(KeyEventArgs e, out ushort vk, out KeyModifiers mods)
    {
        vk = 0;
        mods = KeyModifiers.None;

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey (Alt+F4 gives
        // F4).
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var code = KeyInterop.VirtualKeyFromKey(key);
        // The mapping gives 0 for keys with no Windows virtual-key code.
        if (code <= 0) return false;
        vk = (ushort)code;

        // Modifiers come from the current global keyboard state, not from the event.
        var m = Keyboard.Modifiers;
        if (m.HasFlag(ModifierKeys.Control)) mods |= KeyModifiers.Ctrl;
        if (m.HasFlag(ModifierKeys.Alt)) mods |= KeyModifiers.Alt;
        if (m.HasFlag(ModifierKeys.Shift)) mods |= KeyModifiers.Shift;
        if (m.HasFlag(ModifierKeys.Windows)) mods |= KeyModifiers.Win;
        return true;
    }

    private async System.Threading.Tasks.Task SendAsync(KeyInputMessage msg)
    {
        try
        {
            await _channel.SendKeyboardAsync(msg, _cts.Token).ConfigureAwait(false);
        }
        catch
        {
            // best-effort
        }
    }

    public void Dispose()
    {
        // Detach runs first so no new keys are recorded during the flush. The flush runs before
        // Cancel.
        Detach();
        FlushPressedKeysBlocking();
        _cts.Cancel();
        _cts.Dispose();
    }
}
