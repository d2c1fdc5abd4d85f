using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Imaging;

internal sealed record ImageSessionOptions
{
    // Default normalization: linear /255, BGR plane order (RGB inputs swap on the fly).
    public PixelNormalization Normalization { get; init; } = PixelNormalization.Unit(ChannelOrder.Bgr);

    public float OutputScale { get; init; } = 255f;

    // > 1 pads height and width up to a multiple.
    public int PadMultiple { get; init; } = 1;

    public ImagePadding Padding { get; init; } = ImagePadding.BottomRight;

    public CompileOptions Compile { get; init; }

    // (top pad, left pad, padded height, padded width) for the PadMultiple grid.
    internal (int topPad, int leftPad, int height, int width) Pads(int height, int width)
    {
        // PadMultiple 1 means no padding.
        if (PadMultiple < 1) throw new ArgumentOutOfRangeException(nameof(PadMultiple));
        // The outer % makes exact multiples pad 0. With a multiple of 32, height 30 pads 2 and
        // height 64 pads 0.
        int bottom = (PadMultiple - height % PadMultiple) % PadMultiple;
        int right = (PadMultiple - width % PadMultiple) % PadMultiple;
        // When Padding is the enum default, the whole pad goes above and to the left. Any other
        // value puts it below and to the right.
        return Padding != default
            ? (0, 0, height + bottom, width + right)
            : (bottom, right, height + bottom, width + right);
    }

    // Swap flag: set when the pixel format's channel order differs from the normalization's.
    internal uint Swap(PixelFormat format) =>
        (format is PixelFormat.Rgb24 or PixelFormat.Rgba32) != (Normalization.Order == ChannelOrder.Rgb) ? 1u : 0u;
}
