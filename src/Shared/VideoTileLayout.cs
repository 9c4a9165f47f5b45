/*
 * Splits a frame into a grid of square tiles, rounding the column and row counts up so that the
 * last column and row hold cropped tiles. Tiles are numbered row-major, and the methods convert
 * between grid cells, flat indices and pixel rectangles.
 */
using System;

namespace Fenlavia.Desktop.Shared;

/// <summary>
/// 타일 맵 계산: 마지막 열/행의 잘림(crop)을 허용한다.
/// </summary>
public sealed class VideoTileLayout
{
    public int FrameWidth { get; }
    public int FrameHeight { get; }
    public int TileSize { get; }
    public int Cols { get; }
    public int Rows { get; }
    public int TileCount => Cols * Rows;

    public VideoTileLayout(int frameWidth, int frameHeight, int tileSize)
    {
        if (frameWidth <= 0 || frameHeight <= 0 || tileSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameWidth));
        }

        FrameWidth = frameWidth;
        FrameHeight = frameHeight;
        TileSize = tileSize;
        // This is ceiling division: a 1920×1080 frame with 64-pixel tiles gives 30 columns and 17
        // rows.
        Cols = (frameWidth + tileSize - 1) / tileSize;
        Rows = (frameHeight + tileSize - 1) / tileSize;
    }

    /// <summary>해당 셀의 전역 좌표계 픽셀 사각형 (x, y, width, height) 반환.</summary>
    public (int x, int y, int width, int height) GetTileRect(int col, int row)
    {
        if (col < 0 || col >= Cols || row < 0 || row >= Rows)
        {
            throw new ArgumentOutOfRangeException();
        }

        int x = col * TileSize;
        int y = row * TileSize;
        // Edge tiles shrink to what is left of the frame; in that example row 16 starts at y=1024
        // and is 56 pixels tall.
        int tileW = Math.Min(TileSize, FrameWidth - x);
        int tileH = Math.Min(TileSize, FrameHeight - y);
        return (x, y, tileW, tileH);
    }

    public int ToIndex(int col, int row) => row * Cols + col;

    public (int col, int row) FromIndex(int index)
    {
        if (index < 0 || index >= TileCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // This is the inverse of ToIndex: with 30 columns, index 31 maps to column 1, row 1.
        return (index % Cols, index / Cols);
    }
}
