/*
 * Runs the fused node built by FuseUpHeadPass. In[0] is the low-resolution x, In[1] the skip
 * tensor, In[2] the 1x1 conv weight, and an optional In[3] its bias. PlanLayout forces NHWC on
 * both inputs and the output. On CPU, PackCpu must run before RunCpu so that KernelPlan holds the
 * packed weights that RunCpu reads. On Vulkan and Metal, Common checks the channel limits and
 * builds the flag word. When UpHeadSkipRecomputePass has attached a skip conv, SkipPc appends that
 * conv's push constants and a "_sc" shader recomputes it.
 */
using Sdcb.SimdOnnx.Kernels;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>
/// <c>skip + ResizeBilinear(x, scale)[, ReLU]</c> followed by a small 1x1 conv and an optional
/// activation: a decoder tail as one operator. Both inputs and the output are NHWC.
/// </summary>
internal sealed class UpHeadOp : ExtOp
{
    public static readonly UpHeadOp Instance = new UpHeadOp();

    public override string Name => "UpHead";

    /// <summary>The optional fused skip-Conv's weight/bias value refs.</summary>
    public override IEnumerable<int> ParamRefs(ExecNode n)
    {
        var p = (UpHeadP)n.P;
        // A negative ref means the value is absent, so this yields zero, one or two refs.
        if (p.SkipW >= 0) yield return p.SkipW;
        if (p.SkipB >= 0) yield return p.SkipB;
    }

    public override unsafe void PlanLayout(LayoutPlanner lp, ExecNode n)
    {
        // The kernels index NHWC height, width and channel, so rank-4 inputs are required.
        if (lp.Values[n.In[0]].Shape.Length != 4 || lp.Values[n.In[1]].Shape.Length != 4)
            throw new NotSupportedException($"layout: UpHead '{n.Name}' is not rank-4.");
        lp.Need(n, 0, Layout.Nhwc);
        lp.Need(n, 1, Layout.Nhwc);
        lp.Values[n.Out[0]].Layout = Layout.Nhwc;
    }

    public override unsafe void PackCpu(ExecPlan plan, ExecNode n, CpuKernels.Cache cache)
    {
        var p = (UpHeadP)n.P;
        // Packing happens once; later calls reuse the stored plan.
        if (p.KernelPlan != null) return;
        var w = plan.Values[n.In[2]];
        // The bias exists only as a fourth input; with three inputs the packer receives null.
        float[]? b = n.In.Length > 3 ? plan.Values[n.In[3]].Floats : null;
        // Weight Shape[0] is passed as OC and Shape[1] as C, matching the OIHW 1x1 weight the fuse
        // pass accepted.
        object packed = CpuKernels.Get(cache, n, w.Floats, b,
            () => FusedKernels.PackUpHead((ReadOnlySpan<float>)w.Floats, (int)w.Shape[0], (int)w.Shape[1], b));
        // If two threads pack at once, the first plan stored wins and the other result is dropped.
        Interlocked.CompareExchange(ref p.KernelPlan, packed, null);
    }

    public override unsafe void RunCpu(InferenceSession s, ExecNode n)
    {
        var p = (UpHeadP)n.P;
        var v = s.Plan.Values;
        var xs = v[n.In[0]].PhysShape;
        var os = v[n.Out[0]].PhysShape;
        var ss = v[n.In[1]].PhysShape;
        // Physical shapes are NHWC, so index 1 is height, 2 is width and 3 is channels. Scales[2]
        // and Scales[3] are the height and width resize factors. The output's channel count is not
        // passed, and the kernel takes it from the packed plan.
        FusedKernels.UpHead(s.GetIn(n.In[0]), xs[1], xs[2], xs[3], s.GetIn(n.In[1]), s.GetSpan(n.Out[0]),
            os[1], os[2], p.Scales[2], p.Scales[3], p, (UpHeadPlan)p.KernelPlan!, ss[1], ss[2], ss[3]);
    }

