/*
 * Turns a parsed ONNX model plus a concrete input shape into an ExecPlan: a list of executable
 * nodes that work over one float arena. Compiler.Run registers initializers as constants and binds
 * each runtime input to a fresh buffer. It then lowers graph nodes in order through EmitNode,
 * which folds Shape, Size, Constant and integer-only arithmetic into constant values and emits
 * ExecNodes for float work. FuseAndPlan then prunes nodes that do not feed the requested output,
 * rewrites node patterns in place, optionally applies the NHWC layout rewrite and memory fusions,
 * and finally assigns arena offsets from buffer lifetimes. Values are addressed by their index in
 * a shared list and buffers by their index into a size list; reshapes and other views reuse a
 * buffer and point back through AliasOf. UseIndex and BufIndex are lookup tables that individual
 * fusions build and keep current while they edit the node list.
 */
using Sdcb.SimdOnnx.Onnx;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>
/// Compiles a parsed graph into an <see cref="ExecPlan"/>: folds constants, lowers each node
/// into a concretely-shaped <see cref="ExecNode"/>, fuses elementwise epilogues and plans a
/// greedy arena over tensor lifetimes.
/// </summary>
internal static class GraphCompiler
{
    /// <summary>
    /// Shorthand that compiles with CompileOptions.Default. inputShape always binds the first
    /// runtime graph input; any later inputs must get their shapes from the options or from the
    /// model's declared shapes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static ExecPlan Compile(OnnxModel model, ReadOnlySpan<int> inputShape)
        => Compile(model, inputShape, CompileOptions.Default);

    /// <summary>
    /// A new Compiler is built for every call, so value, buffer and node lists never carry over
    /// between two compilations of the same model.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static ExecPlan Compile(OnnxModel model, ReadOnlySpan<int> inputShape, CompileOptions opt)
        => new Compiler(model).Run(inputShape, opt);

    /// <summary>
    /// A small convolution the GPU path handles: group 1, fewer than 8 input channels, up to
    /// 128 output channels in multiples of 8, at most 4096 weights, unit stride and dilation,
    /// and no activation or Relu.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static bool GpuSmallConv(ConvP cp, int[] wShape, int ic)
        => cp.Group == 1 && ic < 8 && wShape.Length == 4 && wShape[0] % 8 == 0 && wShape[0] <= 128
           && (long)wShape[0] * ic * wShape[2] * wShape[3] <= 4096
           && cp.Strides.All(s => s == 1) && cp.Dilations.All(d => d == 1)
           && (cp.Act == ActivationKind.None || cp.Act == ActivationKind.Relu);

    /// <summary>The compile pipeline; see <see cref="GraphCompiler.Compile(OnnxModel, ReadOnlySpan{int}, CompileOptions)"/>.</summary>
    private sealed class Compiler
    {
        /// <summary>
        /// The model being compiled. It supplies the graph and the opset, and computed constant
        /// arrays are interned (Intern) or derived (Derive) through it under a string key.
        /// </summary>
        private readonly OnnxModel _m;
        /// <summary>
        /// Every value, constant or runtime, in creation order. A value id is its index here, and
        /// every ExecNode In/Out entry is such an id. The fusions shown here only append to this
        /// list and never remove entries, so ids stay stable through them.
        /// </summary>
        private readonly List<CValue> _values = new();
        /// <summary>
        /// Maps ONNX tensor names to value ids. A later value with the same name replaces the
        /// mapping. Unnamed values are never entered, so they can be reached only by id.
        /// </summary>
        private readonly Dictionary<string, int> _byName = new(StringComparer.Ordinal);
        /// <summary>
        /// Exec nodes in emission order, which follows graph node order. Prune and several fusions
        /// scan this list on the assumption that every producer comes before its readers.
        /// </summary>
        private readonly List<ExecNode> _nodes = new();
        /// <summary>Index of the graph node currently being emitted; stamped onto the
        /// exec nodes it emits.</summary>
        private int _curNi;
        /// <summary>
        /// Float element count per buffer id. Buffers are kept apart from values because views such
        /// as Reshape, Squeeze and Identity put several values on one buffer. PlanArena later gives
        /// each buffer an offset.
        /// </summary>
        private readonly List<int> _bufSize = new();
        /// <summary>
        /// Value id of the first runtime input. It is -1 until Run binds the inputs, and then
        /// mirrors the first entry of _inputValues.
        /// </summary>
        private int _inputValue = -1;
        /// <summary>
        /// Value ids of all runtime graph inputs, in graph input order. Entry 0 is the input shaped
        /// by the inputShape argument.
        /// </summary>
        private readonly List<int> _inputValues = new();

        /// <summary>
        /// Only stores the model. Run fills the lists without ever clearing them, so one instance
        /// serves exactly one compilation.
        /// </summary>
        public Compiler(OnnxModel m) => _m = m;

        /// <summary>
        /// Registers a value and returns its id, which is the list length before the add, so ids
        /// are dense from 0. A named value also becomes the current target of its name in _byName.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private int AddValue(CValue v)
        {
            int id = _values.Count;
            _values.Add(v);
            if (v.Name.Length > 0) _byName[v.Name] = id;
            return id;
        }

        /// <summary>
        /// Allocates a buffer id with a size in floats. Only the size is recorded here; the offset
        /// comes from PlanArena once lifetimes are known.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private int NewBuf(int size)
        {
            int id = _bufSize.Count;
            _bufSize.Add(size);
            return id;
        }

        /// <summary>
        /// Shorthand for the value with a given id.
        /// </summary>
        private CValue V(int id) => _values[id];

        /// <summary>An optional input; an empty name (ONNX says "not provided") yields -1.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private int Input(int i, OnnxNodeData n)
        {
            // Nodes are lowered in graph order. A name that is not yet in _byName was therefore
            // produced by no initializer, input or earlier node, and that case throws
            // InvalidDataException instead of returning -1.
            string name = n.Inputs[i];
            if (name.Length == 0) return -1;
            if (!_byName.TryGetValue(name, out int id))
            {
                throw new InvalidDataException($"Node '{n.Name}' ({n.OpType}): input '{name}' not produced.");
            }
            return id;
        }

        /// <summary>
        /// Resolves inputs from index skip onward into value ids. Omitted optional inputs (empty
        /// names) come back as -1 entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private int[] Inputs(OnnxNodeData n, int skip = 0)
        {
            int[] r = new int[n.Inputs.Count - skip];
            for (int i = skip; i < n.Inputs.Count; i++) r[i - skip] = Input(i, n);
            return r;
        }

        /// <summary>An ints argument taken from input <paramref name="i"/> when given, else from
        /// attribute <paramref name="attr"/>; null when neither is present.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private long[]? IntsArg(OnnxNodeData n, int i, string attr)
        {
            // A provided input takes precedence over the attribute. Only the input's Ints array is
            // read, so it has to be an integer constant that was already folded at compile time.
            if (n.Inputs.Count > i && n.Inputs[i].Length > 0)
            {
                return V(Input(i, n)).Ints;
            }
            // IntsAttr returns an empty array both for a missing attribute and for an empty one.
            // Checking Attr tells the two apart: null is returned only when the attribute is
            // absent.
            long[] a = n.IntsAttr(attr);
            return a.Length == 0 && n.Attr(attr) is null ? null : a;
        }

        /// <summary>
        /// Adds the output value, appends one ExecNode that reads ins and writes that value, and
        /// stamps the node with the current graph node index and name. It returns the output id so
        /// lowering code can chain a second node onto it, as BatchNorm and Gemm do.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private int Emit(ExecOp op, int[] ins, CValue output, object? p, OnnxNodeData n)
        {
            int o = AddValue(output);
            _nodes.Add(new ExecNode { Op = op, In = ins, Out = new[] { o }, P = p, SrcNode = _curNi, Name = n.Name });
            return o;
        }

        /// <summary>Constants -> inputs -> per-node emit -> fuse -> plan.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public ExecPlan Run(ReadOnlySpan<int> inputShape, CompileOptions opt)
        {
            // These are capacity hints only: about two values per graph node plus the
            // initializers, with some slack. The lists still grow past them when lowering emits
            // more.
            OnnxGraphData g = _m.Graph;
            _values.Capacity = g.Initializers.Count + 2 * g.Nodes.Count + 16;
            _nodes.Capacity = g.Nodes.Count + 16;
            _bufSize.Capacity = g.Nodes.Count + 16;
            _byName.EnsureCapacity(g.Initializers.Count + 2 * g.Nodes.Count + 16);
            // Initializers are registered before the inputs. A graph input that also has an
            // initializer then already resolves as a constant in the filter below.
            foreach (OnnxTensorData t in g.Initializers)
            {
                int[] dims = t.DimsArray();
                // Every element type other than FLOAT is stored as int64 values with
                // its type code kept.
                if (t.DataType == OnnxDataType.Float)
                {
                    AddValue(new CValue { Name = t.Name, Shape = dims, DType = OnnxDataType.Float, Floats = t.AsFloats() });
                }
                else
                {
                    AddValue(new CValue { Name = t.Name, Shape = dims, DType = t.DataType, Ints = t.AsInt64s() });
                }
            }

            // Runtime inputs are the graph inputs with no initializer of the same name. Only these
            // get buffers and need concrete shapes.
            List<OnnxValueInfoData> runtimeInputs = g.Inputs.Where(i => !_byName.ContainsKey(i.Name)).ToList();
            // A graph whose inputs are all initializers has nothing to feed at run time, so it is
            // rejected.
            if (runtimeInputs.Count == 0) throw new NotSupportedException("The graph has no input.");
            for (int k = 0; k < runtimeInputs.Count; k++)
            {
                int[] shape;
                // Shape source per input. Index 0 always takes inputShape. Input k ≥ 1 takes
                // InputShapes[k-1] when that entry exists and is non-null, otherwise its declared
                // shape if every dim is positive, and otherwise compilation fails. Example: with
                // three runtime inputs and InputShapes = [null, [1,3]], input 1 falls back to its
                // declared shape and input 2 uses [1,3].
                if (k == 0) shape = inputShape.ToArray();
                else if (opt.InputShapes is { } supplemental
                         && supplemental.Count >= k
                         && supplemental[k - 1] is { } suppliedShape) shape = (int[])suppliedShape.Clone();
                else if (runtimeInputs[k].Shape is { } declared && declared.All(d => d > 0)) shape = declared;
                else throw new ArgumentException($"Graph input '{runtimeInputs[k].Name}' has dynamic dims: "
                    + "pass its shape in CompileOptions.InputShapes.", nameof(opt));
                // The element count is the product of the dims; for example, [1,3,224,224] gives a
                // buffer of 150528 floats.
                int size = 1;
                foreach (int d in shape) size *= d;
                int buf = NewBuf(size);
                // Runtime inputs are always typed Float here, whatever element type the graph
                // declares for them.
                _inputValues.Add(AddValue(new CValue { Name = runtimeInputs[k].Name, Shape = shape, DType = OnnxDataType.Float, Buf = buf }));
            }
            // Kept alongside the list; FuseAndPlan itself takes the first entry of the array it is
            // passed.
            _inputValue = _inputValues[0];

            // _curNi is set before each EmitNode, so every exec node emitted for a graph node
            // carries that node's index in SrcNode.
            for (int ni = 0; ni < g.Nodes.Count; ni++)
            {
                OnnxNodeData n = g.Nodes[ni];
                _curNi = ni;
                EmitNode(n);
            }

            // OutputName may name any produced tensor, including an intermediate one. Prune inside
            // FuseAndPlan then drops every node that does not feed it.
            if (opt.OutputName is { } requested)
            {
                if (!_byName.TryGetValue(requested, out int wanted))
                {
                    throw new ArgumentException($"Tensor '{requested}' is not produced by the graph.", nameof(opt));
                }
                return FuseAndPlan(_m, _nodes, _values, _bufSize, _inputValues.ToArray(), wanted, opt);
            }
            // Without an explicit OutputName the graph must have exactly one output. The
            // dictionary lookup below throws KeyNotFoundException if that output was never
            // produced.
            if (g.Outputs.Count != 1) throw new NotSupportedException("Expected single graph output.");
            int outVal = _byName[g.Outputs[0].Name];
            return FuseAndPlan(_m, _nodes, _values, _bufSize, _inputValues.ToArray(), outVal, opt);
        }

        // ---------- planning ----------

        /// <summary>Dead-code elimination, producer/consumer fusions (<see cref="Fuse"/>), the
        /// optional NHWC rewrite and memory fusions, then the arena plan.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static ExecPlan FuseAndPlan(OnnxModel model, List<ExecNode> nodes, List<CValue> values, List<int> bufSize, int[] inputValues, int outputValue, CompileOptions opt)
        {
            // Debug label of the form v<value>/b<buffer>[shape], with the layout appended when one
            // is set and it is not the identity; -1 prints as "-". Example: value 7 in buffer 3
            // with shape [1,64,56,56] prints v7/b3[1x64x56x56].
            string Describe(int v)
            {
                if (v < 0) return "-";
                int[]? layout = values[v].Layout;
                return $"v{v}/b{values[v].Buf}[{string.Join('x', values[v].Shape)}]{(layout != null && !Layout.IsIdentity(layout) ? Layout.Str(layout) : "")}";
            }

            // The first runtime input becomes the plan's InputValue; all inputs still go to the
            // arena planner.
            int inputValue = inputValues[0];
            // Prune before fusing so dead branches don't sit between fusion candidates.
            Prune(nodes, values, outputValue);
            // Fusion runs only when the options request it and the NOFUSE flag from Env is not
            // "1". With fusion off, only pruning, the optional NHWC rewrite and arena planning
            // remain.
            bool fuse = opt.Fuse && Env.Flag("NOFUSE") != "1";
            if (fuse)
            {
                // Order matters here. Structural pattern fusions run first, then logical-stage
                // passes (built-in and extension), then the Resize+Add fusion, which is tried only
                // when an NHWC plan is requested.
                Fuse(model, nodes, values, outputValue, opt);
                RunPasses(PassStage.Logical, nodes, values, outputValue, opt);
                if (opt.Nhwc && Env.Flag("NOFUSE_UP") != "1") FuseResizeAdd(nodes, values, outputValue);
            }
            // The layout planner may rewrite nodes, values and buffers, and may replace
            // outputValue. That is why outputValue is passed by ref and why every later step uses
            // the updated value.
            if (opt.Nhwc) LayoutPlanner.Run(nodes, values, bufSize, inputValues, ref outputValue, opt.PhysicalIo, opt.PhysicalIo && !opt.LogicalOutput);
            // After the NHWC rewrite, whose boundary transposes block the conv→pool pattern.
            if (opt.Nhwc && opt.MemFuse && CompileOptions.MemFusions && fuse)
            {
                // Physical-stage passes and FuseMemory work on the rewritten NHWC graph. They run
                // only when NHWC, memory fusion (both in the options and in
                // CompileOptions.MemFusions) and fusion itself are all enabled.
                RunPasses(PassStage.Physical, nodes, values, outputValue, opt);
                FuseMemory(nodes, values, outputValue, opt.Gpu);
            }
            // Arena planning comes last because buffer lifetimes are taken from the final node
            // order. It yields one offset per buffer and the total arena size in floats.
            PlanArena(nodes, values, bufSize, inputValues, outputValue, opt.ReleaseInputs, out int[] offsets, out int arenaFloats);
            // DUMP=2 lists every node on stderr: its index, op, input and output labels, and the
            // parameters most useful for checking which fusions fired.
            if (Env.Flag("DUMP") == "2")
            {
                for (int di = 0; di < nodes.Count; di++)
                {
                    ExecNode node = nodes[di];
                    string d = node.P switch
                    {
                        TransposeP t => " perm=[" + string.Join(',', t.Perm) + "]",
                        ConvP c => $" k={c.Kernel[0]}x{c.Kernel[1]} s={c.Strides[0]} g={c.Group} add={Describe(c.AddValue)} act={c.Act}" + (c.Pool is { } q ? " +maxpool" + (q.FuseRelu ? "+relu" : "") : ""),
                        GemmP pm => $" act={pm.Act}",
                        ConcatP a2 => $" axis={a2.Axis}",
                        EwP e2 => $" {e2.Op} act={e2.Act}",
                        _ => node.Ext is { } x ? $" {x.Name} {node.P}" : "",
                    };
                    Console.Error.WriteLine($"  #{di,-3} {node.Op,-14} {string.Join(' ', node.In.Select(Describe))} -> {string.Join(' ', node.Out.Select(Describe))}{d}");
                }
            }
            // DUMP=1 prints the node count, the arena size in MB (floats × 4 bytes / 10^6) and a
            // per-op histogram, most frequent first. Extension nodes are counted under their
            // extension name.
            if (Env.Flag("DUMP") == "1")
            {
                var counts = nodes.GroupBy(n => n.Ext?.Name ?? n.Op.ToString()).OrderByDescending(g => g.Count());
                Console.Error.WriteLine($"[plan] {nodes.Count} nodes, arena {arenaFloats * 4.0 / 1_000_000:F1} MB");
                foreach (var g in counts) Console.Error.WriteLine($"  {g.Key,-14} x{g.Count()}");
            }
            // The plan receives array copies of the node, value and buffer lists. PhysicalIo is
            // reported only when the NHWC path is on.
            return new ExecPlan
            {
                Nodes = nodes.ToArray(), Values = values.ToArray(), BufSize = bufSize.ToArray(),
                BufOffset = offsets, ArenaFloats = arenaFloats, InputValue = inputValue, InputValues = inputValues, OutputValue = outputValue,
                Nhwc = opt.Nhwc, PhysicalIo = opt.Nhwc && opt.PhysicalIo, Options = opt
            };
        }

        // ---------- optimization pipeline ----------

        /// <summary>Dead-code elimination: keep nodes that transitively feed <paramref name="outputValue"/>.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void Prune(List<ExecNode> nodes, List<CValue> values, int outputValue)
        {
            // Set of live value ids, seeded from the output and grown backwards.
            var live = new HashSet<int>();
            // Marking follows AliasOf, so a live view keeps its source value live too. The loop
            // stops at the first value that is already in the set.
            void Mark(int v) { while (v >= 0 && live.Add(v)) v = values[v].AliasOf; }   // aliased storage = its root
            Mark(outputValue);
            // One backward pass is enough because producers come before readers: when a node is
            // reached, every kept node that reads its outputs has already marked them.
            bool[] keep = new bool[nodes.Count];
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                ExecNode m = nodes[i];
                // A node is kept when any of its outputs is live. A kept node then marks its
                // inputs and the values its parameters refer to (ParamRefs).
                foreach (int o in m.Out) if (live.Contains(o)) { keep[i] = true; break; }
                if (keep[i])
                {
                    foreach (int v in m.In) Mark(v);
                    foreach (int v in m.ParamRefs()) Mark(v);
                }
            }
            // Stable in-place compaction: kept nodes slide down in their original order, and the
            // leftover tail is cut off.
            int w = 0;
            for (int r = 0; r < nodes.Count; r++) if (keep[r]) nodes[w++] = nodes[r];
            nodes.RemoveRange(w, nodes.Count - w);
        }

        /// <summary>Runs every <see cref="GraphPass"/> matching <paramref name="stage"/> —
        /// the built-in folds plus anything registered in <see cref="CompileOptions.Extensions"/>.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void RunPasses(PassStage stage, List<ExecNode> nodes, List<CValue> values, int outputValue, CompileOptions opt)
        {
            // One PassContext is shared by every pass of this stage, so each pass sees the node
            // list exactly as the previous pass left it.
            var ctx = new PassContext(nodes, values, outputValue, opt);
            if (stage == PassStage.Logical)
            {
                // The built-in logical passes run in a fixed order, each switched on by its own
                // option.
                if (opt.FuseChannelShift) FuseShiftPass.Instance.Run(ctx);
                if (opt.FuseUpHead) FuseUpHeadPass.Instance.Run(ctx);
                if (opt.FuseSafeDiv) FuseSafeDivPass.Instance.Run(ctx);
            }
            else if (opt.FuseUpHead)
            {
                // At the physical stage, the only built-in pass is the up-head skip-recompute
                // pass, and it runs only when FuseUpHead is on.
                UpHeadSkipRecomputePass.Instance.Run(ctx);
            }
            // Extension passes run after the built-ins, in registration order, filtered to the
            // current stage.
            if (opt.Extensions is { } ext)
                foreach (GraphPass p in ext.Passes)
                    if (p.Stage == stage) p.Run(ctx);
        }

