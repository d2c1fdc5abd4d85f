using System.Runtime.CompilerServices;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>
/// Graph-level layout planning: assigns every tensor a physical layout (a perm of its declaration
/// dims), dissolves Transposes into views of their source, and inserts relayout Transposes where a
/// node needs an operand in another layout. Nodes are planned in declaration (topological) order,
/// so a node's inputs are final when it is reached.
/// </summary>
internal sealed class LayoutPlanner
{
    /// <summary>
    /// This is the list being rebuilt. Relayout appends copies during a node's Plan, and Run
    /// appends the node only afterwards, so a copy always precedes its consumer.
    /// </summary>
    private readonly List<ExecNode> _nodes;
    private readonly List<CValue> _values;
    private readonly List<int> _bufSize;
    /// <summary>
    /// Plan sets this when the current node is dissolved. Run resets it before each node.
    /// </summary>
    private bool _drop;
    private int _dissolved;
    /// <summary>A dissolved Transpose's result value → its perm.</summary>
    private readonly Dictionary<int, int[]> _perm = new();
    /// <summary>
    /// The target is keyed by its string form because int[] keys compare by reference and would
    /// never match a repeat request.
    /// </summary>
    private readonly Dictionary<(int v, string target), int> _relayout = new();

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private LayoutPlanner(List<ExecNode> nodes, List<CValue> values, List<int> bufSize)
    { _nodes = nodes; _values = values; _bufSize = bufSize; }