    /// <summary>The UpHead weight is raw, its bias F32; the optional fused skip-Conv's weight is a conv weight and its bias F32.</summary>
    public override IEnumerable<(int Value, ConstKind Kind)> GpuConsts(ExecNode n)
    {
        var p = (UpHeadP)n.P;
        // The 1x1 weight is uploaded unconverted, unlike the skip conv weight below, which uses
        // the conv weight kind.
        yield return (n.In[2], ConstKind.Raw);          // x2 weight
        if (n.In.Length > 3) yield return (n.In[3], ConstKind.F32);
        if (p.SkipConv != null)
        {
            yield return (p.SkipW, ConstKind.ConvW);
            if (p.SkipB >= 0) yield return (p.SkipB, ConstKind.F32);
        }
    }

    /// <summary>(C, OC, flags) — or throw. Flags: bit0 resizeRelu, bit1 skipRelu, bit2 bias, bits 3+ activation.</summary>
    private static (uint C, uint OC, uint Flags) Common(CValue[] V, ExecNode n, string backend)
    {
        var p = (UpHeadP)n.P;
        var xs = V[n.In[0]].PhysShape; var os = V[n.Out[0]].PhysShape;
        // C comes from x's channels and OC from the output's channels, both at NHWC index 3.
        uint c = (uint)xs[3], oc = (uint)os[3];
        // Limits: OC<=8, C<=128 and C%4==0.
        if (oc > 8 || c > 128 || c % 4 != 0)
            throw new NotSupportedException($"{backend} UpHead: c={c} oc={oc}");
        uint act = p.Act switch { ActivationKind.Relu => 1, ActivationKind.Sigmoid => 2, ActivationKind.None => 0,
            _ => throw new NotSupportedException($"{backend} UpHead: {p.Act}") };
        // Example: ResizeRelu set, no SkipRelu, a bias present and Sigmoid give 1 | 0 | 4 | (2 <<
        // 3) = 21.
        uint flags = (p.ResizeRelu ? 1u : 0) | (p.SkipRelu ? 2u : 0) | (n.In.Length > 3 ? 4u : 0) | (act << 3);
        return (c, oc, flags);
    }

    /// <summary>The optional fused skip conv's push-constant bytes, appended after the main block.</summary>
    private static unsafe byte[] SkipPc(CValue[] V, ExecNode n, uint c, string backend)
    {
        var p = (UpHeadP)n.P; var cv = p.SkipConv!;
        var skXs = V[n.In[1]].PhysShape;
        var wsk = V[p.SkipW].Shape;
        var opSk = V[n.Out[0]].PhysShape;
        // The skip conv's output channels (wsk[0]) must equal the UpHead's C and be at most 32.
        // Its input must also have the output's height and width, because the shader evaluates it
        // at output pixels.
        if (!GraphCompiler.GpuSmallConv(cv, wsk, (int)skXs[3]) || wsk[0] != c || c > 32
            || skXs[1] != opSk[1] || skXs[2] != opSk[2])
            throw new NotSupportedException($"{backend} UpHead: unsupported skip conv");
        // Bit 0 marks a bias, bit 1 reflect padding and bit 2 a fused ReLU.
        uint flags = (cv.BiasValue >= 0 ? 1u : 0)
                   | (cv.PadMode == PadMode.Reflect ? 2u : 0)
                   | (cv.Act == ActivationKind.Relu ? 4u : 0);
        // The block holds six uints (input channels, kernel height and width, the first two pads,
        // flags) followed by one float: the pad value, or 0 when the padding is not constant.
        return Backends.Vulkan.VkGraphModel.PcOfF(
            Backends.Vulkan.VkGraphModel.U((int)skXs[3], (int)cv.Kernel[0], (int)cv.Kernel[1],
                cv.Pads[0], cv.Pads[1], (int)flags),
            [cv.PadMode == PadMode.Constant ? cv.PadValue : 0f]);
    }