        /// <summary>
        /// Applies the producer/consumer pattern fusions in a fixed order. Each step edits the
        /// shared node list in place and sees the result of the step before it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void Fuse(OnnxModel model, List<ExecNode> nodes, List<CValue> values, int outputValue, CompileOptions opt)
        {
            // Pad folding: a 2-D spatial Pad feeding a Conv becomes that conv's pads, with the
            // pad mode and value carried over.
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode m = nodes[i];
                // Only Conv nodes are candidates for pad folding.
                if (m.Op != ExecOp.Conv || m.P is not ConvP cp) continue;
                if (cp.Pads.Any(p => p != 0)) continue;   // already explicit: can't compose
                int src = m.In[0];
                // The Pad must be the node that writes exactly the conv's data input, and that
                // value must be read by this conv alone, so removing the Pad affects no other
                // reader.
                ExecNode? pad = nodes.FirstOrDefault(q => q.Out.Length == 1 && q.Out[0] == src && q.Op == ExecOp.Pad);
                if (pad is null || !SoleUse(nodes, src, i)) continue;
                // The Pad must leave the batch and channel axes unpadded at both ends.
                if (pad.P is not PadP pp || !PadsOnlySpatial(pp.Pads, values[src].Shape.Length)) continue;
                // PadP is [b0,b1,b2,b3,e0,e1,e2,e3]; Conv order is [h_begin,w_begin,h_end,w_end].
                cp.Pads = new[] { pp.Pads[2], pp.Pads[3], pp.Pads[2 + values[src].Shape.Length], pp.Pads[3 + values[src].Shape.Length] };
                cp.PadMode = pp.Mode;
                cp.PadValue = pp.Value;
                // The conv now reads the Pad's input directly.
                m.In[0] = pad.In[0];
                // The Pad sits before the conv, so removing it shifts the conv and every later
                // node down by one. Decrementing i keeps the node that now sits at index i from
                // being skipped.
                nodes.RemoveAt(nodes.IndexOf(pad)); i--;
            }
            // The bias, LayerNorm and gated-activation rewrites run on the list left by pad
            // folding, before the Relu pairing below.
            FuseBiasAdd(model, nodes, values, outputValue);
            FuseLayerNorm(nodes, values);
            FuseGatedAct(nodes, values, outputValue);
            // A Relu fuses only into the node immediately before it, and only when that node's
            // output is read by the Relu alone. A Relu further away is left to FuseLateAct.
            for (int i = 0; i + 1 < nodes.Count; i++)
            {
                ExecNode c = nodes[i];
                ExecNode r = nodes[i + 1];
                if (c.Op == ExecOp.Conv && r.Op == ExecOp.Relu && r.In[0] == c.Out[0] && SoleUse(nodes, c.Out[0], i + 1))
                {
                    ((ConvP)c.P).Act = ActivationKind.Relu;
                    // The producer takes over the Relu's output value, so nodes reading that value
                    // need no rewiring, and the producer's old output loses its only reader.
                    c.Out = new[] { r.Out[0] };
                    nodes.RemoveAt(i + 1);
                    // Stepping back re-tests the same producer against the node that now follows
                    // it.
                    i--;
                }
                else if (c.Op == ExecOp.MaxPool && r.Op == ExecOp.Relu && r.In[0] == c.Out[0] && SoleUse(nodes, c.Out[0], i + 1))
                {
                    ((PoolP)c.P).FuseRelu = true;
                    c.Out = new[] { r.Out[0] };
                    nodes.RemoveAt(i + 1);
                    i--;
                }
                else if (c.Op == ExecOp.ResizeBilinear && r.Op == ExecOp.Relu && r.In[0] == c.Out[0] && SoleUse(nodes, c.Out[0], i + 1))
                {
                    ((ResizeP)c.P).FuseRelu = true;
                    c.Out = new[] { r.Out[0] };
                    nodes.RemoveAt(i + 1);
                    i--;
                }
                else if (c.Op == ExecOp.Elementwise && r.Op == ExecOp.Relu && r.In[0] == c.Out[0] && SoleUse(nodes, c.Out[0], i + 1))
                {
                    ((EwP)c.P).Act = ActivationKind.Relu;
                    c.Out = new[] { r.Out[0] };
                    nodes.RemoveAt(i + 1);
                    i--;
                }
            }
            // The remaining fusions, in order: residual add into conv, the Gelu chains,
            // ConvTranspose bias, activation/transpose reordering, late activation fusion,
            // squeeze-excite gates, scaled tanh and space-to-depth.
            FuseConvResidual(nodes, values, outputValue);
            FuseGelu(nodes, values);
            FuseConvTBias(nodes, values);
            CommuteActBeforeTranspose(nodes, values);
            FuseLateAct(nodes, values);
            // The squeeze-excite gate fusion is skipped when the NOFUSE_SE flag is "1".
            if (Env.Flag("NOFUSE_SE") != "1") FuseChannelGate(nodes, values, outputValue);
            FuseScaledTanh(nodes, values, outputValue);
            FuseSpaceToDepth(nodes, values, outputValue);
            // Attention fusion is tried only for GPU plans and only when NOFUSE_ATTN is not "1".
            // It returns true when it rewrote something, and pruning then drops the nodes left
            // without readers.
            if (opt.Gpu && Env.Flag("NOFUSE_ATTN") != "1" && FuseAttention(nodes, values, outputValue)) Prune(nodes, values, outputValue);
        }

        /// <summary>
        /// Collapses the squeeze-excite gate
        /// <c>Sigmoid/HardSigmoid(Conv1x1(act(Conv1x1(GlobalAvgPool(x)))))</c> into a single
        /// <see cref="ExecOp.ChannelGate"/> on <c>x</c>. Afterwards <c>Add(x, x × gate(x))</c>
        /// becomes the gate's multiply alone, with the gate's <see cref="ChannelGateP.Offset"/> set to 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseChannelGate(List<ExecNode> nodes, List<CValue> values, int outputValue)
        {
            // Pointwise means a plain 1×1, group-1, stride-1 conv with no padding, no dilation, no
            // residual add and no fused pool, which mixes channels independently at every pixel.
            static bool Pointwise(ConvP c) => c.Group == 1 && c.Kernel is { Length: 2 } k && k[0] == 1 && k[1] == 1
                && c.Strides is { Length: 2 } s && s[0] == 1 && s[1] == 1 && c.Pads.All(p => p == 0)
                && c.Dilations.All(d => d == 1) && c.AddValue < 0 && c.Pool is null;

            // The buffer index is built once and kept current through SetProducer and Unread as
            // nodes are replaced.
            var ix = new BufIndex(nodes, values, outputValue);
            bool changed = false;
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode m = nodes[i];
                // Matching starts at the sigmoid end of the gate and walks producers backwards:
                // conv2, then conv1, then GlobalAvgPool.
                if (m.Op != ExecOp.Sigmoid && m.Op != ExecOp.HardSigmoid) continue;
                if (m.In.Length != 1) continue;
                // ProducerSqueezed allows size-1 views between the steps, such as a [1,C,1,1]
                // pooled output reshaped to [1,C]. Each intermediate must also be read only once.
                ExecNode? conv2 = ProducerSqueezed(m.In[0], values, ix);     // 1×1, identity act
                if (conv2 is not { P: ConvP cp2 } || !Pointwise(cp2) || cp2.Act != ActivationKind.None) continue;
                ExecNode? conv1 = ProducerSqueezed(conv2.In[0], values, ix);  // 1×1, identity or Relu
                if (conv1 is not { P: ConvP cp1 } || !Pointwise(cp1)
                    || cp1.Act is not (ActivationKind.None or ActivationKind.Relu)) continue;
                ExecNode? gap = ProducerSqueezed(conv1.In[0], values, ix);     // GlobalAvgPool
                if (gap is not { Op: ExecOp.GlobalAvgPool }) continue;
                int src = gap.In[0];
                int[] w1 = values[conv1.In[1]].Shape, w2 = values[conv2.In[1]].Shape;
                // x must be 4-D, and both weight tensors must be 4-D constant floats.
                if (values[src].Shape.Length != 4 || w1.Length != 4 || w2.Length != 4
                    || values[conv1.In[1]].Floats is null || values[conv2.In[1]].Floats is null) continue;
                // Shape chain: conv1 maps C channels to o and conv2 maps o back to C, with C at
                // most 2048 and o at most 1024. Example: C = 64 reduced to o = 16 means weights
                // [16,64,1,1] and [64,16,1,1].
                int C = values[src].Shape[1];
                int o = w1[0];
                if (w1[1] != C || w2[0] != C || w2[1] != o || C > 2048 || o > 1024) continue;
                // Both conv biases and conv1's activation carry over. A HardSigmoid also passes
                // its alpha and beta, while a plain Sigmoid leaves Hard unset.
                var p = new ChannelGateP { B1 = cp1.BiasValue, B2 = cp2.BiasValue, Act1 = cp1.Act };
                if (m.P is HardSigmoidP h)
                {
                    p.Hard = true;
                    p.Alpha = h.Alpha;
                    p.Beta = h.Beta;
                }
                // The gate node reads x directly plus both weight tensors, and writes the
                // sigmoid's output value, so the readers of the gate are untouched.
                var g = new ExecNode
                {
                    Op = ExecOp.ChannelGate,
                    In = new[] { src, conv1.In[1], conv2.In[1] },
                    Out = m.Out, P = p,
                    SrcNode = m.SrcNode, Name = m.Name
                };
                // Replaced nodes are set to null instead of being removed, so index i and the node
                // references held elsewhere stay valid. The nulls are compacted after the loop.
                nodes[nodes.IndexOf(gap)] = null!;
                nodes[nodes.IndexOf(conv1)] = null!;
                nodes[nodes.IndexOf(conv2)] = null!;
                nodes[i] = g;
                // The gate's output buffer now has the new node as its producer, which the
                // residual stage below looks up.
                ix.SetProducer(m.Out[0], g);
                changed = true;
            }
            // The residual stage runs only after at least one gate was formed.
            if (!changed) return;
            nodes.RemoveAll(n => n is null);
            // Add(x, x × gate(x)) = x × (gate(x) + 1): fold the add into the gate's offset.
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode m = nodes[i];
                // The candidate is a plain two-input Add. Each operand in turn is tried as x, with
                // the other operand as the product.
                if (m is not { Op: ExecOp.Elementwise, P: EwP { Op: EwOp.Add, Act: ActivationKind.None } } || m.In.Length != 2) continue;
                for (int k = 0; k < 2; k++)
                {
                    int gv = m.In[k], dead = m.In[1 - k];
                    // The product must be read only by this Add, because its value stops being
                    // written once the Mul takes over the Add's output.
                    if (!ix.Single(dead)) continue;
                    ExecNode? one = ix.Producer(dead);
                    if (one is not { Op: ExecOp.Elementwise } || one.P is not EwP { Op: EwOp.Mul, Act: ActivationKind.None }
                        || one.In.Length != 2 || one.Out[0] != dead) continue;
                    // cc is the Mul operand that is not x; it is -1 when x is not one of the Mul's
                    // inputs.
                    int cc = one.In[0] == gv ? one.In[1] : one.In[1] == gv ? one.In[0] : -1;
                    if (cc < 0 || !ix.Single(cc)) continue;
                    ExecNode? g = ix.Producer(cc);
                    // The gate must not already carry an offset and must gate this same x. x must
                    // also have the Add's output shape, so no broadcast is lost.
                    if (g is not { P: ChannelGateP { Offset: 0f } gp } || g.In[0] != gv
                        || !values[gv].Shape.SequenceEqual(values[m.Out[0]].Shape)) continue;
                    // With Offset 1 the gate emits g + 1, and x·(g + 1) equals x + x·g; for g =
                    // 0.3 both give 1.3·x. The Mul then writes the Add's output directly.
                    gp.Offset = 1f;
                    one.Out = m.Out;
                    ix.SetProducer(m.Out[0], one);
                    // The Add's read of x is gone, so x's reader count drops by one.
                    ix.Unread(gv);
                    nodes[i] = null!;
                    break;
                }
            }
            nodes.RemoveAll(n => n is null);
        }

        /// <summary>
        /// Folds a scalar multiply feeding a <see cref="ExecOp.Tanh"/> into its
        /// <see cref="TanhP.InScale"/>, and a scalar multiply that is the Tanh output's only
        /// reader into its <see cref="TanhP.OutScale"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseScaledTanh(List<ExecNode> nodes, List<CValue> values, int outputValue)
        {
            // Returns the value of a one-element float constant, or NaN as the "not a scalar"
            // marker. A constant that really holds NaN is therefore never folded.
            static float Scalar(List<CValue> values, int v)
            {
                float[]? f = values[v].Floats;
                return f is { Length: 1 } ? f[0] : float.NaN;
            }

            // Shared buffer index for the single-reader checks; it is updated when the Tanh takes
            // over a multiply's output.
            var ix = new BufIndex(nodes, values, outputValue);
            bool changed = false;
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode m = nodes[i];
                // Skips the nulls left by earlier folds in this loop.
                if (m is null || m.Op != ExecOp.Tanh || m.In.Length != 1) continue;
                // Existing TanhP parameters are kept and scaled further; a Tanh without parameters
                // starts from a fresh TanhP.
                var t = (TanhP)m.P ?? new TanhP();

                // InScale: the producing multiply by a scalar constant.
                if (ix.Single(m.In[0]) && ix.Producer(m.In[0]) is { Op: ExecOp.Elementwise } prev
                    && prev.P is EwP { Op: EwOp.Mul, Act: ActivationKind.None }
                    && prev.Out[0] == m.In[0] && prev.In.Length == 2)
                {
                    // Pre-scale: the Tanh input must be written by a scalar-constant Mul and read
                    // only by the Tanh. k is the scalar operand, with the second input checked
                    // first. The other operand must have the Tanh's shape, so dropping the Mul
                    // loses no broadcast.
                    int k = !float.IsNaN(Scalar(values, prev.In[1])) ? 1 : !float.IsNaN(Scalar(values, prev.In[0])) ? 0 : -1;
                    if (k >= 0 && values[prev.In[1 - k]].Shape.SequenceEqual(values[m.Out[0]].Shape))
                    {
                        // Scales multiply together. Example: Tanh(x·0.5)·2 ends with InScale 0.5
                        // and OutScale 2 on a single Tanh node.
                        t.InScale *= Scalar(values, prev.In[k]);
                        m.In = new[] { prev.In[1 - k] };
                        // The multiply is nulled and compacted after the loop.
                        nodes[nodes.IndexOf(prev)] = null!;
                        changed = true;
                    }
                }

                // OutScale: the single consuming multiply by a scalar constant.
                int o = m.Out[0];
                // Post-scale: the Tanh output must be read once, and the first reader found in the
                // list must be a plain two-input Mul.
                if (ix.Single(o) && nodes.Find(x => x is not null && x.In.Contains(o)) is { Op: ExecOp.Elementwise } next
                    && next.P is EwP { Op: EwOp.Mul, Act: ActivationKind.None } && next.In.Length == 2)
                {
                    // l is the index of the Mul's other operand, taken to be the scalar. The next
                    // check confirms that the Tanh output really is the remaining operand and that
                    // the scalar is a one-element constant.
                    int l = next.In[0] == o ? 1 : 0;
                    if (next.In[1 - l] == o && !float.IsNaN(Scalar(values, next.In[l]))
                        && values[next.Out[0]].Shape.SequenceEqual(values[o].Shape))
                    {
                        t.OutScale *= Scalar(values, next.In[l]);
                        // The Tanh now writes the Mul's output, so downstream readers are
                        // unchanged.
                        m.Out = next.Out;
                        ix.SetProducer(next.Out[0], m);
                        nodes[nodes.IndexOf(next)] = null!;
                        changed = true;
                    }
                }

                // Written back even when nothing was folded, so a Tanh that had no parameters now
                // carries a TanhP.
                m.P = t;
            }
            if (changed) nodes.RemoveAll(n => n is null);
        }

        /// <summary>
        /// Replaces a rank-≥5 <c>Transpose</c> that sits between a 4-D source and a 4-D view of
        /// its output and implements space-to-depth with one <see cref="ExecOp.SpaceToDepth"/>
        /// node. The index mapping is verified by probing, first for the CRD order, then DCR.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseSpaceToDepth(List<ExecNode> nodes, List<CValue> values, int outputValue)
        {
            // Anything that still refers to the value: a node input, a view, or the graph output.
            bool Referenced(int v)
            {
                // Scans every node input, every view and the graph output, so each call costs time
                // linear in the node and value counts.
                foreach (ExecNode n in nodes) if (n.In.Contains(v)) return true;
                foreach (CValue c in values) if (c.AliasOf == v) return true;
                return v == outputValue;
            }

            // Buffer index used to check that the transpose output is read exactly once.
            var ix = new BufIndex(nodes, values, outputValue);
            bool changed = false;
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode t = nodes[i];
                // Candidates are Transposes whose input has rank 5 or more: the middle step of a
                // reshape, transpose, reshape sequence.
                if (t.Op != ExecOp.Transpose || t.P is not TransposeP tp || t.In.Length != 1
                    || values[t.In[0]].Shape.Length < 5) continue;
                // xf walks back from the transpose input, through views that share its buffer, to
                // the underlying tensor. That tensor must be 4-D and own a buffer.
                int x = t.In[0], xf = x;
                while (values[xf].AliasOf is var a and >= 0 && values[a].Buf == values[xf].Buf) xf = a;
                if (values[xf].Shape.Length != 4 || values[xf].Buf < 0) continue;
                // y starts at the transpose output, which must not be the graph output and must be
                // read exactly once.
                int wb = values[t.Out[0]].Buf, y = t.Out[0];
                if (y == outputValue || !ix.Single(y)) continue;
                // Follows the chain of views of the transpose's buffer while exactly one
                // referenced view exists at each step; y ends at the last view in the chain.
                for (;;)
                {
                    // Follow the single referenced view of this storage.
                    int w = -1, cnt = 0;
                    for (int j = 0; j < values.Count; j++)
                        if (values[j].AliasOf == y && values[j].Buf == wb && Referenced(j)) { w = j; cnt++; }
                    if (cnt != 1) break;
                    y = w;
                }
                // At least one view must actually have been followed, and the final view must be
                // 4-D.
                if (y == t.Out[0] || values[y].Shape.Length != 4) continue;
                // No reads of the transpose's buffer other than through the final view.
                if (nodes.Any(n => n != t && n.In.Any(v => values[v].Buf == wb && v != y))) continue;
                // Block size check. Example: xs = [1,3,8,8] and ys = [1,12,4,4] give bb = 4 and b
                // = 2, and 8 = 4·2 on both spatial axes, so the pattern is a 2×2 space-to-depth.
                int[] xs = values[xf].Shape, ys = values[y].Shape;
                if (xs[0] != ys[0] || ys[1] % xs[1] != 0) continue;
                int bb = ys[1] / xs[1], b = (int)Math.Round(Math.Sqrt(bb));
                if (b < 2 || b * b != bb || xs[2] != ys[2] * b || xs[3] != ys[3] * b) continue;
                // ws is the transpose output shape and us its input shape; both are used to trace
                // where each destination element came from.
                int[] ws = values[t.Out[0]].Shape, us = values[x].Shape;
                // Probes the CRD channel order first, then DCR. When neither matches, the
                // transpose is left as it is.
                bool? crd = Holds(true) ? true : Holds(false) ? false : null;
                if (crd is null) continue;
                // y stops being a view. It keeps buffer wb, which the new node now writes in full.
                values[y].AliasOf = -1;
                // The new node reads xf directly, skipping the input view, and reuses
                // DepthToSpaceP to carry its block size and channel order. It replaces the
                // Transpose at the same position.
                nodes[i] = new ExecNode { Op = ExecOp.SpaceToDepth, In = new[] { xf }, Out = new[] { y }, P = new DepthToSpaceP { Block = b, Crd = crd.Value }, SrcNode = t.SrcNode, Name = t.Name };
                changed = true;

                // Checks sampled destination elements against the transpose: 256 structured
                // probes, then random ones, 4096 in all. The fixed seed makes the same probes run
                // on every compile, and a single mismatch rejects the channel order.
                bool Holds(bool crdOrder)
                {
                    long total = (long)ys[0] * ys[1] * ys[2] * ys[3];
                    var rng = new Random(17);
                    // 256 axis sweeps through mid-range coordinates, then random probes.
                    for (int s = 0; s < 4096; s++)
                    {
                        long n, c, h, wq;
                        if (s < 256)
                        {
                            // k is the axis being swept (four axes with 64 steps each), and stepk
                            // is the position along that axis.
                            int k = s / 64; int stepk = s % 64;
                            // Pin three axes at mid-range, walk the fourth across its extent.
                            long[] coord = { ys[0] / 2, ys[1] / 3, ys[2] / 3, ys[3] / 3 };
                            // Positions are spread over the axis. Example: with ys[2] = 4, step 40
                            // gives min(3, 40·4/64) = 2.
                            coord[k] = Math.Min(ys[k] - 1, (long)stepk * ys[k] / 64);
                            n = coord[0]; c = coord[1]; h = coord[2]; wq = coord[3];
                        }
                        else { long r = (long)(rng.NextDouble() * total); wq = r % ys[3]; r /= ys[3]; h = r % ys[2]; r /= ys[2]; c = r % ys[1]; n = r / ys[1]; }
                        // Row-major flat index of the destination element in y, which shares its
                        // data with the transpose output.
                        long yflat = ((n * ys[1] + c) * ys[2] + h) * ys[3] + wq;
                        // Src follows the actual transpose, while DestTerm computes where a true
                        // space-to-depth would read from.
                        if (Src(yflat) != DestTerm(n, c, h, wq, crdOrder)) return false;
                    }
                    return true;
                }
                // Maps a flat index in the transpose output to the flat index of the element it
                // copies from the transpose input.
                long Src(long yflat)
                {
                    // Source coords = destination coords permuted by the transpose.
                    Span<long> withDest = stackalloc long[ws.Length];
                    // withDest holds coordinates in the output shape ws; srcIdx holds the matching
                    // coordinates in the input shape us.
                    Span<long> srcIdx = stackalloc long[us.Length];
                    // Row-major decomposition of the flat index, with the last axis varying
                    // fastest.
                    for (int d = ws.Length - 1; d >= 0; d--) { withDest[d] = yflat % ws[d]; yflat /= ws[d]; }
                    // Output axis s takes its data from input axis Perm[s], so the coordinate is
                    // written back at that input position.
                    for (int s = 0; s < ws.Length; s++) srcIdx[tp.Perm[s]] = withDest[s];
                    // Relinearizes in us. Because x shares its buffer with xf in row-major order,
                    // the result is also a flat index into xf.
                    long lin = 0; for (int d = 0; d < us.Length; d++) lin = lin * us[d] + srcIdx[d]; return lin;
                }
                // Flat source index a space-to-depth of the given channel order reads for this destination element.
                long DestTerm(long n, long c, long h, long wq, bool crdOrder)
                {
                    // Channel c splits into a block offset hb and a source channel rb. CRD puts
                    // the offset fastest (c = rb·bb + hb), DCR puts the channel fastest (c = hb·ch
                    // + rb). Example: with DCR, ch = 3 and c = 7 give hb = 2 and rb = 1.
                    int ch = xs[1]; long hb = crdOrder ? c % bb : c / ch, rb = crdOrder ? c / bb : c % ch;
                    // h2 is the row offset and h1 the column offset inside the block; for hb = 2
                    // and b = 2 they are 1 and 0.
                    long h2 = hb / b; long h1 = hb % b;
                    // The source element is channel rb, row h·b + h2 and column wq·b + h1 of xf.
                    return ((n * ch + rb) * xs[2] + h * b + h2) * xs[3] + wq * b + h1;
                }
            }
            // Pruning removes the view chain that fed the old Transpose, which no node reads any
            // more.
            if (changed) Prune(nodes, values, outputValue);
        }

        /// <summary>The shape without its size-1 dims.</summary>
        private static int[] Squeezed(int[] shape) => shape.Where(d => d != 1).ToArray();

        /// <summary>
        /// Rewrites <c>MatMul(Softmax((Q·K) × scale), V)</c> into one
        /// <see cref="ExecOp.Attention"/> node when the chain's intermediates are single-use.
        /// Each operand is traced back through Transposes, scalar multiplies (Q and K only), a
        /// single-index Slice (<see cref="AttentionP.FixAxis"/>/<see cref="AttentionP.FixIndex"/>)
        /// and size-1 reshape views, which are folded into <see cref="AttentionP.Dims"/>. A
        /// consuming <c>[0,2,1,3]</c> Transpose is recorded as <see cref="AttentionP.OutLayout"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static bool FuseAttention(List<ExecNode> nodes, List<CValue> values, int outputValue)
        {
            // ix tracks value-level producers and use counts, bx buffer-level reader counts. ix is
            // updated as nodes are replaced.
            var ix = new UseIndex(nodes, values);
            var bx = new BufIndex(nodes, values, outputValue);

            // Producer, looking through same-shape views of the same storage.
            ExecNode? Producer(int v)
            {
                // Looks through views that share storage and keep the same shape, stopping at the
                // first value with a known producer.
                while (ix.Producer(v) is null)
                {
                    int s = values[v].AliasOf;
                    if (s < 0 || values[s].Buf != values[v].Buf || !values[s].Shape.SequenceEqual(values[v].Shape)) break;
                    v = s;
                }
                return ix.Producer(v);
            }

            // The value of a one-element float constant, or NaN otherwise.
            float Scalar(int v) => values[v].Floats is { Length: 1 } f ? f[0] : float.NaN;

            (int Root, int[] Dims, int FixAxis, int FixIndex, float Scale) WalkOperand(int v, int[] dims, bool allowScale)
            {
                // For each of the kernel's four logical axes (batch, head and the two matrix
                // axes), dims gives the axis of the current value that holds it, or -1 when that
                // axis is absent. It is copied because every hop rewrites it.
                dims = (int[])dims.Clone();
                int fixAxis = -1, fixIndex = 0;
                float scale = 1f;
                // Walks back at most 16 hops through transposes, one pinning slice, scalar
                // multiplies and size-1 views.
                for (int hop = 0; hop < 16; hop++)
                {
                    CValue cv = values[v];
                    ExecNode? pm = ix.Producer(v);
                    if (pm is { Op: ExecOp.Transpose, P: TransposeP tp } && pm.In.Length == 1)
                    {
                        // Through a Transpose, output axis a came from input axis Perm[a].
                        // Example: with Perm [0,2,1,3], dims [0,1,2,3] becomes [0,2,1,3]. A pinned
                        // axis moves the same way.
                        for (int k = 0; k < 4; k++) if (dims[k] >= 0) dims[k] = tp.Perm[dims[k]];
                        if (fixAxis >= 0) fixAxis = tp.Perm[fixAxis];
                        v = pm.In[0];
                        continue;
                    }
                    // A single-index Slice selects one lane of an axis the kernel then pins.
                    if (pm is { Op: ExecOp.Slice, P: SliceP sl } && pm.In.Length == 1 && fixAxis < 0)
                    {
                        // Only one slice per operand is followed, and every sliced axis except one
                        // must cover its full extent.
                        int[] src = values[pm.In[0]].Shape;
                        int axis = -1, index = 0;
                        bool singleIndex = true;
                        for (int p = 0; p < sl.Axes.Length && singleIndex; p++)
                        {
                            // Negative axes and bounds are normalized, and positive starts and
                            // ends are clamped to the axis size.
                            int d = sl.Axes[p] < 0 ? sl.Axes[p] + src.Length : sl.Axes[p];
                            int start = sl.Starts[p] < 0 ? sl.Starts[p] + src[d] : Math.Min(sl.Starts[p], src[d]);
                            int end = sl.Ends[p] < 0 ? sl.Ends[p] + src[d] : Math.Min(sl.Ends[p], src[d]);
                            // A full-range, unit-step entry changes nothing and is ignored.
                            if (start == 0 && end == src[d] && sl.Steps[p] == 1) continue;
                            // Anything else must be a one-element, unit-step slice on an axis the
                            // kernel does not iterate, and there may be only one such axis.
                            // Example: slicing a [3,2,8,16,64] tensor to index 2 of axis 0 pins
                            // axis 0 at 2.
                            if (end - start != 1 || sl.Steps[p] != 1 || axis >= 0 || dims.Contains(d)) { singleIndex = false; break; }
                            axis = d; index = start;
                        }
                        // A slice that is not of this form ends the walk at its output.
                        if (!singleIndex || axis < 0) break;
                        fixAxis = axis; fixIndex = index;
                        v = pm.In[0];
                        continue;
                    }
                    // Q and K may pass through a scalar-constant Mul whose output is read once;
                    // its factor is folded into the attention scale.
                    if (allowScale && pm is { Op: ExecOp.Elementwise, P: EwP { Op: EwOp.Mul, Act: ActivationKind.None } }
                        && pm.In.Length == 2 && bx.Single(v))
                    {
                        int s = !float.IsNaN(Scalar(pm.In[1])) ? 1 : !float.IsNaN(Scalar(pm.In[0])) ? 0 : -1;
                        if (s < 0 || !values[pm.In[1 - s]].Shape.SequenceEqual(cv.Shape)) break;
                        scale *= Scalar(pm.In[s]);
                        v = pm.In[1 - s];
                        continue;
                    }
                    // A view that only adds or drops size-1 dims carries identical row-major data.
                    if (pm is not null || cv.AliasOf < 0 || values[cv.AliasOf].Buf != cv.Buf || fixAxis >= 0) break;
                    // The view may only add or remove size-1 dims. map sends each view axis to its
                    // matching source axis, or to -1 for a size-1 axis. Example: a [1,8,64] view
                    // of [8,1,64] gives map [-1,0,2].
                    int[] sh1 = cv.Shape, sh0 = values[cv.AliasOf].Shape;
                    var map = new int[sh1.Length];
                    int k0 = 0;
                    bool ok = true;
                    for (int d = 0; d < sh1.Length && ok; d++)
                    {
                        if (sh1[d] == 1) { map[d] = -1; continue; }
                        while (k0 < sh0.Length && sh0[k0] == 1) k0++;
                        // Non-1 sizes must match in order, and any trailing source dims left over
                        // must all be 1.
                        if (k0 >= sh0.Length || sh0[k0] != sh1[d]) ok = false; else map[d] = k0++;
                    }
                    while (ok && k0 < sh0.Length) if (sh0[k0++] != 1) ok = false;
                    if (!ok) break;
                    // Logical axes are translated through map; one that lands on a size-1 view
                    // axis becomes -1.
                    for (int a = 0; a < 4; a++) if (dims[a] >= 0) dims[a] = map[dims[a]];
                    v = cv.AliasOf;
                }
                int[] root = values[v].Shape;
                // The root is accepted only when every non-1 axis is either a logical axis or the
                // pinned one; otherwise elements would be ignored. The root must also own a
                // buffer. A Root of -1 signals failure.
                for (int a = 0; a < root.Length; a++)
                    if (root[a] != 1 && a != fixAxis && Array.IndexOf(dims, a) < 0) return (-1, dims, -1, 0, 1f);
                if (values[v].Buf < 0) return (-1, dims, -1, 0, 1f);
                return (v, dims, fixAxis, fixIndex, scale);
            }

            bool changed = false;
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode m = nodes[i];
                // Each MatMul with a rank-3 or rank-4 output is tried as the second product, the
                // one that multiplies by V.
                if (m is null || m.Op != ExecOp.MatMul || m.In.Length != 2) continue;
                int rank = values[m.Out[0]].Shape.Length;
                if (rank is not 3 and not 4) continue;
                ExecNode? sm = Producer(m.In[0]);
                // Its left operand must come from a Softmax and be read only by this MatMul.
                if (sm is not { Op: ExecOp.Softmax } || !bx.Single(m.In[0])) continue;
                float scale = 1f;
                int scoreV = sm.In[0];
                var chain = new List<ExecNode> { sm };
                ExecNode? mul = Producer(scoreV);
                // An optional scalar scale may sit between QK and the Softmax: a Mul by a scalar
                // on either side, or a Div by a scalar on the right. Dividing by 8 gives scale
                // 0.125.
                if (mul is { Op: ExecOp.Elementwise, P: EwP { Act: ActivationKind.None, Op: EwOp.Mul or EwOp.Div } me }
                    && bx.Single(scoreV))
                {
                    int s = !float.IsNaN(Scalar(mul.In[1])) ? 1 : me.Op == EwOp.Mul && !float.IsNaN(Scalar(mul.In[0])) ? 0 : -1;
                    if (s >= 0)
                    {
                        float c = Scalar(mul.In[s]);
                        scale = me.Op == EwOp.Mul ? c : 1f / c;
                        scoreV = mul.In[1 - s];
                        chain.Add(mul);
                    }
                }
                // The scores must come from a MatMul and be read only along this path. Every
                // accepted node joins the chain that is removed later.
                ExecNode? qk = Producer(scoreV);
                if (qk is not { Op: ExecOp.MatMul } || qk.In.Length != 2 || !bx.Single(scoreV)) continue;
                chain.Add(qk);
                int[] qsh = values[qk.In[0]].Shape, ksh = values[qk.In[1]].Shape, vsh = values[m.In[1]].Shape;
                // All operands must have the output rank, batch dims must match exactly, inner
                // sizes must agree, and both the head size and the V width must be at most 64.
                if (qsh.Length != rank || ksh.Length != rank || vsh.Length != rank || values[scoreV].Shape.Length != rank) continue;
                bool batched = true;
                for (int bi = 0; bi < rank - 2; bi++) batched &= qsh[bi] == ksh[bi] && qsh[bi] == vsh[bi];
                if (!batched || ksh[ksh.Length - 2] != qsh[qsh.Length - 1] || vsh[vsh.Length - 2] != ksh[ksh.Length - 1]
                    || qsh[qsh.Length - 1] > 64 || vsh[vsh.Length - 1] > 64) continue;
                // Rank-3 operands have no batch axis (-1); K is read transposed.
                int shr = rank - 4;
                // Starting axis maps: rank 4 gives [0,1,2,3] for Q and V and [0,1,3,2] for K,
                // whose last two axes are read swapped. Rank 3 has no batch axis, so Q starts as
                // [-1,0,1,2].
                var q = WalkOperand(qk.In[0], new[] { shr >= 0 ? 0 : -1, rank - 3, rank - 2, rank - 1 }, true);
                var k = WalkOperand(qk.In[1], new[] { shr >= 0 ? 0 : -1, rank - 3, rank - 1, rank - 2 }, true);
                var v = WalkOperand(m.In[1], new[] { shr >= 0 ? 0 : -1, rank - 3, rank - 2, rank - 1 }, false);
                // All three operands must reach a root that owns a buffer.
                if (q.Root < 0 || k.Root < 0 || v.Root < 0) continue;
                // Scalar multiplies found on Q and K fold into the softmax scale.
                scale *= q.Scale * k.Scale;
                int[]? outLayout = null;
                int ov = m.Out[0];
                // A rank-4 output that is read once by a [0,2,1,3] Transpose records that
                // permutation as the output layout.
                if (rank == 4 && bx.Single(ov) && nodes.Find(n => n is not null && n.In.Contains(ov)) is { Op: ExecOp.Transpose, P: TransposeP { Perm: [0, 2, 1, 3] } })
                    outLayout = new[] { 0, 2, 1, 3 };
                var a = new ExecNode
                {
                    Op = ExecOp.Attention, In = new[] { q.Root, k.Root, v.Root }, Out = m.Out, SrcNode = m.SrcNode, Name = m.Name,
                    P = new AttentionP { Scale = scale, Dims = new[] { q.Dims, k.Dims, v.Dims }, FixAxis = new[] { q.FixAxis, k.FixAxis, v.FixAxis }, FixIndex = new[] { q.FixIndex, k.FixIndex, v.FixIndex }, OutLayout = outLayout }
                };
                // The chain nodes leave the use index and are nulled. The MatMul's slot takes the
                // Attention node, which writes the MatMul's output value.
                foreach (ExecNode c in chain) { ix.Remove(c); nodes[nodes.IndexOf(c)] = null!; }
                ix.Remove(m);
                nodes[i] = a;
                ix.Add(a);
                changed = true;
            }
            if (changed) nodes.RemoveAll(n => n is null);
            return changed;
        }

        /// <summary>The producer of a single-read value <paramref name="v"/>, if its output
        /// matches <paramref name="v"/> up to size-1 dims.</summary>
        private static ExecNode? ProducerSqueezed(int v, List<CValue> values, BufIndex ix)
        {
            // Returns null when v is read more than once, is on the output buffer, or has no
            // single-output producer. Size-1 dims are ignored in the shape comparison.
            if (!ix.Single(v) || ix.Producer(v) is not { Out.Length: 1 } m) return null;
            return Squeezed(values[m.Out[0]].Shape).SequenceEqual(Squeezed(values[v].Shape)) ? m : null;
        }


        /// <summary>
        /// Hoists a unary activation above the Transpose feeding it
        /// (<c>act(T(x))</c> → <c>T(act(x))</c>) when the activation is the transpose output's
        /// only reader. Pointwise activations commute with any layout change.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void CommuteActBeforeTranspose(List<ExecNode> nodes, List<CValue> values)
        {
            // Walks the activations in order, looking for one whose input comes from an earlier
            // Transpose.
            for (int act = 0; act < nodes.Count; act++)
            {
                ExecNode m = nodes[act];
                if (m.Op is not (ExecOp.Relu or ExecOp.Sigmoid or ExecOp.Tanh or ExecOp.HardSwish or ExecOp.Swish) || m.In.Length != 1) continue;
                // t is the first node whose single output is the activation's input.
                int t = nodes.FindIndex(n => n.Out.Length == 1 && n.Out[0] == m.In[0]);
                if (t < 0 || t >= act || nodes[t].Op != ExecOp.Transpose) continue;
                ExecNode x = nodes[t];
                // The Transpose output must be read only by the activation, so reordering the two
                // affects no other reader.
                if (x.In.Length != 1 || !SoleUse(nodes, x.Out[0], act)) continue;

                // Swap: the activation reads x and writes tv, which is reshaped to x's shape, and
                // the Transpose reads tv and writes av. Example: for x [1,8,4], Relu(T(x)) of
                // shape [1,4,8] becomes T(Relu(x)). The element counts match, so tv's buffer size
                // still fits.
                int tv = x.Out[0], av = m.Out[0];
                values[tv].Shape = values[x.In[0]].Shape;
                m.In[0] = x.In[0];
                m.Out[0] = tv;
                x.In[0] = tv;
                x.Out[0] = av;
                // The activation moves to the Transpose's position so that it runs first.
                nodes.RemoveAt(act);
                nodes.Insert(t, m);
            }
        }

        /// <summary>
        /// Fuses a standalone activation into the op producing its input when the activation is
        /// the only reader of that buffer and the producer can absorb that activation kind.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseLateAct(List<ExecNode> nodes, List<CValue> values)
        {
            // Scans the producers; each one can absorb at most one later standalone activation.
            for (int a = 0; a < nodes.Count; a++)
            {
                ExecNode r = nodes[a];
                if (r is null) continue;
                // Candidates are ops that have an activation slot which is still empty.
                bool producer = r.P is ConvP { Act: ActivationKind.None }
                    or ConvTP { Act: ActivationKind.None }
                    or PoolP { FuseRelu: false } or ResizeP { FuseRelu: false }
                    or EwP { Act: ActivationKind.None } or GemmP { Act: ActivationKind.None };
                if (!producer || r.Out.Length != 1) continue;
                // Readers are counted per buffer, so reads through views of the output count as
                // well.
                int b = values[r.Out[0]].Buf;
                if (b < 0) continue;
                int reader = -1, count = 0;
                // Counts the distinct nodes that read buffer b, stopping after a second one is
                // found.
                for (int j = 0; j < nodes.Count && count <= 1; j++)
                {
                    ExecNode? o = nodes[j];
                    if (j == a || o is null) continue;
                    foreach (int v in o.In)
                    {
                        if (values[v].Buf != b) continue;
                        reader = j;
                        count++;
                        break;
                    }
                }
                if (count != 1) continue;
                ExecNode act = nodes[reader];
                // The sole reader must be a one-input activation that reads this buffer.
                if (act.In.Length != 1 || values[act.In[0]].Buf != b) continue;
                ActivationKind kind = act.Op switch
                {
                    ExecOp.Relu => ActivationKind.Relu,
                    ExecOp.Gelu => ActivationKind.Gelu,
                    ExecOp.Sigmoid => ActivationKind.Sigmoid,
                    ExecOp.HardSwish => ActivationKind.HardSwish,
                    ExecOp.Swish => ActivationKind.Swish,
                    _ => ActivationKind.None
                };
                // Which activation kinds each producer can apply: elementwise, pool and resize
                // take Relu only; ConvTranspose takes Relu or Sigmoid; Conv and Gemm take Relu,
                // HardSwish, Gelu or Swish.
                bool absorbs = r.P switch
                {
                    ConvP => kind is ActivationKind.Relu or ActivationKind.HardSwish or ActivationKind.Gelu or ActivationKind.Swish,
                    ConvTP => kind is ActivationKind.Relu or ActivationKind.Sigmoid,
                    PoolP or ResizeP => kind is ActivationKind.Relu,
                    EwP => kind is ActivationKind.Relu,
                    GemmP => kind is ActivationKind.Relu or ActivationKind.HardSwish or ActivationKind.Gelu or ActivationKind.Swish,
                    _ => false
                };
                if (!absorbs) continue;
                switch (r.P)
                {
                    case ConvP c0: c0.Act = kind; break;
                    case ConvTP t0: t0.Act = kind; break;
                    case PoolP p0: p0.FuseRelu = true; break;
                    case ResizeP ri: ri.FuseRelu = true; break;
                    // Only Relu reaches this case for an elementwise producer.
                    case EwP e0: e0.Act = ActivationKind.Relu; break;
                    case GemmP gm: gm.Act = kind; break;
                }
                // When the activation wrote a different buffer, every value on that buffer moves
                // to b, and the activation's output becomes a view of the producer's output.
                // Otherwise the activation's readers are pointed at the producer's output.
                // Example: Conv into b5 and Relu into b9 moves all b9 values to b5.
                int bo = values[act.Out[0]].Buf;
                if (bo >= 0 && bo != b)
                {
                    foreach (CValue v in values) if (v.Buf == bo) v.Buf = b;
                    values[act.Out[0]].AliasOf = r.Out[0];
                }
                else
                {
                    Redirect(nodes, values, act.Out[0], r.Out[0]);
                }
                // The activation is nulled and compacted after the scan.
                nodes[reader] = null!;
            }
            nodes.RemoveAll(n => n is null);
        }

        /// <summary>
        /// Fuses a 2×2, stride-2, unpadded MaxPool into the NHWC conv producing its input. On the
        /// GPU only convs that <see cref="GpuSmallConv"/> accepts at unchanged resolution qualify.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseMemory(List<ExecNode> nodes, List<CValue> values, int outputValue, bool gpu)
        {
            // A private PassContext used here only for its producer, use-count and layout lookups.
            var ctx = new PassContext(nodes, values, outputValue, new CompileOptions(true, false, true, PlanTarget.Cpu, null, null, false, true, false, null, null));
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode pool = nodes[i];
                if (pool.Op != ExecOp.MaxPool || pool.P is not PoolP pp) continue;
                // Only a 2×2, stride-2, unpadded, single-input MaxPool qualifies.
                if (pp.Kernel is not [2, 2] || pp.Strides is not [2, 2] || pp.Pads.Any(x => x != 0) || pool.In.Length != 1) continue;
                int src = pool.In[0];
                // Its producer must be an earlier Conv.
                int pi = ctx.Producer(src);
                if (pi < 0 || pi > i || nodes[pi].P is not ConvP cp) continue;
                // The conv must be group 1 with no residual add and no fused pool yet, its output
                // must be read only by the pool, and both tensors must be 4-D NHWC.
                if (cp.Group != 1 || cp.AddValue >= 0 || cp.Pool is not null || ctx.Uses(src) != 1
                    || !ctx.IsNhwc4(src) || !ctx.IsNhwc4(pool.Out[0])) continue;
                int[] cs = values[src].Shape, ps = values[pool.Out[0]].Shape;
                // The pool must halve each spatial dim exactly, for example 56×56 to 28×28.
                if (cs[2] != ps[2] * 2 || cs[3] != ps[3] * 2) continue;
                int convIn = nodes[pi].In[0];
                // On the GPU the conv must also pass GpuSmallConv and keep its input resolution.
                // Example: 4 input channels, 32 output channels and a 3×3 kernel give 32·4·9 =
                // 1152 weights, within the 4096 limit.
                if (gpu && !(GpuSmallConv(cp, values[nodes[pi].In[1]].Shape, values[convIn].Shape[1])
                             && values[convIn].Shape[2] == cs[2] && values[convIn].Shape[3] == cs[3])) continue;
                // The conv keeps the pool parameters and writes the pool's output.
                cp.Pool = pp;
                nodes[pi].Out = new[] { pool.Out[0] };
                nodes.RemoveAt(i);
                i--;
            }
        }

        /// <summary>
        /// Fuses <c>Add(Resize(a), s)</c> into the Resize node with <c>s</c> as a skip input;
        /// when <c>s</c> is <c>Relu(c)</c>, <c>c</c> becomes the skip and the resize applies the
        /// Relu itself (<c>AddRelu</c>).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseResizeAdd(List<ExecNode> nodes, List<CValue> values, int outputValue)
        {
            // A private PassContext used only for producer, use-count and shape lookups.
            var ctx = new PassContext(nodes, values, outputValue, new CompileOptions(true, false, true, PlanTarget.Cpu, null, null, false, true, false, null, null));
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode add = nodes[i];
                if (add.Op != ExecOp.Elementwise || add.In.Length != 2
                    || add.P is not EwP { Op: EwOp.Add, Act: ActivationKind.None }) continue;
                ExecNode? resize = null, relu = null;
                int skip = -1;
                // Each Add operand is tried as the Resize output, and the first that qualifies is
                // used.
                for (int k = 0; k < 2 && resize == null; k++)
                {
                    int rv = add.In[k], other = add.In[1 - k];
                    int ri = ctx.Producer(rv);
                    if (ri < 0 || nodes[ri].Op is not (ExecOp.ResizeBilinear or ExecOp.ResizeNearest)) continue;
                    // The Resize must have one input and its output must be read only by the Add.
                    // Both operands must have the Add's shape, and the skip must own a buffer.
                    if (nodes[ri].In.Length != 1 || ctx.Uses(rv) != 1 || !ctx.SameShape(rv, add.Out[0])
                        || !ctx.SameShape(other, add.Out[0]) || values[other].Buf < 0) continue;
                    resize = nodes[ri];
                    skip = other;
                    int oi = ctx.Producer(other);
                    // When the skip is itself a once-read Relu of a buffered value with the same
                    // shape, the Relu's input becomes the skip and AddRelu marks that the resize
                    // applies that Relu.
                    if (oi >= 0 && nodes[oi].Op == ExecOp.Relu && nodes[oi].In.Length == 1 && ctx.Uses(other) == 1
                        && values[nodes[oi].In[0]].Buf >= 0 && ctx.SameShape(nodes[oi].In[0], other))
                    {
                        relu = nodes[oi];
                        skip = relu.In[0];
                    }
                }
                if (resize == null) continue;
                int at = nodes.IndexOf(resize);
                // The Resize gains the skip as its second input and takes over the Add's output.
                resize.In = new[] { resize.In[0], skip };
                if (resize.P is ResizeP rp) rp.AddRelu = relu != null;
                else ((ResizeNearestP)resize.P).AddRelu = relu != null;
                resize.Out = new[] { add.Out[0] };
                // The Resize moves into the Add's slot, which comes after the skip's producer. Its
                // old slot is removed, along with any absorbed Relu.
                nodes[i] = resize;
                nodes.RemoveAt(at);
                if (relu != null) nodes.Remove(relu);
                // Indices have shifted, so the scan restarts from the beginning.
                i = -1;
            }
        }

        /// <summary>
        /// Folds a residual <c>Add(Conv(x), skip)</c> (optionally with Relu) into the conv's
        /// <see cref="ConvP.AddValue"/> when the conv output is read only by that add and the
        /// skip is produced before the conv.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseConvResidual(List<ExecNode> nodes, List<CValue> values, int outputValue)
        {
            // producer maps a value to the index of the first node that writes it; readers maps a
            // buffer to the distinct node indices that read it.
            var producer = new Dictionary<int, int>();
            var readers = new Dictionary<int, List<int>>();
            // Follows AliasOf while the source shares the buffer, reaching the value that was
            // actually written.
            int Root(int v)
            {
                while (values[v].AliasOf >= 0 && values[values[v].AliasOf].Buf == values[v].Buf) v = values[v].AliasOf;
                return v;
            }
            // Records node as a reader of buf once. The last-entry check cheaply skips a repeat
            // from the same node.
            void AddReader(int buf, int node)
            {
                if (buf < 0) return;
                if (!readers.TryGetValue(buf, out List<int>? list)) readers[buf] = list = new List<int>(2);
                if (list.Count != 0 && list[^1] == node) return;
                if (!list.Contains(node)) list.Add(node);
            }
            int Producer(int v) => producer.TryGetValue(v, out int p) ? p : -1;

            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode n = nodes[i];
                // These indices are taken before any removal; drop flags defer removal, so the
                // indices stay valid throughout.
                if (n.Out.Length == 1 && !producer.ContainsKey(n.Out[0])) producer[n.Out[0]] = i;
                foreach (int v in n.In) AddReader(values[v].Buf, i);
                foreach (int v in n.ParamRefs()) AddReader(values[v].Buf, i);
            }
            bool[] drop = new bool[nodes.Count];
            for (int k = 0; k < nodes.Count; k++)
            {
                ExecNode add = nodes[k];
                // A two-input Add, either plain or with a fused Relu.
                if (add.Op != ExecOp.Elementwise || add.In.Length != 2 || add.P is not EwP { Op: EwOp.Add } ew
                    || ew.Act is not (ActivationKind.None or ActivationKind.Relu)) continue;
                for (int o = 0; o < 2; o++)
                {
                    // Either operand may be the conv output. The conv must come earlier, be plain
                    // and ungrouped, and have no residual yet.
                    int p = Producer(Root(add.In[o]));
                    if (p < 0 || p > k || nodes[p].Op != ExecOp.Conv || nodes[p].P is not ConvP cp
                        || cp.Act != ActivationKind.None || cp.Group > 1 || cp.AddValue >= 0) continue;
                    int convOut = nodes[p].Out[0];
                    int skip = add.In[1 - o];
                    int buf = values[convOut].Buf;
                    // Conditions: the conv buffer is not the output buffer and is read only by
                    // this Add, both operands have the Add's shape, and the skip's producer comes
                    // before the conv or the skip has no producer, as with an input.
                    if (buf < 0 || buf == values[outputValue].Buf || !readers.TryGetValue(buf, out List<int>? rs)
                        || rs.Count != 1 || rs[0] != k
                        || !values[skip].Shape.SequenceEqual(values[add.Out[0]].Shape)
                        || !values[convOut].Shape.SequenceEqual(values[add.Out[0]].Shape)
                        || Producer(Root(skip)) >= p) continue;
                    // Example: Relu(Add(Conv(x), s)) becomes Conv(x) with AddValue s and Act Relu.
                    cp.AddValue = skip;
                    cp.Act = ew.Act;
                    int outV = add.Out[0];
                    // The conv writes the Add's output, and the producer map moves with it.
                    nodes[p].Out = new[] { outV };
                    producer[outV] = p;
                    producer.Remove(convOut);
                    // The Add's reads are dropped and the conv is recorded as a reader of the
                    // skip, so later matches see correct reader counts.
                    foreach (int v in add.In)
                        if (values[v].Buf >= 0 && readers.TryGetValue(values[v].Buf, out List<int>? r)) r.Remove(k);
                    AddReader(values[skip].Buf, p);
                    // Removal is deferred to the compaction below.
                    drop[k] = true;
                    break;
                }
            }
            int w = 0;
            for (int j = 0; j < nodes.Count; j++) if (!drop[j]) nodes[w++] = nodes[j];
            nodes.RemoveRange(w, nodes.Count - w);
        }

        /// <summary>
        /// Absorbs an explicit <c>Add</c> of a constant per-channel vector (<c>[.., C, 1, 1]</c>
        /// for a conv, <c>[.., C]</c> for a gemm) into the conv/gemm producing the other operand,
        /// as its bias.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseBiasAdd(OnnxModel model, List<ExecNode> nodes, List<CValue> values, int outputValue)
        {
            // Value-level producer and use counts, kept current as adds are folded.
            var ix = new UseIndex(nodes, values);
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode? m = nodes[i];
                if (m is null || m.Op != ExecOp.Elementwise || m.P is not EwP { Op: EwOp.Add } ew || m.In.Length != 2) continue;
                for (int k = 0; k < 2; k++)
                {
                    int xv = m.In[k];                // producer-side candidate
                    int bv = m.In[1 - k];
                    float[]? bc = values[bv].Floats;
                    // The other operand must be a constant float tensor, and the candidate must
                    // own a buffer and must not be the graph output.
                    if (bc is null || values[xv].Buf < 0 || xv == outputValue) continue;
                    ExecNode? prod = ix.Producer(xv);
                    // The candidate must be produced by a node and read only by this Add.
                    if (prod is null || ix.Uses(xv) != 1) continue;
                    // The Add must not broadcast the result to a larger shape.
                    if (!values[m.Out[0]].Shape.SequenceEqual(values[xv].Shape)) continue;
                    int[] oshape = values[xv].Shape, bsh = values[bv].Shape;
                    int ch;
                    int oldBias;
                    // A conv qualifies when it has no activation or residual and a 4-D output. The
                    // constant's third-from-last dim must equal the channel count and it must hold
                    // one value per channel, for example [1,64,1,1] for 64 channels.
                    if (prod.P is ConvP { Act: ActivationKind.None, AddValue: < 0 } cp && oshape.Length == 4)
                    {
                        // The constant must broadcast along the conv's output-channel axis: [.., C, 1, 1].
                        ch = oshape[1];
                        if (bsh.Length < 3 || bsh[^3] != ch || bc.Length != ch) continue;
                        oldBias = cp.BiasValue;
                    }
                    else if (prod.P is GemmP { Act: ActivationKind.None } gp)
                    {
                        // For a Gemm the constant must be a row of the output width, for example
                        // [768] or [1,768] for a 768-wide output.
                        ch = oshape[^1];
                        if (bsh.Length < 1 || bsh[^1] != ch || bc.Length != ch) continue;
                        oldBias = gp.BiasValue;
                    }
                    else continue;
                    // Fold into the existing bias tensor, if any.
                    float[]? prior = oldBias >= 0 ? values[oldBias].Floats : null;
                    // The prior bias tensor's name is part of the derivation key.
                    float[] sum = model.Derive(values[bv].Name + "__bias|" + (oldBias >= 0 ? values[oldBias].Name : ""), bc, prior,
                        () => { float[] s = (float[])bc.Clone(); if (prior != null) for (int c = 0; c < ch; c++) s[c] += prior[c]; return s; });
                    // The summed bias becomes a new constant value of shape [ch], appended
                    // directly to the list. Example: a prior bias [0.1, 0.2] plus an added [1, 1]
                    // gives [1.1, 1.2].
                    int bias = values.Count;
                    values.Add(new CValue { Name = values[bv].Name + "__bias", Shape = new[] { ch }, DType = OnnxDataType.Float, Floats = sum });
                    // The producer takes the new bias and the Add's fused activation, if it has
                    // one.
                    if (prod.P is ConvP c0) { c0.BiasValue = bias; c0.Act = ew.Act; }
                    else if (prod.P is GemmP g0) { g0.BiasValue = bias; g0.Act = ew.Act; }
                    // The producer writes the Add's output, and the use counts of both former Add
                    // operands drop.
                    prod.Out = new[] { m.Out[0] };
                    ix.SetProducer(m.Out[0], prod);
                    ix.Unuse(xv);
                    ix.Unuse(bv);
                    nodes[i] = null!;
                    break;
                }
            }
            nodes.RemoveAll(n => n is null);
        }

        /// <summary>True if any value is a view of <paramref name="v"/>.</summary>
        private static bool IsAliased(List<CValue> values, int v)
        {
            // Linear scan over all values.
            foreach (CValue c in values) if (c.AliasOf == v) return true;
            return false;
        }

        /// <summary>
        /// Rewrites <c>x × Sigmoid(x)</c> into <see cref="ExecOp.Swish"/> and
        /// <c>x × HardSigmoid(x)</c> (α = 1/6, β = 0.5) into <see cref="ExecOp.HardSwish"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseGatedAct(List<ExecNode> nodes, List<CValue> values, int outputValue)
        {
            // Each plain two-input Mul is tried with either operand as x and the other as the
            // gate.
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode mul = nodes[i];
                if (mul.Op != ExecOp.Elementwise || mul.P is not EwP { Op: EwOp.Mul, Act: ActivationKind.None } || mul.In.Length != 2) continue;
                for (int k = 0; k < 2; k++)
                {
                    int x = mul.In[k], gate = mul.In[1 - k];
                    // Searches backwards from the Mul for the node that writes the gate value.
                    int g = i - 1;
                    while (g >= 0 && (nodes[g].Out.Length != 1 || nodes[g].Out[0] != gate)) g--;
                    if (g < 0) continue;
                    ExecNode act = nodes[g];
                    ExecOp op;
                    // A Sigmoid gives Swish, x·σ(x). A HardSigmoid with α = 1/6 and β = 0.5 gives
                    // HardSwish, x·clamp(x/6 + 0.5, 0, 1).
                    if (act.Op == ExecOp.Sigmoid) op = ExecOp.Swish;
                    else if (act.Op == ExecOp.HardSigmoid && act.P is HardSigmoidP hs
                             && MathF.Abs(hs.Alpha - 1f / 6f) < 1e-6f && hs.Beta == 0.5f) op = ExecOp.HardSwish;
                    else continue;
                    // The gate activation must read the same x. Its output must not be the graph
                    // output, must be read only by the Mul and must have no views, and the Mul
                    // must not broadcast.
                    if (act.In[0] != x || gate == outputValue || !SoleUse(nodes, gate, i) || IsAliased(values, gate)
                        || !values[mul.Out[0]].Shape.SequenceEqual(values[x].Shape)) continue;
                    // The Mul's slot takes the fused node, which writes the Mul's output.
                    nodes[i] = new ExecNode { Op = op, In = new[] { x }, Out = mul.Out, P = null, SrcNode = mul.SrcNode, Name = mul.Name };
                    // The gate node comes before the Mul, so removing it shifts the list down by
                    // one; decrementing i compensates.
                    nodes.RemoveAt(g);
                    i--;
                    break;
                }
            }
        }

        /// <summary>
        /// Collapses the decomposed LayerNorm over the last axis,
        /// <c>u = ReduceMean(x); xm = x − u; y = xm / Sqrt(ReduceMean(xm·xm) + ε) × gain + bias</c>,
        /// into one <see cref="ExecOp.LayerNorm"/> node. Gain and bias must be constant vectors of
        /// the normalized length.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseLayerNorm(List<ExecNode> nodes, List<CValue> values)
        {
            // Value-level index; the pattern nodes are taken out of it as each rewrite proceeds.
            var ix = new UseIndex(nodes, values);
            ExecNode? Producer(int v) => ix.Producer(v);
            int Uses(int v) => ix.Uses(v);
            static bool IsEw([NotNullWhen(true)] ExecNode? m, EwOp op)
                => m is { Op: ExecOp.Elementwise, P: EwP { Act: ActivationKind.None } ew } && ew.Op == op && m.In.Length == 2;
            bool IsConst(int v) => values[v].Floats is not null;
            // A constant vector of the normalized length along its last axis; for count 768,
            // either [768] or [1,1,768] qualifies.
            bool IsVec(int v, int count) => values[v].Floats!.Length == count && values[v].Shape.Length >= 1 && values[v].Shape[^1] == count;

            // Nodes absorbed by a rewrite. They are removed together after the scan so indices
            // stay valid during it.
            var detached = new HashSet<ExecNode>();
            for (int i = 0; i < nodes.Count; i++)
            {
                ExecNode e = nodes[i];
                // Matching starts at the final bias Add and walks producers back towards the
                // source.
                if (detached.Contains(e) || !IsEw(e, EwOp.Add)) continue;
                int x = e.In[0], bias = e.In[1];
                // Operands are swapped so that bias names the constant side.
                if (!IsConst(bias)) { int t = bias; bias = x; x = t; }
                ExecNode? scaleMul = Producer(x);
                if (!IsConst(bias) || !IsEw(scaleMul, EwOp.Mul) || Uses(x) != 1) continue;
                int normed = scaleMul.In[0], gain = scaleMul.In[1];
                if (!IsConst(gain)) { int t = gain; gain = normed; normed = t; }
                ExecNode? div = Producer(normed);
                // normed must come from a Div that is read only by the gain Mul.
                if (!IsConst(gain) || !IsEw(div, EwOp.Div) || Uses(normed) != 1) continue;
                int centered = div.In[0], denom = div.In[1];
                ExecNode? sqrt = Producer(denom);   // Sqrt(var + eps)
                ExecNode? sub = Producer(centered); // x - mean
                // The denominator must come from a single-use Sqrt, and the numerator from a Sub.
                if (sqrt is not { Op: ExecOp.Sqrt } || Uses(denom) != 1 || !IsEw(sub, EwOp.Sub)) continue;
                int varEps = sqrt.In[0];
                ExecNode? addEps = Producer(varEps);
                if (!IsEw(addEps, EwOp.Add) || Uses(varEps) != 1) continue;
                int variance = addEps.In[0], eps = addEps.In[1];
                if (!IsConst(eps)) { int t = eps; eps = variance; variance = t; }
                ExecNode? varMean = Producer(variance);   // ReduceMean(xm·xm)
                // Epsilon must be a one-element constant, and the variance must come from a
                // single-use ReduceMean.
                if (values[eps].Floats is not { Length: 1 } epsF || varMean is not { Op: ExecOp.ReduceMean } || Uses(variance) != 1) continue;
                int sq = varMean.In[0];
                ExecNode? square = Producer(sq);
                // The squared term must be centered multiplied by itself, used once.
                if (!IsEw(square, EwOp.Mul) || square.In[0] != centered || square.In[1] != centered || Uses(sq) != 1) continue;
                int src = sub.In[0], mean = sub.In[1];
                ExecNode? meanNode = Producer(mean);
                // centered must be used exactly three times: twice by the square and once by the
                // Div. The mean must be a ReduceMean of the same source.
                if (meanNode is not { Op: ExecOp.ReduceMean } || meanNode.In[0] != src || Uses(mean) != 1 || Uses(centered) != 3) continue;
                // The normalized length is the source's last dim.
                int count = values[src].Shape[^1];
                if (!IsVec(gain, count) || !IsVec(bias, count)) continue;
                var ln = new ExecNode
                {
                    Op = ExecOp.LayerNorm, In = new[] { src, gain, bias }, Out = e.Out,
                    P = new LnP { Eps = epsF[0] }, SrcNode = e.SrcNode, Name = e.Name
                };
                // Every matched node leaves the index and is marked for removal. The bias Add is
                // then unmarked, because its slot now holds the LayerNorm.
                foreach (ExecNode d in new[] { meanNode, sub, square, varMean, addEps, sqrt, div, scaleMul, e })
                {
                    ix.Remove(d);
                    detached.Add(d);
                }
                detached.Remove(e);
                nodes[i] = ln;
                ix.Add(ln);
            }
            if (detached.Count > 0) nodes.RemoveAll(detached.Contains);
        }

        /// <summary>
        /// Points every node input that reads <paramref name="oldValue"/> at
        /// <paramref name="newValue"/>; the new value takes the old one's name when it has none.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        internal static void Redirect(List<ExecNode> nodes, List<CValue> values, int oldValue, int newValue)
        {
            // Rewrites node inputs only; views and parameter references that name oldValue are
            // left unchanged.
            foreach (ExecNode? n in nodes)
            {
                if (n is null) continue;
                for (int k = 0; k < n.In.Length; k++) if (n.In[k] == oldValue) n.In[k] = newValue;
            }
            if (values[oldValue].Name.Length > 0 && values[newValue].Name.Length == 0) values[newValue].Name = values[oldValue].Name;
        }

        /// <summary>True if <paramref name="v"/> is read once: by node <paramref name="useIdx"/> alone.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        internal static bool SoleUse(List<ExecNode> nodes, int v, int useIdx)
        {
            // Counts reads across all nodes. Any read outside useIdx returns false, and so does a
            // second read inside it, as in Mul(v, v). Zero reads also return false.
            int cnt = 0;
            for (int i = 0; i < nodes.Count; i++)
            {
                foreach (int k in nodes[i].In)
                {
                    if (k != v) continue;
                    if (i != useIdx) return false;
                    if (++cnt > 1) return false;
                }
            }
            return cnt == 1;
        }

        /// <summary>A Pad that leaves the first two axes unpadded, the only form a 2-D conv can absorb.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static bool PadsOnlySpatial(int[] pads, int rank)
        {
            // pads holds all begins, then all ends, over rank axes; the first two axes must be 0
            // at both ends.
            if (pads.Length != 2 * rank) return false;
            for (int a = 0; a < 2; a++) if (pads[a] != 0 || pads[a + rank] != 0) return false;
            return true;
        }

        /// <summary>
        /// Folds the erf form of GELU, 0.5·x·(1 + erf(x/√2)), into one Gelu node. Both matchers
        /// need the five nodes to sit next to each other in list order, with each intermediate read
        /// only by the next node.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseGelu(List<ExecNode> nodes, List<CValue> values)
        {
            // Other returns the operand that is not v, or -1 when v is not an input.
            static bool IsEw(ExecNode? n, EwOp op) => n is { Op: ExecOp.Elementwise } && ((EwP)n.P!).Op == op && n.In.Length == 2;
            static int Other(ExecNode n, int v) => n.In[0] == v ? n.In[1] : (n.In[1] == v ? n.In[0] : -1);

            // 5-node chain: Div(x, √2) → Erf → Add(·, 1) → Mul(x, ·) → Mul(·, 0.5).
            for (int i = 0; i + 4 < nodes.Count; i++)
            {
                // First order: Div by √2, Erf, Add 1, multiply by x, multiply by 0.5.
                ExecNode d = nodes[i], e = nodes[i + 1], a = nodes[i + 2], mx = nodes[i + 3], mh = nodes[i + 4];
                if (!IsEw(d, EwOp.Div) || e.Op != ExecOp.Erf || !IsEw(a, EwOp.Add) || !IsEw(mx, EwOp.Mul) || !IsEw(mh, EwOp.Mul)
                    || e.In[0] != d.Out[0] || !IsScalarConst(values, d.In[1], MathF.Sqrt(2f))) continue;
                int one = Other(a, e.Out[0]);
                // The Add's other operand must be 1, and the first Mul's other operand must be the
                // original x.
                if (one < 0 || !IsScalarConst(values, one, 1f) || Other(mx, a.Out[0]) != d.In[0]) continue;
                int half = Other(mh, mx.Out[0]);
                if (half < 0 || !IsScalarConst(values, half, 0.5f) || !SoleUse(nodes, d.Out[0], i + 1) || !SoleUse(nodes, e.Out[0], i + 2)
                    || !SoleUse(nodes, a.Out[0], i + 3) || !SoleUse(nodes, mx.Out[0], i + 4)) continue;
                // The Gelu output takes x's shape.
                values[mh.Out[0]].Shape = values[d.In[0]].Shape;
                nodes[i] = new ExecNode { Op = ExecOp.Gelu, In = new[] { d.In[0] }, Out = mh.Out, P = null, SrcNode = d.SrcNode, Name = d.Name };
                // The four other chain nodes are removed, and the Gelu stays at index i.
                nodes.RemoveRange(i + 1, 4);
            }
            // 5-node chain with the halving first: Div(x, √2) → Erf → Add(·, 1) → Mul(·, 0.5) → Mul(x, ·).
            for (int i = 0; i + 4 < nodes.Count; i++)
            {
                // Second order: the multiply by 0.5 comes before the multiply by x, and each link
                // may use either operand slot.
                ExecNode d = nodes[i], e = nodes[i + 1], a = nodes[i + 2], mh = nodes[i + 3], mx = nodes[i + 4];
                if (!(IsEw(d, EwOp.Div) && e.Op == ExecOp.Erf && IsEw(a, EwOp.Add) && IsEw(mh, EwOp.Mul) && IsEw(mx, EwOp.Mul)
                    && e.In[0] == d.Out[0] && (a.In[0] == e.Out[0] || a.In[1] == e.Out[0]) && (mh.In[0] == a.Out[0] || mh.In[1] == a.Out[0])
                    && (mx.In[0] == mh.Out[0] || mx.In[1] == mh.Out[0])
                    && IsScalarConst(values, d.In[1], MathF.Sqrt(2f)))) continue;
                int one = a.In[0] == e.Out[0] ? a.In[1] : a.In[0];
                int half = mh.In[0] == a.Out[0] ? mh.In[1] : mh.In[0];
                int src = mx.In[0] == mh.Out[0] ? mx.In[1] : mx.In[0];
                if (!IsScalarConst(values, one, 1f) || !IsScalarConst(values, half, 0.5f) || src != d.In[0]
                    || !SoleUse(nodes, d.Out[0], i + 1) || !SoleUse(nodes, e.Out[0], i + 2)
                    || !SoleUse(nodes, a.Out[0], i + 3) || !SoleUse(nodes, mh.Out[0], i + 4)) continue;
                values[mx.Out[0]].Shape = values[d.In[0]].Shape;
                nodes[i] = new ExecNode { Op = ExecOp.Gelu, In = new[] { d.In[0] }, Out = mx.Out, P = null, SrcNode = d.SrcNode, Name = d.Name };
                nodes.RemoveRange(i + 1, 4);
            }
        }

        /// <summary>True if <paramref name="v"/> is a one-element float constant within 1e-6 of <paramref name="expected"/>.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static bool IsScalarConst(List<CValue> values, int v, float expected)
        {
            // Absolute tolerance of 1e-6; anything other than a one-element float constant fails.
            float[]? f = values[v].Floats;
            return f is { Length: 1 } && MathF.Abs(f[0] - expected) < 1e-6f;
        }

        /// <summary>Folds a constant per-channel Add right after a bias-free ConvTranspose into its bias.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void FuseConvTBias(List<ExecNode> nodes, List<CValue> values)
        {
            // Matches a bias-free ConvTranspose immediately followed by an Add that reads its
            // output.
            for (int i = 0; i + 1 < nodes.Count; i++)
            {
                ExecNode ct = nodes[i];
                ExecNode add = nodes[i + 1];
                if (ct.P is not ConvTP tp || tp.BiasValue >= 0 || add.Op != ExecOp.Elementwise
                    || add.P is not EwP { Op: EwOp.Add } ew || add.In.Length != 2) continue;
                // b is the Add's other operand, or -1 when the ConvTranspose output is not one of
                // the Add's inputs.
                int b = add.In[0] == ct.Out[0] ? add.In[1] : add.In[1] == ct.Out[0] ? add.In[0] : -1;
                int ch = values[ct.Out[0]].Shape[1];
                if (b < 0 || !SoleUse(nodes, ct.Out[0], i + 1)) continue;
                // The constant must hold one value per output channel, and a 4-D constant must
                // also have them on axis 1, for example [1,32,1,1].
                if (values[b].Floats is not { } bf || bf.Length != ch) continue;
                if (values[b].Shape.Length == 4 && values[b].Shape[1] != ch) continue;
                // The constant itself becomes the bias, and the Add's fused activation moves over
                // to the ConvTranspose.
                tp.BiasValue = b;
                tp.Act = ew.Act;
                // Readers of the Add's output now read the ConvTranspose output directly.
                Redirect(nodes, values, add.Out[0], ct.Out[0]);
                nodes.RemoveAt(i + 1);
                i--;
            }
        }

        /// <summary>
        /// Assigns arena offsets from buffer lifetimes: a best-fit free-list plan in definition
        /// order, then a gap-filling plan (inputs first, largest first) that is kept when it
        /// needs no more space.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static void PlanArena(List<ExecNode> nodes, List<CValue> values, List<int> bufSize, int[] inputValues, int outputValue, bool releaseInputs, out int[] offsets, out int arenaFloats)
        {
            // Rounds a float count up to a multiple of 32: 100 becomes 128, 32 stays 32, 0 stays
            // 0.
            static int AlignUp(int n) => (n + 32 - 1) & -32;

            int inputValue = inputValues[0];
            int nb = bufSize.Count;
            // def is the first node index that touches a buffer, and last is the last node that
            // reads it. Untouched buffers keep int.MaxValue and -1, are left out of planning, and
            // keep offset -1.
            int[] def = Enumerable.Repeat(int.MaxValue, nb).ToArray();
            int[] last = Enumerable.Repeat(-1, nb).ToArray();
            for (int k = 0; k < nodes.Count; k++)
            {
                ExecNode n = nodes[k];
                // Reads, including parameter references, extend a buffer's lifetime.
                foreach (int v in n.In)
                {
                    int b = values[v].Buf;
                    if (b >= 0) { last[b] = Math.Max(last[b], k); def[b] = Math.Min(def[b], k); }
                }
                foreach (int v in n.ParamRefs())
                {
                    int b = values[v].Buf;
                    if (b >= 0) { last[b] = Math.Max(last[b], k); def[b] = Math.Min(def[b], k); }
                }
                // A write only sets the start. A buffer that is written but never read keeps last
                // -1, so it is released as soon as the next buffer is placed.
                foreach (int v in n.Out)
                {
                    int b = values[v].Buf;
                    if (b >= 0) def[b] = Math.Min(def[b], k);
                }
            }
            int inBuf = values[inputValue].Buf;
            int outBuf = values[outputValue].Buf;
            int[] inRank = Enumerable.Repeat(int.MaxValue, nb).ToArray();
            // Inputs start at -1, before the first node, are ordered by their input rank, and stay
            // live to the end unless releaseInputs is set.
            for (int v = 0; v < inputValues.Length; v++)
            {
                int b = values[inputValues[v]].Buf;
                inRank[b] = v;
                def[b] = -1;
                if (!releaseInputs) last[b] = nodes.Count;
            }
            // The output buffer stays live past the last node, so nothing reuses it.
            last[outBuf] = nodes.Count;
            // Plan order: by first use, then inputs by rank among ties, then larger buffers first.
            List<int> order = Enumerable.Range(0, nb).Where(b => def[b] != int.MaxValue)
                .OrderBy(b => def[b]).ThenBy(b => inRank[b]).ThenByDescending(b => bufSize[b]).ToList();

            var live = new List<int>();
            var free = new List<(int Offset, int Size)>();
            offsets = new int[nb];
            Array.Fill(offsets, -1);
            int top = 0;
            foreach (int b in order)
            {
                // Releases buffers whose last read comes before this buffer's first use. A buffer
                // last read at node 4 is not released for one first written at node 4, so a node
                // never reads and writes the same space.
                for (int li = live.Count - 1; li >= 0; li--)
                {
                    int lb = live[li];
                    if (last[lb] < def[b])
                    {
                        live.RemoveAt(li);
                        // Freed blocks are added as they are; adjacent free blocks are never
                        // merged.
                        free.Add((offsets[lb], AlignUp(bufSize[lb])));
                    }
                }
                int size = AlignUp(bufSize[b]);
                int best = -1;
                // Best fit: picks the smallest free block that holds the aligned size.
                for (int f = 0; f < free.Count; f++)
                    if (free[f].Size >= size && (best < 0 || free[f].Size < free[best].Size)) best = f;
                if (best >= 0)
                {
                    var blk = free[best];
                    offsets[b] = blk.Offset;
                    free.RemoveAt(best);
                    // A larger block is split, and the remainder goes back on the free list.
                    if (blk.Size > size) free.Add((blk.Offset + size, blk.Size - size));
                }
                else
                {
                    // When nothing fits, the arena grows at the top.
                    offsets[b] = top;
                    top += size;
                }
                live.Add(b);
            }
            arenaFloats = top;

            // Second plan: inputs first by rank, then largest first, then earliest first. Each
            // buffer goes into the tightest gap among the placed buffers whose lifetimes overlap
            // its own.
            List<int> byRank = order.OrderBy(b => inRank[b]).ThenByDescending(b => bufSize[b]).ThenBy(b => def[b]).ToList();
            var placed = new List<int>(byRank.Count);
            int[] gapOffsets = new int[nb];
            Array.Fill(gapOffsets, -1);
            int gapTop = 0;
            var busy = new List<(int Start, int End)>();
            foreach (int b in byRank)
            {
                int size = AlignUp(bufSize[b]);
                busy.Clear();
                // Lifetimes [def, last] are inclusive, so two buffers conflict when each one
                // starts no later than the other ends.
                foreach (int o in placed)
                    if (last[o] >= def[b] && last[b] >= def[o]) busy.Add((gapOffsets[o], gapOffsets[o] + AlignUp(bufSize[o])));
                busy.Sort();
                int bestAt = -1, bestSlack = int.MaxValue, cursor = 0;
                // Sweeps the conflicts by start offset and keeps a gap that fits when its slack is
                // the smallest so far. Example: with busy [0,128) and [256,512) and size 64, the
                // gap at 128 has slack 64 and is chosen.
                foreach ((int start, int end) in busy)
                {
                    if (start - cursor >= size && start - cursor - size < bestSlack)
                    {
                        bestAt = cursor;
                        bestSlack = start - cursor - size;
                    }
                    cursor = Math.Max(cursor, end);
                }
                // With no fitting gap, the buffer goes after the highest conflicting end, or at
                // offset 0 when nothing conflicts.
                gapOffsets[b] = bestAt >= 0 ? bestAt : cursor;
                gapTop = Math.Max(gapTop, gapOffsets[b] + size);
                placed.Add(b);
            }
            // The gap plan replaces the free-list plan when it needs no more floats, so a tie
            // favours the gap plan.
            if (gapTop <= top)
            {
                offsets = gapOffsets;
                arenaFloats = gapTop;
            }

            // DUMP=3 reports the arena size, the free-list size, the peak total of live aligned
            // buffers, and the buffers that are live at that peak.
            if (Env.Flag("DUMP") == "3")
            {
                long peak = 0;
                int peakAt = -1;
                // k runs from -1, where only inputs are live, to nodes.Count, where the output and
                // any unreleased inputs remain.
                for (int k = -1; k <= nodes.Count; k++)
                {
                    long liveSize = 0;
                    for (int b = 0; b < nb; b++)
                        if (def[b] != int.MaxValue && def[b] <= k && last[b] >= k) liveSize += AlignUp(bufSize[b]);
                    if (liveSize > peak) { peak = liveSize; peakAt = k; }
                }
                Console.Error.WriteLine($"[arena] {arenaFloats * 4.0 / 1_000_000:F1} MB (freelist {top * 4.0 / 1_000_000:F1}), live-peak {peak * 4.0 / 1_000_000:F1} MB at #{peakAt}, input {bufSize[inBuf] * 4.0 / 1_000_000:F1} MB off {offsets[inBuf]}");
                for (int b = 0; b < nb; b++)
                    if (def[b] != int.MaxValue && def[b] <= peakAt && last[b] >= peakAt)
                        Console.Error.WriteLine($"    b{b,-4} {bufSize[b] * 4.0 / 1_000_000,8:F1} MB  #{def[b]}..#{last[b]}  {(def[b] >= 0 && def[b] < nodes.Count ? (object)nodes[def[b]].Op : "input")}");
            }
        }

        // ---------- lowering ----------

        private bool AllInputsInt(OnnxNodeData n)
        {
            // Omitted inputs are skipped. A named input is looked up directly, so it must already
            // have been produced.
            foreach (string name in n.Inputs)
                if (name.Length != 0 && !V(_byName[name]).IsInt) return false;
            return true;
        }

        /// <summary>Lowers one graph node: shape and constant values fold at compile time,
        /// integer-only nodes are evaluated, everything else emits exec nodes.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitNode(OnnxNodeData n)
        {
            // Shape, Size and Constant always become compile-time constants, as do IntOps nodes
            // whose inputs are all integers. Every other op goes to its lowering method or is
            // rejected.
            string op = n.OpType;
            // Shape: start and end may be negative, counting from the end, and are clamped to [0,
            // rank]. Example: for rank 4 with start -2, the output is [H, W].
            if (op == "Shape")
            {
                CValue x = V(Input(0, n));
                if (x.Shape is null) throw new InvalidDataException("Shape input has no known shape.");
                int rank = x.Shape.Length;
                int start = (int)n.IntAttr("start", 0);
                int end = (int)n.IntAttr("end", rank);
                if (start < 0) start += rank;
                if (end < 0) end += rank;
                start = Math.Clamp(start, 0, rank);
                end = Math.Clamp(end, 0, rank);
                long[] dims = x.Shape.AsSpan(start, end - start).ToArray().Select(d => (long)d).ToArray();
                AddValue(new CValue { Name = n.Outputs[0], Shape = new[] { dims.Length }, DType = OnnxDataType.Int64, Ints = dims });
                return;
            }
            // Size becomes a scalar int64 constant holding the input's element count.
            if (op == "Size")
            {
                CValue x = V(Input(0, n));
                AddValue(new CValue { Name = n.Outputs[0], Shape = Array.Empty<int>(), DType = OnnxDataType.Int64, Ints = new[] { x.ElementCount } });
                return;
            }
            // Constant: a float tensor stays float, and every other type is kept as int64 values
            // along with its type code.
            if (op == "Constant")
            {
                OnnxTensorData? t = n.Attr("value")?.Tensor;
                if (t is null) throw new NotSupportedException("Constant without tensor value.");
                if (t.DataType == OnnxDataType.Float)
                {
                    AddValue(new CValue { Name = n.Outputs[0], Shape = t.DimsArray(), DType = OnnxDataType.Float, Floats = t.AsFloats() });
                    return;
                }
                AddValue(new CValue { Name = n.Outputs[0], Shape = t.DimsArray(), DType = t.DataType, Ints = t.AsInt64s() });
                return;
            }
            // Integer-only nodes, such as a Gather on a Shape output, are evaluated here and emit
            // no exec node.
            if (IntOps.Contains(op) && AllInputsInt(n))
            {
                EvalInt(n);
                return;
            }
            switch (op)
            {
                case "Pad": EmitPad(n); return;
                case "Conv": EmitConv(n); return;
                case "MaxPool": EmitPool(n, false); return;
                case "Relu": EmitUnary(n, ExecOp.Relu); return;
                case "Sigmoid": EmitUnary(n, ExecOp.Sigmoid); return;
                case "HardSwish": EmitUnary(n, ExecOp.HardSwish); return;
                case "Erf": EmitUnary(n, ExecOp.Erf); return;
                case "LayerNormalization": EmitLayerNorm(n); return;
                case "Gemm": EmitGemm(n); return;
                case "Resize": EmitResize(n); return;
                case "Transpose": EmitTranspose(n); return;
                case "Slice": EmitSlice(n); return;
                case "Concat": EmitConcat(n); return;
                case "Split": EmitSplit(n); return;
                case "Reshape": EmitReshape(n); return;
                case "Squeeze": EmitSqueeze(n); return;
                case "Unsqueeze": EmitUnsqueeze(n); return;
                case "Add":
                case "Sub":
                case "Mul":
                case "Div":
                    EmitElementwise(n, op);
                    return;
                case "Identity": Alias(n); return;
                case "HardSigmoid":
                    // HardSigmoid defaults are alpha 0.2 and beta 0.5.
                    Emit(ExecOp.HardSigmoid, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], V(Input(0, n)).Shape),
                        new HardSigmoidP { Alpha = n.FloatAttr("alpha", 0.2f), Beta = n.FloatAttr("beta", 0.5f) }, n);
                    return;
                case "GlobalAveragePool": EmitGlobalAvg(n); return;
                case "ReduceMean": EmitReduceMean(n); return;
                case "ConvTranspose": EmitConvTranspose(n); return;
                case "AveragePool": EmitPool(n, true); return;
                case "BatchNormalization": EmitBatchNorm(n); return;
                case "MatMul": EmitMatMul(n); return;
                case "Softmax": EmitSoftmax(n); return;
                case "Sqrt": EmitUnary(n, ExecOp.Sqrt); return;
                case "Tanh": EmitUnary(n, ExecOp.Tanh); return;
                case "LeakyRelu":
                    // LeakyRelu's default alpha is 0.01.
                    Emit(ExecOp.LeakyRelu, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], V(Input(0, n)).Shape),
                        new LeakyReluP { Alpha = n.FloatAttr("alpha", 0.01f) }, n);
                    return;
                case "Clip": EmitClip(n); return;
                case "DepthToSpace": EmitDepthToSpace(n); return;
                case "Pow": EmitPow(n); return;
                default:
                    // Any other op fails compilation, naming the node.
                    throw new NotSupportedException($"Op '{op}' not supported (node '{n.Name}').");
            }
        }

        /// <summary>Evaluates an integer-only node at compile time into a constant value.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EvalInt(OnnxNodeData n)
        {
            // Computes integer results eagerly on the constant Ints arrays and registers each
            // result as a new constant value named after the node's first output.
            string op = n.OpType;
            CValue In(int i) => V(Input(i, n));
            void Out(long[] data, int[] shape) => AddValue(new CValue { Name = n.Outputs[0], Shape = shape, DType = OnnxDataType.Int64, Ints = data });

            switch (op)
            {
                case "Squeeze":
                {
                    // Squeeze without axes drops every size-1 dim.
                    CValue x = In(0);
                    long[]? axes = IntsArg(n, 1, "axes");
                    int[] shape;
                    if (axes is null) shape = x.Shape.Where(d => d != 1).ToArray();
                    else
                    {
                        var dims = x.Shape.ToList();
                        // Axes are removed from the highest value down, so earlier removals do not
                        // shift later indices. A dim that is not 1 is an error.
                        foreach (long a in axes.OrderByDescending(v => v))
                        {
                            int k = (int)(a < 0 ? a + dims.Count : a);
                            if (dims[k] != 1) throw new InvalidDataException("Squeeze axis not 1.");
                            dims.RemoveAt(k);
                        }
                        shape = dims.ToArray();
                    }
                    Out(x.Ints, shape);
                    return;
                }
                case "Unsqueeze":
                {
                    CValue x = In(0);
                    // Unsqueeze inserts size-1 dims in ascending axis order; a negative axis
                    // counts against the current dim count plus one.
                    long[] axes = IntsArg(n, 1, "axes")!;
                    var dims = x.Shape.ToList();
                    foreach (long a in axes.OrderBy(v => v)) dims.Insert((int)(a < 0 ? a + dims.Count + 1 : a), 1);
                    Out(x.Ints, dims.ToArray());
                    return;
                }
                case "Reshape":
                {
                    CValue x = In(0);
                    // The shape spec must be an integer constant; the data is shared and only the
                    // shape changes.
                    long[] spec = In(1).Ints;
                    bool allowZero = n.IntAttr("allowzero", 0) == 1;
                    Out(x.Ints, ResolveReshape(x.Shape, spec, allowZero, x.Ints.Length));
                    return;
                }
                case "Concat":
                {
                    // Concat along an axis, with a negative axis counted from the end; for
                    // example, [3] and [2] on axis 0 give a [5] tensor.
                    int axis = (int)n.IntAttr("axis", 0);
                    CValue[] xs = Inputs(n).Select(V).ToArray();
                    if (axis < 0) axis += xs[0].Shape.Length;
                    int[] shape = (int[])xs[0].Shape.Clone();
                    shape[axis] = xs.Sum(v => v.Shape[axis]);
                    Out(IntConcat(xs.Select(v => v.Ints).ToArray(), xs.Select(v => v.Shape).ToArray(), axis, shape), shape);
                    return;
                }
                case "Slice":
                {
                    CValue x = In(0);
                    // Missing ends default to the full dims, missing axes to 0..n-1, and missing
                    // steps to 1.
                    long[] starts = IntsArg(n, 1, "starts")!;
                    long[] ends = IntsArg(n, 2, "ends") ?? x.Shape.Select(d => (long)d).ToArray();
                    long[] axes = IntsArg(n, 3, "axes") ?? Enumerable.Range(0, starts.Length).Select(i => (long)i).ToArray();
                    long[] steps = IntsArg(n, 4, "steps") ?? starts.Select(_ => 1L).ToArray();
                    SliceBounds(x.Shape, starts, ends, axes, steps, out int[] shape, out int[] st, out _, out int[] step);
                    Out(IntSlice(x.Ints, x.Shape, axes.Select(a => (int)(a < 0 ? a + x.Shape.Length : a)).ToArray(), st, step, shape), shape);
                    return;
                }
                case "Gather":
                {
                    // Only a 1-D Gather on axis 0 is supported, and indices may be negative.
                    // Example: gathering index -1 from [1,3,224,224] gives 224.
                    CValue x = In(0);
                    CValue idx = In(1);
                    int axis = (int)n.IntAttr("axis", 0);
                    if (axis < 0) axis += x.Shape.Length;
                    if (x.Shape.Length != 1 || axis != 0) throw new NotSupportedException("Gather eval supports 1-D axis 0.");
                    long len = x.Ints.Length;
                    Out(idx.Ints.Select(i =>
                    {
                        if (i < -len || i >= len) throw new InvalidDataException($"Gather '{n.Name}': index {i} out of range {len}.");
                        return x.Ints[checked((int)(i < 0 ? i + len : i))];
                    }).ToArray(), idx.Shape);
                    return;
                }
                case "Identity":
                {
                    CValue x = In(0);
                    Out(x.Ints, x.Shape);
                    return;
                }
                case "Add":
                case "Mod":
                case "Sub":
                case "Mul":
                case "Div":
                case "Min":
                case "Max":
                {
                    // There is no general broadcasting: a one-element operand is reused for every
                    // position, and otherwise both operands are read at the same flat index.
                    long[] a = In(0).Ints, b = In(1).Ints;
                    long[] r = new long[Math.Max(a.Length, b.Length)];
                    for (int k = 0; k < r.Length; k++)
                    {
                        long l = a.Length == 1 ? a[0] : a[k];
                        long rr = b.Length == 1 ? b[0] : b[k];
                        // Division truncates toward zero and throws on a zero divisor. For a
                        // positive divisor, Mod gives a result in [0, divisor): -7 Mod 3 = (-1 +
                        // 3) % 3 = 2.
                        r[k] = op switch
                        {
                            "Add" => l + rr,
                            "Sub" => l - rr,
                            "Mul" => l * rr,
                            "Div" => l / rr,
                            "Mod" => (l % rr + rr) % rr,
                            "Min" => Math.Min(l, rr),
                            _ => Math.Max(l, rr),
                        };
                    }
                    // The output shape is that of the higher-rank input, or the first input's on a
                    // tie.
                    Out(r, In(0).Shape.Length >= In(1).Shape.Length ? In(0).Shape : In(1).Shape);
                    return;
                }
                case "Floor":
                case "Neg":
                case "Abs":
                case "Ceil":
                    // Floor and Ceil leave integers unchanged; Neg and Abs apply element by
                    // element.
                    Out(In(0).Ints.Select(v => op == "Neg" ? -v : op == "Abs" ? Math.Abs(v) : v).ToArray(), In(0).Shape);
                    return;
                case "Cast":
                {
                    CValue x = In(0);
                    // to = 1 is ONNX FLOAT, so the values become an interned float constant. Any
                    // other target keeps the int64 values.
                    if ((int)n.IntAttr("to", 0) == 1)
                    {
                        AddValue(new CValue { Name = n.Outputs[0], Shape = x.Shape, DType = OnnxDataType.Float, Floats = _m.Intern(n.Outputs[0] + "__cast", x.Ints.Select(v => (float)v).ToArray()) });
                        return;
                    }
                    Out(x.Ints, x.Shape);
                    return;
                }
                default:
                    // Any op without a case here fails compilation.
                    throw new NotSupportedException($"Int eval for '{op}' not implemented (node '{n.Name}').");
            }
        }

        /// <summary>A float activation value with a fresh buffer of the shape's size.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private CValue ActivationValue(string name, int[] shape)
        {
            // The size uses checked multiplication, so a shape whose element count exceeds the int
            // range throws OverflowException instead of wrapping.
            int size = 1;
            foreach (int d in shape) size = checked(size * d);
            return new CValue { Name = name, Shape = shape, DType = OnnxDataType.Float, Buf = NewBuf(size) };
        }

        /// <summary>
        /// Identity: the output shares the input's buffer and constant arrays. AliasOf is set only
        /// for a runtime input, so a constant input just becomes another constant under a new name.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void Alias(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            AddValue(new CValue { Name = n.Outputs[0], Shape = x.Shape, DType = OnnxDataType.Float, Buf = x.Buf, Floats = x.Floats, Ints = x.Ints, AliasOf = x.Buf >= 0 ? Input(0, n) : -1 });
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitPad(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            // pads come from input 1 or the attribute and are required; an axes input is rejected.
            long[] pads = IntsArg(n, 1, "pads") ?? throw new InvalidDataException($"Pad '{n.Name}': no pads.");
            if (n.Inputs.Count > 3 && n.Inputs[3].Length > 0) throw new NotSupportedException($"Pad '{n.Name}': axes input.");
            // pads holds all begins, then all ends, so it must have 2×rank entries.
            if (pads.Length != 2 * x.Shape.Length)
                throw new InvalidDataException($"Pad '{n.Name}': {pads.Length} pads for rank {x.Shape.Length}.");
            float value;
            // The pad value comes from the attribute when input 2 is omitted, and otherwise must
            // be a one-element float constant.
            if (n.Inputs.Count <= 2 || n.Inputs[2].Length <= 0) value = n.FloatAttr("value", 0f);
            else if (V(Input(2, n)).Floats is { Length: 1 } cv) value = cv[0];
            else throw new NotSupportedException($"Pad '{n.Name}': non-constant value.");
            string modeName = n.StringAttr("mode", "constant");
            // Only constant and reflect modes are accepted.
            PadMode mode = modeName switch
            {
                "reflect" => PadMode.Reflect,
                "constant" => PadMode.Constant,
                _ => throw new NotSupportedException($"Pad mode '{modeName}'"),
            };
            int[] shape = x.Shape.ToArray();
            // Each axis grows by its begin and end pads. Example: [1,3,32,32] with pads
            // [0,0,1,1,0,0,1,1] becomes [1,3,34,34].
            for (int i = 0; i < shape.Length; i++) shape[i] += checked((int)(pads[i] + pads[i + shape.Length]));
            Emit(ExecOp.Pad, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], shape),
                new PadP { Pads = pads.Select(p => (int)p).ToArray(), Mode = mode, Value = value }, n);
        }

        /// <summary>
        /// 2-D Conv only. Missing pads, strides and dilations default to 0, 1 and 1, and auto_pad
        /// can replace the pads.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitConv(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            int[] w = V(Input(1, n)).Shape;
            if (w.Length != 4 || x.Shape.Length != 4)
                throw new NotSupportedException($"Conv '{n.Name}': rank {x.Shape.Length} (only 2-D convolution).");
            int sp = w.Length - 2;
            int[] pads = n.IntsAttr("pads").Select(v => (int)v).ToArray();
            if (pads.Length == 0) pads = new int[2 * sp];
            int[] strides = n.IntsAttr("strides").Select(v => (int)v).ToArray();
            if (strides.Length == 0) strides = Enumerable.Repeat(1, sp).ToArray();
            int[] dilations = n.IntsAttr("dilations").Select(v => (int)v).ToArray();
            if (dilations.Length == 0) dilations = Enumerable.Repeat(1, sp).ToArray();
            pads = AutoPads(n, pads, x.Shape[2..], w[2..], strides, dilations);
            int group = (int)n.IntAttr("group", 1);
            int[] outShape = new int[w.Length];
            outShape[0] = x.Shape[0];
            outShape[1] = w[0];
            for (int i = 0; i < sp; i++)
            {
                // extent is the dilated kernel span, and output = (in + padBegin + padEnd -
                // extent) / stride + 1. Example: 224 input, 7×7 kernel, stride 2, pads 3 and 3
                // give (224 + 6 - 7)/2 + 1 = 112.
                int extent = dilations[i] * (w[2 + i] - 1) + 1;
                outShape[2 + i] = (x.Shape[2 + i] + pads[i] + pads[i + sp] - extent) / strides[i] + 1;
            }
            // The bias is a parameter reference (-1 when absent), not an exec input.
            int bias = n.Inputs.Count > 2 && n.Inputs[2].Length > 0 ? Input(2, n) : -1;
            Emit(ExecOp.Conv, new[] { Input(0, n), Input(1, n) }, ActivationValue(n.Outputs[0], outShape),
                new ConvP { Pads = pads, Strides = strides, Dilations = dilations, Kernel = w[2..], Group = group, BiasValue = bias }, n);
        }

        /// <summary>
        /// Pooling accepts only rank 4, with no ceil_mode, dilations or indices output. Output =
        /// (in + pads - kernel)/stride + 1; for example, 112 with a 3×3 kernel, stride 2 and pad 1
        /// gives 56. count_include_pad is kept only for AveragePool.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitPool(OnnxNodeData n, bool avg = false)
        {
            CValue x = V(Input(0, n));
            if (x.Shape.Length != 4) throw new NotSupportedException($"{n.OpType} '{n.Name}': rank-4 only.");
            if (n.IntAttr("ceil_mode", 0) != 0) throw new NotSupportedException($"{n.OpType} '{n.Name}': ceil_mode.");
            int[] kernel = n.IntsAttr("kernel_shape").Select(v => (int)v).ToArray();
            int[] strides = n.IntsAttr("strides").Select(v => (int)v).ToArray();
            if (strides.Length == 0) strides = Enumerable.Repeat(1, kernel.Length).ToArray();
            int[] pads = n.IntsAttr("pads").Select(v => (int)v).ToArray();
            if (pads.Length == 0) pads = new int[2 * kernel.Length];
            if (n.IntsAttr("dilations").Any(d => d != 1)) throw new NotSupportedException($"{n.OpType} '{n.Name}': dilations.");
            if (n.Outputs.Count > 1 && n.Outputs[1].Length > 0) throw new NotSupportedException($"{n.OpType} '{n.Name}': Indices output.");
            pads = AutoPads(n, pads, x.Shape[2..], kernel, strides, Enumerable.Repeat(1, kernel.Length).ToArray());
            int[] outShape = (int[])x.Shape.Clone();
            for (int i = 0; i < kernel.Length; i++)
                outShape[2 + i] = (x.Shape[2 + i] + pads[i] + pads[i + kernel.Length] - kernel[i]) / strides[i] + 1;
            Emit(avg ? ExecOp.AvgPool : ExecOp.MaxPool, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], outShape),
                new PoolP { Kernel = kernel, Strides = strides, Pads = pads, CountIncludePad = avg && n.IntAttr("count_include_pad", 0) != 0 }, n);
        }

        /// <summary>
        /// auto_pad NOTSET or empty keeps the given pads, VALID zeroes them, and SAME_UPPER or
        /// SAME_LOWER computes them.
        /// </summary>
        private static int[] AutoPads(OnnxNodeData n, int[] pads, int[] inSp, int[] k, int[] s, int[] d)
        {
            string mode = n.StringAttr("auto_pad", "NOTSET");
            return mode switch
            {
                "NOTSET" or "" => pads,
                "VALID" => new int[2 * k.Length],
                "SAME_UPPER" => SamePads(inSp, k, s, d, true),
                "SAME_LOWER" => SamePads(inSp, k, s, d, false),
                _ => throw new NotSupportedException($"{n.OpType} '{n.Name}': auto_pad '{mode}'."),
            };
        }

        /// <summary>
        /// SAME padding: output = ceil(in / stride), and the total padding covers the rest. An odd
        /// unit goes at the end for SAME_UPPER and at the start for SAME_LOWER.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static int[] SamePads(int[] inSp, int[] k, int[] s, int[] d, bool upper)
        {
            int r = k.Length;
            int[] pads = new int[2 * r];
            for (int i = 0; i < r; i++)
            {
                // Example: in 224, kernel 3, stride 2 give out 112 and total = 111·2 + 2 + 1 - 224
                // = 1, so SAME_UPPER pads begin 0 and end 1.
                int outSize = (inSp[i] + s[i] - 1) / s[i];
                int total = Math.Max(0, (outSize - 1) * s[i] + (k[i] - 1) * d[i] + 1 - inSp[i]);
                int small = total / 2;
                int large = total - small;
                pads[i] = upper ? small : large;
                pads[i + r] = upper ? large : small;
            }
            return pads;
        }

        /// <summary>
        /// Lowers GlobalAveragePool, or a ReduceMean over axes [2,3] with keepdims on a rank-4
        /// input; the output is always [N, C, 1, 1].
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitGlobalAvg(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            if (n.OpType == "ReduceMean")
            {
                long[] axes = n.IntsAttr("axes");
                if (axes.Length == 0 && n.Inputs.Count > 1 && n.Inputs[1].Length > 0) axes = V(Input(1, n)).Ints;
                int rank = x.Shape.Length;
                long[] sorted = axes.Select(a => a < 0 ? a + rank : a).OrderBy(a => a).ToArray();
                if (rank != 4 || !sorted.SequenceEqual(new long[] { 2, 3 }) || n.IntAttr("keepdims", 1) != 1)
                    throw new NotSupportedException($"ReduceMean '{n.Name}': only axes=[2,3] keepdims=1.");
            }
            Emit(ExecOp.GlobalAvgPool, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], new[] { x.Shape[0], x.Shape[1], 1, 1 }), null, n);
        }

        /// <summary>
        /// Lowers two ReduceMean forms: axes [2,3] on rank 4, and the last axis alone. Axes come
        /// from the attribute or from input 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitReduceMean(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            long[] axes = n.IntsAttr("axes");
            if (axes.Length == 0 && n.Inputs.Count > 1 && n.Inputs[1].Length > 0) axes = V(Input(1, n)).Ints;
            int rank = x.Shape.Length;
            long[] sorted = axes.Select(a => a < 0 ? a + rank : a).OrderBy(a => a).ToArray();
            bool keepDims = n.IntAttr("keepdims", 1) == 1;
            if (rank == 4 && sorted.SequenceEqual(new long[] { 2, 3 }))
            {
                // With keepdims the GlobalAveragePool path is reused.
                if (keepDims)
                {
                    EmitGlobalAvg(n);
                    return;
                }
                // Without keepdims, the input is pooled into a hidden [N,C,1,1] value, which is
                // exposed as an [N,C] view under the output name.
                int gap = Emit(ExecOp.GlobalAvgPool, new[] { Input(0, n) }, ActivationValue(n.Outputs[0] + "__gap", new[] { x.Shape[0], x.Shape[1], 1, 1 }), null, n);
                AddValue(new CValue { Name = n.Outputs[0], Shape = new[] { x.Shape[0], x.Shape[1] }, DType = OnnxDataType.Float, Buf = V(gap).Buf, AliasOf = gap });
                return;
            }
            // Any other axes are rejected.
            if (sorted.Length != 1 || sorted[0] != rank - 1)
                throw new NotSupportedException($"ReduceMean '{n.Name}': axes [{string.Join(',', axes)}] (rank {rank}).");
            // For a last-axis mean the last dim becomes 1, or is dropped without keepdims.
            int[] shape = (int[])x.Shape.Clone();
            shape[^1] = 1;
            if (!keepDims) shape = shape[..^1];
            Emit(ExecOp.ReduceMean, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], shape), null, n);
        }

        /// <summary>Lowers inference-mode BatchNormalization to a per-channel multiply and add.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitBatchNorm(OnnxNodeData n)
        {
            // Scale, bias, mean and variance must all be constant floats.
            float[] Const(int i) => V(Input(i, n)).Floats
                ?? throw new NotSupportedException($"BatchNormalization '{n.Name}': non-constant input {i}.");

            CValue x = V(Input(0, n));
            float[] scale = Const(1);
            float[] bias = Const(2);
            float[] mean = Const(3);
            float[] variance = Const(4);
            float eps = n.FloatAttr("epsilon", 1e-5f);
            if (n.IntAttr("training_mode", 0) != 0 || n.Outputs.Skip(1).Any(o => o.Length > 0))
                throw new NotSupportedException($"BatchNormalization '{n.Name}': training mode.");
            // C is taken from the scale length and must match axis 1 of x.
            int c = scale.Length;
            int rank = x.Shape.Length;
            if (rank < 2 || x.Shape[1] != c) throw new NotSupportedException($"BatchNormalization '{n.Name}': channel mismatch.");
            float[] mul = new float[c];
            float[] add = new float[c];
            for (int i = 0; i < c; i++)
            {
                // Folds into y = x·mul + add, with mul = γ/√(σ² + ε) and add = β - μ·mul. Example,
                // ignoring ε: γ = 1, σ² = 0.25, β = 0.5 and μ = 1 give mul 2 and add -1.5.
                mul[i] = scale[i] / MathF.Sqrt(variance[i] + eps);
                add[i] = bias[i] - mean[i] * mul[i];
            }
            // The constant shape is [C, 1, …, 1] of rank - 1, so it broadcasts over the channel
            // axis, for example [C,1,1] for a rank-4 x.
            int[] cs = new int[rank - 1];
            Array.Fill(cs, 1);
            cs[0] = c;
            int mulV = AddValue(new CValue { Name = n.Name + "__bn_scale", Shape = cs, DType = OnnxDataType.Float, Floats = _m.Intern(n.Name + "__bn_scale", mul) });
            int addV = AddValue(new CValue { Name = n.Name + "__bn_shift", Shape = cs, DType = OnnxDataType.Float, Floats = _m.Intern(n.Name + "__bn_shift", add) });
            // Two elementwise nodes: a multiply into a hidden __bn_scaled value, then an add into
            // the output name.
            int scaled = Emit(ExecOp.Elementwise, new[] { Input(0, n), mulV }, ActivationValue(n.Outputs[0] + "__bn_scaled", x.Shape), new EwP { Op = EwOp.Mul }, n);
            Emit(ExecOp.Elementwise, new[] { scaled, addV }, ActivationValue(n.Outputs[0], x.Shape), new EwP { Op = EwOp.Add }, n);
        }

        /// <summary>A MatMul by a constant 2-D matrix becomes a Gemm; anything else a batched MatMul.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitMatMul(OnnxNodeData n)
        {
            CValue a = V(Input(0, n));
            CValue b = V(Input(1, n));
            if (a.Shape.Length < 2 || b.Shape.Length < 2) throw new NotSupportedException($"MatMul '{n.Name}': rank < 2.");
            int k = a.Shape[^1];
            if (b.Shape[^2] != k) throw new InvalidDataException($"MatMul '{n.Name}': K mismatch.");
            // A constant 2-D B becomes a Gemm that keeps A's leading dims. Example: A [1,197,768]
            // times B [768,3072] gives [1,197,3072].
            if (b.Floats is not null && b.Shape.Length == 2)
            {
                int[] gemmShape = (int[])a.Shape.Clone();
                gemmShape[^1] = b.Shape[1];
                Emit(ExecOp.Gemm, new[] { Input(0, n), Input(1, n) }, ActivationValue(n.Outputs[0], gemmShape), new GemmP(), n);
                return;
            }
            // Otherwise the leading batch dims broadcast, and the last two dims follow the matrix
            // product rule.
            int[] batch = BroadcastShape(a.Shape[..^2], b.Shape[..^2]);
            int[] outShape = [.. batch, a.Shape[^2], b.Shape[^1]];
            Emit(ExecOp.MatMul, new[] { Input(0, n), Input(1, n) }, ActivationValue(n.Outputs[0], outShape), null, n);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitSoftmax(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            int rank = x.Shape.Length;
            int opset = _m.Opset;
            // The default axis follows the ONNX spec: 1 before opset 13 and -1 from opset 13 on.
            // An opset of 0 also takes -1. Only the last axis is supported.
            int axis = (int)n.IntAttr("axis", opset > 0 && opset < 13 ? 1 : -1);
            if (axis < 0) axis += rank;
            if (axis != rank - 1) throw new NotSupportedException($"Softmax '{n.Name}': axis {axis} is not the last.");
            Emit(ExecOp.Softmax, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], x.Shape), null, n);
        }

        /// <summary>Pow with a constant exponent of 2, lowered to x·x.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitPow(OnnxNodeData n)
        {
            // The exponent must be a one-element float constant equal to 2; x is then fed twice to
            // one Mul.
            float[]? e = V(Input(1, n)).Floats;
            if (e is null || e.Length != 1 || e[0] != 2f) throw new NotSupportedException($"Pow '{n.Name}': only a constant exponent of 2.");
            CValue x = V(Input(0, n));
            Emit(ExecOp.Elementwise, new[] { Input(0, n), Input(0, n) }, ActivationValue(n.Outputs[0], x.Shape), new EwP { Op = EwOp.Mul }, n);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitConvTranspose(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            CValue w = V(Input(1, n));
            int[] kernel = w.Shape[2..];
            int[] strides = n.IntsAttr("strides").Select(v => (int)v).ToArray();
            if (strides.Length == 0) strides = new[] { 1, 1 };
            int[] pads = n.IntsAttr("pads").Select(v => (int)v).ToArray();
            int[] dilations = n.IntsAttr("dilations").Select(v => (int)v).ToArray();
            // Only non-overlapping ConvTranspose is supported: group 1, stride equal to kernel, no
            // pads, no dilation, no output padding, and constant weights.
            if (n.IntAttr("group", 1) != 1 || !strides.SequenceEqual(kernel) || pads.Any(p => p != 0) || dilations.Any(d => d != 1)
                || n.IntsAttr("output_padding").Any(p => p != 0) || w.Floats is null)
                throw new NotSupportedException($"ConvTranspose '{n.Name}': only group=1, stride==kernel, no pad.");
            // Each spatial dim grows by the kernel size, so 32×32 with a 2×2 kernel becomes 64×64.
            // Output channels come from weight axis 1.
            int[] outShape = { x.Shape[0], w.Shape[1], x.Shape[2] * kernel[0], x.Shape[3] * kernel[1] };
            int bias = n.Inputs.Count > 2 && n.Inputs[2].Length > 0 ? Input(2, n) : -1;
            Emit(ExecOp.ConvTranspose, new[] { Input(0, n), Input(1, n) }, ActivationValue(n.Outputs[0], outShape),
                new ConvTP { Kernel = kernel, BiasValue = bias }, n);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitClip(OnnxNodeData n)
        {
            // A bound comes from input i (a one-element float or int constant), else from the
            // attribute, else from the open default.
            float Bound(int i, string attr, float none)
            {
                if (n.Inputs.Count > i && n.Inputs[i].Length > 0)
                {
                    CValue c = V(Input(i, n));
                    if (c.Floats is { Length: 1 } f) return f[0];
                    if (c.Ints is { Length: 1 } l) return l[0];
                    throw new NotSupportedException($"Clip '{n.Name}': non-constant {attr}.");
                }
                return n.Attr(attr) is null ? none : n.FloatAttr(attr, none);
            }

            CValue x = V(Input(0, n));
            // Missing bounds become -∞ and +∞.
            var p = new ClipP { Min = Bound(1, "min", float.NegativeInfinity), Max = Bound(2, "max", float.PositiveInfinity) };
            Emit(ExecOp.Clip, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], x.Shape), p, n);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitDepthToSpace(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            // blocksize must be at least 1, and blocksize² must divide C. Example: [1,12,4,4] with
            // block 2 gives [1,3,8,8]. The mode defaults to DCR.
            int block = (int)n.IntAttr("blocksize", 0);
            if (x.Shape.Length != 4 || block < 1 || x.Shape[1] % (block * block) != 0)
                throw new NotSupportedException($"DepthToSpace '{n.Name}': needs rank 4 and C divisible by blocksize².");
            string mode = n.StringAttr("mode", "DCR");
            if (mode != "DCR" && mode != "CRD") throw new NotSupportedException($"DepthToSpace mode {mode}.");
            int[] s = x.Shape;
            Emit(ExecOp.DepthToSpace, new[] { Input(0, n) },
                ActivationValue(n.Outputs[0], new[] { s[0], s[1] / (block * block), s[2] * block, s[3] * block }),
                new DepthToSpaceP { Block = block, Crd = mode == "CRD" }, n);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitUnary(OnnxNodeData n, ExecOp op)
        {
            // Unary ops keep the input shape and write a fresh buffer.
            CValue x = V(Input(0, n));
            Emit(op, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], x.Shape), null, n);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitLayerNorm(OnnxNodeData n)
        {
            // LayerNormalization over the last axis only; scale and bias are inputs 1 and 2, or -1
            // when omitted.
            CValue x = V(Input(0, n));
            float eps = n.FloatAttr("epsilon", 1e-5f);
            int axis = (int)n.IntAttr("axis", -1);
            if (axis < 0) axis += x.Shape.Length;
            if (axis != x.Shape.Length - 1) throw new NotSupportedException("LayerNorm only over last dim.");
            Emit(ExecOp.LayerNorm, new[] { Input(0, n), Input(1, n), Input(2, n) }, ActivationValue(n.Outputs[0], x.Shape), new LnP { Eps = eps }, n);
        }

        /// <summary>Gemm with alpha 1 and no transA; beta scales a constant C, and a C that is not a
        /// row vector is added by a separate elementwise node.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitGemm(OnnxNodeData n)
        {
            // Gemm requires alpha 1, no transA and a rank-2 B; transB decides which B axis is K.
            CValue a = V(Input(0, n));
            CValue b = V(Input(1, n));
            bool transB = n.IntAttr("transB", 0) == 1;
            if (n.FloatAttr("alpha", 1f) != 1f) throw new NotSupportedException($"Gemm '{n.Name}': alpha != 1.");
            if (n.IntAttr("transA", 0) != 0) throw new NotSupportedException($"Gemm '{n.Name}': transA.");
            if (b.Shape.Length != 2) throw new InvalidDataException($"Gemm '{n.Name}': B must be rank 2.");
            // B is [N, K] with transB and [K, N] without. Example: B [1000, 512] with transB gives
            // K 512 and N 1000.
            int k = transB ? b.Shape[1] : b.Shape[0];
            int nOut = transB ? b.Shape[0] : b.Shape[1];
            if (a.Shape[^1] != k) throw new InvalidDataException("Gemm K mismatch.");
            int[] outShape = (int[])a.Shape.Clone();
            outShape[^1] = nOut;
            int c = n.Inputs.Count > 2 && n.Inputs[2].Length > 0 ? Input(2, n) : -1;
            // A beta other than 1 is folded into a scaled copy of a constant C.
            if (c >= 0 && n.FloatAttr("beta", 1f) != 1f)
            {
                float beta = n.FloatAttr("beta", 1f);
                float[] cf = V(c).Floats ?? throw new NotSupportedException($"Gemm '{n.Name}': beta != 1 with a non-constant C.");
                c = AddValue(new CValue
                {
                    Name = n.Name + "__gemm_beta_c", Shape = V(c).Shape, DType = OnnxDataType.Float,
                    Floats = _m.Intern(n.Name + "__gemm_beta_c", cf.Select(v => v * beta).ToArray())
                });
            }
            // C is a row bias when it is absent, [N] or [1, N]. Anything else, such as [M, N], is
            // added by a separate Elementwise node after a bias-free Gemm.
            bool rowBias = c < 0 || V(c).Shape is [var d0] && d0 == nOut || V(c).Shape is [1, var d1] && d1 == nOut;
            if (!rowBias)
            {
                int ab = Emit(ExecOp.Gemm, new[] { Input(0, n), Input(1, n) }, ActivationValue(n.Outputs[0] + "__gemm_ab", outShape),
                    new GemmP { TransB = transB, BiasValue = -1 }, n);
                Emit(ExecOp.Elementwise, new[] { ab, c }, ActivationValue(n.Outputs[0], outShape), new EwP { Op = EwOp.Add }, n);
                return;
            }
            Emit(ExecOp.Gemm, new[] { Input(0, n), Input(1, n) }, ActivationValue(n.Outputs[0], outShape),
                new GemmP { TransB = transB, BiasValue = c }, n);
        }

        /// <summary>Resize: nearest (asymmetric/floor) or linear (half_pixel, or pytorch_half_pixel
        /// where it agrees), from constant scales or sizes.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitResize(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            // Fewer than three inputs is the (X, scales) form, which is rejected.
            if (n.Inputs.Count < 3) throw new NotSupportedException($"Resize '{n.Name}': opset-10 form (X, scales).");
            if (n.IntAttr("antialias", 0) != 0 || n.IntsAttr("axes").Length != 0)
                throw new NotSupportedException($"Resize '{n.Name}': antialias / axes.");
            int[]? sizes = null;
            float[] scales;
            // sizes take priority, and scales are then derived as size / input dim; for example,
            // 64 from 32 gives 2.
            if (n.Inputs.Count > 3 && n.Inputs[3].Length > 0)
            {
                long[] s = V(Input(3, n)).Ints ?? throw new NotSupportedException($"Resize '{n.Name}': non-constant sizes.");
                sizes = s.Select(v => (int)v).ToArray();
                scales = s.Select((v, i) => (float)v / x.Shape[i]).ToArray();
            }
            else
            {
                scales = V(Input(2, n)).Floats ?? throw new NotSupportedException($"Resize '{n.Name}': non-constant scales.");
            }
            string mode = n.StringAttr("mode", "");
            if (mode == "nearest")
            {
                // nearest accepts only asymmetric coordinates with floor rounding.
                if (n.StringAttr("coordinate_transformation_mode", "half_pixel") != "asymmetric"
                    || n.StringAttr("nearest_mode", "round_prefer_floor") != "floor")
                    throw new NotSupportedException("Resize nearest: only asymmetric/floor.");
                // Output dims are the given sizes, or floor(dim × scale).
                int[] nearestShape = sizes ?? x.Shape.Select((d, i) => (int)MathF.Floor(d * scales[i])).ToArray();
                Emit(ExecOp.ResizeNearest, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], nearestShape), new ResizeNearestP { Scales = scales }, n);
                return;
            }
            if (mode != "linear") throw new NotSupportedException($"Resize '{n.Name}': mode '{mode}'.");
            string ctm = n.StringAttr("coordinate_transformation_mode", "half_pixel");
            int[] floorShape = sizes ?? x.Shape.Select((d, i) => (int)MathF.Floor(d * scales[i])).ToArray();
            // linear accepts half_pixel, or pytorch_half_pixel when every output dim is greater
            // than 1 or unscaled, since the two transforms differ only for an output length of 1.
            if (!(ctm == "half_pixel" || ctm == "pytorch_half_pixel" && floorShape.Select((d, i) => d > 1 || scales[i] == 1f).All(ok => ok)))
                throw new NotSupportedException($"Resize '{n.Name}': linear with coordinate_transformation_mode '{ctm}'.");
            int[] outShape = sizes ?? (int[])x.Shape.Clone();
            if (sizes is null)
                for (int j = 0; j < outShape.Length; j++) outShape[j] = (int)MathF.Floor(x.Shape[j] * scales[j]);
            Emit(ExecOp.ResizeBilinear, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], outShape), new ResizeP { Scales = scales }, n);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitTranspose(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            int[] perm = n.IntsAttr("perm").Select(v => (int)v).ToArray();
            // The default perm reverses the axes, and output dim i is input dim perm[i]. Example:
            // [1,3,5] with perm [0,2,1] gives [1,5,3].
            if (perm.Length == 0) perm = Enumerable.Range(0, x.Shape.Length).Reverse().ToArray();
            int[] shape = perm.Select(p => x.Shape[p]).ToArray();
            Emit(ExecOp.Transpose, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], shape), new TransposeP { Perm = perm }, n);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitSlice(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            // starts and ends are required, axes default to 0..n-1 and steps to 1, and SliceBounds
            // normalizes all of them.
            long[] starts = IntsArg(n, 1, "starts")!;
            long[] ends = IntsArg(n, 2, "ends")!;
            long[] axes = IntsArg(n, 3, "axes") ?? Enumerable.Range(0, starts.Length).Select(i => (long)i).ToArray();
            long[] steps = IntsArg(n, 4, "steps") ?? starts.Select(_ => 1L).ToArray();
            SliceBounds(x.Shape, starts, ends, axes, steps, out int[] shape, out int[] st, out int[] en, out int[] step);
            Emit(ExecOp.Slice, new[] { Input(0, n) }, ActivationValue(n.Outputs[0], shape),
                new SliceP { Starts = st, Ends = en, Axes = axes.Select(a => (int)(a < 0 ? a + x.Shape.Length : a)).ToArray(), Steps = step }, n);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitConcat(OnnxNodeData n)
        {
            // The output matches input 0 except on the concat axis, which sums all inputs; for
            // example, two [1,16,8,8] tensors on axis 1 give [1,32,8,8].
            int axis = (int)n.IntAttr("axis", 0);
            int[] ins = Inputs(n);
            int[] shape = (int[])V(ins[0]).Shape.Clone();
            if (axis < 0) axis += shape.Length;
            shape[axis] = ins.Sum(id => V(id).Shape[axis]);
            Emit(ExecOp.Concat, ins, ActivationValue(n.Outputs[0], shape), new ConcatP { Axis = axis }, n);
        }

        /// <summary>Split lowered to one Slice per output.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitSplit(OnnxNodeData n)
        {
            CValue x = V(Input(0, n));
            int axis = (int)n.IntAttr("axis", 0);
            if (axis < 0) axis += x.Shape.Length;
            long[]? split = IntsArg(n, 1, "split");
            int[] sizes;
            // Explicit split sizes come from input 1 or the attribute. Otherwise there are
            // num_outputs parts (or as many as the outputs) of ceil(dim/count) each, with the last
            // one smaller. Example: 10 split 3 ways gives [4,4,2].
            if (split is { Length: > 0 })
            {
                sizes = split.Select(v => (int)v).ToArray();
            }
            else
            {
                int count = (int)n.IntAttr("num_outputs", n.Outputs.Count);
                int each = (x.Shape[axis] + count - 1) / count;
                sizes = Enumerable.Range(0, count).Select(i => Math.Max(0, Math.Min(each, x.Shape[axis] - i * each))).ToArray();
            }
            // offset tracks the running start along the axis, and each part becomes a full-rank
            // Slice.
            int[] offset = new int[x.Shape.Length];
            for (int i = 0; i < sizes.Length; i++)
            {
                int[] shape = (int[])x.Shape.Clone();
                shape[axis] = sizes[i];
                var p = new SliceP
                {
                    Starts = (int[])offset.Clone(), Ends = (int[])x.Shape.Clone(),
                    Axes = Enumerable.Range(0, x.Shape.Length).ToArray(), Steps = Enumerable.Repeat(1, x.Shape.Length).ToArray()
                };
                p.Ends[axis] = offset[axis] + sizes[i];
                _nodes.Add(new ExecNode { Op = ExecOp.Slice, In = new[] { Input(0, n) }, Out = new[] { AddValue(ActivationValue(n.Outputs[i], shape)) }, P = p, SrcNode = _nodes.Count, Name = n.Name });
                offset[axis] += sizes[i];
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitReshape(OnnxNodeData n)
        {
            // Reshape is a view: the same buffer and constant data under a new shape. AliasOf
            // links it to its source only when the source owns a buffer.
            CValue x = V(Input(0, n));
            long[] spec = V(Input(1, n)).Ints;
            bool allowZero = n.IntAttr("allowzero", 0) == 1;
            int[] shape = ResolveReshape(x.Shape, spec, allowZero, checked((int)x.ElementCount));
            AddValue(new CValue { Name = n.Outputs[0], Shape = shape, DType = OnnxDataType.Float, Buf = x.Buf, Floats = x.Floats, AliasOf = x.Buf >= 0 ? Input(0, n) : -1 });
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitSqueeze(OnnxNodeData n)
        {
            // Squeeze is also a view; without axes, every size-1 dim is dropped.
            CValue x = V(Input(0, n));
            long[]? axes = IntsArg(n, 1, "axes");
            int[] shape;
            if (axes is null)
            {
                shape = x.Shape.Where(d => d != 1).ToArray();
            }
            else
            {
                var dims = x.Shape.ToList();
                foreach (long a in axes.OrderByDescending(v => v)) dims.RemoveAt((int)(a < 0 ? a + dims.Count : a));
                shape = dims.ToArray();
            }
            AddValue(new CValue { Name = n.Outputs[0], Shape = shape, DType = OnnxDataType.Float, Buf = x.Buf, Floats = x.Floats, AliasOf = x.Buf >= 0 ? Input(0, n) : -1 });
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitUnsqueeze(OnnxNodeData n)
        {
            // Unsqueeze is a view as well, with size-1 dims inserted in ascending axis order.
            CValue x = V(Input(0, n));
            long[] axes = IntsArg(n, 1, "axes")!;
            var dims = x.Shape.ToList();
            foreach (long a in axes.OrderBy(v => v)) dims.Insert((int)(a < 0 ? a + dims.Count + 1 : a), 1);
            AddValue(new CValue { Name = n.Outputs[0], Shape = dims.ToArray(), DType = OnnxDataType.Float, Buf = x.Buf, Floats = x.Floats, AliasOf = x.Buf >= 0 ? Input(0, n) : -1 });
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void EmitElementwise(OnnxNodeData n, string op)
        {
            // Binary float ops broadcast NumPy-style and write a fresh buffer.
            int a = Input(0, n);
            int b = Input(1, n);
            int[] shape = BroadcastShape(V(a).Shape, V(b).Shape);
            EwOp ew = op switch
            {
                "Add" => EwOp.Add,
                "Sub" => EwOp.Sub,
                "Mul" => EwOp.Mul,
                "Div" => EwOp.Div,
                _ => throw new Exception(),
            };
            Emit(ExecOp.Elementwise, new[] { a, b }, ActivationValue(n.Outputs[0], shape), new EwP { Op = ew }, n);
        }

        /// <summary>NumPy-style broadcast of two shapes.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static int[] BroadcastShape(int[] a, int[] b)
        {
            // Shapes are right-aligned, missing dims count as 1, and sizes must match or be 1.
            // Example: [3,1,5] and [4,1] give [3,4,5].
            int rank = Math.Max(a.Length, b.Length);
            int[] r = new int[rank];
            for (int i = 0; i < rank; i++)
            {
                int da = i - (rank - a.Length) >= 0 ? a[i - (rank - a.Length)] : 1;
                int db = i - (rank - b.Length) >= 0 ? b[i - (rank - b.Length)] : 1;
                if (da != db && da != 1 && db != 1) throw new InvalidDataException($"Broadcast mismatch {da} vs {db}.");
                r[i] = Math.Max(da, db);
            }
            return r;
        }

        /// <summary>Resolves an ONNX Reshape spec: 0 copies the input dim (unless
        /// <paramref name="allowZero"/>), -1 takes the remaining element count.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        internal static int[] ResolveReshape(int[] inShape, long[] spec, bool allowZero, int inElems)
        {
            // 0 copies the input dim at the same position unless allowZero is set, and -1 marks
            // the inferred dim. Example: [2,3,4] with spec [0,-1] gives [2,12].
            int[] r = new int[spec.Length];
            int infer = -1;
            long known = 1;
            for (int i = 0; i < spec.Length; i++)
            {
                long s = spec[i];
                if (s == -1)
                {
                    infer = i;
                    r[i] = 1;
                }
                else if (s == 0 && !allowZero)
                {
                    r[i] = inShape[i];
                    known *= r[i];
                }
                else
                {
                    r[i] = checked((int)s);
                    known *= r[i];
                }
            }
            // The inferred dim is inElems divided by the product of the other dims, using integer
            // division.
            if (infer >= 0) r[infer] = checked((int)(inElems / known));
            return r;
        }

        /// <summary>Normalizes ONNX Slice starts/ends/axes/steps against <paramref name="inShape"/>.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        internal static void SliceBounds(int[] inShape, long[] starts, long[] ends, long[] axes, long[] steps, out int[] outShape, out int[] stOut, out int[] enOut, out int[] stepOut)
        {
            // Per sliced axis, negative indices add the dim size. Bounds are clamped to [0, dim]
            // for positive steps and to [-1, dim-1] for negative ones. Example: dim 10, start -3,
            // a large end and step 1 give start 7, end 10, length 3. Example: start -1, end -11
            // and step -1 give start 9, end -1, length 10.
            int rank = inShape.Length;
            stOut = new int[starts.Length];
            enOut = new int[starts.Length];
            stepOut = new int[starts.Length];
            outShape = (int[])inShape.Clone();
            for (int i = 0; i < starts.Length; i++)
            {
                int axis = (int)(axes[i] < 0 ? axes[i] + rank : axes[i]);
                int dim = inShape[axis];
                int step = (int)steps[i];
                long start = starts[i] < 0 ? starts[i] + dim : starts[i];
                long end = ends[i] < 0 ? ends[i] + dim : ends[i];
                if (step > 0)
                {
                    start = Math.Clamp(start, 0L, dim);
                    end = Math.Clamp(end, 0L, dim);
                }
                else
                {
                    start = Math.Clamp(start, -1L, dim - 1);
                    end = Math.Clamp(end, -1L, dim - 1);
                }
                int len = step > 0 ? Math.Max(0, (int)(end - start + step - 1) / step) : Math.Max(0, (int)(start - end - step - 1) / -step);
                stOut[i] = (int)start;
                enOut[i] = (int)end;
                stepOut[i] = step;
                outShape[axis] = len;
            }
        }

        /// <summary>
        /// Copies each input into its place in a row-major output. Each flat input index is split
        /// into coordinates and shifted along axis by the sizes of the earlier inputs. Example:
        /// [[1,2]] and [[3]] on axis 1 give [[1,2,3]].
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static long[] IntConcat(long[][] inputs, int[][] shapes, int axis, int[] outShape)
        {
            long[] result = new long[outShape.Aggregate(1, (a, b) => a * b)];
            int[] outStrides = Strides(outShape);
            int[] idx = new int[outShape.Length];
            for (int f = 0; f < inputs.Length; f++)
            {
                int[] inStrides = Strides(shapes[f]);
                int shift = shapes.Take(f).Sum(s => s[axis]);
                int count = shapes[f].Aggregate(1, (a, b) => a * b);
                for (int i = 0; i < count; i++)
                {
                    int rem = i;
                    int src = 0;
                    for (int d = 0; d < shapes[f].Length; d++)
                    {
                        idx[d] = rem / inStrides[d];
                        src += idx[d] * inStrides[d];
                        rem %= inStrides[d];
                    }
                    int dst = 0;
                    for (int d = 0; d < outShape.Length; d++) dst += (idx[d] + (d == axis ? shift : 0)) * outStrides[d];
                    result[dst] = inputs[f][src];
                }
            }
            return result;
        }

        /// <summary>
        /// Output coordinate o on an axis reads input position start + o·step; unsliced axes use
        /// start 0 and step 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static long[] IntSlice(long[] src, int[] inShape, int[] axes, int[] starts, int[] steps, int[] outShape)
        {
            int rank = inShape.Length;
            int[] start = new int[rank];
            int[] step = Enumerable.Repeat(1, rank).ToArray();
            for (int i = 0; i < axes.Length; i++)
            {
                start[axes[i]] = starts[i];
                step[axes[i]] = steps[i];
            }
            int count = outShape.Aggregate(1, (a, b) => a * b);
            long[] result = new long[count];
            int[] inStrides = Strides(inShape);
            int[] outStrides = Strides(outShape);
            for (int k = 0; k < count; k++)
            {
                int rem = k;
                int at = 0;
                for (int d = 0; d < rank; d++)
                {
                    int o = rem / outStrides[d];
                    rem %= outStrides[d];
                    at += (start[d] + o * step[d]) * inStrides[d];
                }
                result[k] = src[at];
            }
            return result;
        }

        /// <summary>Row-major element strides of <paramref name="shape"/>.</summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        internal static int[] Strides(int[] shape)
        {
            // Example: [2,3,4] gives strides [12,4,1].
            int[] r = new int[shape.Length];
            int s = 1;
            for (int i = shape.Length - 1; i >= 0; i--)
            {
                r[i] = s;
                s *= shape[i];
            }
            return r;
        }

        /// <summary>Ops that are evaluated at compile time when all their inputs are integer constants.</summary>
        private static readonly HashSet<string> IntOps = new(StringComparer.Ordinal)
        {
            "Squeeze", "Unsqueeze", "Div", "Mod", "Add", "Sub", "Mul", "Reshape", "Concat", "Slice", "Gather", "Cast",
            "Floor", "Ceil", "Neg", "Abs", "Min", "Max", "Equal", "Less", "Where", "ConstantOfShape", "Expand", "Identity", "Tile"
        };
    }

    /// <summary>Value index over node output/input edges; fusion workspace.</summary>
    private sealed class UseIndex
    {
        /// <summary>
        /// Producer node per value id; null when it is unknown or has been removed.
        /// </summary>
        private ExecNode?[] _prod;
        /// <summary>
        /// Read count per value id, including one count for each view of the value.
        /// </summary>
        private int[] _uses;
        /// <summary>
        /// Both arrays get 16 slots of slack for values appended later. Every node input occurrence
        /// and every AliasOf view counts as one use.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public UseIndex(List<ExecNode> nodes, List<CValue> values) { _prod = new ExecNode?[values.Count + 16]; _uses = new int[values.Count + 16]; foreach (ExecNode n in nodes) Add(n); for (int v = 0; v < values.Count; v++) if (values[v].AliasOf >= 0) _uses[values[v].AliasOf]++; }
        /// <summary>
        /// Grows both arrays to 2v + 16 when v lies past the end.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)] private void Grow(int v) { if (v >= _prod.Length) { System.Array.Resize(ref _prod, v * 2 + 16); System.Array.Resize(ref _uses, v * 2 + 16); } }
        /// <summary>
        /// Ids out of range report no producer and zero uses.
        /// </summary>
        public ExecNode? Producer(int v) => v < 0 || v >= _prod.Length ? null : _prod[v];
        public int Uses(int v) => v < 0 || v >= _uses.Length ? 0 : _uses[v];
        [MethodImpl(MethodImplOptions.AggressiveOptimization)] public void SetProducer(int v, ExecNode n) { Grow(v); _prod[v] = n; }
        [MethodImpl(MethodImplOptions.AggressiveOptimization)] public void Unuse(int v) { Grow(v); _uses[v]--; }
        /// <summary>
        /// Add registers a single-output node as the producer of its output and counts each input
        /// occurrence.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void Add(ExecNode n) { if (n.Out.Length == 1) SetProducer(n.Out[0], n); foreach (int i in n.In) { Grow(i); _uses[i]++; } }
        /// <summary>
        /// Remove undoes Add; the producer slot is cleared only if it still points at this node.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void Remove(ExecNode n) { foreach (int o in n.Out) if (Producer(o) == n) _prod[o] = null!; foreach (int i in n.In) _uses[i]--; }
    }

    /// <summary>Buffer-level producer/reader index over the live node list; values without a buffer never qualify.</summary>
    private sealed class BufIndex
    {
        /// <summary>
        /// Value list, read to map each value to its buffer.
        /// </summary>
        private readonly List<CValue> _values;
        private readonly int _outBuf;
        private readonly Dictionary<int, ExecNode> _prod = new();
        private readonly Dictionary<int, int> _readers = new();

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public BufIndex(List<ExecNode> nodes, List<CValue> values, int outputValue)
        {
            _values = values;
            // Buffer of the graph output; values on it never pass Single.
            _outBuf = values[outputValue].Buf;
            foreach (ExecNode m in nodes)
            {
                if (m is null) continue;
                // The last node writing a buffer wins as its producer, and null slots are skipped.
                foreach (int o in m.Out) if (values[o].Buf >= 0) _prod[values[o].Buf] = m;
                // Each input occurrence and each parameter reference counts as one read, so Mul(x,
                // x) reads x's buffer twice.
                foreach (int v in m.In) Read(v, 1);
                foreach (int v in m.ParamRefs()) Read(v, 1);
            }
        }

        /// <summary>
        /// Adds d reads to the value's buffer; values without a buffer are ignored.
        /// </summary>
        private void Read(int v, int d) { int b = _values[v].Buf; if (b >= 0) _readers[b] = (_readers.TryGetValue(b, out int c) ? c : 0) + d; }

        /// <summary>
        /// The producer is looked up by buffer, so a view returns the node that wrote its storage.
        /// </summary>
        public ExecNode? Producer(int v) => _values[v].Buf >= 0 && _prod.TryGetValue(_values[v].Buf, out ExecNode? n) ? n : null;

        /// <summary>True if the value's buffer is not the output buffer and is read exactly once.</summary>
        public bool Single(int v) { int b = _values[v].Buf; return b >= 0 && b != _outBuf && _readers.TryGetValue(b, out int c) && c == 1; }

        /// <summary>
        /// Ignored for values that have no buffer.
        /// </summary>
        public void SetProducer(int v, ExecNode n) { if (_values[v].Buf >= 0) _prod[_values[v].Buf] = n; }

        /// <summary>Drops one read of the value's buffer.</summary>
        public void Unread(int v) => Read(v, -1);
    }
}
