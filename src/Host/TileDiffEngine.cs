using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop.Host;

/// <summary>이전·현재 BGRA 프레임을 타일 단위로 비교한다.</summary>
public static class TileDiffEngine
{
    /// <summary>타일 인덱스(<see cref="VideoTileLayout.ToIndex"/>)별 변경 여부.</summary>
    public static bool[] ComputeChangedMask(byte[] prev, byte[] cur, VideoTileLayout layout)
    {
        // Both buffers must be the same size, with rows of FrameWidth*4 bytes covering every tile
        // rect, or AsSpan throws.
        var mask = new bool[layout.TileCount];
        var stride = layout.FrameWidth * 4;
        for (var row = 0; row < layout.Rows; row++)
        {
            for (var col = 0; col < layout.Cols; col++)
            {
                var (x, y, w, h) = layout.GetTileRect(col, row);
                for (var line = y; line < y + h; line++)
                {
                    var start = line * stride + x * 4;
                    if (!prev.AsSpan(start, w * 4).SequenceEqual(cur.AsSpan(start, w * 4)))
                    {
                        mask[layout.ToIndex(col, row)] = true;
                        // The first differing line is enough to mark the tile changed, so the rest
                        // of the tile is skipped.
                        break;
                    }
                }
            }
        }

        return mask;
    }

    public static int CountChanged(bool[] mask) => mask.Count(changed => changed);
}
