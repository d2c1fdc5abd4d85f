using System.Runtime.CompilerServices;
using Sdcb.SimdOnnx.Decoding;

namespace Sdcb.SimdPaddleOCR.OnnxSharp;

/// <summary>
/// The graph's <b>whole CTC head</b> — the <c>[B,T,C]</c> per-timestep class
/// projection. Thin view over the shared <see cref="CtcProjection"/>; this type also records
/// which <c>MatMul</c> node carries the head.
/// </summary>
internal sealed class CtcHead
{
    public required CtcProjection Projection { get; init; }

    /// <summary>
    /// Inner and Columns only forward to the shared projection, so they always agree with it.
    /// </summary>
    public int Inner => Projection.Inner;

    public int Columns => Projection.Columns;

    /// <summary>The <c>MatMul</c> node carrying the head.</summary>
    public int MatMulIndex { get; init; }
}