    /// <summary>Run the planner and rewrite <paramref name="nodes"/>/<paramref name="values"/> in
    /// place (both lists may grow). <paramref name="inputValues"/> are the graph's input values;
    /// <paramref name="outputValue"/> is remapped when the output needs a relayout.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void Run(List<ExecNode> nodes, List<CValue> values, List<int> bufSize,
        int[] inputValues, ref int outputValue, bool physicalIn, bool physicalOut)
    {
        // The declared nodes are snapshotted and the list is cleared so it can be rebuilt with
        // relayouts inserted.
        var items = nodes.ToArray();
        nodes.Clear();
        var lp = new LayoutPlanner(nodes, values, bufSize);
        foreach (var v in inputValues)
        {
            // The image contract: the declaration-NCHW frame is a view of physical NHWC,
            // so a vision model reads its input with zero bytes moved. Others keep identity.
            var cv = values[v];
            // Only rank-4 inputs get NHWC. physicalIn has no effect on other ranks.
            cv.Layout = physicalIn && cv.Shape.Length == 4 ? Layout.Nhwc : Layout.Identity(cv.Shape.Length);
        }

        foreach (var n in items)
        {
            lp._drop = false;
            lp.Plan(n);
            if (!lp._drop) nodes.Add(n);
        }

        // Unless the caller takes the physical output, hand it over in declaration order.
        lp.LayoutOf(outputValue);
        if (!physicalOut)
        {
            var cv = values[outputValue];
            var id = Layout.Identity(cv.Shape.Length);
            // Equivalence rather than exact equality means a layout differing only in 1-dims costs
            // no copy.
            if (!Layout.Equivalent(cv.Shape, cv.Layout!, id))
            {
                outputValue = lp.Relayout(outputValue, id);
            }
        }

        // Every buffer-holding value gets a layout, identity when still unset.
        for (int i = 0; i < values.Count; i++)
            if (values[i].Buf >= 0 && values[i].Layout is null) values[i].Layout = Layout.Identity(values[i].Shape.Length);
        if (Env.Flag("DUMP") == "1")
            System.Console.Error.WriteLine($"[layout] dissolved {lp._dissolved} transposes, {lp._relayout.Count} relayouts");
    }

    /// <summary>The layout of <paramref name="v"/>, resolved lazily: initializers are identity, a
    /// dissolved Transpose's result is <c>Transposed(LayoutOf(src), perm)</c> over its source's buffer, and
    /// any other alias is a reshaped view of its source — relaying the source out to declaration order
    /// first when the view can't be expressed otherwise.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public int[] LayoutOf(int v)
    {
        var cv = _values[v];
        if (cv.Layout is { } decided) return decided;
        if (cv.Buf < 0) return cv.Layout = Layout.Identity(cv.Shape.Length);     // initializer / CPU-only value
        // Produced values receive their layout from SetOut, so a non-alias without one has not
        // been planned yet.
        if (cv.AliasOf < 0) throw new InvalidOperationException(
            $"layout: value '{cv.Name}' (v{v}) consumed before its producer was planned.");
        var srcV = cv.AliasOf;
        var srcL = LayoutOf(srcV);
        // A dissolved Transpose's result is just a perm of its source's layout.
        if (_perm.TryGetValue(v, out var perm)) { cv.Buf = _values[srcV].Buf; return cv.Layout = Layout.Transposed(srcL, perm); }
        var viewLayout = Layout.Reshaped(_values[srcV].Shape, srcL, cv.Shape);
        if (viewLayout is null)
        {
            // Not a view of the source's layout: relay the source out to declaration order and reshape that.
            var id = Layout.Identity(_values[srcV].Shape.Length);
            // The alias is repointed at the copy, so the view shares the copy's buffer instead of
            // the source's.
            srcV = Relayout(srcV, id);
            cv.AliasOf = srcV;
            viewLayout = Layout.Reshaped(_values[srcV].Shape, id, cv.Shape) ?? throw new InvalidOperationException("identity reshape must be a view");
        }
        // A view owns no bytes. It takes the buffer of whatever it finally aliases.
        cv.Buf = _values[srcV].Buf;
        return cv.Layout = viewLayout;
    }

    /// <summary>Physically relayout <paramref name="v"/> into <paramref name="target"/>: a Transpose
    /// appended at the current position into a fresh buffer, deduplicated per (value, target).</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private int Relayout(int v, int[] target)
    {
        var key = (v, Layout.Str(target));
        if (_relayout.TryGetValue(key, out var existing)) return existing;
        var cv = _values[v];
        var from = LayoutOf(v);
        int buf = _bufSize.Count;
        // An element count past int range throws here instead of wrapping into a wrong buffer
        // size.
        _bufSize.Add(checked((int)cv.ElementCount));
        int res = _values.Count;
        _values.Add(new CValue { Name = cv.Name + "@relayout", Shape = cv.Shape, DType = 1, Buf = buf, Layout = target });
        // The copy's perm maps each target physical slot to the source's physical position of the
        // same dim.
        _nodes.Add(new ExecNode
        {
            Op = ExecOp.Transpose, In = [v], Out = [res],
            P = new TransposeP { Perm = Layout.PhysPerm(from, target) },
            Name = "relayout" + Layout.Str(from) + "->" + Layout.Str(target),
        });
        // Later requests for the same value and order reuse this copy, including from later nodes.
        _relayout[key] = res;
        return res;
    }

    /// <summary><paramref name="v"/> itself when its layout already matches <paramref name="target"/>,
    /// otherwise its relayout into <paramref name="target"/>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public int Need(int v, int[] target)
        => Layout.Equivalent(_values[v].Shape, LayoutOf(v), target) ? v : Relayout(v, target);

    /// <see cref="Need(int, int[])"/> for `n.In[k]`.
    public void Need(ExecNode n, int k, int[] target) => n.In[k] = Need(n.In[k], target);

    /// <summary>The values list, for node-specific planners that allocate fresh intermediates.</summary>
    public List<CValue> Values => _values;

    /// <summary>True when the last declaration dim (unless it is 1) is the innermost non-1 physical dim.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool LastInnermost(int[] shape, int[] l)
    {
        var p = shape.Length - 1;
        if (p < 0 || shape[p] == 1) return true;             // scalar, or a trailing 1-dim
        // The scan starts at the innermost slot and skips 1-dims. Example: shape [1,3,4,4] under
        // Nhwc ends on dim 1, so the last dim is not innermost.
        for (int k = l.Length - 1; k >= 0; k--) if (shape[l[k]] != 1) return l[k] == p;
        return true;
    }

    private void SetOut(ExecNode n, int[] l) => _values[n.Out[0]].Layout = l;

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void Plan(ExecNode n)
    {
        switch (n.Op)
        {
            case ExecOp.Transpose:
                {
                    // Dissolve: the result becomes a *view* of the producer's physical data,
                    // its layout the transposed layout of that source; the node itself is dropped.
                    int src = n.In[0], res = n.Out[0];
                    LayoutOf(src);                                   // source's layout is final (topo order)
                    _values[res].AliasOf = src;
                    _values[res].Layout = null;             // resolved lazily off the source
                    // The perm must be recorded before LayoutOf(res), which looks it up to build the
                    // view.
                    _perm[res] = ((TransposeP)n.P).Perm;
                    LayoutOf(res);                                 // eager so a bad perm fails at its transpose
                    _drop = true; _dissolved++;
                    break;
                }
            case ExecOp.Conv: case ExecOp.MaxPool: case ExecOp.ResizeBilinear:
            case ExecOp.Pad: case ExecOp.GlobalAvgPool:
            case ExecOp.ConvTranspose: case ExecOp.ResizeNearest: case ExecOp.AvgPool:
            case ExecOp.DepthToSpace: case ExecOp.SpaceToDepth:
                if (_values[n.In[0]].Shape.Length != 4 || _values[n.Out[0]].Shape.Length != 4)
                    throw new NotSupportedException($"layout: {n.Op} '{n.Name}' is not rank-4.");
                if (n.P is PadP pad)
                {
                    int r = 4;
                    // Pads hold all begin values, then all end values, so indices 0,1 and 4,5 are
                    // the N and C pads.
                    if (pad.Pads[0] != 0 || pad.Pads[1] != 0 || pad.Pads[r] != 0 || pad.Pads[r + 1] != 0)
                        throw new NotSupportedException($"layout: Pad '{n.Name}' pads N/C.");
                }
                if (n.P is ConvP cp)
                {
                    if (cp.Dilations.Any(d => d != 1)) throw new NotSupportedException(
                        $"layout: dilated Conv '{n.Name}'.");
                    // A fused add operand is read in the output's NHWC layout; a
                    // mismatched producer layout is relaid out like any other operand.
                    if (cp.AddValue >= 0) cp.AddValue = Need(cp.AddValue, Layout.Nhwc);
                }
                // Every op in this group reads its main input in NHWC and writes its output in
                // NHWC.
                Need(n, 0, Layout.Nhwc);
                // Resize inputs after the first are also required in NHWC.
                if (n.Op is ExecOp.ResizeBilinear or ExecOp.ResizeNearest)
                    for (int i = 1; i < n.In.Length; i++) Need(n, i, Layout.Nhwc);
                SetOut(n, Layout.Nhwc);
                break;
            case ExecOp.ChannelGate:                    // same NHWC contract as a conv
                Need(n, 0, Layout.Nhwc);
                SetOut(n, Layout.Nhwc);
                break;
            case ExecOp.Attention:                      // inputs keep their layouts; output layout from its parameters
                foreach (var ia in n.In) LayoutOf(ia);
                // A null OutLayout means declaration order.
                SetOut(n, ((AttentionP)n.P).OutLayout ?? Layout.Identity(_values[n.Out[0]].Shape.Length));
                break;
            case ExecOp.Ext: n.Ext!.PlanLayout(this, n); break;
            case ExecOp.LayerNorm:
            case ExecOp.Gemm:
            case ExecOp.Softmax:
            case ExecOp.ReduceMean:
                // The last axis must sit innermost physically (a trailing 1-dim never matters);
                // a rank change falls back to declaration order.
                {
                    int src = n.In[0], outRank = _values[n.Out[0]].Shape.Length;
                    // When ranks differ, no permuted layout can carry over, so the input is made
                    // identity and the output is identity too.
                    if (!LastInnermost(_values[src].Shape, LayoutOf(src)) || _values[src].Shape.Length != _values[n.Out[0]].Shape.Length)
                        Need(n, 0, Layout.Identity(_values[src].Shape.Length));
                    // In[0] is read again because Need may have replaced it with a relayout copy.
                    SetOut(n, _values[src].Shape.Length == outRank ? LayoutOf(n.In[0]) : Layout.Identity(outRank));
                }
                break;
            case ExecOp.MatMul:
                // Both operands and the output in declaration order.
                Need(n, 0, Layout.Identity(_values[n.In[0]].Shape.Length));
                Need(n, 1, Layout.Identity(_values[n.In[1]].Shape.Length));
                SetOut(n, Layout.Identity(_values[n.Out[0]].Shape.Length));
                break;
            case ExecOp.Elementwise:
                {
                    var os = _values[n.Out[0]].Shape;
                    int rank = os.Length;
                    // Reference operand: prefer an activation with the output's own shape, in
                    // NHWC, then any activation with the output's shape; identity otherwise.
                    int refIdx = Array.FindIndex(n.In, v => _values[v].IsActivation
                        && _values[v].Shape.SequenceEqual(os) && rank == 4 && Layout.Equivalent(os, LayoutOf(v), Layout.Nhwc));
                    if (refIdx < 0) refIdx = Array.FindIndex(n.In, v => _values[v].IsActivation && _values[v].Shape.SequenceEqual(os));
                    var refL = refIdx >= 0 ? LayoutOf(n.In[refIdx]) : Layout.Identity(rank);
                    for (int k = 0; k < n.In.Length; k++)
                    {
                        var op = _values[n.In[k]];
                        // A single element broadcasts the same under any layout, so it is never
                        // copied.
                        if (op.ElementCount == 1) continue;
                        // Example: with refL [0,2,3,1], a rank-1 operand (off 3) keeps only dim 3
                        // and gets target [0]. A rank-3 operand (off 1) gets [1,2,0].
                        int off = rank - op.Shape.Length;
                        // Broadcast operands: the dims the operand actually has, in the
                        // reference's physical order.
                        var target = refL.Where(d => d >= off).Select(d => d - off).ToArray();
                        Need(n, k, target);
                    }
                    SetOut(n, refL);
                    break;
                }
            case ExecOp.Relu: case ExecOp.Sigmoid: case ExecOp.Erf: case ExecOp.Gelu:
            case ExecOp.Copy: case ExecOp.HardSigmoid: case ExecOp.Sqrt: case ExecOp.HardSwish:
            case ExecOp.Swish: case ExecOp.LeakyRelu: case ExecOp.Tanh: case ExecOp.Clip:
                SetOut(n, LayoutOf(n.In[0]));
                break;
            case ExecOp.Slice:
                {
                    var l = LayoutOf(n.In[0]);
                    int rank = l.Length;
                    var s = (SliceP)n.P!;
                    // Negative axes are normalized first, then replaced by their physical slot.
                    // This rewrites the SliceP in place.
                    for (int k = 0; k < s.Axes.Length; k++) s.Axes[k] = Array.IndexOf(l, s.Axes[k] < 0 ? s.Axes[k] + rank : s.Axes[k]);
                    // Axes now name physical positions; the output keeps the input's layout.
                    SetOut(n, l);
                    break;
                }
            case ExecOp.Concat:
                {
                    // If any rank-4 input is already NHWC, NHWC becomes the target so only the
                    // others are copied. Otherwise the first input's layout is the target.
                    var target = LayoutOf(n.In[0]);
                    foreach (var v in n.In)
                        if (_values[v].Shape.Length == 4 && Layout.Equivalent(_values[v].Shape, LayoutOf(v), Layout.Nhwc)) { target = Layout.Nhwc; break; }
                    Need(n, 0, target);
                    for (int k = 1; k < n.In.Length; k++) Need(n, k, target);
                    var c = (ConcatP)n.P!;
                    // Axis becomes a physical slot. For example, channel axis 1 under Nhwc becomes
                    // 3.
                    c.Axis = Array.IndexOf(target, c.Axis);
                    SetOut(n, target);
                    break;
                }
            default:
                throw new NotSupportedException($"layout: no rule for {n.Op} '{n.Name}'.");
        }
    }
}
