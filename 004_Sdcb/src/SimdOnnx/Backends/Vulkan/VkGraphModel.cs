/*
 * Lowers a layout-planned NHWC execution plan into a flat array of Vulkan compute dispatches,
 * grouped per plan node. The constructor first walks every node to decide which packed
 * representation each constant parameter needs, using the same routing predicates (RouteM8Conv,
 * RouteM8Gemm, UseCoopConv, UseCoopGemm) that Emit consults later, so the packed weight layout and
 * the chosen kernel agree. It then has the constant store place those packs and records each
 * buffer and offset. Emit translates each node into shader dispatches whose bindings come from
 * Bind: arena offsets for planned buffers, store offsets for constants, and a dummy slot for
 * absent optional inputs. While emitting, Scratch and BindPadded grow the scratch and tail sizes
 * that ArenaBytes reports, so ArenaBytes is only complete once construction ends; a reference
 * count decides when the constant store is released.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

/// <summary>
/// Holds the compiled dispatch list for one plan together with the constant bindings it refers to;
/// the store behind those bindings is released through the _refs counter, not by the garbage
/// collector.
/// </summary>
internal sealed class VkGraphModel : IDisposable
{
    private readonly VkDevice _dev;
    private readonly ExecPlan _plan;
    private readonly VkConstStore _store;
    /// <summary>
    /// Keyed by the exact (value id, pack kind) pair, because one constant can be packed under
    /// several kinds for different readers; Bind fails if a kind was never requested in the
    /// constructor's pass.
    /// </summary>
    private readonly Dictionary<(int, ConstKind), (VkBuffer Buf, ulong Off)> _constOff = new();
    /// <summary>
    /// Primary buffer of the constant store, taken after placement; individual bindings still carry
    /// their own buffer from _constOff.
    /// </summary>
    internal readonly VkBuffer Consts;
    /// <summary>
    /// Bound in place of any optional input that is absent (negative value id), via BindOrDummy.
    /// </summary>
    internal readonly VkBuffer Dummy;
    /// <summary>
    /// All dispatches for the plan in node order; NodeRanges slices this array per node.
    /// </summary>
    internal readonly VkDispatch[] Dispatches;
    /// <summary>
    /// Size of the whole constant store, which can be more than the bytes this plan alone
    /// requested.
    /// </summary>
    internal readonly ulong ConstBytes;

    /// <summary>
    /// Chooses 2-byte or 4-byte activations; Es feeds arena offsets, arena sizes and the scratch
    /// start.
    /// </summary>
    public readonly bool F16;
    public int Es => F16 ? 2 : 4;
    internal long LastUse;

    // Scratch region starts past the 256-aligned arena.
    private readonly ulong _scratchOff;
    /// <summary>
    /// Only grows: Scratch keeps the largest request, and every request starts at the same offset,
    /// so scratch users in different nodes share the same bytes.
    /// </summary>
    private ulong _scratchBytes;
    /// <summary>
    /// Cap on rows times output channels (M*N) for the Dot route on NC devices; SmallDotLimit also
    /// returns it for devices without full cooperative-matrix support.
    /// </summary>
    private const long NcDotLimit = 65536; // max M*N for direct fp16 Vulkan 1x1/MatMul
    // Trailing tail region for padded row reads past a value's own storage.
    private ulong _tailBytes;
    // Recorded-op range per compiled ExecNode.
    internal readonly (int Start, int Count)[] NodeRanges;
    /// <summary>
    /// Size of the right-aligned frame used by Transpose and Slice; PadR rejects higher ranks.
    /// </summary>
    private const int MaxRank = 6;
    /// <summary>
    /// Starts at one for the creator; Acquire, TryAcquire and Release adjust it, and reaching zero
    /// frees the constant store.
    /// </summary>
    private int _refs = 1;

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal VkGraphModel(VkDevice dev, ExecPlan plan, bool f16, object? constKey = null)
    {
        // The device and plan are stored first because the routing helpers and Emit read them
        // through instance fields.
        _dev = dev;
        _plan = plan;
        F16 = f16;
        // Every Conv, pool and resize path below indexes NHWC dims, so a plan without the NHWC
        // layout is rejected before any constant is packed.
        if (!plan.Nhwc)
            throw new NotSupportedException("Vulkan backend requires a layout-planned (NHWC) plan.");

        // Parameter consts get the representation required by the op that reads them. Iterate in
        // node order so the pack layout is deterministic.
        var need = new List<(int V, ConstKind K)>();
        // Ignores negative ids (absent optional inputs) and values without float data (runtime
        // tensors). Duplicates are dropped, so the first request of a pair fixes its position in
        // the pack order.
        void Const(int v, ConstKind k)
        {
            if (v < 0 || plan.Values[v].Floats == null) return;
            if (!need.Contains((v, k))) need.Add((v, k));
        }

        foreach (var n in plan.Nodes)
        {
            // Extension nodes name their own constant needs and skip the built-in switch entirely.
            if (n.Ext is { } ext)
            {
                foreach (var (v, k) in ext.GpuConsts(n)) Const(v, k);
                continue;
            }
            switch (n.P)
            {
                case ConvP cp:
                    Const(n.In[0], ConstKind.Raw);
                    // The weight kind mirrors the kernel Emit will pick: grouped conv gets DwW,
                    // Cm8 and Im2col get CmW (bound by the GEMM tile kernels), Dot and KDot get
                    // ConvW, the coop route gets ConvWT, and everything else, including fused
                    // conv-pool, gets ConvW.
                    Const(n.In[1], cp.Group > 1 ? ConstKind.DwW
                        : (RouteM8Conv(dev, f16, plan, n, cp) is M8Route.Cm8 or M8Route.Im2col) ? ConstKind.CmW
                        : (RouteM8Conv(dev, f16, plan, n, cp) is M8Route.Dot or M8Route.KDot) ? ConstKind.ConvW
                        : UseCoopConv(dev, f16, plan, n, cp) ? ConstKind.ConvWT : ConstKind.ConvW);
                    // Biases are always requested as F32, even in fp16 mode; the residual addend
                    // keeps its raw form.
                    Const(cp.BiasValue, ConstKind.F32);
                    Const(cp.AddValue, ConstKind.Raw);
                    break;
                case GemmP gp:
                    Const(n.In[0], ConstKind.Raw);
                    // Dot reads the raw [K][N] weights, Cm8 needs the GemmCmW pack, and the coop
                    // route needs GemmNK only when B is not already transposed; Emit binds the raw
                    // weight when TransB is set.
                    Const(n.In[1], RouteM8Gemm(dev, f16, plan, n, gp) switch
                    {
                        M8Route.Dot => ConstKind.Raw,
                        M8Route.Cm8 => ConstKind.GemmCmW,
                        _ => UseCoopGemm(dev, f16, plan, n, gp) && !gp.TransB ? ConstKind.GemmNK : ConstKind.Raw,
                    });
                    Const(gp.BiasValue, ConstKind.F32);
                    break;
                // LayerNorm scale and bias are requested in F32; input 0 is requested raw in case
                // it is a constant.
                case LnP:
                    Const(n.In[0], ConstKind.Raw);
                    Const(n.In[1], ConstKind.F32);
                    Const(n.In[2], ConstKind.F32);
                    break;
                // Only the weight and bias of ConvTranspose are requested; the input is expected
                // to be a runtime tensor.
                case ConvTP ctc:
                    Const(n.In[1], ConstKind.ConvTW);
                    Const(ctc.BiasValue, ConstKind.F32);
                    break;
                // Both gate weights and both optional biases are F32, matching the se_gate
                // bindings in Emit.
                case ChannelGateP g:
                    Const(n.In[1], ConstKind.F32);
                    Const(n.In[2], ConstKind.F32);
                    Const(g.B1, ConstKind.F32);
                    Const(g.B2, ConstKind.F32);
                    break;
                default:
                    // Any other op gets every constant input in raw form, so an op that reads a
                    // folded constant still finds it in the store.
                    foreach (var v in n.In) Const(v, ConstKind.Raw);
                    break;
            }
        }
        // Raw-layout check for whatever kinds requested it.
        foreach (var (v, k) in need)
        {
            // Only Raw requests are checked here; the packed kinds are produced by GpuPack.Build
            // from the value and its layout.
            var cv = plan.Values[v];
            if (k == ConstKind.Raw && cv.Layout is { } l && !Layout.IsIdentity(l))
                throw new NotSupportedException($"Vulkan: const '{cv.Name}' with non-identity layout");
        }

        // One entry per request in need order: the float data, the kind's id and the logical
        // shape, which together describe what the store must hold.
        var missing = need.Select(x => (plan.Values[x.V].Floats!, x.K.Id, plan.Values[x.V].Shape)).ToArray();
        // The store comes from VkConstStore.Acquire for this device, key and precision; this model
        // then holds one reference to it until Release.
        _store = VkConstStore.Acquire(dev, constKey, f16);
        // Place returns one (buffer, offset) per entry of missing in the same order; the callback
        // gets the indices that still need uploading and packs only those requests.
        var placed = _store.Place(missing,
            miss => GpuPack.Build(plan, miss.Select(i => need[i]).ToList(), f16));
        // Index i of placed corresponds to need[i], which is what lets Bind look up offsets by
        // (value, kind).
        for (int i = 0; i < need.Count; i++)
            _constOff[need[i]] = placed[i];
        Consts = _store.Primary;
        Dummy = _store.Dummy;
        ConstBytes = _store.Bytes;           // total resident parameter bytes (whole store)

        // Scratch starts past the arena bytes, 256-aligned.
        _scratchOff = (((ulong)plan.ArenaFloats * (ulong)Es) + 255) & ~255UL;

        // Emit appends to one shared list so that NodeRanges can record where each node's
        // dispatches start.
        var disp = new List<VkDispatch>();
        NodeRanges = new (int, int)[plan.Nodes.Length];
        for (int ni = 0; ni < plan.Nodes.Length; ni++)
        {
            int start = disp.Count;
            Emit(plan.Nodes[ni], disp);
            // Example: if node 0 emits two dispatches and node 1 emits one, the ranges are (0,2)
            // and (2,1); a node can record a count of zero, for example a Concat whose inputs are
            // all empty.
            NodeRanges[ni] = (start, disp.Count - start);
        }
        Dispatches = disp.ToArray();
    }

    /// <summary>
    /// Emit has finished only once the constructor returns, so read this afterwards. Example: 1000
    /// arena floats in fp16 give 2000 bytes and a scratch start of 2048; a 512-byte scratch and a
    /// 3000-byte tail yield max(2560, 3072) = 3072.
    /// </summary>
    internal ulong ArenaBytes =>
        Math.Max(_scratchOff + _scratchBytes,
                 // Trailing tail space extends the arena, 256-aligned.
                 (_tailBytes + 255) & ~255UL);
    // Cooperative-matrix conv path applicability (f16, devices without conv_dot).
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool UseCoopConv(VkDevice dev, bool f16, ExecPlan plan, ExecNode n, ConvP cp)
    {
        // The coop route is only considered on fp16 cooperative-matrix devices that lack conv_dot,
        // for ungrouped, unpooled, undilated convs, and never when M8Direct is true, because the
        // M8 routes take precedence.
        if (!dev.CoopMat16 || dev.ConvDot || !f16 || cp.Group != 1 || cp.Pool != null
            || cp.Dilations.Any(d => d != 1) || M8Direct(dev, f16, plan)) return false;
        if (cp.Act is not (ActivationKind.None or ActivationKind.Relu
            or ActivationKind.Gelu or ActivationKind.HardSwish or ActivationKind.Swish)) return false;
        // Reflect padding is handled in-kernel; only a nonzero constant pad is rejected.
        if (cp.PadMode == PadMode.Constant && cp.PadValue != 0f) return false;
        // od is the physical NHWC output shape, so od[3] is output channels and oHW counts output
        // rows across all images.
        var od = plan.Values[n.Out[0]].PhysShape;
        long oHW = (long)od[0] * od[1] * od[2];
        // VK_CM1X1=0 keeps 1x1 convs off the coop route.
        if (cp.Kernel[0] == 1 && cp.Kernel[1] == 1
            && Env.Flag("VK_CM1X1") == "0") return false;
        // Channels must fill 8-wide tiles and the 128-row tile count must fit one dispatch
        // dimension; a 1x256x256 output gives 65536 rows, i.e. 512 groups.
        return od[3] % 8 == 0 && (oHW + 127) / 128 <= 65535;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool UseCoopGemm(VkDevice dev, bool f16, ExecPlan plan, ExecNode n, GemmP gp)
    {
        // Same device gating as the coop conv path: fp16 cooperative-matrix devices without
        // conv_dot.
        if (!dev.CoopMat16 || dev.ConvDot || !f16) return false;
        // B must be a 2-D constant because the coop route repacks it at compile time.
        var bv = plan.Values[n.In[1]];
        if (bv.Floats == null || bv.Shape.Length != 2) return false;
        if (M8Direct(dev, f16, plan)) return false;
        // Only a weight with a single consumer may be repacked as GemmNK.
        if (plan.Nodes.Count(m => m.In.Contains(n.In[1])) != 1) return false;
        if (gp.Act == ActivationKind.Sigmoid) return false; // coop has no sigmoid epilogue
        var xv = plan.Values[n.In[0]]; var yv = plan.Values[n.Out[0]];
        // K is the innermost logical dim of A and N the innermost of the output; the physical
        // check below makes the K rows contiguous.
        int K = xv.Shape[^1], N = yv.Shape[^1];
        var xd = xv.PhysShape;
        if (xd[^1] != K) return false; // M = prod of lead dims must gather as rows
        // M counts every leading row of A, so a [2,64,32] input gives M = 128 with K = 32.
        long M = xv.ElementCount / K;
        // All three must fit the coop tiles: K and N in multiples of 8 and at most 65535 groups of
        // 128 rows; K = 32, N = 64, M = 128 qualifies with one row group.
        return K % 8 == 0 && N % 8 == 0 && (M + 127) / 128 <= 65535;
    }
    // The conv path picker; every graph site queries this so the per-op emit route and the
    // compile-time weight pack can never disagree about the layout.
    internal enum M8Route { None, Dot, Cm8, KDot, Im2col }
    /// <summary>
    /// Read once when the type is initialised; later changes to the variable have no effect in this
    /// process.
    /// </summary>
    private static readonly string? s_m8Routes = System.Environment.GetEnvironmentVariable("GCDRNET_VK_M8");

    // Debug override: GCDRNET_VK_M8 lists the allowed routes; any other route falls back to None.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static M8Route Allowed(M8Route r)
        => r != M8Route.None && s_m8Routes is not null && !s_m8Routes.Split(',').Contains(r.ToString().ToLowerInvariant()) ? M8Route.None : r;

    /// <summary>
    /// Passes the core route through Allowed: when GCDRNET_VK_M8 is set, any route whose lowercase
    /// name is not in its comma list becomes None. For example "dot,cm8" turns KDot and Im2col into
    /// None; no trimming is applied, so " cm8" would not match.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static M8Route RouteM8Conv(VkDevice dev, bool f16, ExecPlan plan, ExecNode n, ConvP cp)
        => Allowed(RouteM8ConvCore(dev, f16, plan, n, cp));

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static M8Route RouteM8ConvCore(VkDevice dev, bool f16, ExecPlan plan, ExecNode n, ConvP cp)
    {
        // On devices without direct support, Dot is tried first, so a small 1x1 conv never reaches
        // the k-dot test.
        bool nc = NcDirect(dev, f16, plan);
        if (!(M8Direct(dev, f16, plan) || nc))
        {
            if (SmallDotConv(dev, f16, plan, n, cp)) return M8Route.Dot;
            return WideDotConv(dev, f16, plan, n, cp) ? M8Route.KDot : M8Route.None;
        }
        // The direct routes assume a plain ungrouped, unpooled, undilated conv with zero constant
        // padding and an activation the fused epilogue supports.
        if (cp.Group != 1 || cp.Pool != null || cp.Dilations.Any(d => d != 1)
            || cp.PadMode != PadMode.Constant || cp.PadValue != 0f) return M8Route.None;
        if (cp.Act is not (ActivationKind.None or ActivationKind.Relu
            or ActivationKind.Gelu or ActivationKind.HardSwish or ActivationKind.Swish)) return M8Route.None;
        var xv = plan.Values[n.In[0]];
        // K is logical input channels (Shape[1] in NCHW order) and N is output channels from the
        // weight's first dim.
        if (xv.Shape.Length != 4) return M8Route.None;
        int K = xv.Shape[1];
        int N = plan.Values[n.In[1]].Shape[0];
        // Pointwise case: 1x1 kernel, unit strides and no padding, so the conv is a plain GEMM
        // over pixels.
        if (cp.Kernel[0] == 1 && cp.Kernel[1] == 1
            && cp.Strides.All(s => s == 1) && cp.Pads.All(q => q == 0))
        {
            // HW holds the output's full element count, channels included.
            long HW = plan.Values[n.Out[0]].ElementCount;
            // Example on an NC device: K = 128, N = 64 and a 1x64x64x64 output has 262144
            // elements, above the limit, and K > 96, so Dot is skipped; K % 16 == 0 then picks Cm8
            // below.
            if (K % 4 == 0 && N % 4 == 0 && K <= 128 && (!nc || HW <= NcDotLimit || K <= 96)) return M8Route.Dot;
            if (K % 16 == 0) return M8Route.Cm8;
            // NC widening only: CM-ineligible but vec4-eligible 1x1s.
            return nc && K % 4 == 0 && N % 4 == 0 ? M8Route.Dot : M8Route.None;
        }
        // kdot for small windows, im2col otherwise. C%4 guards both routes:
        // kdot issues dot4 straight into K-groups of four channels.
        if (K % 4 != 0) return M8Route.None;
        // kt is the reduction length per output pixel: taps times input channels, e.g. 3x3 with K
        // = 64 gives 576.
        int kt = cp.Kernel[0] * cp.Kernel[1] * K;
        // Small reductions (at most 1024) with vec4-aligned N take the k-dot route; 576 qualifies.
        if (N % 4 == 0 && kt <= 1024) return M8Route.KDot;
        // Rows are padded up to a multiple of 512 before sizing the im2col matrix; 1000 output
        // pixels become 1024.
        long Mpad = (plan.Values[n.Out[0]].ElementCount / N + 511) / 512 * 512;
        // The fp16 im2col matrix (padded rows times padded kt times 2 bytes) must fit one storage
        // binding, otherwise no M8 route applies and Emit falls through to the later conv paths.
        return (ulong)(Mpad * GpuPack.Pad16(kt) * 2) <= dev.MaxStorageRange
            ? M8Route.Im2col : M8Route.None;
    }

    /// <summary>
    /// Same Allowed filter as the conv route, so GCDRNET_VK_M8 restricts GEMM routes in the same
    /// way.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static M8Route RouteM8Gemm(VkDevice dev, bool f16, ExecPlan plan, ExecNode n, GemmP gp)
        => Allowed(RouteM8GemmCore(dev, f16, plan, n, gp));

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static M8Route RouteM8GemmCore(VkDevice dev, bool f16, ExecPlan plan, ExecNode n, GemmP gp)
    {
        // mode marks M8Direct devices, which skip the size cap on Dot below; nc marks NcDirect
        // devices.
        bool mode = M8Direct(dev, f16, plan), nc = NcDirect(dev, f16, plan);
        // Only fp16 with untransposed B is routed; everything else falls back to the coop or
        // baseline GEMM.
        if (!f16 || gp.TransB) return M8Route.None;
        var av = plan.Values[n.In[0]]; var bv = plan.Values[n.In[1]];
        // B must be a 2-D constant and A must live in the arena, because the tile kernels may read
        // A through BindPadded.
        if (bv.Floats == null || bv.Shape.Length != 2 || av.Buf < 0) return M8Route.None;
        if (gp.Act == ActivationKind.Sigmoid) return M8Route.None; // none of the tiles apply it
        var xd = av.Shape; int K = xd[^1], N = bv.Shape[1];
        var ad = av.PhysShape;
        if (ad[^1] != K) return M8Route.None;
        // M here holds rows times N, i.e. the output element count, which is what the Dot caps
        // compare against.
        long M = av.ElementCount / K * N;
        // Dot needs vec4-aligned K and N with K at most 128; on M8Direct devices it is taken
        // regardless of size, elsewhere only below the NC cap or SmallDotLimit.
        if (K % 4 == 0 && N % 4 == 0 && K <= 128 && (mode || M <= (nc ? NcDotLimit : SmallDotLimit(dev, plan))))
            return M8Route.Dot;
        // Cm8 is only for direct devices and needs K in multiples of 16; a K of 24 therefore gets
        // None.
        return !(mode || nc) || K % 16 != 0 ? M8Route.None : M8Route.Cm8;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool NcDirect(VkDevice dev, bool f16, ExecPlan plan)
        => f16 && dev.NcDirect;
    /// <summary>
    /// Returns 0 when VK_SMALLDOT is "0" or staged coop conv is requested, so any non-empty output
    /// exceeds the cap. Otherwise it is 65536 on devices without full cooperative matrices or with
    /// CoopLite, and 262144 on full coop devices.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static long SmallDotLimit(VkDevice dev, ExecPlan plan)
        => Env.Flag("VK_SMALLDOT") != "0" && plan.Options?.StagedCoopConv != true
           ? (!dev.CoopMat16 || dev.CoopLite ? NcDotLimit : 262144)
           : 0;
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool SmallDotConv(VkDevice dev, bool f16, ExecPlan plan, ExecNode n, ConvP cp)
    {
        // Only pointwise fp16 convs qualify: ungrouped, unpooled, undilated, 1x1 with unit strides
        // and no padding.
        if (!f16 || cp.Group != 1 || cp.Pool != null || cp.Dilations.Any(d => d != 1)
            || cp.Kernel[0] != 1 || cp.Kernel[1] != 1 || cp.Strides.Any(s => s != 1)
            || cp.Pads.Any(q => q != 0)) return false;
        if (cp.Act is not (ActivationKind.None or ActivationKind.Relu
            or ActivationKind.Gelu or ActivationKind.HardSwish or ActivationKind.Swish)) return false;
        var xv = plan.Values[n.In[0]];
        if (xv.Shape.Length != 4) return false;
        int C = xv.Shape[1];
        int N = plan.Values[n.In[1]].Shape[0];
        long M = plan.Values[n.Out[0]].ElementCount / N;
        // conv_dot devices drop the size cap unless small-dot is disabled or staged coop is
        // requested; vec4-aligned channel counts suffice.
        if (dev.ConvDot && plan.Options?.StagedCoopConv != true && Env.Flag("VK_SMALLDOT") != "0")
            return C % 4 == 0 && N % 4 == 0;
        // Elsewhere the input channels must be at most 128 and output elements (M*N) must fit
        // SmallDotLimit, e.g. 64x64 pixels with N = 16 gives 65536.
        return C % 4 == 0 && N % 4 == 0 && C <= 128 && M * N <= SmallDotLimit(dev, plan);
    }
    // Wide eligible convs on dot-product devices take the k-dot route; 3x3 convs with batch 1
    // only do so with a hardswish/swish epilogue.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool WideDotConv(VkDevice dev, bool f16, ExecPlan plan, ExecNode n, ConvP cp)
    {
        // Only conv_dot fp16 devices with small-dot enabled and staged coop off use k-dot for
        // windowed convs.
        if (!dev.ConvDot || !f16 || plan.Options?.StagedCoopConv == true || Env.Flag("VK_SMALLDOT") == "0") return false;
        if (cp.Group != 1 || cp.Pool != null || cp.Dilations.Any(d => d != 1)) return false;
        if (cp.PadMode != PadMode.Constant || cp.PadValue != 0f) return false;
        if (cp.Act is not (ActivationKind.None or ActivationKind.Relu
            or ActivationKind.Gelu or ActivationKind.HardSwish or ActivationKind.Swish)) return false;
        var xv = plan.Values[n.In[0]];
        if (xv.Shape.Length != 4) return false;
        int C = xv.Shape[1];
        int N = plan.Values[n.In[1]].Shape[0];
        // oW is read from the output's Shape[0].
        int oW = plan.Values[n.Out[0]].Shape[0];
        if (C % 4 != 0 || N % 4 != 0) return false;
        // k3same marks 3x3 kernels with equal strides of 1 or 2.
        bool k3same = cp.Kernel[0] == 3 && cp.Kernel[1] == 3
                      && cp.Strides[0] == cp.Strides[1] && cp.Strides[0] is 1 or 2;
        // Non-3x3 convs always pass; a k3same conv passes only when the output's Shape[0] is not 1
        // or the activation is HardSwish or Swish.
        return !k3same || oW != 1
            || cp.Act is ActivationKind.HardSwish or ActivationKind.Swish;
    }

    /// <summary>
    /// The direct M8 routes need fp16, a CoopM8 device and staged coop off; VK_SG16STAGED = "1"
    /// also switches them off.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool M8Direct(VkDevice dev, bool f16, ExecPlan plan)
        => f16 && dev.CoopM8 && plan.Options?.StagedCoopConv != true && Env.Flag("VK_SG16STAGED") != "1";

    /// <summary>
    /// Each tile covers 16384 outputs: N above 64 uses 128x128, N in 33..64 uses 256x64, and N up
    /// to 32 uses 512x32. GemmTile uses this on devices without NcDirect; on NC devices it picks
    /// the 64x64 gemm_nc core, with gemm_nc_s for None, Relu and HardSwish.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static (string Name, uint Bm, uint Bn) Cm8Tile(uint nn)
    {
        // Narrow N takes taller tiles; wider N stays on the 128x128 tile.
        if (nn > 32) return nn > 64
            ? ("gemm_cm8", 128u, 128u)
            : ("gemm_cm8_n64", 256u, 64u);
        return ("gemm_cm8_n32", 512, 32);
    }

    // One tile routing for every GemmM8 site. NC owns the 64x64 core (fused vs clamped
    // epilogue); other devices use the cm8 tiles.
    private (string Name, uint Bm, uint Bn) GemmTile(uint nn, ActivationKind act)
        => _dev.NcDirect
            ? (act is ActivationKind.None or ActivationKind.Relu or ActivationKind.HardSwish
                ? "gemm_nc_s" : "gemm_nc", 64, 64)
            : Cm8Tile(nn);

    /// <summary>
    /// The tile GEMMs read rows up to the padded row count, past a value's own storage. The binding
    /// is widened to cover them and _tailBytes records the farthest end so ArenaBytes includes it.
    /// Example: a value at offset 4096 with 1000 bytes read as 2048 moves the tail to at least
    /// 6144.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private VkBind BindPadded(int valueId, ulong bytes)
    {
        var b = Bind(valueId);
        if (b.Slot == VkSlot.Arena && bytes > b.Size)
        {
            _tailBytes = Math.Max(_tailBytes, b.Offset + bytes);
            return new VkBind(VkSlot.Arena, b.Offset, bytes);
        }
        return b;
    }
    /// <summary>
    /// Every caller gets the same offset past the arena, so scratch contents do not survive once a
    /// later dispatch writes scratch again.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public VkBind Scratch(ulong bytes)
    {                               // shared scratch region; sized to the largest request
        _scratchBytes = Math.Max(_scratchBytes, bytes);
        return new VkBind(VkSlot.Arena, _scratchOff, bytes);
    }
    /// <summary>
    /// Resolves a value to a binding: planned arena buffers first, then packed constants, otherwise
    /// an error.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public VkBind Bind(int valueId, ConstKind? kind = null)
    {
        // Callers that pass no kind get the Raw pack, which matches the default the constructor
        // uses for ordinary inputs.
        kind ??= ConstKind.Raw;
        var cv = _plan.Values[valueId];
        // Arena offsets are stored in elements and scaled by Es; the size is at least one element,
        // so a zero-element value still gets a non-empty range.
        if (cv.Buf >= 0)
            return new VkBind(VkSlot.Arena, (ulong)_plan.BufOffset[cv.Buf] * (ulong)Es,
                              (ulong)Math.Max(cv.ElementCount, 1) * (ulong)Es);
        // Constants use 2 bytes per element only in fp16 mode for kinds that are not Fp32; a
        // kind's Elems function overrides the element count when its pack has a different length.
        if (_constOff.TryGetValue((valueId, kind), out var d))
        {
            ulong bytes = (ulong)(F16 && !kind.Fp32 ? 2 : 4);
            long elems = kind.Elems?.Invoke(cv) ?? Math.Max(cv.ElementCount, 1L);
            return new VkBind(d.Buf, d.Off, (ulong)elems * bytes);
        }
        // Distinguishes a constant that was never packed under this kind from a value with no GPU
        // storage at all.
        if (cv.Floats != null)
            throw new InvalidOperationException($"const value '{cv.Name}' not packed as {kind}");
        throw new InvalidOperationException($"value '{cv.Name}' has no GPU storage (ints must be folded)");
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static byte[] PcOf(params uint[] ints)
    {
        var b = new byte[ints.Length * 4];
        Buffer.BlockCopy(ints, 0, b, 0, b.Length);
        return b;
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static byte[] PcOfF(uint[] ints, params float[] floats)
    {
        var b = new byte[(ints.Length + floats.Length) * 4];
        Buffer.BlockCopy(ints, 0, b, 0, ints.Length * 4);
        Buffer.BlockCopy(floats, 0, b, ints.Length * 4, floats.Length * 4);
        return b;
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static uint[] U(params int[] v)
    {
        var r = new uint[v.Length];
        for (int i = 0; i < v.Length; i++) r[i] = (uint)v[i];
        return r;
    }
    /// <summary>
    /// Workgroup count for 256-thread groups, rounding up: G(1000) = 4 and G(0) = 0.
    /// </summary>
    public static uint G(uint n) => (n + 255) / 256;
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static byte[] PcOf3(uint[] ints, float f, uint[] tail)
    {
        var b = new byte[(ints.Length + 1 + tail.Length) * 4];
        Buffer.BlockCopy(ints, 0, b, 0, ints.Length * 4);
        BitConverter.GetBytes(f).CopyTo(b, ints.Length * 4);
        Buffer.BlockCopy(tail, 0, b, (ints.Length + 1) * 4, tail.Length * 4);
        return b;
    }

    // Logical-axis stride in the value's own physical buffer. Valid only when the logical axis maps
    // to a contiguous physical run.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static long LogicalStride(CValue v, int axis)
    {
        // L[d] is the logical axis stored at physical position d; a missing layout means identity.
        var L = v.Layout ?? Layout.Identity(v.Shape.Length);
        var ps = v.PhysShape;
        long s = 1;
        // Multiplies physical dims from the innermost outward until it reaches the one holding
        // axis. With layout [0,2,3,1] over physical [1,4,4,8], axis 1 gives 1 and axis 2 gives 4*8
        // = 32; an axis not present returns the product of all dims.
        for (int d = ps.Length - 1; d >= 0 && L[d] != axis; d--) s *= ps[d];
        return s; // product of all physical dims inside the run for `axis`
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void RequireSingle(int valueId)
    {
        // Only 4-D values with a leading physical dim other than 1 are rejected; other ranks pass.
        var d = _plan.Values[valueId].PhysShape;
        if (d is { Length: 4 } && d[0] != 1)
            throw new NotSupportedException(
                $"Vulkan: '{_plan.Values[valueId].Name}' batch {d[0]} on a single-image shader");
    }

    // Index-aligned physical strides for elementwise broadcast, in the OUTPUT's padded-4 frame
    // ([1,C,1,1] per-channel bias against an NHWC output hits the size-1-axis convention).
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static int[] PhysBroadcastStrides(CValue a, CValue o)
    {
        // pad right-aligns a lower-rank operand against the output, broadcast style.
        int rank = o.Shape.Length, pad = rank - a.Shape.Length;
        if (rank > 4)
            throw new NotSupportedException("Vulkan elementwise: rank > 4");
        var ol = o.Layout ?? Layout.Identity(rank);
        var al = a.Layout ?? Layout.Identity(a.Shape.Length);
        var aPs = a.PhysShape;   // a.Layout's frame, not o.Layout's
        var aPhysStride = new int[aPs.Length];
        { int s = 1; for (int d = aPs.Length - 1; d >= 0; d--) { aPhysStride[d] = s; s *= aPs[d]; } }
        var by = new int[4];
        for (int k = 0; k < rank; k++)
        {
            // oa is the operand's logical axis at output physical position k; a missing or size-1
            // axis gets stride 0, otherwise the stride of that axis in the operand's own physical
            // frame. Example: bias [1,C,1,1] against an NHWC output gives [0,0,0,1].
            int oa = ol[k] - pad;
            by[4 - rank + k] = oa < 0 || a.Shape[oa] == 1 ? 0 : aPhysStride[Array.IndexOf(al, oa)];
        }
        return by;
    }
    private string Sh(string name) => F16 ? name + "_h" : name;

    // Epilogue activation code shared by the fused dot/cm8/nc/coop kernels.
    private static uint EpiCode(ActivationKind a) => a switch
    {
        ActivationKind.Relu => 1u,
        ActivationKind.Gelu => 2u,
        ActivationKind.HardSwish => 3u,
        ActivationKind.Swish => 4u,
        _ => 0u,
    };

    // The coop kernels leave Swish to the separate unary pass.
    private static uint CmCode(ActivationKind a) => a == ActivationKind.Swish ? 0u : EpiCode(a);

    /// <summary>
    /// A plan option, when set, overrides the device's default for the four-lane elementwise shader
    /// variants.
    /// </summary>
    private bool Vec4 => _plan.Options?.Vec4Eltwise ?? _dev.Vec4Eltwise;

    /// <summary>
    /// Appends the dispatches for one node: the switch emits the op's kernels, then a trailing pass
    /// applies any activation the kernel left unapplied. Local helpers at the end read the node's
    /// shapes and choose pipelines.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void Emit(ExecNode n, List<VkDispatch> output)
    {
        // Short alias for the plan values, used by every case.
        var V = _plan.Values;
        // Set when the emitted kernel already applied the node's activation epilogue.
        bool epilogueConsumed = false;

        // Unknown ops throw, so a plan containing an unsupported op fails during construction
        // rather than at run time.
        switch (n.Op)
        {
            case ExecOp.Copy:
                // Copy reuses the unary shader with selector 4.
                output.Add(Disp("unary", [Bind(n.In[0]), Bind(n.Out[0])], PcOf((uint)OutCount(), 4), G((uint)OutCount())));
                break;
            case ExecOp.Relu:
            case ExecOp.Sigmoid:
            case ExecOp.Erf:
            case ExecOp.Gelu:
            {
                // Selector codes in the shared unary shader: Relu 0, Sigmoid 1, Erf 2, Gelu 3;
                // Copy uses 4, HardSwish 5 and Swish 6 elsewhere.
                uint acc = n.Op == ExecOp.Relu ? 0u : n.Op == ExecOp.Sigmoid ? 1u : n.Op == ExecOp.Erf ? 2u : 3u;
                output.Add(Disp("unary", [Bind(n.In[0]), Bind(n.Out[0])], PcOf((uint)OutCount(), acc), G((uint)OutCount())));
                break;
            }
            case ExecOp.Elementwise:
            {
                var p = (EwP)n.P;
                var a = V[n.In[0]]; var b = V[n.In[1]]; var o = V[n.Out[0]];
                // Output strides in the padded-4 physical frame, used both for the plain-case test
                // and as the strided kernel's index math.
                var ost = Strides(Pad4(OutPhys()));
                var by = PhysBroadcastStrides(a, o);  // per output axis; 0 = broadcast
                var bb = PhysBroadcastStrides(b, o);
                // Fused activation code for ew2: Relu 1, Sigmoid 2, else 0.
                uint relu = p.Act == ActivationKind.Relu ? 1u : p.Act == ActivationKind.Sigmoid ? 2u : 0u;
                // Tensor ⊗ scalar-constant → unary2 affine (scale, offset) on a same-shape tensor.
                int scAffine = -1; float scale = 0f, offset = 0f;
                // Tries folding a one-element constant into a scale and offset, only when no
                // activation is fused; s = 0 means the constant is input 1, s = 1 means it is
                // input 0.
                for (int s = 0; s < 2 && scAffine < 0 && p.Act == ActivationKind.None; s++)
                {
                    // The constant is taken from the other input, so In[s] is the tensor side.
                    var flt = V[n.In[1 - s]].Floats; // scalar-ness is a static value property
                    if (flt is not { Length: 1 }) continue;
                    // The tensor side must be arena-resident, as large as the output and laid out
                    // like it, so the affine form can be applied element by element.
                    float sc = flt[0];
                    // Same-shape tensor only.
                    if (V[n.In[s]].Buf < 0 || V[n.In[s]].ElementCount != OutCount()
                        || !PhysBroadcastStrides(V[n.In[s]], o).SequenceEqual(ost)) continue;
                    // c / x would need a per-element reciprocal.
                    bool ok = !(p.Op == EwOp.Div && s == 1);
                    (scale, offset) = p.Op switch
                    {
                        EwOp.Sub when s == 0 => (1f, -sc), // x - c = x + (-c), exact
                        EwOp.Sub => (-1f, sc),             // c - x = (-x) + c, exact
                        EwOp.Div when s == 0 => (1f / sc, 0f),
                        EwOp.Add => (1f, sc),              // x + c = x*1 + c, exact
                        EwOp.Mul => (sc, 0f),
                        _ => (0f, 0f),
                    };
                    // Example: x * 0.5 gives scale 0.5 and offset 0; 3 - x gives (-1, 3); c / x is
                    // refused and the loop moves on.
                    if (ok) scAffine = s;
                }
                // A folded op becomes unary2 mode 3 over a 2-D grid, reading only the tensor
                // operand.
                if (scAffine >= 0)
                {
                    var (agx2, agy2) = G2((uint)OutCount());
                    output.Add(Disp("unary2", [Bind(n.In[scAffine]), Bind(n.Out[0])],
                        PcOfF([(uint)OutCount(), 3], scale, offset), agx2, agy2));
                    break;
                }
                // Aligned same-layout operands take the four-lane body; everything else the strided one.
                bool plain = OutCount() % 4 == 0 && ost.SequenceEqual(by) && ost.SequenceEqual(bb);
                // The four-lane ew2v body needs a count divisible by 4 and both operands sharing
                // the output's strides; any broadcast falls to ew2, which receives three output
                // strides and four strides per operand.
                output.Add(plain
                    ? Disp("ew2v", [Bind(n.In[0]), Bind(n.In[1]), Bind(n.Out[0])],
                        PcOf((uint)(OutCount() / 4), (uint)p.Op, relu), G((uint)(OutCount() / 4)))
                    : Disp("ew2", [Bind(n.In[0]), Bind(n.In[1]), Bind(n.Out[0])],
                        PcOf(U(OutCount(), ost[0], ost[1], ost[2], by[0], by[1], by[2], by[3], bb[0], bb[1], bb[2], bb[3], (int)p.Op, (int)relu)),
                        G((uint)OutCount())));
                break;
            }
            case ExecOp.Conv:
            {
                // The conv cases read geometry through InDims and OutDims, so both tensors must be
                // NHWC.
                var cp = (ConvP)n.P;
                // NHWC-native conv: Shape[] stays logical NCHW, PhysShape is [N,H,W,C]; the dims helper maps back.
                RequireNhwc(n.In[0]);
                RequireNhwc(n.Out[0]);
                // Fused pooling is checked before every other conv route, so a pooled conv never
                // reaches the M8, coop or baseline kernels.
                if (cp.Pool is not null)
                {   // Conv→MaxPool fused epilogue: one pass instead of a conv and a pool.
                    // cd and ay are the input and output dims in [N,H,W,C] order; wd is the
                    // logical weight shape.
                    var cd = InDims(0);
                    var ay = OutDims();
                    var wd = V[n.In[1]].Shape;
                    var pp = cp.Pool;
                    // Fused conv-pool needs batch 1, a small conv, no residual and an input
                    // exactly twice the output's height and width.
                    if (cd[0] != 1)
                        throw new NotSupportedException("Vulkan convpool: batch > 1");
                    if (!GraphCompiler.GpuSmallConv(cp, wd, cd[3]) || cp.AddValue >= 0
                        || cd[1] != ay[1] * 2 || cd[2] != ay[2] * 2)
                        throw new NotSupportedException("Vulkan convpool: unsupported conv");
                    // Bit 1 selects reflect padding.
                    uint ccp = (cp.BiasValue >= 0 ? 1u : 0u) | (cp.PadMode is PadMode.Reflect ? 2u : 0u)
                        | (cp.Act == ActivationKind.Relu ? 4u : 0u) | (pp.FuseRelu ? 8u : 0u);
                    // Devices with ConvPoolK3 take the 3x3 specialisation; fp16 conv_dot devices
                    // with out channels divisible by 8 take convpool_pi; others the generic
                    // kernel.
                    string cs = _dev.ConvPoolK3 && cp.Kernel[0] == 3 && cp.Kernel[1] == 3 ? "convpool_k3"
                              : _dev.ConvDot && F16 && wd[0] % 8 == 0 ? "convpool_pi" : "convpool";
                    // Flag bits: 1 bias, 2 reflect, 4 conv Relu, 8 pool Relu. The grid counts one
                    // invocation per pixel per 8 channels: 32x32 outputs with 64 channels give
                    // 8192, i.e. 32 groups.
                    output.Add(Disp(cs,
                        [Bind(n.In[0]), Bind(n.In[1], ConstKind.ConvW), BindOpt(cp.BiasValue, ConstKind.F32), Bind(n.Out[0])],
                        PcOfF(U(cd[3], cd[1], cd[2], wd[0], ay[1], ay[2], cp.Kernel[0], cp.Kernel[1], cp.Pads[0], cp.Pads[1], (int)ccp),
                              cp.PadMode == PadMode.Constant ? cp.PadValue : 0f),
                        G((uint)(ay[1] * ay[2] * (wd[0] / 8))), name: "convpool"));
                    break;
                }
                // A residual addend is read with the output's indexing, so it must be NHWC too.
                if (cp.AddValue >= 0)
                    RequireNhwc(cp.AddValue);
                // xv is the weight value; xd holds its logical shape.
                var xv = V[n.In[1]]; // weights [Cout, C/g, kh, kw]
                var ax = InDims(0); var xd = xv.Shape; var ad = OutDims();
                // H, W and C come from the NHWC input; Nb is output channels from the weight; N is
                // the batch from the output.
                uint H = (uint)ax[1], W = (uint)ax[2], C = (uint)ax[3], Nb = (uint)xd[0];
                uint oh = (uint)ad[1], ow = (uint)ad[2], N = (uint)ad[0];
                // These three rejections apply to every non-fused conv route below, even those
                // with their own checks.
                if (cp.PadMode == PadMode.Constant && cp.PadValue != 0f)
                    throw new NotSupportedException("Vulkan conv: nonzero constant pad");
                if (cp.Dilations.Any(d => d != 1))
                    throw new NotSupportedException("Vulkan conv: dilation");
                if (cp.Act == ActivationKind.Sigmoid)
                    throw new NotSupportedException("Vulkan conv: sigmoid epilogue");
                // Baseline flag bits: 1 bias, 2 reflect, 4 Relu, 8 residual, 16 Gelu, 32
                // HardSwish; Swish has no bit and is applied by the trailing unary pass.
                uint conv_acc = (cp.BiasValue >= 0 ? 1u : 0u) | (cp.PadMode == PadMode.Reflect ? 2u : 0u)
                    | (cp.Act == ActivationKind.Relu ? 4u : 0u) | (cp.AddValue >= 0 ? 8u : 0u)
                    | (cp.Act == ActivationKind.Gelu ? 16u : 0u)
                    | (cp.Act == ActivationKind.HardSwish ? 32u : 0u);  // Swish runs the separate unary pass
                // Any activation outside the five the kernels handle is rejected here.
                if (cp.Act is not (ActivationKind.None or ActivationKind.Relu
                    or ActivationKind.Gelu or ActivationKind.HardSwish or ActivationKind.Swish))
                    throw new NotSupportedException($"Vulkan conv: {cp.Act} epilogue");
                // Only depthwise grouping is supported: groups, input channels and output channels
                // must all be equal.
                if (cp.Group > 1)
                {
                    if (cp.Group != C || Nb != C) throw new NotSupportedException("grouped non-depthwise conv");
                    if (cp.AddValue >= 0) throw new NotSupportedException("depthwise conv + residual");
                    // The four-lane variant divides the thread count by 4, so C must be a multiple
                    // of 4.
                    bool v4 = Vec4 && C % 4 == 0;
                    // The residual bit is masked off because residual depthwise is rejected just
                    // above.
                    output.Add(Disp(v4 ? "depthwise4" : "depthwise", [Bind(n.In[0]), Bind(n.In[1], ConstKind.DwW), BindOpt(cp.BiasValue, ConstKind.F32), Bind(n.Out[0])],
                               PcOf3(U((int)C, (int)H, (int)W, (int)oh, (int)ow, cp.Kernel[0], cp.Kernel[1], cp.Strides[0], cp.Strides[1], cp.Pads[0], cp.Pads[1], (int)conv_acc & ~8), cp.PadValue, [N]),
                               G(N * C * oh * ow / (uint)(v4 ? 4 : 1)), name: "depthwise"));
                }
                else if (RouteM8Conv(_dev, F16, _plan, n, cp) is var m8r and not M8Route.None)
                {
                    // The M8 kernels apply every supported activation through EpiCode, Swish
                    // included, so no trailing unary pass is added.
                    epilogueConsumed = true;
                    // MO counts output rows across all images, MW rows of one image; k-dot
                    // dispatches per image.
                    var MO = N * oh * ow; var MW = oh * ow;
                    // Epilogue word: bit 1 bias, bit 2 residual, activation code shifted into bits
                    // 4 and up.
                    uint epi = (cp.BiasValue >= 0 ? 1u : 0u) | (cp.AddValue >= 0 ? 2u : 0u) | EpiCode(cp.Act) << 4;
                    if (m8r == M8Route.Dot)
                    {   // 1x1 'same' s1 fp16 conv in dot-product form
                        // One invocation per group of four rows and four output channels: MO =
                        // 4096 with Nb = 64 gives 1024 * 16 = 16384 invocations.
                        var (pgx, pgy) = G2((MO + 3) / 4 * (Nb / 4));
                        output.Add(Disp("pw_dot",
                            [Bind(n.In[0]), Bind(n.In[1], ConstKind.ConvW), BindOpt(cp.BiasValue, ConstKind.F32), BindOpt(cp.AddValue), Bind(n.Out[0])],
                            PcOf(MO, Nb, C, epi), pgx, pgy, name: "pw_dot"));
                    }
                    else if (m8r == M8Route.KDot)
                    {   // windowed conv, fp16 mode, dot-product route
                        // Same four-by-four counting over one image, with the batch carried as the
                        // z dimension of the grid.
                        var (kgx, kgy) = G2((MW + 3) / 4 * (Nb / 4));
                        output.Add(Disp("conv_kdot",
                            [Bind(n.In[0]), Bind(n.In[1], ConstKind.ConvW), BindOpt(cp.BiasValue, ConstKind.F32), BindOpt(cp.AddValue), Bind(n.Out[0])],
                            PcOf(MW, Nb, ow, W, H, C / 4, (uint)(cp.Kernel[0] * cp.Kernel[1]),
                                 (uint)cp.Kernel[1], (uint)cp.Strides[0], (uint)cp.Strides[1],
                                 (uint)cp.Pads[0], (uint)cp.Pads[1], epi),
                            kgx, kgy, N, "conv_kdot"));
                    }
                    else
                    {
                        // Rows are padded to a whole number of tiles: MO = 1000 with bm = 128
                        // gives 1024 rows, i.e. 8 row groups.
                        var (st, bm, bn) = GemmTile(Nb, cp.Act);
                        uint Mpad = (MO + bm - 1) / bm * bm;
                        uint tapK3;
                        VkBind src;
                        if (m8r == M8Route.Im2col)
                        {   // implicit-GEMM im2col into the scratch region
                            // K3 is taps times channels; the fp16 scratch matrix holds Mpad rows
                            // of K3P padded columns, 2 bytes each.
                            uint K3 = (uint)(cp.Kernel[0] * cp.Kernel[1]) * C, K3P = (uint)GpuPack.Pad16((int)K3);
                            var pre = Scratch((ulong)Mpad * K3P * 2);
                            var (ic, iy) = G2(MW * (K3P / 4));
                            // The input is bound twice, filling both input slots of the im2col
                            // shader; the matrix is written into scratch for the GEMM that
                            // follows.
                            output.Add(Disp("im2col",
                                [Bind(n.In[0]), Bind(n.In[0]), pre],
                                PcOf(ow, oh, C, (uint)cp.Kernel[0], (uint)cp.Kernel[1], (uint)cp.Strides[0],
                                     (uint)cp.Strides[1], (uint)cp.Pads[0], (uint)cp.Pads[1],
                                     W, H, K3, K3P, 0u),
                                ic, iy, N, "im2col"));
                            tapK3 = K3P;
                            src = pre;
                        }
                        else
                        {                                                     // 1x1: the GEMM reads the input
                            tapK3 = C;                                        // rows directly, padded to Mpad.
                            // Rows past MO up to Mpad lie beyond the input's own storage, so the
                            // binding is widened and the tail region grows.
                            src = BindPadded(n.In[0], (ulong)Mpad * tapK3 * 2);
                        }
                        // Grid: Mpad / bm row tiles by ceil(Nb / bn) column tiles; the debug name
                        // is reduced to the tile family.
                        output.Add(Disp(st, [src, Bind(n.In[1], ConstKind.CmW), BindOpt(cp.BiasValue, ConstKind.F32), BindOpt(cp.AddValue), Bind(n.Out[0])],
                            PcOf(MO, Nb, tapK3, epi),
                            Mpad / bm, (Nb + bn - 1) / bn,
                            name: st.StartsWith("gemm_nc", StringComparison.Ordinal) ? "gemm_nc" : "gemm_cm8"));
                    }
                }
                else if (UseCoopConv(_dev, F16, _plan, n, cp))
                {   // cooperative-matrix route (f16)
                    // cm1 lets 1x1 convs on CoopM8 devices use the 64-wide tile even when Nb is
                    // not a multiple of 64.
                    bool cm1 = _dev.CoopM8 && cp.Kernel[0] == 1 && cp.Kernel[1] == 1;
                    // CmCode maps Swish to 0, so Swish still needs the trailing unary pass.
                    epilogueConsumed = cp.Act != ActivationKind.Swish;
                    // Coop flag bits: 1 bias, 2 residual, 4 reflect, activation code in bits 4 and
                    // up.
                    uint coopAcc = (cp.BiasValue >= 0 ? 1u : 0u) | (cp.AddValue >= 0 ? 2u : 0u)
                        | (cp.PadMode == PadMode.Reflect ? 4u : 0u) | CmCode(cp.Act) << 4;
                    // N-balanced tile width, then the N-edge.
                    string toSuf; uint toB;
                    // With C divisible by 8: Nb divisible by 128 uses the 128-wide tile, else 64
                    // if Nb divides by 64 or cm1, else 32; other C use the 32-wide _n32s variant.
                    // Example: C = 64, Nb = 96 picks _n32 with 3 column groups.
                    if (C % 8 == 0)
                    { (toSuf, toB) = Nb % 128 != 0 ? (Nb % 64 == 0 || cm1 ? ("_n64", 64u) : ("_n32", 32u)) : ("", 128u); }
                    else { toSuf = "_n32s"; toB = 32; }
                    uint toM = N * oh * ow;
                    // The reduction length is rounded up to a multiple of 8: a 3x3 over 3 channels
                    // gives 27, padded to 32.
                    uint toK3 = (uint)(cp.Kernel[0] * cp.Kernel[1]) * C, toK3P = (toK3 + 7) & ~7u;
                    // Rows are tiled by 128 for every variant, so only the column group count
                    // depends on the tile width.
                    output.Add(Disp("conv_cm" + toSuf,
                        [Bind(n.In[0]), Bind(n.In[1], ConstKind.ConvWT), BindOpt(cp.BiasValue, ConstKind.F32), BindOpt(cp.AddValue), Bind(n.Out[0])],
                        PcOf(toM, Nb, toK3P, coopAcc, ow, W, H, C, (uint)cp.Kernel[1], (uint)cp.Strides[0], (uint)cp.Strides[1],
                             (uint)cp.Pads[0], (uint)cp.Pads[1], toK3, oh),
                        (toM + 127) / 128, (Nb + toB - 1) / toB, name: "conv_cm"));
                }
                else
                {   // baseline: shared shaders over the arena buffers
                // The baseline shader is chosen by kernel size and stride: 3x3 s1, 3x3 s2, 1x1 s1,
                // or the generic kernel.
                string st = cp.Kernel[0] == 3 && cp.Kernel[1] == 3 && cp.Strides[0] == 1 && cp.Strides[1] == 1 ? "conv_k33s1"
                          : cp.Kernel[0] == 3 && cp.Kernel[1] == 3 && cp.Strides[0] == 2 && cp.Strides[1] == 2 ? "conv_k33s2"
                          : cp.Kernel[0] == 1 && cp.Kernel[1] == 1 && cp.Strides[0] == 1 && cp.Strides[1] == 1 ? "conv_k11s1" : "conv_gen";
                // conv_dot fp16 devices send batch-1 3x3 s1 or s2 convs with vec4-aligned channels
                // to the dot kernel, except HardSwish.
                if (_dev.ConvDot && F16 && N == 1 && cp.Act != ActivationKind.HardSwish
                    && (st == "conv_k33s1" || st == "conv_k33s2")
                    && C % 4 == 0 && Nb % 4 == 0)
                {   // dot-product 3x3 route: s1 takes 4 output columns per thread, s2 takes 2.
                    uint dotStr = (uint)cp.Strides[1];
                    // Stride-1 invocations cover 4 output columns and stride-2 cover 2; Nb
                    // divisible by 8 doubles the channel block.
                    uint dotX = dotStr == 1 ? 4u : 2u; uint dotY = Nb % 8 == 0 ? 2u : 1u;
                    // Example: Nb = 64, ow = oh = 56, stride 1 gives 8 * 14 * 56 = 6272
                    // invocations, i.e. 98 groups; x is capped at 32768 and the rest spills into
                    // y.
                    uint dm = (Nb / (4 * dotY) * ((ow + dotX - 1) / dotX) * oh + 63) / 64;
                    uint dd = System.Math.Min(dm, 32768);
                    output.Add(Disp($"conv_dot_s{cp.Strides[1]}_{dotX}x{dotY}",
                        [Bind(n.In[0]), Bind(n.In[1], ConstKind.ConvW), BindOpt(cp.BiasValue, ConstKind.F32), BindOpt(cp.AddValue), Bind(n.Out[0])],
                        PcOf(C, H, W, Nb, oh, ow, (uint)cp.Kernel[0], (uint)cp.Kernel[1], (uint)cp.Strides[0], (uint)cp.Strides[1],
                             (uint)cp.Pads[0], (uint)cp.Pads[1], conv_acc, 0),
                        dd, (dm + dd - 1) / dd, name: "conv"));
                    break;
                }
                // Generic grid: 16 output columns per group in x, batch times 8-row blocks in y,
                // 64 output channels per group in z.
                output.Add(Disp(st, [Bind(n.In[0]), Bind(n.In[1], ConstKind.ConvW), BindOpt(cp.BiasValue, ConstKind.F32), BindOpt(cp.AddValue), Bind(n.Out[0])],
                    PcOf(C, H, W, Nb, oh, ow, (uint)cp.Kernel[0], (uint)cp.Kernel[1], (uint)cp.Strides[0], (uint)cp.Strides[1], (uint)cp.Pads[0], (uint)cp.Pads[1], conv_acc, N),
                    (ow + 15) / 16, N * ((oh + 7) / 8), (Nb + 63) / 64, name: "conv"));
                }
                break;
            }
            case ExecOp.MaxPool:
            {
                var pp = (PoolP)n.P;
                RequireNhwc(n.In[0]);
                RequireNhwc(n.Out[0]);
                var xd = InDims(0); var ad = OutDims();   // x NHWC: C innermost, vec4-able
                // The four-lane maxpool needs channels divisible by 4 and divides the thread count
                // accordingly.
                bool v4mp = Vec4 && xd[3] % 4 == 0;
                output.Add(Disp(v4mp ? "maxpool4" : "maxpool",
                    [Bind(n.In[0]), Bind(n.Out[0])],
                    PcOf((uint)xd[3], (uint)xd[1], (uint)xd[2], (uint)ad[1], (uint)ad[2],
                         (uint)pp.Kernel[0], (uint)pp.Kernel[1], (uint)pp.Strides[0], (uint)pp.Strides[1],
                         (uint)pp.Pads[0], (uint)pp.Pads[1], (uint)(pp.FuseRelu ? 1 : 0), (uint)ad[0]),
                    G((uint)(ad[0] * ad[1] * ad[2] * ad[3]) / (uint)(v4mp ? 4 : 1)), name: "maxpool"));
                break;
            }
            case ExecOp.LayerNorm:
            {
                var p = (LnP)n.P;
                // L is the normalised length, the last logical dim.
                var shape = V[n.In[0]].Shape; uint L = (uint)shape[^1];
                // Only the innermost norm axis is supported.
                var xL = InPhys(0); if (xL[^1] != (int)L)
                    throw new NotSupportedException("Vulkan LayerNorm: last dim not innermost");
                // R rows, each normalised over L values; one workgroup per row.
                uint R = (uint)(V[n.In[0]].ElementCount / L);
                output.Add(Disp("layernorm",
                    [Bind(n.In[0]), Bind(n.In[1], ConstKind.F32), Bind(n.In[2], ConstKind.F32), Bind(n.Out[0])],
                    PcOfF([L], p.Eps), R, name: "layernorm"));
                break;
            }
            case ExecOp.Gemm:
            {   // A[M,K] x B[K,N] (+bias); A may be 2-D or 3-D ([B,seq,K] -> M = rows*seq)
                var p = (GemmP)n.P;
                // act drops HardSwish and Swish for the baseline flags only; the M8 and coop
                // branches still read p.Act directly.
                var act = p.Act is ActivationKind.HardSwish or ActivationKind.Swish ? ActivationKind.None : p.Act; // the unary pass owns these acts
                var xd = V[n.In[0]].Shape; uint K = (uint)xd[^1];
                var xL = InPhys(0); if (xL[^1] != (int)K)
                    throw new NotSupportedException("Vulkan Gemm: K not innermost");
                // M folds every leading dim into rows, so [2,64,32] gives M = 128.
                uint M = (uint)(V[n.In[0]].ElementCount / K);
                var ayd = V[n.Out[0]].Shape; uint N = (uint)ayd[^1];
                if (RouteM8Gemm(_dev, F16, _plan, n, p) is var gr and not M8Route.None)
                {
                    epilogueConsumed = true;
                    // Same epilogue word as the conv M8 paths, without a residual bit.
                    uint gacc = (p.BiasValue >= 0 ? 1u : 0u) | EpiCode(p.Act) << 4;
                    if (gr == M8Route.Dot)
                    {   // dot-product path over the raw [K][N] weights
                        // pw_dot is reused with the raw [K][N] weight; the residual slot is filled
                        // with the dummy buffer.
                        var (dgx, dgy) = G2((M + 3) / 4 * (N / 4));
                        output.Add(Disp("pw_dot", [Bind(n.In[0]), Bind(n.In[1]), BindOpt(p.BiasValue, ConstKind.F32), BindOpt(-1), Bind(n.Out[0])],
                            PcOf(M, N, K, gacc), dgx, dgy, name: "gemm_dot8"));
                        break;
                    }
                    var (gtst, gbm, gbn) = GemmTile(N, p.Act);
                    uint gMpad = (M + gbm - 1) / gbm * gbm;
                    // A is read up to gMpad rows, so its binding is widened into the tail region.
                    output.Add(Disp(gtst, [BindPadded(n.In[0], (ulong)gMpad * K * 2), Bind(n.In[1], ConstKind.GemmCmW),
                        BindOpt(p.BiasValue, ConstKind.F32), BindOpt(-1), Bind(n.Out[0])],
                        PcOf(M, N, K, gacc), gMpad / gbm, ((N) + gbn - 1) / gbn,
                        name: gtst.StartsWith("gemm_nc", StringComparison.Ordinal) ? "gemm_nc" : "gemm_cm8"));
                }
                else if (UseCoopGemm(_dev, F16, _plan, n, p))
                {   // cooperative-matrix GEMM: the coop conv kernel with a 1x1/s1 conv geometry
                    // has exactly the GEMM shape + epilogue.
                    string ctst;
                    // Tile width follows N: 128 when N divides by 128, otherwise 64 when it
                    // divides by 64, else 32.
                    if (N % 128 != 0) { ctst = N % 64 != 0 ? "conv_cm_n32" : "conv_cm_n64"; }
                    else             {
                        ctst = "conv_cm";
                    }
                    epilogueConsumed = p.Act != ActivationKind.Swish;
                    uint cbm = ctst == "conv_cm" ? 128u : ctst == "conv_cm_n64" ? 64u : 32u;
                    uint ccode = (p.BiasValue >= 0 ? 1u : 0u) | CmCode(p.Act) << 4;
                    // Push constants describe a 1x1 stride-1 conv: ow and W are M, H and oh are 1,
                    // C and K3 are K, with no padding; K needs no padding because UseCoopGemm
                    // already requires K % 8 == 0.
                    output.Add(Disp(ctst, [Bind(n.In[0]), p.TransB ? Bind(n.In[1]) : Bind(n.In[1], ConstKind.GemmNK),
                           BindOpt(p.BiasValue, ConstKind.F32), BindOpt(-1), Bind(n.Out[0])],
                        PcOf(M, N, K, ccode, M, M, 1, K, 1, 1, 1, 0, 0, K, 1),
                        (M + 127) / 128, (N + cbm - 1) / cbm, name: "gemm_cm"));
                }
                else
                {
                    // Baseline bits: 1 TransB, 2 bias, 4 Relu, 8 Gelu; Sigmoid, HardSwish and
                    // Swish are left to the trailing unary pass.
                    uint acc = (p.TransB ? 1u : 0u) | (p.BiasValue >= 0 ? 2u : 0u)
                        | (act == ActivationKind.Relu ? 4u : 0u)
                        | (act == ActivationKind.Gelu ? 8u : 0u);
                    // On fp16 conv_dot devices, untransposed B with K % 4 == 0 and N % 8 == 0
                    // takes gemm_dot.
                    if (_dev.ConvDot && F16 && !p.TransB && K % 4 == 0 && N % 8 == 0)
                    {   // dot-product GEMM over B[K][N] rows
                        // Invocations are N / 8 times ceil(M / 4), in groups of 64; M = 128, N =
                        // 64 gives 256, i.e. 4 groups, split into y only past 32768 groups.
                        uint dotTiles = (N / 8 * ((M + 3) / 4) + 63) / 64, dotD = System.Math.Min(dotTiles, 32768);
                        output.Add(Disp("gemm_dot", [Bind(n.In[0]), Bind(n.In[1]), BindOpt(p.BiasValue, ConstKind.F32), Bind(n.Out[0])],
                            PcOf(M, N, K, acc), dotD, (dotTiles + dotD - 1) / dotD, name: "gemm"));
                    }
                    else
                    output.Add(Disp("gemm", [Bind(n.In[0]), Bind(n.In[1]), BindOpt(p.BiasValue, ConstKind.F32), Bind(n.Out[0])],
                        PcOf(M, N, K, acc, 0, 0, 0), ((N) + 63) / 64, ((M) + 63) / 64, name: "gemm"));
                }
                break;
            }
            case ExecOp.ResizeBilinear:
            {
                var p = (ResizeP)n.P;
                RequireNhwc(n.In[0]);
                RequireNhwc(n.Out[0]);
                // The bilinear shader handles a single image, so a batch other than 1 is rejected.
                RequireSingle(n.In[0]);
                // bit1: fused Concat-skip input
                bool skip = n.In.Length > 1; // fused Concat skip rides slot 1
                if (skip) RequireNhwc(n.In[1]);
                var ad = InDims(0); var od = OutDims();   // C innermost, vec4-able
                // Flag bits: 1 FuseRelu, 2 skip input present, 4 AddRelu.
                uint bacc = (p.FuseRelu ? 1u : 0u) | (skip ? 2u : 0u) | (p.AddRelu ? 4u : 0u);
                bool v4bu = Vec4 && ad[3] % 4 == 0;
                // Scales[2] and Scales[3] are the height and width scales in logical NCHW order.
                output.Add(Disp(v4bu ? "bilinear4" : "bilinear", [Bind(n.In[0]), skip ? Bind(n.In[1]) : BindOpt(-1), Bind(n.Out[0])],
                    PcOfF([(uint)ad[3], (uint)ad[1], (uint)ad[2], (uint)od[1], (uint)od[2], bacc],
                          p.Scales[2], p.Scales[3]),
                    G((uint)(od[1] * od[2] * od[3]) / (uint)(v4bu ? 4 : 1)), name: "bilinear"));
                break;
            }
            case ExecOp.Pad:
            {
                // 4-D NHWC spatial pad: logical NCHW pads live at their own physical axes.
                var p = (PadP)n.P; var iv = V[n.In[0]];
                // Only rank-4 inputs are handled; pad amounts are remapped from logical to
                // physical axes below.
                if (iv.Shape.Length != 4) throw new NotSupportedException("Vulkan pad: rank != 4");
                var pl = iv.Layout ?? Layout.Identity(4);
                var xd = InPhys(0); var ad = OutPhys();
                var pv = new int[4];
                // pv[d] takes the p.Pads entry for the logical axis stored at physical position d;
                // with layout [0,2,3,1] that is Pads[0], Pads[2], Pads[3], Pads[1].
                for (int d = 0; d < 4; d++) pv[d] = p.Pads[pl[d]];
                output.Add(Disp("pad", [Bind(n.In[0]), Bind(n.Out[0])],
                    PcOfF(U(xd[0], xd[1], xd[2], xd[3], ad[0], ad[1], ad[2], ad[3], pv[0], pv[1], pv[2], pv[3],
                            p.Mode == PadMode.Reflect ? 1 : 0), p.Value),
                    G((uint)V[n.Out[0]].ElementCount)));
                break;
            }
            case ExecOp.Transpose:
            {   // General transpose in the 6-D frame.
                var p = (TransposeP)n.P;
                // The shapes are right-aligned into six dims so one kernel covers every rank up to
                // MaxRank.
                var inShapeR = PadR(InPhys(0));
                var outStridesR = StridesR(PadR(OutPhys()));
                var inStridesR = StridesR(inShapeR);
                var permR = PermuteToR(p.Perm, InPhys(0).Length);
                // Push block: count, five output strides (the innermost is 1), then for each
                // output axis the input stride it reads.
                var pl = new uint[12]; pl[0] = (uint)OutCount();
                for (int d = 0; d < 5; d++) pl[1 + d] = (uint)outStridesR[d];
                // Example: [3,5] with perm [1,0] has input strides [.,5,1] and permR swaps the
                // last two, so the output's last two axes read strides 1 and 5.
                for (int d = 0; d < 6; d++) pl[6 + d] = (uint)inStridesR[permR[d]];
                var (tgx, tgy) = G2((uint)OutCount());
                output.Add(Disp("transpose", [Bind(n.In[0]), Bind(n.Out[0])], PcOf(pl), tgx, tgy));
                break;
            }
            case ExecOp.Slice:
            {   // Strided copy: out[o] = in[start + o*step] per axis.
                var p = (SliceP)n.P;
                // Both shapes are right-aligned into the six-dim frame.
                var inR = PadR(InPhys(0));
                var outStridesR = StridesR(PadR(OutPhys()));
                var inStridesR = StridesR(inR);
                // Push block: count at 0, five output strides at 1, six starts at 6 (default 0),
                // six steps at 12 (default 1), six input strides at 18.
                var pl = new uint[24]; pl[0] = (uint)OutCount();
                for (int i = 0; i < 5; i++) pl[1 + i] = (uint)outStridesR[i];
                for (int i = 0; i < 6; i++) { pl[12 + i] = 1; pl[18 + i] = (uint)inStridesR[i]; }
                // off shifts each sliced axis to its right-aligned slot; on a rank-4 input, axis 1
                // lands at frame index 3.
                int off = 6 - InPhys(0).Length;
                for (int k = 0; k < p.Axes.Length; k++) { pl[6 + p.Axes[k] + off] = (uint)p.Starts[k]; pl[12 + p.Axes[k] + off] = (uint)p.Steps[k]; }
                var (sgx, sgy) = G2((uint)OutCount());
                output.Add(Disp("slice", [Bind(n.In[0]), Bind(n.Out[0])], PcOf(pl), sgx, sgy));
                break;
            }
            case ExecOp.Concat:
            {
                var p = (ConcatP)n.P; var osh = OutPhys();
                // p.Axis indexes the physical output shape; inner is the product of the dims after
                // it.
                int ax = p.Axis, inner = 1, outAx = osh[ax];
                for (int i = ax + 1; i < osh.Length; i++) inner *= osh[i];
                int off = 0;
                // Each input is copied at running offset off along the axis. Example: [1,4,4,8]
                // and [1,4,4,16] on axis 3 give inner 1, outAx 24, and offsets 0 and 8.
                foreach (var v in n.In)
                {
                    var dims = V[v].PhysShape;
                    int dst = checked((int)V[v].ElementCount);
                    // Empty inputs emit nothing, though off still advances by their extent on the
                    // axis.
                    if (dst > 0) output.Add(Disp("concat_ax", [Bind(v), Bind(n.Out[0])],
                        PcOf((uint)dst, (uint)inner, (uint)dims[ax], (uint)outAx, (uint)off), G((uint)dst)));
                    off += dims[ax];
                }
                break;
            }
            case ExecOp.HardSigmoid:
            {
                var p = (HardSigmoidP)n.P;
                // Alpha and Beta follow the two-word header as floats.
                output.Add(Disp("hsig", [Bind(n.In[0]), Bind(n.Out[0])], PcOfF([(uint)OutCount()], p.Alpha, p.Beta), G((uint)OutCount())));
                break;
            }
            case ExecOp.GlobalAvgPool:
            {
                RequireNhwc(n.In[0]);
                var xd = InDims(0);                      // NHWC: C innermost in the buffer
                // P is pixels per image and cg is the number of 64-channel groups; the batch
                // drives the last grid dim.
                uint P = (uint)(xd[1] * xd[2]), C = (uint)xd[3];
                uint cg = (C + 63) / 64;
                // Small planes reduce in one pass; larger ones are striped and the partials summed.
                if (P <= 512)
                    output.Add(Disp("gap", [Bind(n.In[0]), Bind(n.Out[0])], PcOfF([C, P], 1f / P), cg, (uint)xd[0]));
                else
                {
                    // Stripes are about 256 pixels, capped at 1024; recomputing from S keeps every
                    // stripe non-empty. Example: P = 262145 gives S = 257, and the count drops
                    // from 1024 to 1021.
                    uint nStripes = System.Math.Min((P + 255) / 256, 1024);
                    uint S = (P + nStripes - 1) / nStripes;
                    nStripes = (P + S - 1) / S;              // every stripe non-empty
                    // Partial sums go to scratch as 4-byte floats per image, stripe and channel;
                    // gap_sum then reduces stripes and scales by 1 / P.
                    var partial = Scratch((ulong)xd[0] * nStripes * C * 4);
                    output.Add(Disp("gap_part", [Bind(n.In[0]), partial], PcOf(C, P, S),
                        cg, nStripes, (uint)xd[0]));
                    output.Add(Disp("gap_sum", [partial, Bind(n.Out[0])], PcOfF([C, nStripes], 1f / P),
                        cg, (uint)xd[0]));
                }
                break;
            }
            case ExecOp.ConvTranspose:
            {
                // NHWC scatter: one thread per output element.
                var p = (ConvTP)n.P; RequireNhwc(n.In[0]); RequireNhwc(n.Out[0]); RequireSingle(n.In[0]);
                var xd = InDims(0); var ad = OutDims();        // C innermost
                // Only None, Relu and Sigmoid are supported; the code sits above the bias bit in
                // the flag word.
                uint actc = p.Act switch
                {
                    ActivationKind.None => 0u,
                    ActivationKind.Relu => 1u,
                    ActivationKind.Sigmoid => 2u,
                    _ => throw new NotSupportedException($"Vulkan ConvTranspose: {p.Act}"),
                };
                // One thread per output element; the push block carries channels, input height and
                // width, output channels, kernel size and flags.
                output.Add(Disp("convt",
                    [Bind(n.In[0]), Bind(n.In[1], ConstKind.ConvTW), BindOpt(p.BiasValue, ConstKind.F32), Bind(n.Out[0])],
                    PcOf((uint)xd[3], (uint)xd[1], (uint)xd[2], (uint)ad[3], (uint)p.Kernel[0], (uint)p.Kernel[1],
                         (uint)(p.BiasValue >= 0 ? 1 : 0) | actc << 1),
                    G((uint)OutCount())));
                break;
            }
            case ExecOp.ResizeNearest:
            {
                var p = (ResizeNearestP)n.P;
                RequireNhwc(n.In[0]);
                RequireNhwc(n.Out[0]);
                // Like bilinear, the nearest shader handles a single image.
                RequireSingle(n.In[0]);
                bool resAdd = n.In.Length > 1;               // fused Add addend at slot 1
                if (resAdd) RequireNhwc(n.In[1]);
                var xd = InDims(0); var ad = OutDims();   // C innermost, vec4-able
                bool v4ne = Vec4 && xd[3] % 4 == 0;
                // Flag bits: 2 addend present, 4 AddRelu; the four-lane variant needs channels
                // divisible by 4.
                output.Add(Disp(v4ne ? "nearest4" : "nearest", [Bind(n.In[0]), resAdd ? Bind(n.In[1]) : BindOpt(-1), Bind(n.Out[0])],
                    PcOfF([(uint)xd[3], (uint)xd[1], (uint)xd[2], (uint)ad[1], (uint)ad[2], (uint)((resAdd ? 2 : 0) | (p.AddRelu ? 4 : 0))],
                          p.Scales[2], p.Scales[3]), G((uint)OutCount() / (uint)(v4ne ? 4 : 1)),
                    name: "nearest"));
                break;
            }
            case ExecOp.ChannelGate:
            {   // gap_part → se_gate: two dispatches
                var p = (ChannelGateP)n.P;
                RequireNhwc(n.In[0]);
                var xd = InDims(0);
                uint Pg = (uint)(xd[1] * xd[2]), Cg = (uint)xd[3];
                // hidden is the first weight's leading dim, the width of the squeeze layer.
                uint hidden = (uint)V[n.In[1]].Shape[0];
                // Same stripe sizing as GlobalAvgPool, so partial sums land in scratch before
                // se_gate reads them.
                uint cgnS = System.Math.Min((Pg + 255) / 256, 1024), cgS = (Pg + cgnS - 1) / cgnS;
                cgnS = (Pg + cgS - 1) / cgS;
                var partialG = Scratch((ulong)xd[0] * cgnS * Cg * 4);
                output.Add(Disp("gap_part", [Bind(n.In[0]), partialG], PcOf(Cg, Pg, cgS),
                    (Cg + 63) / 64, cgnS, (uint)xd[0]));
                // Flag bits: 1 first bias, 2 second bias, 4 Relu after the first layer, 8 Hard
                // gate.
                uint cacc = (p.B1 >= 0 ? 1u : 0u) | (p.B2 >= 0 ? 2u : 0u)
                    | (p.Act1 == ActivationKind.Relu ? 4u : 0u) | (p.Hard ? 8u : 0u);
                // One workgroup per image; the floats after the header are 1 / P, Alpha, Beta and
                // Offset.
                output.Add(Disp("se_gate", [partialG, Bind(n.In[1], ConstKind.F32), BindOpt(p.B1, ConstKind.F32), Bind(n.In[2], ConstKind.F32), BindOpt(p.B2, ConstKind.F32), Bind(n.Out[0])],
                    PcOfF([Cg, hidden, cgnS, cacc], 1f / Pg, p.Alpha, p.Beta, p.Offset),
                    (uint)xd[0], name: "se_gate"));
                break;
            }
            case ExecOp.Attention:
            {   // Strided-batch QK^T → scale → softmax → PV in one kernel.
                var p = (AttentionP)n.P;
                var ov = V[n.Out[0]];
                int rank = ov.Shape.Length;
                // A rank-3 output gets -1 for the batch entry, which AttnStrides turns into stride
                // 0.
                var outDims = rank == 4 ? new[] { 0, 1, 2, 3 } : new[] { -1, 0, 1, 2 };
                // Each operand's axes come from p.Dims; a fixed axis and index contribute only a
                // base offset.
                var qs = AttnStrides(n.In[0], p.Dims[0], p.FixAxis[0], p.FixIndex[0]);
                var ks = AttnStrides(n.In[1], p.Dims[1], p.FixAxis[1], p.FixIndex[1]);
                var vs = AttnStrides(n.In[2], p.Dims[2], p.FixAxis[2], p.FixIndex[2]);
                var os = AttnStrides(n.Out[0], outDims, -1, 0);
                uint Lq = (uint)ov.Shape[^2];
                uint Dv = (uint)ov.Shape[^1];
                uint heads = (uint)ov.Shape[^3];
                uint batch = (uint)(rank == 4 ? ov.Shape[0] : 1);
                // Lk is the key length from K's third mapped axis; Dk is the head dim from Q's
                // fourth.
                uint Lk = (uint)V[n.In[1]].Shape[p.Dims[1][2]];
                uint Dk = (uint)V[n.In[0]].Shape[p.Dims[0][3]];
                var apc = new List<uint> { Lq, Lk, Dk, Dv, heads };
                apc.AddRange(qs);
                apc.AddRange(ks);
                apc.AddRange(vs);
                apc.AddRange(os);
                // attn serves head dims up to 32, attn_d64 the rest; groups cover 64 query rows by
                // batch times heads.
                output.Add(Disp(Dk <= 32 && Dv <= 32 ? "attn" : "attn_d64",
                    [Bind(n.In[0]), Bind(n.In[1]), Bind(n.In[2]), Bind(n.Out[0])],
                    PcOfF(apc.ToArray(), p.Scale), (Lq + 63) / 64, batch * heads, name: "attn"));
                break;
            }
            case ExecOp.LeakyRelu:
            case ExecOp.Tanh:
            case ExecOp.Clip:
            {                                            // small unary2 parameterized ops
                // Defaults are overwritten per parameter type; unary2 modes are LeakyRelu 0, Tanh
                // 1, Clip 2.
                uint au = 1; float aa = 1, ab = 1;
                switch (n.P)
                {
                    case LeakyReluP l: au = 0; aa = l.Alpha; ab = 0; break;
                    case ClipP c: au = 2; aa = c.Min; ab = c.Max; break;
                    case TanhP th: au = 1; aa = th.InScale; ab = th.OutScale; break;
                }
                var (ugx, ugy) = G2((uint)OutCount());
                output.Add(Disp("unary2", [Bind(n.In[0]), Bind(n.Out[0])], PcOfF([(uint)OutCount(), au], aa, ab), ugx, ugy));
                break;
            }
            case ExecOp.DepthToSpace:
            case ExecOp.SpaceToDepth:
            {                                            // permute between depth and space on NHWC buffers
                // Both ops share DepthToSpaceP; Crd selects the column-row-depth ordering flag.
                var p = (DepthToSpaceP)n.P;
                string shader = n.Op == ExecOp.DepthToSpace ? "d2s" : "s2d";
                RequireNhwc(n.In[0]);
                RequireNhwc(n.Out[0]);
                var xd = InDims(0); var ad = OutDims();   // innermost C
                var (ugx2, ugy2) = G2((uint)OutCount());
                output.Add(Disp(shader, [Bind(n.In[0]), Bind(n.Out[0])],
                    PcOf((uint)OutCount(), (uint)ad[3], (uint)ad[1], (uint)ad[2], (uint)xd[1], (uint)xd[2],
                         (uint)p.Block, (uint)(p.Crd ? 1 : 0)), ugx2, ugy2, name: shader));
                break;
            }
            case ExecOp.HardSwish:
            case ExecOp.Swish:                   // shared unary shader
                // Swish and HardSwish nodes reuse unary with selectors 6 and 5.
                output.Add(Disp("unary", [Bind(n.In[0]), Bind(n.Out[0])],
                    PcOf((uint)OutCount(), n.Op == ExecOp.HardSwish ? 5u : 6u), G((uint)OutCount())));
                break;
            case ExecOp.Softmax:
            {   // row softmax over the innermost axis
                var xv = V[n.In[0]];
                var shape = xv.Shape; uint L = (uint)shape[^1];
                // Rows must be contiguous on the innermost physical axis.
                var xL = InPhys(0); if (xL[^1] != (int)L)
                    throw new NotSupportedException("Vulkan Softmax: last axis not innermost");
                uint R = (uint)(xv.ElementCount / L);
                // Rows are split over x up to 65535 and y: R = 100000 gives a 65535 by 2 grid.
                uint rowGx = Math.Min(R, 65535); // 2-D dispatch for large row counts
                output.Add(Disp("softmax", [Bind(n.In[0]), Bind(n.Out[0])],
                    PcOf(R, L), rowGx, (R + rowGx - 1) / rowGx, name: "softmax"));
                break;
            }
            case ExecOp.AvgPool:
            {
                var p = (PoolP)n.P;
                RequireNhwc(n.In[0]);
                RequireNhwc(n.Out[0]);
                // NHWC: C innermost in the buffer (physical indexing).
                var xd = InDims(0); var ad = OutDims();
                // CountIncludePad decides whether padding cells count in the average.
                output.Add(Disp("avgpool",
                    [Bind(n.In[0]), Bind(n.Out[0])],
                    PcOf((uint)xd[3], (uint)xd[1], (uint)xd[2], (uint)ad[1], (uint)ad[2],
                         (uint)p.Kernel[0], (uint)p.Kernel[1], (uint)p.Strides[0], (uint)p.Strides[1],
                         (uint)p.Pads[0], (uint)p.Pads[1], p.CountIncludePad ? 1u : 0u, (uint)ad[0]),
                    G((uint)OutCount()), name: "avgpool"));
                break;
            }
            case ExecOp.MatMul:
            {   // Both operands as strided [batch] slices, one generic shader dispatch per batch.
                // A broadcast B (batch count 1) gets a zero batch stride. Permuted layouts would
                // read in logical order, so they are rejected.
                var ma = V[n.In[0]]; var mb = V[n.In[1]]; var mo = V[n.Out[0]];
                // Any layout other than identity on A, B or the output is rejected.
                if ((ma.Layout is { } ml && !ml.AsSpan().SequenceEqual(Layout.Identity(ma.Shape.Length)))
                    || (mb.Layout is { } bl && !bl.AsSpan().SequenceEqual(Layout.Identity(mb.Shape.Length)))
                    || (mo.Layout is { } ol && !ol.AsSpan().SequenceEqual(Layout.Identity(mo.Shape.Length))))
                    throw new NotSupportedException(
                        "Vulkan MatMul: permuted layout");
                var mad = ma.Shape; int Mk = mad[^2], Kk = mad[^1], Nk = mb.Shape[^1];
                // Rb is the batch count from the output; A must have exactly Rb matrices, while B
                // may have Rb or one.
                uint Rb = (uint)(mo.ElementCount / ((long)Mk * Nk));
                // Example: A [4,32,16] and B [16,8] give Rb = 4, ib = 4, bb = 1, so B is shared.
                long ib = ma.ElementCount / ((long)Mk * Kk), bb = mb.ElementCount / ((long)Kk * Nk);
                if (ib != Rb || (bb != Rb && bb != 1))
                    throw new NotSupportedException(
                        "Vulkan MatMul: batch broadcast");
                // Push block: M, N, K, flags 0, then batch strides for A, B and output; a shared B
                // gets stride 0 and z runs over the Rb batches.
                output.Add(Disp("gemm",
                    [Bind(n.In[0]), Bind(n.In[1]), BindOpt(-1, ConstKind.F32), Bind(n.Out[0])],
                    PcOf((uint)Mk, (uint)Nk, (uint)Kk, 0, (uint)(Mk * Kk), bb == 1 ? 0u : (uint)(Kk * Nk), (uint)(Mk * Nk)),
                    (uint)((Nk + 63) / 64), (uint)((Mk + 63) / 64), Rb, name: "matmul"));
                break;
            }
            case ExecOp.Ext:
                // Extension op: the op lowers itself.
                output.AddRange(n.Ext!.EmitVulkan(this, n));
                break;
            default:
                throw new NotSupportedException($"Vulkan: ExecOp {n.Op} not implemented");
        }

        // Activations the main dispatch did not apply run as a separate in-place unary pass.
        switch (n.P)
        {
            // A GEMM whose kernel did not apply HardSwish, Swish or Sigmoid gets an in-place unary
            // pass with selector 5, 6 or 1 over the output.
            case GemmP gq when gq.Act is ActivationKind.HardSwish or ActivationKind.Swish or ActivationKind.Sigmoid && !epilogueConsumed:
                output.Add(Disp("unary",
                    [Bind(n.Out[0]), Bind(n.Out[0])],
                    PcOf((uint)OutCount(), gq.Act == ActivationKind.HardSwish ? 5u : gq.Act == ActivationKind.Swish ? 6u : 1u),
                    G((uint)OutCount()))); break;
            // Convs whose kernel left Swish unapplied get an in-place Swish pass (selector 6),
            // e.g. depthwise, baseline and coop.
            case ConvP cg when cg.Act == ActivationKind.Swish && !epilogueConsumed:
                output.Add(Disp("unary", [Bind(n.Out[0]), Bind(n.Out[0])],
                    PcOf((uint)OutCount(), 6u), G((uint)OutCount()))); break;
        }

        // These local helpers read the node being emitted.
        int[] InPhys(int k) => V[n.In[k]].PhysShape;
        int[] OutPhys() => V[n.Out[0]].PhysShape;
        // NHWC-aware dims accessors: Shape[] is logical NCHW even for NHWC-planned tensors, so the
        // dispatch math uses [N,H,W,C] for 4-D tensors and falls back to PhysShape otherwise.
        int[] Dims(int v) => V[v].Shape is { Length: 4 } d ? new[] { d[0], d[2], d[3], d[1] } : V[v].PhysShape;
        int[] InDims(int k) => Dims(n.In[k]);
        int[] OutDims() => Dims(n.Out[0]);
        // checked makes an output over int.MaxValue elements throw OverflowException instead of
        // wrapping.
        int OutCount() => checked((int)V[n.Out[0]].ElementCount);
        uint[] AttnStrides(int v, int[] dims, int fix, int fixIndex)
        {
            // [base, s0, s1, s2, s3]: per-axis stride for each dims entry (-1 → 0) and a base
            // offset from the fixed axis and index.
            var b = new uint[5];
            // A dims entry of -1 yields stride 0, so that axis repeats the same data.
            for (int d = 0; d < 4; d++)
                b[1 + d] = dims[d] < 0 ? 0u : (uint)LogicalStride(V[v], dims[d]);
            // Example: fixing an axis of stride 64 at index 3 gives base 192.
            b[0] = fix < 0 ? 0 : (uint)(fixIndex * LogicalStride(V[v], fix));
            return b;
        }
        // conv_cm shaders use the device's coop pipeline; gemm_cm8 and gemm_nc always load the
        // "_h" build, passing 16 and 8 as the fourth GetPipeline argument; all other shaders go
        // through Dispatch with Sh's precision suffix.
        VkDispatch Disp(string shader, VkBind[] binds, byte[] pc, uint gx,
            uint gy = 1, uint gz = 1, string? name = null)
        {
            // Coop and cm8/nc GEMM families use their own pipeline variants.
            if (shader.StartsWith("conv_cm", StringComparison.Ordinal))
                return new VkDispatch { Pipe = _dev.GetCoopPipeline(shader, binds.Length, pc.Length),
                    Pc = pc, Binds = binds, Gx = gx, Gy = gy, Gz = gz, Name = $"{shader}({n.Name})" };
            if (shader.StartsWith("gemm_cm8", StringComparison.Ordinal))
                return new VkDispatch { Pipe = _dev.GetPipeline(shader + "_h", binds.Length, pc.Length, 16),
                    Pc = pc, Binds = binds, Gx = gx, Gy = gy, Gz = gz, Name = $"{shader}({n.Name})" };
            if (shader.StartsWith("gemm_nc", StringComparison.Ordinal))
                return new VkDispatch { Pipe = _dev.GetPipeline(shader + "_h", binds.Length, pc.Length, 8),
                    Pc = pc, Binds = binds, Gx = gx, Gy = gy, Gz = gz, Name = $"{shader}({n.Name})" };
            return Dispatch(n, shader, binds, pc, gx, gy, gz);
        }
        // Optional bindings fall back to the dummy buffer when the id is negative.
        VkBind BindOpt(int valueId, ConstKind? kind = null) => BindOrDummy(valueId, kind);
    }

    /// <summary>
    /// Public so extension ops can emit dispatches; owner is passed on to the pipeline lookup, and
    /// the name joins shader and node.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public VkDispatch Dispatch(ExecNode n, string shader, VkBind[] binds, byte[] pc, uint gx,
        uint gy = 1, uint gz = 1, Assembly? owner = null)
        => new()
        {
            Pipe = _dev.GetPipeline(Sh(shader), binds.Length, pc.Length, 0, owner),
            Pc = pc, Binds = binds, Gx = gx, Gy = gy, Gz = gz, Name = $"{shader}({n.Name})",
        };
    /// <summary>
    /// A negative id binds 64 bytes of the dummy buffer at offset 0; any other id goes through
    /// Bind.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public VkBind BindOrDummy(int valueId, ConstKind? kind = null) => valueId < 0 ? new VkBind(VkSlot.Dummy, 0, 64) : Bind(valueId, kind);

    internal VkDevice Device => _dev;

    // Structural pin: the model only runs physically NHWC, so every 4-D value it binds as NHWC
    // must still be NHWC-equivalent.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void RequireNhwc(int v)
    {
        // Rejects non-4-D values and layouts that Layout.Equivalent, given the shape, does not
        // match with Nhwc.
        var c = _plan.Values[v];
        if (c.Shape.Length != 4
            || !Layout.Equivalent(c.Shape, c.Layout ?? Layout.Identity(4), Layout.Nhwc))
            throw new NotSupportedException($"Vulkan: '{c.Name}' expected NHWC storage, got {Layout.Str(c.Layout)}");
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static int[] PadR(int[] s)
    {            // right-align into the 6-D frame
        // Right-aligns a shape into six dims, padding with 1: [3,5] becomes [1,1,1,1,3,5].
        if (s.Length > MaxRank)
            throw new NotSupportedException($"Vulkan: rank {s.Length} > {MaxRank}");
        var r = new int[] { 1, 1, 1, 1, 1, 1 }; s.CopyTo(r, MaxRank - s.Length); return r;
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static int[] StridesR(int[] shape6)
    {
        // Row-major strides of a six-dim shape: [1,1,1,1,3,5] gives [15,15,15,15,5,1].
        var s = new int[6]; s[5] = 1;
        for (int d = 4; d >= 0; d--) s[d] = s[d + 1] * shape6[d + 1];
        return s;
    }
    // logical→physical axis permutation in the 6-D frame
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static int[] PermuteToR(int[] perm, int rank)
    {
        // Shifts a permutation into the six-dim frame and leaves the leading axes fixed: [1,0]
        // gives [0,1,2,3,5,4].
        int pad = MaxRank - rank;
        var p = new int[] { 0, 1, 2, 3, 4, 5 };
        for (int d = 0; d < rank; d++) p[d + pad] = perm[d] + pad;
        return p;
    }
    // Flat dispatch split into a 2-D grid of 256-thread groups.
    // Returns (0,1) for an empty dispatch.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static (uint Gx, uint Gy) G2(uint n)
    {
        // Example: 20,000,000 elements need 78125 groups, split into 65535 by 2.
        uint g = G(n);
        uint gx = Math.Min(g, 65535);
        return gx == 0 ? (0, 1) : (gx, (g + gx - 1) / gx);
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static int[] Pad4(int[] s) { if (s.Length == 4) return s; var r = new int[] { 1, 1, 1, 1 }; s.CopyTo(r, 4 - s.Length); return r; }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static int[] Strides(int[] shape4)
    {
        // Row-major strides of a four-dim shape: [1,4,4,8] gives [128,32,8,1].
        var s = new int[4]; s[3] = 1;
        for (int d = 2; d >= 0; d--) s[d] = s[d + 1] * shape4[d + 1];
        return s;
    }
    // logical→physical axis permutation in the padded-4 frame
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static int[] PermuteTo4(int[] perm, int rank)
    {
        // The four-dim counterpart of PermuteToR: [0,2,1] at rank 3 gives [0,1,3,2].
        int pad = 4 - rank;
        var p = new int[] { 0, 1, 2, 3 };
        for (int d = 0; d < rank; d++) p[d + pad] = perm[d] + pad;
        return p;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Acquire()
    {
        // Throws once the count had already dropped to zero, because the constant store may
        // already have been released.
        if (Interlocked.Increment(ref _refs) <= 1)
            throw new ObjectDisposedException(nameof(VkGraphModel), "const buffers already freed");
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool TryAcquire()
    {
        for (;;)
        {
            // Compare-and-swap loop: it never raises a count that has reached zero, and retries
            // when another thread changed it in between.
            int r = Volatile.Read(in _refs);
            if (r <= 0) return false;
            if (Interlocked.CompareExchange(ref _refs, r + 1, r) == r) return true;
        }
    }
    /// <summary>
    /// The holder whose release brings the count to zero releases the constant store.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Release() { if (Interlocked.Decrement(ref _refs) == 0) _store.Release(); }

    public ExecPlan Plan => _plan;

    /// <summary>
    /// Dispose counts as one Release, so each Acquire or successful TryAcquire needs a matching
    /// Release.
    /// </summary>
    public void Dispose() => Release();
}
