using Sdcb.SimdOnnx.OpSet;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>Convolution parameters, with optional fused pooling.</summary>
internal sealed class ConvP
{
    public required int[] Pads, Strides, Dilations, Kernel;
    /// <summary>
    /// Indices into plan values; -1 means no bias or no residual input.
    /// </summary>
    public int Group = 1, BiasValue = -1, AddValue = -1;
    public ActivationKind Act;
    public PadMode PadMode;
    public float PadValue;
    public PoolP? Pool;
    /// <summary>Pre-packed NHWC kernel plan (written once by <see cref="CpuKernels.Pack"/>).</summary>
    public object? KernelPlan;
}
internal sealed class PoolP
{
    public required int[] Kernel, Strides, Pads;
    public bool CountIncludePad;
    public bool FuseRelu;
}
internal sealed class EwP
{
    public required EwOp Op;
    public ActivationKind Act;
}
internal sealed class LnP { public float Eps; }
internal sealed class GemmP { public bool TransB; public int BiasValue = -1; public ActivationKind Act; public object? KernelPlan; }
internal sealed class ResizeP { public required float[] Scales; public bool FuseRelu; public bool AddRelu; }
internal sealed class HardSigmoidP { public float Alpha, Beta; }
internal sealed class ConvTP { public required int[] Kernel; public int BiasValue = -1; public ActivationKind Act; public object? KernelPlan; }
internal sealed class ResizeNearestP { public required float[] Scales; public bool AddRelu; }
internal sealed class LeakyReluP { public float Alpha = 0.01f; }
internal sealed class TanhP { public float InScale = 1, OutScale = 1; }
/// <summary>
/// The infinite defaults leave the unset side unclamped.
/// </summary>
internal sealed class ClipP { public float Min = float.NegativeInfinity, Max = float.PositiveInfinity; }
internal sealed class DepthToSpaceP { public int Block; public bool Crd; }
internal sealed class ChannelGateP
{
    public ActivationKind Act1;
    public bool Hard;
    public float Alpha, Beta, Offset;
    /// <summary>
    /// B1 and B2 are value indices, -1 when absent. ParamRefs reports them only when there is no
    /// extension.
    /// </summary>
    public int B1 = -1, B2 = -1;
}
internal sealed class AttentionP
{
    public required int[][] Dims;
    public required int[] FixAxis;
    public required int[] FixIndex;
    public float Scale = 1;
    public int[]? OutLayout;
}
internal sealed class PadP
{
    public required int[] Pads;
    public PadMode Mode;
    public float Value;
}
internal sealed class TransposeP { public required int[] Perm; }
internal sealed class SliceP { public required int[] Starts, Ends, Axes, Steps; }
internal sealed class ConcatP { public int Axis; }

/// <summary>Plan value: shape, buffer id and constant data. Ints[] for integer tensors (Shape/Indices/...) to avoid boxing.</summary>
internal sealed class CValue
{
    public int[] Shape = [];
    public int Buf = -1;             // activation buffer id, -1 for constants
    public string Name = "";
    public int DType;
    public long[]? Ints;
    public float[]? Floats;
    public int AliasOf = -1;
    /// <summary>NHWC physical-layout tag on an NCHW-defined value, or null = the default channels-first layout of its logical shape.</summary>
    public int[]? Layout;
    public bool IsInt => Ints != null;
    public bool IsConst => Ints != null || Floats != null;
    public bool IsActivation => Buf >= 0;
    /// <summary>
    /// An unchecked product; an empty shape gives 1.
    /// </summary>
    public long ElementCount { get { long n = 1; foreach (var d in Shape) n *= d; return n; } }
    /// <summary>
    /// Returns Shape itself, not a copy, when there is no layout tag.
    /// </summary>
    public int[] PhysShape => Layout != null ? Sdcb.SimdOnnx.Engine.Layout.Phys(Shape, Layout) : Shape;
}

/// <summary>Typed CPU-plan buffer: long values stay managed, short-lived scratch can instead be a thread-local native pointer.</summary>
internal readonly struct FBuf(float[] data, int offset, int length)
{
    /// <summary>
    /// The primary constructor leaves Ptr null; Span picks managed or native storage by whether
    /// Data is null.
    /// </summary>
    public readonly float[]? Data = data; public readonly unsafe float* Ptr; public readonly int Offset = offset, Length = length;
    /// <summary>Native scratch on the executing thread. The pointer must not cross a block boundary.</summary>
    public unsafe FBuf(float* ptr, int length) : this(null!, 0, length) => Ptr = ptr;
    public unsafe System.Span<float> Span => Data != null ? new(Data, Offset, Length) : new(Ptr, Length);
}

/// <summary>One typed CPU-plan node: operator, input/output value indices, and pre-extracted params.</summary>
internal sealed class ExecNode
{
    public required ExecOp Op;
    public required int[] In, Out;
    public string Name = "";
    /// <summary>
    /// P is typed per operator, and consumers pattern-match on it.
    /// </summary>
    public object? P;
    // Source node of a fused/specialized node; -1 when not applicable.
    public int SrcNode = -1;
    public ExtOp? Ext;               // registered extension operator, or null
    /// <summary>Value indices a node reads as bias, residual or gate parameters, plus those its extension reports.</summary>
    public IEnumerable<int> ParamRefs()
    {
        switch (P)
        {
            case ConvP c:
                if (c.BiasValue >= 0) yield return c.BiasValue;
                if (c.AddValue >= 0) yield return c.AddValue;
                break;
            case GemmP g: if (g.BiasValue >= 0) yield return g.BiasValue; break;
            case ConvTP t: if (t.BiasValue >= 0) yield return t.BiasValue; break;
            // With an extension present, gate refs come only from Ext.ParamRefs, so they are not
            // reported twice.
            case ChannelGateP cg when Ext == null:
                if (cg.B1 >= 0) yield return cg.B1;
                if (cg.B2 >= 0) yield return cg.B2;
                break;
        }
        // This is a lazy iterator: each enumeration walks the params again.
        if (Ext != null)
            foreach (var r in Ext.ParamRefs(this))
                yield return r;
    }
}