    public override unsafe IEnumerable<Backends.Vulkan.VkDispatch> EmitVulkan(Backends.Vulkan.VkGraphModel g, ExecNode n)
    {
        var p = (UpHeadP)n.P;
        var v = g.Plan.Values;
        g.RequireNhwc(n.In[0]); g.RequireNhwc(n.In[1]); g.RequireNhwc(n.Out[0]);
        var xs = v[n.In[0]].PhysShape; var os = v[n.Out[0]].PhysShape;
        var (c, oc, flags) = Common(v, n, "Vulkan");
        // The main block holds seven uints (C, input H, input W, output H, output W, OC, flags)
        // followed by the two float scales. Any skip block follows it.
        var pc = Backends.Vulkan.VkGraphModel.PcOfF(
            new uint[] { c, (uint)xs[1], (uint)xs[2], (uint)os[1], (uint)os[2], oc, flags },
            [p.Scales[2], p.Scales[3]]);
        // Without a bias, a dummy buffer fills binding 3 so the shader's binding layout stays the
        // same.
        var bind3 = n.In.Length > 3 ? g.Bind(n.In[3], ConstKind.F32) : g.BindOrDummy(-1, ConstKind.F32);
        if (p.SkipConv != null)
        {
            // The skip conv is recomputed in the shader; with f16 dot support each unit covers two output columns.
            uint cm = (uint)(g.Device.ConvDot && g.F16 ? 2 : 1);
            // Example: an output width of 15 with cm = 2 gives (15 + 1) / 2 = 8 units per row,
            // multiplied by the output height.
            yield return g.Dispatch(n, cm > 1 ? $"uphead_sc{cm}" : "uphead_sc",
                new[] { g.Bind(n.In[0], null), g.Bind(n.In[1], null),
                        g.Bind(n.In[2], null), bind3, g.Bind(n.Out[0], null),
                        g.Bind(p.SkipW, ConstKind.ConvW), g.BindOrDummy(p.SkipB, ConstKind.F32) },
                [.. pc, .. SkipPc(v, n, c, "Vulkan")],
                Backends.Vulkan.VkGraphModel.G((uint)os[1] * (uint)((os[2] + (int)cm - 1) / (int)cm)));   // one unit per cm output pixels
            yield break;
        }
        yield return g.Dispatch(n, "uphead",
            new[] { g.Bind(n.In[0], null), g.Bind(n.In[1], null),
                    g.Bind(n.In[2], null), bind3, g.Bind(n.Out[0], null) },
            pc, Backends.Vulkan.VkGraphModel.G((uint)(os[1] * os[2])));        // one unit per output pixel
    }

    public override unsafe IEnumerable<Backends.Metal.MtlDispatch> EmitMetal(Backends.Metal.MtlGraphModel g, ExecNode n)
    {
        var p = (UpHeadP)n.P;
        var v = g.Plan.Values;
        g.RequireNhwc(n.In[0]); g.RequireNhwc(n.In[1]); g.RequireNhwc(n.Out[0]);
        var xs = v[n.In[0]].PhysShape; var os = v[n.Out[0]].PhysShape;
        var (c, oc, flags) = Common(v, n, "Metal");
        var pc = Backends.Metal.MtlGraphModel.PcOfF(
            new uint[] { c, (uint)xs[1], (uint)xs[2], (uint)os[1], (uint)os[2], oc, flags },
            [p.Scales[2], p.Scales[3]]);
        var bind3 = n.In.Length > 3 ? g.Bind(n.In[3], ConstKind.F32) : g.BindOrDummy(-1, ConstKind.F32);
        // Metal has no two-column variant, so the skip-conv shader also runs one unit per output
        // pixel.
        if (p.SkipConv != null)
        {
            yield return g.Dispatch(n, "uphead_sc",
                new[] { g.Bind(n.In[0], null), g.Bind(n.In[1], null),
                        g.Bind(n.In[2], null), bind3, g.Bind(n.Out[0], null),
                        g.Bind(p.SkipW, ConstKind.ConvW), g.BindOrDummy(p.SkipB, ConstKind.F32) },
                [.. pc, .. SkipPc(v, n, c, "Metal")],
                Backends.Metal.MtlGraphModel.G((uint)(os[1] * os[2])));
            yield break;
        }
        yield return g.Dispatch(n, "uphead",
            new[] { g.Bind(n.In[0], null), g.Bind(n.In[1], null),
                    g.Bind(n.In[2], null), bind3, g.Bind(n.Out[0], null) },
            pc, Backends.Metal.MtlGraphModel.G((uint)(os[1] * os[2])));        // one unit per output pixel
    }
}
