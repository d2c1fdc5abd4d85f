/*
 * Holds prepared convolution weights and bias plus options; a transposed-convolution plan holds
 * one such plan per tap.
 */
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Kernels;

internal sealed class NhwcConvPlan
{
    public required float[] W;
    public required float[] Bias;
    public bool Depthwise;
    public int Blocks;
    public float[] WinoU;
}
internal sealed class ConvTPlan
{
    public required NhwcConvPlan[] Taps;
    public float[] Dot, Bias = [];
}
