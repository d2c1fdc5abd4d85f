namespace Sdcb.SimdOnnx.Imaging.Kernels;

/// <summary>Horizontal bilinear gathers of one source row into three ints per destination pixel,
/// each scaled by the 2048 weight sum and always in B, G, R order (as the Bgr24 path of
/// ImageTensor.HorizontalRow leaves them).</summary>
internal static class PixelRow
{
    public static unsafe void GatherRgb24(byte* row, int sourceWidth, int destinationWidth,
        int[] offsets, short[] coefficients, int[] destination)
        => Gather(row, 3, sourceWidth, destinationWidth, offsets, coefficients, destination, redFirst: true);

    /// <summary>Bgra32 (or Rgba32 when <paramref name="redFirst"/>); alpha is dropped.</summary>
    public static unsafe void Gather32(byte* row, int sourceWidth, int destinationWidth,
        int[] offsets, short[] coefficients, int[] destination, bool redFirst)
        => Gather(row, 4, sourceWidth, destinationWidth, offsets, coefficients, destination, redFirst);

    private static unsafe void Gather(byte* row, int bpp, int sourceWidth, int destinationWidth,
        int[] offsets, short[] coefficients, int[] destination, bool redFirst)
    {
        int b = redFirst ? 2 : 0, r = 2 - b;
        for (int i = 0; i < destinationWidth; i++)
        {
            // The weight-1 partner of the last column is clamped onto it.
            int x0 = offsets[i], x1 = Math.Min(x0 + 1, sourceWidth - 1);
            short beta0 = coefficients[i * 2], beta1 = coefficients[i * 2 + 1];
            byte* p0 = row + x0 * bpp, p1 = row + x1 * bpp;
            int ai = i * 3;
            destination[ai] = p0[b] * beta0 + p1[b] * beta1;
            destination[ai + 1] = p0[1] * beta0 + p1[1] * beta1;
            destination[ai + 2] = p0[r] * beta0 + p1[r] * beta1;
        }
    }
}
