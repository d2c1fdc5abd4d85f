using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>Row kernels of the fused upsample head for channel counts that fill 16-float vectors.</summary>
internal static class Avx512Kernels
{
    /// <summary>All output columns of one conv row over the resized input; see <see cref="Avx2Kernels.ConvRowTile"/>.</summary>
    internal static unsafe void RowT(float* sp, int iw, int c, int y0, int y1, int[] x0, int[] x1, float wy, float[] wx,
        Nhwc.DenseArgs ca, float* krow, int ow, int ldk)
        => Avx2Kernels.ConvRowTile(sp, c, iw, y0, y1, wy, x0, x1, wx, ca.Wp, ca.Bias, ca.PreRelu, ca.PreSkip, 0, ca.Act,
            krow, ow, ldk, 0, ca.Oc);
}
