using Sdcb.SimdOnnx.Imaging.Kernels;
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Sdcb.SimdOnnx.Imaging;

/// <summary>
/// Image-to-tensor helpers. Source pixels and model tensors share one layout contract:
/// tensors are CHW float32 normally, with optional NHWC packing; alpha is carried over separately.
/// </summary>
internal static class ImageTensor
{
    private const int MinRowsPerWorker = 24;

    /// <summary>Byte count between two horizontally adjacent pixels for <paramref name="format"/>.</summary>
    public static int BytesPerPixel(PixelFormat format) => format switch
    {
        PixelFormat.Bgr24 or PixelFormat.Rgb24 => 3,
        PixelFormat.Bgra32 or PixelFormat.Rgba32 => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    // red byte first (Rgb24/Rgba32); used to swap when source order and target order disagree
    private static bool RedFirst(PixelFormat format) => format is PixelFormat.Rgb24 or PixelFormat.Rgba32;

    /// <summary>
    /// Bilinear resize fused with model-input packing; one pass, no intermediate image. Output pixel <c>i</c> of
    /// source span <c>s</c>..<c>s + n</c> is sampled from coordinate <c>(i + 0.5)·n / out − 0.5</c> (pixel centers)
    /// with 11-bit fixed-point weights — the OpenCV <c>INTER_LINEAR</c> definition, where frames at native resolution
    /// pass through bit-exactly and larger images are downsampled by that convention. Coordinates clamp at the edges.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void ResizeLinear(
        ReadOnlySpan<byte> source, int width, int height, int stride, PixelFormat format,
        int resizedWidth, int resizedHeight,
        Span<float> destination, TensorLayout layout, PixelNormalization normalization,
        int tensorWidth = 0, int threads = 1)
    {
        Validate(source, width, height, stride, format);
        if (resizedWidth <= 0) throw new ArgumentOutOfRangeException(nameof(resizedWidth));
        if (resizedHeight <= 0) throw new ArgumentOutOfRangeException(nameof(resizedHeight));
        // A tensorWidth wider than resizedWidth leaves columns resizedWidth and beyond unwritten.
        // They keep whatever destination already held.
        if (tensorWidth == 0) tensorWidth = resizedWidth;
        if (tensorWidth < resizedWidth) throw new ArgumentOutOfRangeException(nameof(tensorWidth));
        if (destination.Length < 3L * resizedHeight * tensorWidth) throw new ArgumentException("destination is too small.", nameof(destination));
        if (normalization is null) throw new ArgumentNullException(nameof(normalization));
        ResizeCore(source, width, height, stride, format, resizedWidth, resizedHeight, 0, 0,
            resizedWidth, resizedHeight, destination, layout, normalization, tensorWidth, threads);
    }

