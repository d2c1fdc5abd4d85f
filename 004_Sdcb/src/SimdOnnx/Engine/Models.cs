using System.Runtime.CompilerServices;
using Sdcb.SimdOnnx.Onnx;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>A trailing output Softmax viewed through its producer chain.</summary>
internal sealed class SoftmaxHead
{
    internal SoftmaxHead(string logitsName, LinearProjection? projection)
        => (LogitsName, Projection) = (logitsName, projection);

    /// <summary>The value feeding the final <c>Softmax</c>.</summary>
    public string LogitsName { get; }

    /// <summary>Its producer when shaped <c>Gemm → (+bias) → Softmax</c> with no activation and a
    /// constant weight operand; null otherwise.</summary>
    public LinearProjection? Projection { get; }
}

/// <summary>A last-step classifier: <c>logits[.., N] = act[.., K] · W[K, N] + bias</c>, with
/// <c>W</c> row-major physically [K,N] (a <c>transB</c> weight is transposed at discovery).</summary>
internal sealed class LinearProjection
{
    internal LinearProjection(string activationName, float[] weights, float[]? bias, int inner, int columns)
        => (ActivationName, Weights, Bias, Inner, Columns) = (activationName, weights, bias, inner, columns);

    /// <summary>The activation feeding it (the projection's own A operand).</summary>
    public string ActivationName { get; }
    /// <summary><c>[Inner, Columns]</c>, row-major.</summary>
    public float[] Weights { get; }
    /// <summary><c>[Columns]</c>, or null when the head has no bias.</summary>
    public float[]? Bias { get; }
    public int Inner { get; }
    public int Columns { get; }
}

/// <summary>
/// Static recognizers for the few model tails whose postprocessing a caller would otherwise
/// re-derive from the graph.
/// </summary>
internal static class ModelHeads
{
    /// <summary>The output-side <c>Softmax</c>, from a probe compile under a concrete shape; null
    /// when the graph output isn't produced by a Softmax.</summary>
    public static SoftmaxHead? FindSoftmaxHead(OnnxModel model, ReadOnlySpan<int> probeShape,
        CompileOptions? options = null)
    {
        // The recognized head comes from this single compile. Shapes and weights are read from the
        // plan built for probeShape.
        var plan = GraphCompiler.Compile(model, probeShape, options ?? CompileOptions.Default);
        var last = Producer(plan, plan.OutputValue);
        if (last == null || last.Op != ExecOp.Softmax) return null;
        return new SoftmaxHead(plan.Values[last.In[0]].Name, TryLinear(plan, last));
    }

    /// <summary>The value's producer in the plan, looking through its alias chain
    /// (at most 64 steps, loop-proof).</summary>
    private static ExecNode? Producer(ExecPlan plan, int value)
    {
        // The 64-step cap ends the walk on an alias cycle. An AliasOf of -1 ends it normally.
        for (int s = 0; value >= 0 && s < 64; s++)
        {
            // Only single-output nodes count as producers, and each step scans the whole node
            // list.
            foreach (var n in plan.Nodes) if (n.Out.Length == 1 && n.Out[0] == value) return n;
            value = plan.Values[value].AliasOf;
        }
        return null;
    }

    /// <summary><c>Softmax(X·W + bias)</c> produced by a Gemm without activation, its bias either
    /// its own C operand or one constant Add after it; W must be a weight. Anything else → null.</summary>
    private static LinearProjection? TryLinear(ExecPlan plan, ExecNode softmax)
    {
        var e = Producer(plan, softmax.In[0]);

        float[]? bias = null;
        if (e != null && e.Op == ExecOp.Elementwise && e.P is EwP ea && ea.Op == EwOp.Add && ea.Act == ActivationKind.None
            && e.In.Length == 2)
        {
            // This picks the constant operand, preferring the first when both are constant.
            int b = plan.Values[e.In[0]].Floats != null ? 0 : plan.Values[e.In[1]].Floats != null ? 1 : -1;
            if (b < 0) return null;                        // runtime + runtime: not a bias
            bias = plan.Values[e.In[b]].Floats;            // [Columns] or [1, Columns]
            e = Producer(plan, e.In[1 - b]);
            if (e != null && e.P is GemmP g && g.BiasValue >= 0) return null;  // already a Gemm+C — no second bias
        }

        // The terminal node must be a Gemm without activation; its weight operand must be an initializer.
        if (e == null || e.Op != ExecOp.Gemm || e.P is not GemmP gemm || gemm.Act != ActivationKind.None) return null;
        if (gemm.BiasValue >= 0)
        {
            // A bias from both an Add and the Gemm's C does not fit this shape.
            if (bias != null) return null;
            bias = plan.Values[gemm.BiasValue].Floats;
            if (bias == null) return null;
        }

        var act = plan.Values[e.In[0]];
        var wv = plan.Values[e.In[1]];
        var w = wv.Floats;
        // A rank-2 constant weight and a named activation of rank 2 or more are required.
        if (w == null || wv.Shape.Length != 2 || act.Name.Length == 0 || act.Shape.Length < 2) return null;
        int K = gemm.TransB ? wv.Shape[1] : wv.Shape[0];
        int N = gemm.TransB ? wv.Shape[0] : wv.Shape[1];
        // A [1, Columns] bias passes, since only its length is compared with N.
        if (act.Shape[^1] != K || (bias != null && bias.Length != N)) return null;

        // transB weights are stored [N,K], so element (k,i) at k*K+i moves to i*N+k. Example: with
        // K=2 and N=3, w[2] moves to W[1].
        if (gemm.TransB) { var W = new float[w.Length]; for (int k = 0; k < N; k++) for (int i = 0; i < K; i++) W[i * N + k] = w[k * K + i]; w = W; }
        return new LinearProjection(act.Name, w, bias, K, N);
    }
}
