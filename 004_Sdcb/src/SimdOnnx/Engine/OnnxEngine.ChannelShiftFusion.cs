/*
 * Finds a circular Pad that feeds five channel Slices, where each band is rolled along H or W by
 * two Slices and a Concat, then rejoined by a Concat and cropped by a Slice, and replaces that
 * subgraph with one ChannelShift extension node. FuseShiftPass matches the pattern and works out
 * each group's channel end and signed roll offset into a ShiftP. ChannelShiftOp reads that ShiftP
 * at run time: it picks an NHWC or NCHW CPU kernel, or packs the values into push constants for
 * the Vulkan and Metal shift shaders.
 */
using System.Runtime.CompilerServices;
using Sdcb.SimdOnnx.Backends.Metal;
using Sdcb.SimdOnnx.Backends.Vulkan;
using Sdcb.SimdOnnx.Kernels;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>对通道轴（NCHW/NHWC）的周期移位：Pad(circular) → Slice×5（沿 C 轴）→ 每片 Slice×2 + Concat（沿 H 或 W 轴滚动）→ Concat → Slice 折成一个 ChannelShift 算子。
/// CPU 单趟算，GPU 走 shift/shift4 shader；对所有挂图统一（无 NHWC 门控）。</summary>
internal sealed class FuseShiftPass : GraphPass
{
    public static readonly FuseShiftPass Instance = new();
    public override PassStage Stage => PassStage.Logical;

