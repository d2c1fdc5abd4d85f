using Sdcb.SimdOnnx.Kernels;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>
/// An <c>Add(ResizeBilinear(x), relu?(skip))</c> feeding a 1x1 conv (optionally followed by a
/// ReLU/Sigmoid) becomes one <see cref="UpHeadOp"/> dispatch that writes the final
/// conv/activation output. The 1x1 conv needs OC ≤ 8, C ≤ 128 and C%4==0.<para/> Matched graph:
/// <code>
/// y = (sigmoid | relu | id)( conv1x1( resize(x) + relu?(skip) ) )
/// </code>
/// </summary>
internal sealed class FuseUpHeadPass : GraphPass
{
    public static readonly FuseUpHeadPass Instance = new();
    public override PassStage Stage => PassStage.Logical;

    public override void Run(PassContext ctx)
    {
        // The fused kernel indexes NHWC only; NOFUSE_UP=1 turns the pass off.
        if (!ctx.Options.Nhwc || Env.Flag("NOFUSE_UP") == "1") return;
        var nodes = ctx.Nodes;
        var values = ctx.Values;
        for (int i = 0; i < nodes.Count; i++)
        {
            var headConv = nodes[i];
            // Only a plain 1x1 conv qualifies: group 1, stride 1, no padding or dilation, and no
            // activation or fused add already on it.
            if (headConv.Op != ExecOp.Conv || headConv.P is not ConvP cv || cv.Group != 1 || cv.Act != ActivationKind.None ||
                cv.AddValue >= 0 || cv.Kernel[0] != 1 || cv.Kernel[1] != 1 ||
                cv.Strides.Any(s => s != 1) || cv.Pads.Any(p => p != 0) || cv.Dilations.Any(d => d != 1))
                continue;
            var headWeight = values[headConv.In[1]];
            // The weight must be constant; OC ≤ 8 and C ≤ 128.
            if (headWeight.Floats == null || headWeight.Shape.Length != 4 || headWeight.Shape[0] > 8 || headWeight.Shape[1] > 128
                || headWeight.Shape[1] % 4 != 0) continue;   // the K stride is a C%4==0 contract (Common re-checks after planning)
            // A bias that is not constant cannot be passed as a fused constant.
            if (cv.BiasValue >= 0 && values[cv.BiasValue].Floats is null) continue;
            int headIn = headConv.In[0];
            int add = ctx.Producer(headIn);
            // The Add is removed below, so its output must feed only this conv.
            if (add < 0 || ctx.Uses(headIn) != 1 || values[headIn].Shape.Length != 4) continue;

            var addNode = nodes[add];
            (ExecNode resize, int mainOut, ExecNode? skipRelu)? m = MatchResizeAdd(addNode);
            if (m is null) continue;
            var (resize, mainSrc, skipRelu) = m.Value;
            // `post` is the optional activation after the conv.
            ExecNode? post = null;
            int y = headConv.Out[0];
            // The trailing activation is absorbed only when the conv output has no other reader
            // and the activation output owns a buffer.
            if (ctx.Uses(y) == 1)
                post = nodes.FirstOrDefault(nd => nd.In.Length == 1 && nd.In[0] == y && nd.Op is ExecOp.Relu or ExecOp.Sigmoid &&
                    values[nd.Out[0]].Buf >= 0);

            var fused = new ExecNode
            {
                Op = ExecOp.Ext,
                Ext = UpHeadOp.Instance,
                In = cv.BiasValue >= 0
                    ? new[] { resize.In[0], mainSrc, headConv.In[1], cv.BiasValue }
                    : new[] { resize.In[0], mainSrc, headConv.In[1] },
                Out = new[] { post != null ? post.Out[0] : y },
                P = new UpHeadP
                {
                    Scales = ((ResizeP)resize.P).Scales,
                    ResizeRelu = ((ResizeP)resize.P).FuseRelu,
                    SkipRelu = skipRelu != null,
                    Act = post is null ? ActivationKind.None : post.Op == ExecOp.Sigmoid ? ActivationKind.Sigmoid : ActivationKind.Relu,
                },
                SrcNode = headConv.SrcNode,
                Name = headConv.Name + ".uphead",
            };
            // The fused node takes the conv's slot, which comes after the producers of all its
            // inputs.
            nodes[i] = fused;
            nodes.Remove(resize);
            nodes.Remove(addNode);
            if (skipRelu != null) nodes.Remove(skipRelu);
            if (post != null) nodes.Remove(post);
            // Removals shift indices, so the scan restarts from 0 until nothing matches.
            i = -1;
        }

        // Add(ResizeBilinear(x), other) with other optionally a ReLU: (resize, other's source, relu or null).
        (ExecNode Resize, int Main, ExecNode? SkipRelu)? MatchResizeAdd(ExecNode sum)
        {
            if (sum.Op != ExecOp.Elementwise || sum.In.Length != 2 || sum.P is not EwP ew ||
                ew.Op != EwOp.Add || ew.Act != ActivationKind.None)
                return null;
            // Add is commutative, so either operand may be the resize.
            for (int k = 0; k < 2; k++)
            {
                int r = sum.In[k], other = sum.In[1 - k];
                int ri = ctx.Producer(r);
                // The resize output must feed only this Add, with no broadcasting on either side,
                // and the other operand needs its own buffer.
                if (ri < 0 || nodes[ri].Op != ExecOp.ResizeBilinear || nodes[ri].In.Length != 1 || ctx.Uses(r) != 1
                    || !ctx.SameShape(r, sum.Out[0]) || !ctx.SameShape(other, sum.Out[0]) || values[other].Buf < 0)
                    continue;
                int oi = ctx.Producer(other);
                // The skip ReLU is absorbed only when the Add is its sole reader; otherwise its
                // output is used as is.
                if (oi >= 0 && nodes[oi].Op == ExecOp.Relu && nodes[oi].In.Length == 1 && ctx.Uses(other) == 1
                    && values[nodes[oi].In[0]].Buf >= 0 && ctx.SameShape(nodes[oi].In[0], other))
                    return (nodes[ri], nodes[oi].In[0], nodes[oi]);
                return (nodes[ri], other, null);
            }
            return null;
        }
    }
}

