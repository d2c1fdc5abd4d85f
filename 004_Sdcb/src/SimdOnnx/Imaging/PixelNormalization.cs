/*
 * Precomputes a per-channel mapping of 8-bit pixel values into one flat 768-float table, indexed
 * channel * 256 + value, and tags it with a channel order. FromFunction fills the table by calling
 * the supplied function once per (channel, value) pair, and MeanStd and Unit both build on it.
 */
namespace Sdcb.SimdOnnx.Imaging;

// Per-channel pixel mapping as a 3x256-entry lookup table.
internal sealed class PixelNormalization
{
    PixelNormalization(float[] table, ChannelOrder order)
    {
        Table = table;
        Order = order;
    }

    internal float[] Table { get; }

    public ChannelOrder Order { get; }

    /// <summary>
    /// Example: channel 2, value 10 reads Table[522]; the checked multiply throws OverflowException
    /// instead of wrapping to a wrong index.
    /// </summary>
    public float Map(int channel, int value) => Table[checked(channel * 256 + value)];

    // Builds the table from any per-channel function of the 0-255 value.
    public static PixelNormalization FromFunction(Func<int, int, float> map, ChannelOrder order = ChannelOrder.Bgr)
    {
        if (map == null) throw new ArgumentNullException(nameof(map));
        var table = new float[256 * 3];
        for (int c = 0; c < 3; c++)
            for (int v = 0; v < 256; v++)
                table[c * 256 + v] = map(c, v);
        return new PixelNormalization(table, order);
    }

    // mean/std in 0-1 units, applied to value/255.
    public static PixelNormalization MeanStd(ReadOnlySpan<double> mean, ReadOnlySpan<double> std,
        ChannelOrder order = ChannelOrder.Bgr)
    {
        if (mean.Length != 3 || std.Length != 3) throw new ArgumentException("mean and std need 3 values.");
        var m = mean.ToArray();
        // Reciprocals are taken once so each entry multiplies; e.g. mean 0.5, std 0.25 and value
        // 255 give (1 - 0.5) * 4 = 2.
        var inv = new[] { 1.0 / std[0], 1.0 / std[1], 1.0 / std[2] };
        return FromFunction((c, v) => (float)((v / 255.0 - m[c]) * inv[c]), order);
    }

    public static PixelNormalization Unit(ChannelOrder order = ChannelOrder.Bgr) =>
        FromFunction((_, v) => v / 255f, order);
}