    public override void Run(PassContext ctx)
    {
        var L = ctx.Nodes; var V = ctx.Values;
        for (int i = 0; i < L.Count; i++)
        {
            var pad = L[i];
            if (pad.Op != ExecOp.Pad) continue;
            if (pad.P is not PadP p || p.Mode != PadMode.Circular) continue;
            int x = pad.In[0], padOut = pad.Out[0];
            int xr = V[padOut].Shape.Length; if (xr != 4) continue;
            // Pads holds all begin pads and then all end pads, so indices 2 and 3 are the begin
            // pads of axes 2 and 3, and for rank 4 the matching end pads sit at 6 and 7.
            int ph = p.Pads[2], pw = p.Pads[3];
            // 四边对称（每轴 begin==end）才走此途径
            if (p.Pads[2 + xr] != ph || p.Pads[3 + xr] != pw) continue;
            // The padded tensor must have exactly five Slice consumers; any other count leaves the
            // Pad untouched.
            var outs = L.Where(m => m.Op == ExecOp.Slice && m.In.Length == 1 && m.In[0] == padOut).ToList();
            if (outs.Count != 5) continue;
            var padShape = V[padOut].Shape;
            // Only slices that cut axis 1 alone are kept, sorted by channel start, so group k
            // below is the k-th channel band in order.
            var sliceInfo = outs.Select(m => (node: m, s: (SliceP)m.P))
                .Where(t => SliceRange(t.s, 1, padShape, out _, out _))
                .OrderBy(t => { SliceRange(t.s, 1, padShape, out var st, out _); return st; }).ToArray();
            if (sliceInfo.Length != 5) continue; // 每片只沿 C 轴切
            // GroupEnds holds each band's end channel, not its length; bands [0,4) and [4,8) give
            // 4 and 8.
            int[] groupEnds = sliceInfo.Select(t => { SliceRange(t.s, 1, padShape, out _, out var en); return en; }).ToArray();
            int[] offsets = new int[5];
            int axisFound = -1;
            int[] pieceIds = sliceInfo.Select(t => t.node.Out[0]).ToArray();
            var concatOutsFromSmall = new List<int>(5);
            bool axisMismatch = false;
            var removed = new List<ExecNode>(outs);
            for (int k = 0; k < 5; k++)
            {
                int pieceId = pieceIds[k];
                // Each band must feed exactly two Slices, and a single two-input Concat must join
                // their outputs.
                var rolls = L.Where(m => m.Op == ExecOp.Slice && m.In.Length == 1 && m.In[0] == pieceId).ToList();
                if (rolls.Count != 2)
                { axisMismatch = true; break; }
                var rollConcat = L.FirstOrDefault(m => m.Op == ExecOp.Concat && m.In.Length == 2 && m.In.Contains(rolls[0].Out[0]) && m.In.Contains(rolls[1].Out[0]));
                if (rollConcat is null) { axisMismatch = true; break; }
                var s0 = (SliceP)rolls[0].P; var s1 = (SliceP)rolls[1].P;
                var pieceShape = V[pieceId].Shape;
                // Either roll slice may leave the roll axis whole, so the axis comes from
                // whichever one cuts; if both cut different axes, or neither cuts, psAxis ends at
                // -1 and the match is rejected.
                int psAxis = SliceAxis(s0, pieceShape);
                int compSliceAxis = SliceAxis(s1, pieceShape);
                if (psAxis < 0) psAxis = compSliceAxis;
                if (compSliceAxis >= 0 && compSliceAxis != psAxis) psAxis = -1;
                if (psAxis < 0 || (psAxis != 2 && psAxis != 3)) { axisMismatch = true; break; }
                // All five bands must roll along the same axis, H (2) or W (3).
                if (axisFound == -1) axisFound = psAxis;
                else if (axisFound != psAxis) { axisMismatch = true; break; }
                int splitLen = pieceShape[psAxis];
                // Concat order decides the roles: the slice whose output is the Concat's second
                // input is the tail, and the other is the head.
                var tailP = rolls[0].Out[0] == rollConcat.In[0] ? s1 : s0; // 拼在后的段：[0, shift)
                var headP = rolls[0].Out[0] == rollConcat.In[0] ? s0 : s1; // 拼在前的段：[shift, N)
                SliceRange(tailP, psAxis, pieceShape, out var jst, out var jen);
                SliceRange(headP, psAxis, pieceShape, out var cst, out var cen);
                // The tail must start at 0, and the head must begin where the tail ends and reach
                // the end of the padded axis, so together they rotate the band left by the tail's
                // length.
                if (jst != 0 || cst != jen || cen < splitLen) { axisMismatch = true; break; }
                int shift = jen - jst;
                int boundarySize = axisFound == 2 ? ph : pw;
                // The roll works on the padded axis, so the pad width is folded back out: with
                // H=8, ph=1 (padded 10) and shift 3, the offset is (1+3)%10-1=3; with shift 9 it
                // is (1+9)%10-1=-1.
                offsets[k] = (boundarySize + shift) % splitLen - boundarySize;
                removed.AddRange(rolls);
                removed.Add(rollConcat);
                concatOutsFromSmall.Add(rollConcat.Out[0]);
            }
            // The outer Concat must take the five roll outputs in exactly the channel-sorted
            // order.
            var bigConcat = axisMismatch ? null : L.FirstOrDefault(m => m.Op == ExecOp.Concat && m.In.SequenceEqual(concatOutsFromSmall));
            if (axisMismatch || bigConcat is null) continue;
            var resSlice = L.FirstOrDefault(m => m.Op == ExecOp.Slice && m.In.Length == 1 && m.In[0] == bigConcat.Out[0]);
            if (resSlice is null) continue;
            removed.Add(bigConcat); removed.Add(resSlice); removed.Add(pad);
            // The new node reads x, the tensor before the Pad, and writes the final Slice's
            // output, so the pad, crop and every intermediate tensor disappear.
            var node = new ExecNode
            {
                Op = ExecOp.Ext, Ext = ChannelShiftOp.Instance, In = new[] { x }, Out = resSlice.Out,
                P = new ShiftP { Axis = axisFound, GroupEnds = groupEnds, Offsets = offsets },
                SrcNode = pad.SrcNode, Name = pad.Name + ".shift"
            };
            foreach (var r in removed) L.Remove(r);
            // Removed nodes may sit before i, so the insert index is clamped to the shortened
            // list; the scan then carries on from i+1 rather than restarting.
            L.Insert(Math.Min(i, L.Count), node);
        }
    }

    /// <summary>取切片在 ax 轴上的 [st, en)；其余轴须为整轴（不切）才返回 true。</summary>
    internal static bool SliceRange(SliceP s, int ax, int[] inShape, out int st, out int en)
    {
        // An axis the slice does not list counts as untouched: its range is the whole dimension.
        st = 0;
        en = inShape[ax];
        for (int k = 0; k < s.Axes.Length; k++)
        {
            if (s.Axes[k] == ax)
            {
                st = s.Starts[k];
                en = s.Ends[k];
                break;
            }
        }
        // Any other listed axis passes only with start 0 and an end at or past its size, for
        // example an end of int.MaxValue.
        return s.Axes.Where(a => a != ax).All(a => s.Starts[Array.IndexOf(s.Axes, a)] == 0 && s.Ends[Array.IndexOf(s.Axes, a)] >= inShape[a]);
    }

