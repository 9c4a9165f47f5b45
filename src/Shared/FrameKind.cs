namespace Fenlavia.Desktop.Shared;

public enum FrameKind : byte
{
    Json = 1,
    VideoJpegFull = 2,
    Mouse = 3,
    Keyboard = 4,
    Control = 5,
    VideoJpegTile = 6,
    File = 7,
}