/// <summary>
/// Folds the skip Conv feeding an UpHead into the UpHead when the conv's output has at least twice the
/// channels of its input and is still used elsewhere: the UpHead then reads the conv's smaller input and
/// recomputes the conv itself. On GPU only small convs with OC ≤ 32 and unchanged spatial size qualify.
/// </summary>
internal sealed class UpHeadSkipRecomputePass : GraphPass
{
    public static readonly UpHeadSkipRecomputePass Instance = new();
    /// <summary>
    /// This runs on the physical graph, after layouts are fixed.
    /// </summary>
    public override PassStage Stage => PassStage.Physical;

    public override void Run(PassContext ctx)
    {
        var nodes = ctx.Nodes;
        var values = ctx.Values;
        foreach (var nd in nodes)
        {
            // Nodes with a folded conv are skipped, so a second run changes nothing.
            if (nd.P is not UpHeadP up || up.SkipConv != null) continue;
            int wref = nd.In[1];
            int pi = ctx.Producer(wref);
            if (pi < 0) continue;
            if (nodes[pi].P is not ConvP cv || cv.Group != 1 || cv.AddValue >= 0 || cv.Pool != null ||
                cv.Strides.Any(s => s != 1) || cv.Dilations.Any(d => d != 1)) continue;
            int convX = nodes[pi].In[0];
            var w = values[nodes[pi].In[1]];
            if (w.Floats is null || w.Shape.Length != 4 || !ctx.IsNhwc4(wref) || !ctx.IsNhwc4(convX)) continue;
            int C = values[convX].Shape[1], oc = values[wref].Shape[1];
            // The conv must at least double the channels (C=16 with oc=32 qualifies, oc=24 does
            // not), must not be Winograd-eligible, and must have another reader.
            if (C * 2 > oc || Nhwc.WinogradEligible(cv, w.Shape, C) || ctx.Uses(wref) < 2) continue;
            if (cv.BiasValue >= 0 && values[cv.BiasValue].Floats is null) continue;
            // These GPU limits match the checks in SkipPc, so emitting never throws for a node
            // folded here.
            if (ctx.Options.Gpu && !(GraphCompiler.GpuSmallConv(cv, w.Shape, (int)C) && oc <= 32
                && values[convX].Shape[2] == values[wref].Shape[2] && values[convX].Shape[3] == values[wref].Shape[3]))
                continue;
            // The conv node stays in place for its other readers.
            nd.In[1] = convX;                 // the UpHead now reads the skip conv's input
            up.SkipConv = cv; up.SkipW = nodes[pi].In[1]; up.SkipB = cv.BiasValue;
        }
    }
}
