/*
 * Coordinate math with no UI dependency. It maps a pointer in a letterboxed view to 0..1 video
 * coordinates, picks a size scaled down to fit a width cap, rounds up to multiples of 16, and
 * converts normalized coordinates into SendInput's 0..65535 absolute range over the virtual
 * desktop.
 */
using System;

namespace Fenlavia.Desktop.Shared;

/// <summary>
/// 뷰포트(컨트롤)·영상 픽셀·정규화 화면 좌표 변환. WPF 비의존(Win32 SendInput은 HostInputReceiver).
/// </summary>
public static class ViewFitMapper
{
    /// <summary>Letterbox 내 컨트롤 좌표 → 0..1 정규화.</summary>
    public static bool TryMapLetterbox(
        double posX,
        double posY,
        double controlW,
        double controlH,
        double videoW,
        double videoH,
        out float nx,
        out float ny)
    {
        nx = ny = 0f;
        if (videoW <= 0 || videoH <= 0 || controlW <= 0 || controlH <= 0)
        {
            return false;
        }

        // A uniform scale fits the whole video inside the control, and the leftover space is split
        // evenly into bars. For a 1000×500 control and 1920×1080 video, scale≈0.463, the picture
        // is 888.9×500 and starts at x≈55.6, so a click at x=50 lands in a bar and returns false.
        var scale = Math.Min(controlW / videoW, controlH / videoH);
        var drawW = videoW * scale;
        var drawH = videoH * scale;
        var ox = (controlW - drawW) / 2.0;
        var oy = (controlH - drawH) / 2.0;
        var lx = (posX - ox) / drawW;
        var ly = (posY - oy) / drawH;
        if (lx < 0 || lx > 1 || ly < 0 || ly > 1)
        {
            return false;
        }

        nx = (float)lx;
        ny = (float)ly;
        return true;
    }

    /// <summary>원본을 maxW 안에 비율 유지 축소(상한선). 축소하지 않는 축은 원본. 항상 유효 크기 반환.</summary>
    public static (int width, int height) FitSize(int srcW, int srcH, int maxW)
    {
        if (srcW <= 0 || srcH <= 0 || maxW <= 0)
        {
            // 스킵된 모니터(0×0) 등 — 협상 하한(16×16)을 맞춰 인코더 생성 실패 방지
            return (Math.Max(srcW, 16), Math.Max(srcH, 16));
        }

        if (srcW <= maxW)
        {
            return (srcW, srcH);
        }

        // The height keeps the aspect ratio, so 3840×2160 with maxW 1920 gives 1920×1080. This
        // height is raised to at least 16.
        var h = (int)Math.Round(srcH * ((double)maxW / srcW));
        return (maxW, Math.Max(h, 16));
    }

    /// <summary>
    /// Rounds up to the next multiple of 16, so 1080 becomes 1088.
    /// </summary>
    public static int Align16(int v) => (v + 15) / 16 * 16;

    /// <summary>정규화 (0..1) → SendInput ABSOLUTE 65535 스케일</summary>
    public static (uint x65535, uint y65535) ToAbsoluteSendInput(
        float nx,
        float ny,
        int monitorLeft,
        int monitorTop,
        int monitorWidth,
        int monitorHeight,
        int virtualLeft,
        int virtualTop,
        int virtualWidth,
        int virtualHeight)
    {
        nx = Math.Clamp(nx, 0f, 1f);
        ny = Math.Clamp(ny, 0f, 1f);
        // Scaling by width−1 makes nx=1 hit the monitor's last pixel, and that pixel is then
        // scaled over the virtual desktop. A 1920-wide monitor at left 1920 on a 3840-wide desktop
        // maps nx=0.5 to pixel 2879.5, about 49156.
        var xPixel = monitorLeft + nx * Math.Max(monitorWidth - 1, 0);
        var yPixel = monitorTop + ny * Math.Max(monitorHeight - 1, 0);
        var vw = Math.Max(virtualWidth - 1, 1);
        var vh = Math.Max(virtualHeight - 1, 1);
        var xNorm = (uint)Math.Round(Math.Clamp((xPixel - virtualLeft) * 65535.0 / vw, 0, 65535));
        var yNorm = (uint)Math.Round(Math.Clamp((yPixel - virtualTop) * 65535.0 / vh, 0, 65535));
        return (xNorm, yNorm);
    }
}
