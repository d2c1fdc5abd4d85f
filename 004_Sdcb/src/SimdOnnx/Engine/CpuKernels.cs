/*
 * Pack prepares the weights of an NHWC plan's nodes ahead of execution. For each Gemm, Conv and
 * ConvTranspose node whose KernelPlan is still null, it builds a packed kernel from the weight and
 * bias arrays. Get sends the packing through an optional Cache keyed by op, node name and source
 * node, so plans compiled for different input shapes reuse one pack. Cache keeps the arrays each
 * pack was built from and repacks when either differs. Extension operators pack themselves first
 * with the same cache.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using Sdcb.SimdOnnx.Kernels;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>CPU weight packing for compiled plans.</summary>
internal static class CpuKernels
{
    /// <summary>Packs constant convolution and GEMM weights once per model and reuses them across compiled shape plans.</summary>
    public sealed class Cache
    {
        /// <summary>
        /// The key is the node identity. The value holds the weight and bias arrays the pack was
        /// built from, plus a Lazy that runs the packing at most once even when threads race.
        /// </summary>
        private readonly Dictionary<(ExecOp Op, string Name, int Src), (float[]? W, float[]? B, Lazy<object> Kernel)> _d = new();
        /// <summary>Returns a pack only when the node identity and original weight/bias arrays are the same.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)] public object GetOrPack(ExecNode n, float[]? w, float[]? b, Func<object> pack)
        { Lazy<object> k; lock(_d){if(!_d.TryGetValue((n.Op,n.Name,n.SrcNode), out var p) || !Same(p.W,w) || !Same(p.B,b)) _d[(n.Op,n.Name,n.SrcNode)]=(w,b,new Lazy<object>(pack,LazyThreadSafetyMode.ExecutionAndPublication)); k=_d[(n.Op,n.Name,n.SrcNode)].Kernel;} return k.Value; }
        /// <summary>
        /// Two nulls match through ReferenceEquals, and a null paired with an array never matches.
        /// Distinct arrays with equal contents also match, so reloaded identical weights still hit
        /// the cache.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)] static bool Same(float[]? a, float[]? b) => ReferenceEquals(a,b) || (a!=null && b!=null && a.AsSpan().SequenceEqual(b));
    }

    /// <summary>Pre-packs constant convolution and GEMM weights once per compiled plan so execution never locks the shared cache.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static void Pack(ExecPlan plan, Cache? cache)
    {
        // Plans that are not NHWC get no pre-packing and leave every KernelPlan null.
        if (!plan.Nhwc)
            return;
        var v = plan.Values;
        foreach (var n in plan.Nodes)
        {
            // Extension operators pack their own kernels before the built-in switch runs.
            n.Ext?.PackCpu(plan, n, cache);
            switch (n.P)
            {
                // The null guard skips nodes that were already packed.
                case GemmP gp when gp.KernelPlan == null:
                    var wgm = v[n.In[1]].Floats;
                    if (wgm == null)
                        break;                                    // run-time weights: keep the generic kernel
                    var weightShape = v[n.In[1]].Shape;
                    // With TransB the weight is [N,K], otherwise [K,N]. For example, a [256,512]
                    // weight with TransB gives k=512 and n=256.
                    var gk = gp.TransB ? weightShape[1] : weightShape[0];
                    var gn = gp.TransB ? weightShape[0] : weightShape[1];
                    // A BiasValue of -1 means there is no bias, and the pack is built with null.
                    float[]? gb = gp.BiasValue >= 0 ? v[gp.BiasValue].Floats : null;
                    // CompareExchange stores the pack only if the field is still null, so the
                    // first plan published stays in place.
                    Interlocked.CompareExchange(ref gp.KernelPlan, Get(cache, n, wgm, gb, () => Nhwc.PackGemm(wgm, gk, gn, gp.TransB, gb)), null);
                    break;
                case ConvP cp when cp.KernelPlan == null:
                    var w = v[n.In[1]];
                    // Unlike Gemm, a convolution has no generic fallback here, so non-constant
                    // weights are rejected.
                    if (w.Floats == null)
                        throw new NotSupportedException($"Conv '{n.Name}': run-time weights in an NHWC plan (weights must be constant).");
                    var cb = cp.BiasValue >= 0 ? v[cp.BiasValue].Floats : null;
                    // Weight dim 1 counts input channels per group. A [64,1,3,3] weight with Group
                    // 64 gives cic=64.
                    var cic = w.Shape[1] * cp.Group;
                    Interlocked.CompareExchange(ref cp.KernelPlan, Get(cache, n, w.Floats, cb, () =>
                    {
                        var po = Nhwc.Pack(w.Floats!, w.Shape, cb, cp.Group, cic);
                        // The Winograd transform is attached to the same pack object, so it shares
                        // one cache entry with the direct-convolution pack.
                        if (Nhwc.WinogradEligible(cp, w.Shape, cic))
                            po.WinoU = Nhwc.PackWinograd(w.Floats!, w.Shape[0], cic);
                        return po;
                    }), null);
                    break;
                case ConvTP tp when tp.KernelPlan == null:
                    var wt = v[n.In[1]];
                    var tb = tp.BiasValue >= 0 ? v[tp.BiasValue].Floats : null;
                    Interlocked.CompareExchange(ref tp.KernelPlan, Get(cache, n, wt.Floats, tb, () => Nhwc.PackConvT(wt.Floats!, wt.Shape, tb)), null);
                    break;
            }
        }
    }
    /// <summary>
    /// Without a cache, pack runs on every call and nothing is shared between plans.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)] internal static object Get(Cache? cache, ExecNode n, float[]? w, float[]? b, Func<object> pack) => cache != null ? cache.GetOrPack(n, w, b, pack) : pack();
}
