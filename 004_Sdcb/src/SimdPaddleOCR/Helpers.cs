using System.Buffers;
using System.Diagnostics;
using Sdcb.SimdOnnx.Imaging;

namespace Sdcb.SimdPaddleOCR;

/// <summary>Rent/return of scratch arrays from the shared pool.</summary>
internal static class PooledArrays
{
    public static T[] Rent<T>(int minimumLength) => ArrayPool<T>.Shared.Rent(minimumLength);
    public static void Return<T>(T[] array) => ArrayPool<T>.Shared.Return(array);
}

/// <summary>Opt-in stage timing of the OCR pipeline, summed per stage slot.</summary>
internal static class PipelineProfiler
{
    private static readonly long[] s_ticks = new long[64];

    public static bool Enabled { get; set; }

    public static long Now() => Stopwatch.GetTimestamp();

    public static void Add(int slot, long started) => Interlocked.Add(ref s_ticks[slot], Stopwatch.GetTimestamp() - started);

    public static TimeSpan Total(int slot) => TimeSpan.FromSeconds(Interlocked.Read(ref s_ticks[slot]) / (double)Stopwatch.Frequency);
}

internal static class MathCompat
{
    public static bool IsFinite(float value) => float.IsFinite(value);
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
}

/// <summary>Stride and pixel-size rules of a caller's image buffer.</summary>
internal static class ImagePixels
{
    public static int BytesPerPixel(ImagePixelFormat format) => ImageTensor.BytesPerPixel(format);

    /// <summary>0 means tightly packed rows; any other stride must hold a whole row.</summary>
    public static int ResolveStride(int width, int stride, ImagePixelFormat format)
    {
        if (width < 1) throw new ArgumentOutOfRangeException(nameof(width));
        int row = checked(width * BytesPerPixel(format));
        if (stride == 0) return row;
        if (stride < row) throw new ArgumentOutOfRangeException(nameof(stride));
        return stride;
    }
}
