namespace Sdcb.SimdOnnx.Engine;

/// <summary>Convolution helpers imported with <c>using static</c> by the NHWC kernels.</summary>
internal static class Conv
{
}
