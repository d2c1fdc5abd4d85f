namespace Sdcb.SimdOnnx.Imaging.Kernels;

/// <summary>Horizontal bilinear gathers of one source row into 11-bit fixed-point channel sums.</summary>
internal static class PixelRow
{
}
