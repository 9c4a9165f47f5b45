/*
 * Converts packed BGRA to NV12 with the integer BT.601 formulas above, and NV12 back to packed
 * BGR24. BgraToNv12 checks sizes, pins both arrays and chooses the SSE backend when PreferSimd is
 * set and the CPU has SSE4.1 and SSSE3, otherwise the scalar one, recording the choice. Both
 * backends process row pairs in parallel; each pair writes two Y rows and one UV row, so no two
 * iterations write the same bytes. Only luma is vectorized, and chroma uses the scalar 2×2
 * average.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;

namespace Fenlavia.Desktop.Shared;

/// <summary>
/// BGRA↔NV12 색공간 변환. BT.601 TV range.
/// 정수 연산(>>8): Y = ((66R + 129G + 25B + 128) >> 8) + 16
///                 U = ((-38R - 74G + 112B + 128) >> 8) + 128
///                 V = ((112R  - 94G - 18B + 128) >> 8) + 128
///
/// 경로: SSE4.1+SSSE3 → 스칼라. AVX2는 백엔드 표시 구분용으로만 쓰인다.
/// </summary>
public static class YuvUtil
{
    /// <summary>NV12 버퍼 크기</summary>
    public static int Nv12Size(int width, int height) => width * height * 3 / 2;

    /// <summary>False = 스칼라 강제(속도 검증·진단용)</summary>
    public static bool PreferSimd { get; set; }

    /// <summary>마지막 Bgra→NV12 호출의 실제 백엔드(진단용)</summary>
    public static string LastBgraToNv12Backend { get; private set; } = "scalar";

    /// <summary>BGRA 비트맵을 NV12로 변환. src는 BGRA, dst는 NV12 (Y plane + UV interleaved).</summary>
    public static unsafe void BgraToNv12(byte[] bgra, int width, int height, byte[] nv12)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // Each chroma pair covers a 2×2 block, so odd sizes cannot be represented.
        if ((width & 1) != 0 || (height & 1) != 0)
        {
            throw new ArgumentException("NV12 requires even width/height.");
        }
        if (bgra.Length < width * height * 4 || nv12.Length < Nv12Size(width, height))
        {
            throw new ArgumentException("Buffer too small.");
        }

        fixed (byte* pBgra = bgra, pNv12 = nv12)
        {
            if (PreferSimd && Sse41.IsSupported && Ssse3.IsSupported && width >= 8)
            {
                LastBgraToNv12Backend = Avx2.IsSupported
                    ? "simd-sse41+ssse3(avx2-cpu)"
                    : "simd-sse41+ssse3";
                BgraToNv12Simd(pBgra, pNv12, width, height);
            }
            else
            {
                LastBgraToNv12Backend = PreferSimd ? "scalar(no-simd-cpu)" : "scalar";
                BgraToNv12Scalar(pBgra, pNv12, width, height);
            }
        }
    }

    private static unsafe void BgraToNv12Simd(byte* src, byte* dst, int width, int height)
    {
        int ySize = width * height;
        // Y는 SIMD(Y4FromBgra16), UV는 스칼라 2×2 평균.
        Parallel.For(0, height / 2, y2 =>
        {
            int rowA = y2 * 2;
            int rowB = rowA + 1;
            ConvertYRowSimd(src + rowA * width * 4, dst + rowA * width, width);
            ConvertYRowSimd(src + rowB * width * 4, dst + rowB * width, width);
            // A UV row holds width/2 U,V pairs, which is width bytes, so row y2 starts at ySize +
            // y2*width.
            ConvertUvRowScalar(src + rowA * width * 4, src + rowB * width * 4, dst + ySize + y2 * width, width);
        });
    }

    private static unsafe void BgraToNv12Scalar(byte* src, byte* dst, int width, int height)
    {
        int ySize = width * height;
        Parallel.For(0, height / 2, y2 =>
        {
            int rowA = y2 * 2;
            int rowB = rowA + 1;
            ConvertYRowScalar(src + rowA * width * 4, dst + rowA * width, width);
            ConvertYRowScalar(src + rowB * width * 4, dst + rowB * width, width);
            ConvertUvRowScalar(src + rowA * width * 4, src + rowB * width * 4, dst + ySize + y2 * width, width);
        });
    }

    /// <summary>
    /// 8픽셀/iter: 16B씩 두 번 로드해 Y4FromBgra16으로 계산한 뒤 8바이트로 pack해 기록.
    /// </summary>
    private static unsafe void ConvertYRowSimd(byte* bgra, byte* yPlane, int width)
    {
        var c66 = Vector128.Create(66);
        var c129 = Vector128.Create(129);
        var c25 = Vector128.Create(25);
        var c128 = Vector128.Create(128);
        var c16 = Vector128.Create(16);
        int x = 0;
        // Each pass loads 32 bytes (8 pixels) as two 4-pixel vectors. The ints are packed to
        // 16-bit and then to unsigned bytes with saturation, which clamps to 0..255 like
        // ClampByte; only the low 8 bytes hold Y values and get stored.
        for (; x + 8 <= width; x += 8)
        {
            var p0 = Y4FromBgra16(Sse2.LoadVector128(bgra + x * 4), c66, c129, c25, c128, c16);
            var p1 = Y4FromBgra16(Sse2.LoadVector128(bgra + x * 4 + 16), c66, c129, c25, c128, c16);
            var y8 = Sse2.PackUnsignedSaturate(
                Sse2.PackSignedSaturate(p0, p1),
                Vector128<short>.Zero);
            Unsafe.WriteUnaligned(yPlane + x, Vector128.GetElement(Vector128.AsUInt64(y8), 0));
        }
        // 8의 배수가 아닌 폭의 나머지 픽셀은 스칼라 처리.
        for (; x < width; x++)
        {
            // With width 1366, the vector loop covers 1360 pixels and this loop handles the last
            // 6.
            yPlane[x] = YOne(bgra + x * 4);
        }
    }

    /// <summary>16B(BGRA 픽셀 4개) → Y 값 4개(int 레인).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> Y4FromBgra16(
        Vector128<byte> px,
        Vector128<int> c66,
        Vector128<int> c129,
        Vector128<int> c25,
        Vector128<int> c128,
        Vector128<int> c16)
    {
        // Shuffle moves the B byte of each of the four pixels (offsets 0, 4, 8, 12) into the low
        // byte of a 16-bit lane. Mask entries of 128 have the high bit set and yield zero, which
        // zero-extends the bytes; G and R use offsets +1 and +2.
        var bs = Vector128.AsInt16(Ssse3.Shuffle(px, Vector128.Create(
            0, 128, 4, 128, 8, 128, 12, 128, 128, 128, 128, 128, 128, 128, 128, 128)));
        var gs = Vector128.AsInt16(Ssse3.Shuffle(px, Vector128.Create(
            1, 128, 5, 128, 9, 128, 13, 128, 128, 128, 128, 128, 128, 128, 128, 128)));
        var rs = Vector128.AsInt16(Ssse3.Shuffle(px, Vector128.Create(
            2, 128, 6, 128, 10, 128, 14, 128, 128, 128, 128, 128, 128, 128, 128, 128)));
        var z = Vector128<short>.Zero;
        // Interleaving with zero widens the four 16-bit lanes to 32-bit ints.
        var b = Vector128.AsInt32(Sse2.UnpackLow(bs, z));
        var g = Vector128.AsInt32(Sse2.UnpackLow(gs, z));
        var r = Vector128.AsInt32(Sse2.UnpackLow(rs, z));
        var sum = Sse2.Add(Sse2.Add(Sse2.Add(
            Sse41.MultiplyLow(r, c66),
            Sse41.MultiplyLow(g, c129)),
            Sse41.MultiplyLow(b, c25)),
            c128);
        // Each lane gets the same result as YOne: white gives (220×255+128)>>8 + 16 = 235, and
        // black gives 16.
        return Sse2.Add(Sse2.ShiftRightArithmetic(sum, 8), c16);
    }

    /// <summary>
    /// 2×2 블록 평균 → U,V 인터리브.
    /// </summary>
    private static unsafe void ConvertUvRowScalar(byte* row0, byte* row1, byte* uv, int width)
    {
        for (int x = 0; x < width; x += 2)
        {
            int o0 = x * 4, o1 = o0 + 4;
            int bAvg = (row0[o0] + row0[o1] + row1[o0] + row1[o1]) >> 2;
            int gAvg = (row0[o0 + 1] + row0[o1 + 1] + row1[o0 + 1] + row1[o1 + 1]) >> 2;
            int rAvg = (row0[o0 + 2] + row0[o1 + 2] + row1[o0 + 2] + row1[o1 + 2]) >> 2;

            // The arithmetic shift floors negative sums; mid gray (all 128) gives U=V=128.
            int u = ((-38 * rAvg - 74 * gAvg + 112 * bAvg + 128) >> 8) + 128;
            int v = ((112 * rAvg - 94 * gAvg - 18 * bAvg + 128) >> 8) + 128;
            uv[x] = ClampByte(u);
            uv[x + 1] = ClampByte(v);
        }
    }

    private static unsafe void ConvertYRowScalar(byte* bgra, byte* yPlane, int width)
    {
        for (int x = 0; x < width; x++)
        {
            yPlane[x] = YOne(bgra + x * 4);
        }
    }

    /// <summary>픽셀 1개 BGRA→Y</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe byte YOne(byte* p)
    {
        byte B = p[0], G = p[1], R = p[2];
        return ClampByte(((66 * R + 129 * G + 25 * B + 128) >> 8) + 16);
    }

    /// <summary>NV12 버퍼를 BGR24로 변환. 행 단위 병렬.</summary>
    public static void Nv12ToBgr24(byte[] nv12, int width, int height, byte[] bgr)
    {
        int ySize = width * height;
        Parallel.For(0, height, y =>
        {
            int yRow = y * width;
            // The output is tightly packed at 3 bytes per pixel, with no row padding.
            int outRow = yRow * 3;
            // Two output rows share UV row y/2, and x & ~1 picks the same U,V pair for columns 2k
            // and 2k+1.
            int uvRow = ySize + (y / 2) * width;
            for (int x = 0; x < width; x++)
            {
                int Y = nv12[yRow + x] - 16;
                int uvIndex = uvRow + (x & ~1);
                int U = nv12[uvIndex] - 128;
                int V = nv12[uvIndex + 1] - 128;

                // The inverse BT.601 factors are scaled by 256, and the +128 rounds. Y=235 with
                // U=V=128 gives (298×219+128)>>8 = 255 on every channel.
                int C = 298 * Y + 128;
                int R = (C + 409 * V) >> 8;
                int G = (C - 100 * U - 208 * V) >> 8;
                int B = (C + 516 * U) >> 8;

                int o = outRow + x * 3;
                bgr[o] = ClampByte(B);
                bgr[o + 1] = ClampByte(G);
                bgr[o + 2] = ClampByte(R);
            }
        });
    }

    /// <summary>
    /// The inverse can leave 0..255: Y=255 with neutral chroma gives 278 before clamping.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ClampByte(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;
}
