using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>downstream graph extensions: custom ops and subgraph rewrites that enter through an
/// extension registration rather than the core op set. An ExtOp mirrors a core op's handlers
/// (PackCpu/RunCpu + Vulkan/Metal emit + PlanLayout), and a GraphPass runs before the core's layout
/// planning so the ops it introduces are planned and constant-packed with everything else.</summary>
internal abstract class ExtOp
{
    public abstract string Name { get; }
    public abstract void RunCpu(InferenceSession s, ExecNode n);

    /// <summary>every value id this node reads outside In (e.g. packed weights); graph passes count
    /// them as uses.</summary>
    public virtual IEnumerable<int> ParamRefs(ExecNode n) => [];

    /// <summary>per-node layout hook: declare what this node needs and provides. The default
    /// requires Nhwc from every activation input and produces Nhwc outputs.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public virtual void PlanLayout(LayoutPlanner lp, ExecNode n)
    {
        // Only activation inputs get a layout requirement; constant and weight inputs keep
        // whatever layout they have.
        for (int i = 0; i < n.In.Length; i++)
            if (lp.Values[n.In[i]].IsActivation) lp.Need(n, i, Layout.Nhwc);
        foreach (int v in n.Out) lp.Values[v].Layout = Layout.Nhwc;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public virtual void PackCpu(ExecPlan plan, ExecNode n, CpuKernels.Cache cache) { }

    public virtual IEnumerable<(int Value, ConstKind Kind)> GpuConsts(ExecNode n) => [];
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public virtual IEnumerable<Backends.Vulkan.VkDispatch> EmitVulkan(Backends.Vulkan.VkGraphModel g, ExecNode n)
        => throw new NotSupportedException($"Vulkan: extension op {Name} not implemented");
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public virtual IEnumerable<Backends.Metal.MtlDispatch> EmitMetal(Backends.Metal.MtlGraphModel g, ExecNode n)
        => throw new NotSupportedException($"Metal: extension op {Name} not implemented");
}

/// <summary>a graph pass runs on the extension-augmented node list before the core's layout
/// planning, so the ops it introduces are picked up by normal layout planning and constant packing.
/// Producer lookups use ExecNode.Out (graph inputs have no producer).</summary>
internal abstract class GraphPass
{
    public abstract PassStage Stage { get; }
    public abstract void Run(PassContext ctx);
}

internal sealed class EngineExtensions
{
    /// <summary>
    /// Passes are kept in the order they were added.
    /// </summary>
    private readonly List<GraphPass> _passes = new();
    public IReadOnlyList<GraphPass> Passes => _passes;
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public EngineExtensions Add(GraphPass pass) { _passes.Add(pass); return this; }
}

internal sealed class PassContext(
    List<ExecNode> nodes, List<CValue> values, int outputValue, CompileOptions options)
{
    public List<ExecNode> Nodes => nodes;
    public List<CValue> Values => values;
    /// <summary>the plan's output value id.</summary>
    public int OutputValue => outputValue;
    public CompileOptions Options => options;
    public PlanTarget Target => options.Target;

    /// <summary>index of the node producing v, or -1 for a graph input.</summary>
    public int Producer(int v) => Nodes.FindIndex(m => m.Out.Contains(v));

    /// <summary>number of node In + ParamRefs reading buffer id v (its Buf, which may be
    /// shared with aliases); int.MaxValue = fusion illegal (-1 buffer, graph output, or an alias of
    /// the graph-output buffer - all must materialize).</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public int Uses(int v)
    {
        int buf = Values[v].Buf;
        // A negative buffer, or any value sharing the graph output's buffer, gives int.MaxValue,
        // so a "single use" check never fuses it away.
        if (buf < 0 || v == outputValue || Values[outputValue].Buf == buf) return int.MaxValue;
        int n = 0; foreach (var m in Nodes)
        {
            // Counts every occurrence, so a node reading the same buffer twice counts 2. Reads
            // through any alias of the buffer count too.
            foreach (var x in m.In) if (Values[x].Buf == buf) n++;
            // Parameter reads count as uses, so packed weights referenced outside In are never
            // treated as unread.
            foreach (var x in m.ParamRefs()) if (Values[x].Buf == buf) n++;
        }
        return n;
    }

    public bool SameShape(int a, int b) => Values[a].Shape.AsSpan().SequenceEqual(Values[b].Shape);

    /// <summary>the value is 4-D and materialized NHWC4 ([0,2,3,1]).</summary>
    public bool IsNhwc4(int v)
    {
        var s = Values[v].Shape;
        var l = Values[v].Layout;
        // Layout is a permutation of the logical axes. A null layout or a non-4-D shape returns
        // false.
        return s.Length == 4 && l is { Length: 4 } && l[0] == 0 && l[1] == 2 && l[2] == 3 && l[3] == 1;
    }

    /// <summary>redirect every node input from oldValue to newValue; newValue takes oldValue's name
    /// when it has none.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Redirect(int oldValue, int newValue)
    {
        // Only In lists are rewritten; ParamRefs and Out are left as they are.
        foreach (var m in Nodes) for (int i = 0; i < m.In.Length; i++) if (m.In[i] == oldValue) m.In[i] = newValue;
        if (Values[oldValue].Name.Length != 0 && Values[newValue].Name.Length == 0) Values[newValue].Name = Values[oldValue].Name;
    }
}
