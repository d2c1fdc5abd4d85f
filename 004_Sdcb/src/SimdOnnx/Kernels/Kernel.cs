namespace Sdcb.SimdOnnx.Kernels;

/// <summary>Kernel helpers imported with <c>using static</c> by the NHWC kernels.</summary>
internal static class Kernel
{
}