    /// <summary>
    /// Same index rule as <see cref="ResizeLinear"/> but computes only a window of the <c>resizedWidth × resizedHeight</c>
    /// resize grid — bit-identical to cropping the full resize, at the cost of the window alone. Lets a caller keep a
    /// fixed full-grid resolution while the crop stays small.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void ResizeLinearCrop(
        ReadOnlySpan<byte> source, int width, int height, int stride, PixelFormat format,
        int resizedWidth, int resizedHeight, int cropLeft, int cropTop, int cropWidth, int cropHeight,
        Span<float> destination, TensorLayout layout, PixelNormalization normalization,
        int threads = 1)
    {
        Validate(source, width, height, stride, format);
        if (resizedWidth <= 0) throw new ArgumentOutOfRangeException(nameof(resizedWidth));
        if (resizedHeight <= 0) throw new ArgumentOutOfRangeException(nameof(resizedHeight));
        // Written as cropLeft > resizedWidth − cropWidth, so the window must lie inside the resize
        // grid without risking an overflow in cropLeft + cropWidth.
        if (cropWidth <= 0 || cropLeft < 0 || cropLeft > resizedWidth - cropWidth) throw new ArgumentOutOfRangeException(nameof(cropWidth));
        if (cropHeight <= 0 || cropTop < 0 || cropTop > resizedHeight - cropHeight) throw new ArgumentOutOfRangeException(nameof(cropHeight));
        // The crop output uses cropWidth as its row pitch, so no padding columns are allowed for.
        if (destination.Length < 3L * cropWidth * cropHeight) throw new ArgumentException("destination is too small.", nameof(destination));
        if (normalization is null) throw new ArgumentNullException(nameof(normalization));
        ResizeCore(source, width, height, stride, format, resizedWidth, resizedHeight, cropLeft, cropTop,
            cropWidth, cropHeight, destination, layout, normalization, cropWidth, threads);
    }

    // Both rules share the same per-destination-pixel arithmetic and only differ in which output is produced: the
    // full grid or a window of it. Keeping them on one kernel is what makes crop-equals-full hold bit-for-bit.
    private static unsafe void ResizeCore(
        ReadOnlySpan<byte> source, int width, int height, int stride, PixelFormat format,
        int resizedWidth, int resizedHeight, int cropLeft, int cropTop, int cropWidth, int cropHeight,
        Span<float> destination, TensorLayout layout, PixelNormalization normalization, int tensorWidth, int threads)
    {
        // Horizontal weights are an exact function of the output column, so they are computed once here instead of
        // once per output row.
        int[] xOffsets = ArrayPool<int>.Shared.Rent(cropWidth);
        // Rented arrays may be longer than requested. Only the first cropWidth offsets and
        // 2·cropWidth weights are filled and read.
        short[] xCoefficients = ArrayPool<short>.Shared.Rent(cropWidth * 2);
        try
        {
            LinearCoefficients(width, resizedWidth, xOffsets, xCoefficients, cropLeft, cropWidth);

            // At least 24 output rows per worker. For example, 50 rows with threads = 8 gives 2
            // workers, and fewer than 48 rows runs on the calling thread.
            int workers = Math.Max(1, Math.Min(threads, cropHeight / MinRowsPerWorker));
            fixed (byte* sp = &source.GetPinnableReference())
            fixed (float* dp = &destination.GetPinnableReference())
            fixed (float* table = normalization.Table)
            {
                // ResizedWidth is set to the crop width. The full grid width only enters through
                // the precomputed XOffsets and XCoefficients.
                ResizeJob job = new()
                {
                    Source = sp, Stride = stride, Width = width, Height = height, Format = format,
                    ResizedWidth = cropWidth, ResizedHeight = resizedHeight, Top = cropTop, RowCount = cropHeight,
                    TensorWidth = tensorWidth, Destination = dp, Lut = table, Nhwc = layout == TensorLayout.Nhwc, SwapOut = normalization.Order == ChannelOrder.Rgb,
                    XOffsets = xOffsets, XCoefficients = xCoefficients,
                };

                if (workers <= 1)
                {
                    job.Rows(0, 1);
                    return;
                }
                ResizeJob shared = job;
                // Parallel.For returns only after every worker finishes, so the pinned pointers
                // stay valid for all of them. Worker w takes rows w, w + workers, and so on.
                Parallel.For(0, workers, w => shared.Rows(w, workers));
            }
        }
        finally
        {
            // Returned only after every worker has finished, because Parallel.For blocks until
            // then.
            ArrayPool<int>.Shared.Return(xOffsets);
            ArrayPool<short>.Shared.Return(xCoefficients);
        }
    }

    // Vertical blend of two horizontally interpolated rows, each already scaled by 2048: the shifts divide out both
    // 11-bit weights (16 · 65536 · 4 = 2048 · 2048) with rounding in the last step, then the result saturates to a byte.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Vertical(int h0, int h1, short beta0, short beta1)
    {
        // Addition binds tighter than >>, so this is (a + b + 2) >> 2. Each term is at most 32640
        // · 2048, which fits an int. Example: h0 = h1 = 100·2048 and beta0 = beta1 = 1024 gives
        // 200 + 200, then (400 + 2) >> 2 = 100.
        int value = ((h0 >> 4) * beta0 >> 16) + ((h1 >> 4) * beta1 >> 16) + 2 >> 2;
        return value < 0 ? 0 : value > 255 ? 255 : value;
    }

    // 11-bit fixed-point lerp weights for output pixels start..start+count; offsets get the low source index per pixel.
    private static void LinearCoefficients(int sourceSize, int destinationSize, int[] offsets, short[] coefficients, int start, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Adding start gives a window column the same coordinate as the matching column of the
            // full grid, which is what keeps a crop bit-identical to the full resize.
            double source = (i + start + 0.5) * sourceSize / destinationSize - 0.5;
            // checked makes an out-of-range coordinate throw instead of wrapping into a bogus
            // offset.
            int low = checked((int)Math.Floor(source));
            double weight = source - low;
            // Edge clamps collapse the weight onto one pixel. Example: sourceSize 4 to 8: i = 0
            // maps to −0.25, so low = 0 and weights are 2048/0. i = 7 maps to 3.25, so low = 3 and
            // weight 0.
            if (low < 0) { low = 0; weight = 0; }
            if (low >= sourceSize - 1) { low = sourceSize - 1; weight = 0; }

            offsets[i] = low;
            // Each half is rounded on its own. Round-half-to-even keeps a .5 split summing to
            // 2048: 1023.5 and 1024.5 both become 1024.
            coefficients[i * 2] = CvRound((1 - weight) * 2048d);
            coefficients[i * 2 + 1] = CvRound(weight * 2048d);
        }
    }

    /// <summary>
    /// Unlike LinearCoefficients, this neither clamps nor zeroes the weight. The caller clamps both
    /// rows, so at the top edge sy = −1 reads row 0 twice and the weights still sum to 2048.
    /// </summary>
    private static void LinearCoordinate(int destination, int sourceSize, int destinationSize,
        out int source, out short coefficient0, out short coefficient1)
    {
        double sourceCoordinate = (destination + 0.5) * sourceSize / destinationSize - 0.5;
        source = checked((int)Math.Floor(sourceCoordinate));
        double weight = sourceCoordinate - source;
        coefficient0 = CvRound((1 - weight) * 2048d);
        coefficient1 = CvRound(weight * 2048d);
    }

    // Weights quantise to multiples of 1/2048 with round-half-to-even.
    private static short CvRound(double value) => checked((short)Math.Round(value, MidpointRounding.ToEven));

    // One source row interpolated horizontally into three ints per destination pixel, each scaled by the 2048 weight
    // sum. Bgr24 runs scalar here; the other formats go through PixelRow.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void HorizontalRow(byte* row, int sourceWidth, int destinationWidth,
        int[] offsets, short[] coefficients, int[] destination, PixelFormat format)
    {
        if (format == PixelFormat.Bgr24)
        {
            for (int i = 0; i < destinationWidth; i++)
            {
                // When x0 is the last column its weight-1 partner is clamped onto it, so the read
                // never passes the row end.
                int x0 = offsets[i], x1 = Math.Min(x0 + 1, sourceWidth - 1);
                short beta0 = coefficients[i * 2], beta1 = coefficients[i * 2 + 1];
                int a0 = x0 * 3, a1 = x1 * 3, ai = i * 3;
                destination[ai] = row[a0] * beta0 + row[a1] * beta1;
                destination[ai + 1] = row[a0 + 1] * beta0 + row[a1 + 1] * beta1;
                destination[ai + 2] = row[a0 + 2] * beta0 + row[a1 + 2] * beta1;
            }
        }
        else if (format == PixelFormat.Rgb24)
        {
            PixelRow.GatherRgb24(row, sourceWidth, destinationWidth, offsets, coefficients, destination);
        }
        else
        {
            PixelRow.Gather32(row, sourceWidth, destinationWidth, offsets, coefficients, destination, redFirst: format == PixelFormat.Rgba32);
        }
    }

    /// <summary>Fused load, normalize, transpose; one table lookup per byte, threads by row bands.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void FromPixels(
        ReadOnlySpan<byte> source, int width, int height, int stride, PixelFormat format,
        Span<float> destination, TensorLayout layout, PixelNormalization normalization,
        int tensorWidth = 0, int tensorHeight = 0, int padLeft = 0, int padTop = 0, int threads = 1)
    {
        Validate(source, width, height, stride, format);

        if (tensorWidth == 0) tensorWidth = width;
        if (tensorHeight == 0) tensorHeight = height;
        if (tensorWidth <= 0 || tensorHeight <= 0) throw new ArgumentOutOfRangeException(nameof(tensorWidth));
        if ((long)destination.Length < 3L * tensorWidth * tensorHeight) throw new ArgumentException("destination is too small.", nameof(destination));
        if (normalization is null) throw new ArgumentNullException(nameof(normalization));

        int bpp = BytesPerPixel(format);
        // Swap when the source's byte order differs from the requested channel order. Example:
        // Bgr24 with Rgb order reads byte 2 (red) into channel 0.
        bool swap = RedFirst(format) != (normalization.Order == ChannelOrder.Rgb);
        int o0 = swap ? 2 : 0, o2 = 2 - o0;

        int tw = tensorWidth, th = tensorHeight, plane = tw * th;
        bool nhwc = layout == TensorLayout.Nhwc;

        fixed (byte* sp0 = &source.GetPinnableReference())
        fixed (float* dp0 = &destination.GetPinnableReference())
        fixed (float* table = normalization.Table)
        {
            byte* sp = sp0; float* dp = dp0;
            // The table holds three consecutive 256-entry sections, one per output channel,
            // indexed by the raw byte.
            float* l0 = table, l1 = table + 256, l2 = table + 512;

            // Band sizing counts three floats written per tensor pixel.
            Bands(th, tw * 3L, threads, (y0, y1) =>
            {
                for (int y = y0; y < y1; y++)
                {
                    // Tensor rows above padTop or below the image repeat the nearest source row.
                    // For example, padTop = 2 makes tensor rows 0–2 all read source row 0. Columns
                    // behave the same way with padLeft.
                    byte* r = sp + (long)Math.Min(Math.Max(y - padTop, 0), height - 1) * stride;
                    for (int x = 0; x < tw; x++)
                    {
                        byte* p = r + Math.Min(Math.Max(x - padLeft, 0), width - 1) * bpp;

                        float v0 = l0[p[o0]], v1 = l1[p[1]], v2 = l2[p[o2]];
                        // NHWC offsets are computed in bytes, 12 per pixel.
                        if (nhwc) { float* q = (float*)((nint)dp + ((long)y * tw + x) * 12); q[0] = v0; q[1] = v1; q[2] = v2; }
                        else { int* q = (int*)(dp + (long)y * tw) + x; *(float*)q = v0; *(float*)(q + plane) = v1; *(float*)(q + 2 * plane) = v2; }
                    }
                }
            });
        }
    }

    /// <summary>Inverse of <see cref="FromPixels"/>: each value is scaled, rounded and saturated to a byte; alpha is copied from <paramref name="alphaSource"/> or set opaque.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void ToPixels(
        ReadOnlySpan<float> source, TensorLayout layout, int tensorWidth, int tensorHeight,
        Span<byte> destination, int width, int height, int stride, PixelFormat format,
        ChannelOrder order = ChannelOrder.Bgr, int cropLeft = 0, int cropTop = 0,
        float scale = 255f, ReadOnlySpan<byte> alphaSource = default, int alphaStride = 0, int threads = 1)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        // The width × height window starting at (cropLeft, cropTop) must lie inside the tensor.
        if (cropLeft < 0 || cropTop < 0 || cropLeft + width > tensorWidth || cropTop + height > tensorHeight)
            throw new ArgumentOutOfRangeException(nameof(cropLeft));

        int bpp = BytesPerPixel(format);
        if (source.Length < 3L * tensorWidth * tensorHeight) throw new ArgumentException("source is too small.", nameof(source));
        // The same last-row rule as Validate applies to the destination.
        if (stride < width * bpp || destination.Length < ((long)height - 1) * stride + width * bpp)
            throw new ArgumentException("destination is too small.", nameof(destination));

        // Alpha is written only for 4-byte formats. It comes from byte 3 of each 4-byte pixel in
        // alphaSource, or is 255 when alphaSource is empty.
        bool alpha = bpp == 4 && !alphaSource.IsEmpty;
        if (alpha && alphaSource.Length < ((long)height - 1) * alphaStride + width * 4L)
            throw new ArgumentException("alphaSource is too small.", nameof(alphaSource));

        bool swap = RedFirst(format) != (order == ChannelOrder.Rgb);
        int o0 = swap ? 2 : 0, o2 = 2 - o0;

        int tw = tensorWidth, plane = tw * tensorHeight;
        bool nhwc = layout == TensorLayout.Nhwc;

        fixed (float* sp0 = &source.GetPinnableReference())
        fixed (byte* dp0 = &destination.GetPinnableReference(), ap0 = &alphaSource.GetPinnableReference())
        {
            float* sp = sp0; byte* dp = dp0, ap = ap0;

            Bands(height, width * 3L, threads, (y0, y1) =>
            {
                for (int y = y0; y < y1; y++)
                {
                    byte* r = dp + (long)y * stride;
                    long startPixel = (long)(y + cropTop) * tw + cropLeft;

                    // fast path: contiguous BGR frame from NHWC
                    if (nhwc && bpp == 3 && !swap)
                    {
                        float* q = sp + startPixel * 3;
                        for (int i = 0; i < width * 3; i++) r[i] = ToByte(q[i], scale);
                        continue;
                    }

                    byte* ar = alpha ? ap + (long)y * alphaStride : null;
                    for (int x = 0; x < width; x++)
                    {
                        float v0, v1, v2;
                        if (nhwc) { float* q = sp + (startPixel + x) * 3; v0 = q[0]; v1 = q[1]; v2 = q[2]; }
                        else { float* q = sp + startPixel + x; v0 = *q; v1 = *(q + plane); v2 = *(q + 2 * plane); }

                        byte* p = r + (long)x * bpp;
                        p[o0] = ToByte(v0, scale); p[1] = ToByte(v1, scale); p[o2] = ToByte(v2, scale);
                        if (bpp == 4) p[3] = ar == null ? (byte)255 : ar[x * 4 + 3];
                    }
                }
            });
        }
    }

    // Scales, rounds half up and saturates to 0..255.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ToByte(float v, float scale)
    {
        // The cast truncates toward zero. Negative inputs land at 0 or below and saturate to 0;
        // for example, 0.5 · 255 + 0.5 = 128.
        int value = (int)(v * scale + .5f);
        return (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
    }

    // Shared row-band dispatcher: splits [0, rows) into at most 4·threads contiguous bands (roughly equal work per
    // band), runs body per band.
    private static void Bands(int rows, long elementsPerRow, int threads, Action<int, int> body)
    {
        // One band per 65536 elements of work, at most one per row and 4·threads in total, so rows of unequal cost
        // land on whichever worker is free instead of on one oversized slice.
        int bands = (int)Math.Min(Math.Max(rows * elementsPerRow / 65536L, 1L), Math.Min(rows, 4L * Math.Max(threads, 1)));
        // Example: 1080 rows of 5760 elements give 94 bands by work. With 8 threads the cap is
        // min(1080, 32), so 32 bands.
        if (threads <= 1 || bands <= 1)
        {
            body(0, rows);
            return;
        }
        // Boundaries use long products so rows · b cannot overflow. Consecutive bands share their
        // edges, so every row runs exactly once. For example, 1080 rows in 32 bands gives band 0
        // rows 0–33 and band 1 rows 33–67.
        Parallel.For(0, bands, new ParallelOptions { MaxDegreeOfParallelism = threads },
            b => body((int)((long)rows * b / bands), (int)((long)rows * (b + 1) / bands)));
    }

    private static void Validate(ReadOnlySpan<byte> source, int width, int height, int stride, PixelFormat format)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        int bpp = BytesPerPixel(format);
        if (stride < (long)width * bpp) throw new ArgumentException("stride is too small.", nameof(stride));
        // The last row only needs width · bpp bytes, not a full stride, so a buffer ending right
        // after the final pixel is accepted.
        if ((long)(height - 1) * stride + (long)width * bpp > source.Length) throw new ArgumentException("source is too small.", nameof(source));
    }

    // State of one resize pass (resize + normalize into CHW or NHWC float) and its unsafe row worker.
    private struct ResizeJob
    {
        public unsafe byte* Source;
        public int Stride, Width, Height;
        public int ResizedWidth, ResizedHeight;   // output width (the crop's) and the full grid height, the vertical mapping's denominator
        public int Top;                           // first vertical coordinate produced; RowCount rows from there
        public int RowCount;
        public int TensorWidth;
        public PixelFormat Format;
        public unsafe float* Destination;
        public unsafe float* Lut;
        public bool Nhwc, SwapOut;
        public int[] XOffsets;
        public short[] XCoefficients;

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public readonly unsafe void Rows(int first, int step)
        {
            // Two horizontally interpolated source rows, three ints per output pixel.
            int[] row0 = ArrayPool<int>.Shared.Rent(ResizedWidth * 3), row1 = ArrayPool<int>.Shared.Rent(ResizedWidth * 3);
            try
            {
                // Channel planes are RowCount rows tall, not the full grid height, so a crop
                // output is tightly packed.
                int plane = RowCount * TensorWidth;
                // The swap depends only on the requested order, not on the format. Every
                // HorizontalRow path therefore has to leave channels in the Bgr24 branch's order:
                // B, G, R.
                int o0 = SwapOut ? 2 : 0, o2 = 2 - o0;
                float* l0 = Lut, l1 = Lut + 256, l2 = Lut + 512;
                for (int y = first; y < RowCount; y += step)
                {
                    // Output row y samples the resize grid's row y + Top.
                    LinearCoordinate(y + Top, Height, ResizedHeight, out int sy, out short vb0, out short vb1);
                    // Both rows clamp into the image, so the first and last output rows replicate
                    // the edge rows.
                    int y0 = Math.Min(Math.Max(sy, 0), Height - 1), y1 = Math.Min(Math.Max(sy + 1, 0), Height - 1);
                    HorizontalRow(Source + (long)y0 * Stride, Width, ResizedWidth, XOffsets, XCoefficients, row0, Format);
                    HorizontalRow(Source + (long)y1 * Stride, Width, ResizedWidth, XOffsets, XCoefficients, row1, Format);

                    int destination = y * TensorWidth;
                    for (int x = 0; x < ResizedWidth; x++)
                    {
                        int baseIndex = x * 3;
                        // int(uchar) goes through a 256-entry float table instead of an int→float convert + multiply.
                        float v0 = l0[Vertical(row0[baseIndex + o0], row1[baseIndex + o0], vb0, vb1)];
                        float v1 = l1[Vertical(row0[baseIndex + 1], row1[baseIndex + 1], vb0, vb1)];
                        float v2 = l2[Vertical(row0[baseIndex + o2], row1[baseIndex + o2], vb0, vb1)];

                        if (Nhwc)
                        {
                            // One NHWC pixel is three floats, which is 12 bytes.
                            float* p = (float*)((nint)Destination + ((long)(destination + x)) * 12);
                            p[0] = v0; p[1] = v1; p[2] = v2;
                        }
                        else
                        {
                            float* p = Destination + destination + x;
                            *p = v0; p[plane] = v1; p[2 * plane] = v2;
                        }
                    }
                }
            }
            finally
            {
                ArrayPool<int>.Shared.Return(row0);
                ArrayPool<int>.Shared.Return(row1);
            }
        }
    }
}
