using System.Text.Json.Serialization;

namespace Fenlavia.Desktop.Shared;

public enum MouseInputAction : byte
{
    Move = 1,
    Down = 2,
    Up = 3,
    Wheel = 4,
}

public enum KeyInputAction : byte
{
    Down = 1,
    Up = 2,
    HangulToggle = 3,
}

[Flags]
public enum MouseButtons : byte
{
    None = 0,
    Left = 1,
    Right = 2,
    Middle = 4,
}

[Flags]
public enum KeyModifiers : byte
{
    None = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}