    /// <summary>唯一被真正切的轴；无则 -1，多于一个也返回 -1。</summary>
    internal static int SliceAxis(SliceP s, int[] pieceShape)
    {
        int axis = -1;
        for (int k = 0; k < s.Axes.Length; k++)
        {
            int ax = s.Axes[k];
            // An axis counts as cut when it starts past 0 or ends before its size; finding a
            // second cut axis returns -1 at once.
            bool cut = s.Starts[k] != 0 || s.Ends[k] < pieceShape[ax];
            if (cut && axis != -1) return -1;
            if (cut) axis = ax;
        }
        return axis;
    }
}

/// <summary>
/// Parameters shared by the fused node and every backend: GroupEnds and Offsets are parallel
/// per-group arrays, and Axis is 2 or 3 in NCHW numbering, as the pass sets it.
/// </summary>
internal sealed class ShiftP
{
    public required int[] GroupEnds, Offsets;
    public int Axis;
}

internal sealed class ChannelShiftOp : ExtOp
{
    public static readonly ChannelShiftOp Instance = new();
    public override string Name => "ChannelShift";

    public override void RunCpu(InferenceSession s, ExecNode n)
    {
        var p = (ShiftP)n.P;
        var values = s.Plan.Values;
        // An NHWC plan passes the physical dimensions 1 to 3 separately; otherwise the kernel gets
        // the full physical shapes of both input and output.
        if (s.Plan.Nhwc)
        {
            var inShape = values[n.In[0]].PhysShape;
            FusedKernels.ChannelShift(s.GetIn(n.In[0]), inShape[1], inShape[2], inShape[3], s.GetSpan(n.Out[0]), p);
        }
        else
        {
            FusedKernels.ChannelShiftNchw(s.GetIn(n.In[0]), values[n.In[0]].PhysShape, s.GetSpan(n.Out[0]), values[n.Out[0]].PhysShape, p);
        }
    }

    // PC 布局：[C, H, W, axis, ge0..ge4（组末下标, 非累积）, off0..off4], 共 14 词。
    private static (uint[] pc, bool vec4) Pc(int[] si, ShiftP p, bool vec4)
    {
        var ge = p.GroupEnds; var off = p.Offsets;
        // The push-constant block has room for only five group slots.
        if (ge.Length > 5) throw new NotSupportedException("GPU shift: > 5 groups");
        // si is the physical NHWC shape, so channels come from si[3] and H and W from si[1] and
        // si[2].
        var pc = new List<uint> { (uint)si[3], (uint)si[1], (uint)si[2], (uint)p.Axis };
        // Unused slots are filled with C as their end and 0 as their offset, so the shader always
        // sees five complete groups.
        for (int i = 0; i < 5; i++) pc.Add((uint)(i < ge.Length ? ge[i] : si[3]));
        for (int i = 0; i < 5; i++) pc.Add((uint)(i < off.Length ? off[i] : 0));
        // Four-wide vectors are used only when C and every group end are multiples of 4, so no
        // vector spans two groups.
        return (pc.ToArray(), vec4 && si[3] % 4 == 0 && ge.All(e => e % 4 == 0));
    }

    public override IEnumerable<VkDispatch> EmitVulkan(VkGraphModel g, ExecNode n)
    {
        // Both tensors are forced to NHWC because the push constants describe a channel-last
        // layout.
        g.RequireNhwc(n.In[0]); g.RequireNhwc(n.Out[0]);
        var (pc, v4) = Pc(g.Plan.Values[n.In[0]].PhysShape, (ShiftP)n.P, g.Device.Vec4Eltwise);
        // With vec4, one invocation covers four outputs, so the dispatch count is the element
        // count divided by 4.
        uint outEl = (uint)g.Plan.Values[n.Out[0]].ElementCount / (v4 ? 4u : 1u);
        yield return g.Dispatch(n, v4 ? "shift4" : "shift", [g.Bind(n.In[0]), g.Bind(n.Out[0])], VkGraphModel.PcOf(pc), VkGraphModel.G(outEl));
    }

    public override IEnumerable<MtlDispatch> EmitMetal(MtlGraphModel g, ExecNode n)
    {
        g.RequireNhwc(n.In[0]); g.RequireNhwc(n.Out[0]);
        // Metal always asks for vec4; Pc still falls back to scalar when the channel counts are
        // not multiples of 4.
        var (pc, v4) = Pc(g.Plan.Values[n.In[0]].PhysShape, (ShiftP)n.P, true);
        uint outEl = (uint)g.Plan.Values[n.Out[0]].ElementCount / (v4 ? 4u : 1u);
        yield return g.Dispatch(n, v4 ? "shift4" : "shift", [g.Bind(n.In[0]), g.Bind(n.Out[0])], MtlGraphModel.PcOf(pc), MtlGraphModel.G(outEl));
    }
}
