/*
 * Folds Clip(x / Clip(y, eps, +inf), lo, hi) into one SafeDiv extension node. FuseSafeDivPass
 * walks back from each outer Clip through its single-use Div to a single-use lower-bound Clip on
 * the divisor, then swaps in a node carrying SafeDivP. SafeDivOp runs either the CPU kernel or a
 * single safediv shader with those three floats.
 */
using Sdcb.SimdOnnx.Backends.Metal;
using Sdcb.SimdOnnx.Backends.Vulkan;
using Sdcb.SimdOnnx.Kernels;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>Clip(x / Clip(y, eps, +inf), lo, hi) 的归一化钳位融合：外层 Clip 的输入唯一来自 Div，Div 的 In[1] 唯一来自 Clip(min>0，max=+inf)
/// → 折成单个 SafeDiv 算子（CPU/GPU 各一 shader），省掉两个算子与中间张量。对所有挂图统一。</summary>
internal sealed class FuseSafeDivPass : GraphPass
{
    public static readonly FuseSafeDivPass Instance = new();
    public override PassStage Stage => PassStage.Logical;

    public override void Run(PassContext ctx)
    {
        var L = ctx.Nodes; var V = ctx.Values;
        for (int i = 0; i < L.Count; i++)
        {
            var nd = L[i];
            if (nd.Op != ExecOp.Clip || nd.P is not ClipP cp2 || nd.In.Length != 1) continue;
            int c = nd.In[0];
            // Producer returns the index in L of the node that writes c; requiring one use means
            // the Div output feeds only this Clip, so dropping the Div loses nothing.
            int div = ctx.Producer(c);
            if (div < 0 || ctx.Uses(c) != 1) continue;
            var dn = L[div];
            if (dn.Op != ExecOp.Elementwise || dn.In.Length != 2 || dn.P is not EwP ew || ew.Op != EwOp.Div || ew.Act != ActivationKind.None) continue;
            int a = dn.In[0], b = dn.In[1];
            int clip = ctx.Producer(b);
            if (clip < 0 || ctx.Uses(b) != 1) continue;
            var cn = L[clip];
            if (cn.Op != ExecOp.Clip || cn.P is not ClipP cp || cn.In.Length != 1) continue; // Div 右端 Clip
            // With Max at +inf the inner Clip is just max(y, eps); with eps=1e-6, x=2 and y=0, the
            // result is 2e6 before the outer clamp to hi.
            if (!(cp.Min > 0f && float.IsPositiveInfinity(cp.Max))) continue; // 左钳位限定：eps>0，右侧开
            int y = cn.In[0];
            // Every tensor must match the outer Clip's input shape, so the fused op pairs elements
            // one to one with no broadcasting.
            if (!ctx.SameShape(a, c) || !ctx.SameShape(y, c) || !ctx.SameShape(nd.Out[0], c)) continue;
            if (V[a].Buf < 0 || V[y].Buf < 0) continue; // 常量输入不走融合
            if (ctx.Options.Nhwc && V[c].Shape.Length != 4) continue; // NHWC 图上只融合 4D
            var node = new ExecNode
            {
                Op = ExecOp.Ext, Ext = SafeDivOp.Instance, In = new[] { a, y }, Out = nd.Out,
                P = new SafeDivP { Eps = cp.Min, Lo = cp2.Min, Hi = cp2.Max },
                SrcNode = nd.SrcNode, Name = nd.Name + ".safediv"
            };
            // The fused node takes the outer Clip's slot, and the Div and inner Clip are removed,
            // which shifts later list indices.
            L[i] = node; L.Remove(dn); L.Remove(cn);
            // Producer indices taken before the removals may now be stale, so the scan restarts
            // from 0.
            i = -1; // 列表已改，从头重扫
        }
    }
}

internal sealed class SafeDivP
{
    public float Eps, Lo, Hi; // Eps：除数钳位下界；Lo/Hi：外层 Clip 的上下界
    public override string ToString() => $"eps={Eps} lo={Lo} hi={Hi}";
}

/// <summary>y = Clamp(x / Max(d, eps), lo, hi)，逐元素。</summary>
internal sealed class SafeDivOp : ExtOp
{
    public static readonly SafeDivOp Instance = new();
    public override string Name => "SafeDiv";
    public override void RunCpu(InferenceSession s, ExecNode n)
    {
        var p = (SafeDivP)n.P;
        FusedKernels.SafeDiv(s.GetIn(n.In[0]), s.GetIn(n.In[1]), s.GetSpan(n.Out[0]), p.Eps, p.Lo, p.Hi);
    }
    public override IEnumerable<VkDispatch> EmitVulkan(VkGraphModel g, ExecNode n)
    {
        var p = (SafeDivP)n.P; uint el = (uint)g.Plan.Values[n.Out[0]].ElementCount;
        // Push constants are the element count as a uint followed by eps, lo and hi as floats, and
        // the grid covers one invocation per output element.
        yield return g.Dispatch(n, "safediv", [g.Bind(n.In[0]), g.Bind(n.In[1]), g.Bind(n.Out[0])], VkGraphModel.PcOfF(new uint[] { el }, new[] { p.Eps, p.Lo, p.Hi }), VkGraphModel.G(el));
    }
    public override IEnumerable<MtlDispatch> EmitMetal(MtlGraphModel g, ExecNode n)
    {
        var p = (SafeDivP)n.P; uint el = (uint)g.Plan.Values[n.Out[0]].ElementCount;
        yield return g.Dispatch(n, "safediv", [g.Bind(n.In[0]), g.Bind(n.In[1]), g.Bind(n.Out[0])], MtlGraphModel.PcOfF(new uint[] { el }, new[] { p.Eps, p.Lo, p.Hi }), MtlGraphModel.G(el));
    }
}
