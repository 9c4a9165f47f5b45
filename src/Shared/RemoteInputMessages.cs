using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace Fenlavia.Desktop.Shared;

/// <summary>Viewer→Host 마우스 프레임: action, buttons, X·Y(0..1, float BE), wheel delta(short BE).</summary>
public sealed class MouseInputMessage
{
    /// <summary>
    /// 1 action + 1 buttons + 4 X + 4 Y + 2 wheel = 12 bytes.
    /// </summary>
    private const int Length = 12;

    public MouseInputAction Action { get; init; }
    public MouseButtons Buttons { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    public short WheelDelta { get; init; }

    public byte[] ToBytes()
    {
        var bytes = new byte[Length];
        bytes[0] = (byte)Action;
        bytes[1] = (byte)Buttons;
        // IEEE single precision, big-endian. For example, 0.25f is written as 3E 80 00 00.
        BinaryPrimitives.WriteSingleBigEndian(bytes.AsSpan(2), X);
        BinaryPrimitives.WriteSingleBigEndian(bytes.AsSpan(6), Y);
        BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(10), WheelDelta);
        return bytes;
    }

    public static bool TryParse(ReadOnlySpan<byte> bytes, [NotNullWhen(true)] out MouseInputMessage? message)
    {
        message = null;
        // Only shorter input is rejected. Trailing bytes are ignored, and enum bytes are not
        // range-checked.
        if (bytes.Length < Length)
            return false;
        message = new MouseInputMessage
        {
            Action = (MouseInputAction)bytes[0],
            Buttons = (MouseButtons)bytes[1],
            X = BinaryPrimitives.ReadSingleBigEndian(bytes[2..]),
            Y = BinaryPrimitives.ReadSingleBigEndian(bytes[6..]),
            WheelDelta = BinaryPrimitives.ReadInt16BigEndian(bytes[10..])
        };
        return true;
    }
}

/// <summary>Viewer→Host 키 프레임: action, virtual key(ushort BE), modifiers.</summary>
public sealed class KeyInputMessage
{
    /// <summary>
    /// 1 action + 2 virtual key + 1 modifiers = 4 bytes.
    /// </summary>
    private const int Length = 4;

    public KeyInputAction Action { get; init; }
    public ushort VirtualKey { get; init; }
    public KeyModifiers Modifiers { get; init; }

    public byte[] ToBytes()
    {
        var bytes = new byte[Length];
        bytes[0] = (byte)Action;
        // Big-endian: VirtualKey 65 is written as 00 41.
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(1), VirtualKey);
        // The byte cast keeps only the low byte of Action and Modifiers.
        bytes[3] = (byte)Modifiers;
        return bytes;
    }

    public static bool TryParse(ReadOnlySpan<byte> bytes, [NotNullWhen(true)] out KeyInputMessage? message)
    {
        message = null;
        if (bytes.Length < Length)
            return false;
        message = new KeyInputMessage
        {
            Action = (KeyInputAction)bytes[0],
            VirtualKey = BinaryPrimitives.ReadUInt16BigEndian(bytes[1..]),
            Modifiers = (KeyModifiers)bytes[3]
        };
        return true;
    }
}
