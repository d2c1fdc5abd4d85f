using Sdcb.SimdOnnx.Kernels;

namespace Sdcb.SimdOnnx.Decoding;

/// <summary>
/// One kept CTC token: its class, score and <c>Start</c>/<c>End</c> time steps along T.
/// </summary>
internal record struct CtcToken(int Class, float Score, int Start, int End);
