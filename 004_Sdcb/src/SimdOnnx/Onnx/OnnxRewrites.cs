using Sdcb.SimdOnnx.Engine;
using System.Runtime.InteropServices;

namespace Sdcb.SimdOnnx.Onnx;

// ============================================================================
// OnnxRewrites — graph-level optimisation passes applied to a parsed ONNX
// model before node conversion.
//
// Three passes, each a local, semantics-preserving rewrite:
//
//   1. Constant → initializer. A Constant node whose value is statically known
//      becomes an initializer, so every downstream rewrite can treat its output
//      as a known tensor.
//
//   2. Conv + BatchNormalization folding. Inference-mode BN is exactly affine:
//        BN(Conv(x;W,B)) = Conv(x; W*s, (B-mean)*s + beta),  s = gamma/sqrt(var+eps)
//      The scale is per output channel (first dimension of W), so
//      W[oc, ·, ·, ·] *= s[oc]. Removes one full pass over the activation for
//      every conv/BN pair in the model.
//
//   3. Parallel-branch Conv fusion. Two convolutions over the same input whose
//      results are added become one, with the smaller kernel zero-padded into
//      the centre of the larger one and biases summed:
//        Conv(x,W₁)+b₁ + Conv(x,W₂)+b₂ = Conv(x, pad(W₁)+pad(W₂)) + (b₁+b₂)
//
// Safety:  every pass requires that the intermediate tensor has exactly one
// consumer and is not a graph output.  We also avoid fusing convs with
// non-default geometry (stride, dilation, grouping, auto_pad).
// ============================================================================
internal static class OnnxRewrites
{
    /// <summary>
    /// Apply every rewrite to a parsed graph. <paramref name="init"/> is the initializer
    /// dictionary that will be installed on the loader; rewrites that need new tensors
    /// (folded BN parameters, merged conv weights) add them here. Nothing that is a
    /// graph output is ever renamed, and fusion is skipped when the intermediate is
    /// itself exposed as a graph output.
    /// </summary>
    public static void Apply(OnnxGraphData g, Dictionary<string, OnnxTensorData> init)
    {
        // Constants become initializers even when NOREWRITE is set; only the two fusion passes
        // below are skipped.
        ConstantsToInitializers(g, init);

        if (Sdcb.SimdOnnx.Engine.Env.Flag("NOREWRITE") == "1") return;

        var graphOutputs = new HashSet<string>(g.Outputs.Select(o => o.Name), StringComparer.Ordinal);
        FoldConvBatchNorm(g.Nodes, init, graphOutputs);
        MergeParallelConvBranches(g.Nodes, init, graphOutputs);
    }

    // ------------------------------------------------------------------
    // 1. Constant nodes → initializers. Handles the value, value_float,
    //    value_floats, value_int and value_ints forms; any other form stays
    //    a Constant node.
    // ------------------------------------------------------------------
    private static void ConstantsToInitializers(OnnxGraphData g, Dictionary<string, OnnxTensorData> init)
    {
        g.Nodes.RemoveAll(n =>
        {
            if (n.OpType != "Constant" || n.Outputs.Count != 1 || n.Outputs[0].Length == 0) return false;

            OnnxTensorData? tensor = n.Attr("value")?.Tensor;
            if (tensor == null)
            {
                OnnxAttributeData? v = n.Attr("value_float");
                // value_float yields a scalar with empty dims; value_int below likewise yields an
                // Int64 scalar.
                if (v != null) tensor = Floats(n.Outputs[0], [], [v.Float]);
                else
                {
                    OnnxAttributeData? vs = n.Attr("value_floats");
                    if (vs != null) tensor = Floats(n.Outputs[0], [vs.Floats.Count], vs.Floats);
                    else
                    {
                        OnnxAttributeData? i = n.Attr("value_int");
                        if (i != null)
                        {
                            tensor = new OnnxTensorData { DataType = OnnxDataType.Int64 };
                            tensor.Int64Data.Add(i.Int);
                        }
                        else
                        {
                            OnnxAttributeData? iv = n.Attr("value_ints");
                            if (iv != null)
                            {
                                tensor = new OnnxTensorData { DataType = OnnxDataType.Int64 };
                                tensor.Dims.Add(iv.Ints.Count);
                                tensor.Int64Data.AddRange(iv.Ints);
                            }
                            else return false;
                        }
                    }
                }
            }

            // The value attribute's own tensor object is renamed and stored, not copied; an
            // existing initializer with this name is replaced.
            tensor.Name = n.Outputs[0];
            init[tensor.Name] = tensor;
            g.Initializers.Add(tensor);
            return true;
        });
    }

    private static OnnxTensorData Floats(string name, IReadOnlyList<long> dims, IReadOnlyList<float> values)
    {
        var t = new OnnxTensorData { Name = name, DataType = OnnxDataType.Float };
        t.Dims.AddRange(dims);
        t.FloatData.AddRange(values);
        return t;
    }

    // Add an initializer under a name guaranteed not to collide with an existing
    // initializer. Real models frequently contain tensors with short generic names,
    // so a name *derived* from one is not necessarily free.
    private static string Unique(string baseName, Dictionary<string, OnnxTensorData> init)
    {
        string name = baseName;
        // If "w" and "w_1" are both taken, this yields "w_2".
        for (int i = 1; init.ContainsKey(name); i++) name = baseName + "_" + i;
        return name;
    }

    private static OnnxTensorData AddInit(Dictionary<string, OnnxTensorData> init,
        string baseName, IReadOnlyList<long> dims, float[] values)
    {
        OnnxTensorData t = Floats(Unique(baseName, init), dims, values);
        init[t.Name] = t;
        return t;
    }

    private static Dictionary<string, int> Consumers(List<OnnxNodeData> nodes)
    {
        var c = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (OnnxNodeData n in nodes)
            foreach (string s in n.Inputs)
                if (s.Length != 0) c[s] = c.GetValueOrDefault(s) + 1;
        return c;
    }

    // ------------------------------------------------------------------
    // 2. Conv + BatchNormalization → Conv with the affine folded into the kernel.
    // ------------------------------------------------------------------
    private static void FoldConvBatchNorm(List<OnnxNodeData> nodes, Dictionary<string, OnnxTensorData> init,
        HashSet<string> graphOutputs)
    {
        var producer = new Dictionary<string, OnnxNodeData>(StringComparer.Ordinal);
        foreach (OnnxNodeData n in nodes)
            foreach (string o in n.Outputs)
                if (o.Length != 0) producer[o] = n;

        Dictionary<string, int> consumers = Consumers(nodes);
        var removed = new HashSet<OnnxNodeData>();

        foreach (OnnxNodeData n in nodes)
        {
            if (n.OpType != "BatchNormalization" || n.Inputs.Count != 5 || n.Outputs.Count < 1) continue;
            // The conv output must feed only this BN, otherwise other readers would see the
            // BN-scaled result.
            if (!producer.TryGetValue(n.Inputs[0], out OnnxNodeData? c) || consumers.GetValueOrDefault(n.Inputs[0]) != 1) continue;
            if (c.OpType != "Conv") continue;
            int ci = c.Inputs.Count;
            if (ci < 2 || ci > 3 || c.Outputs.Count != 1 || graphOutputs.Contains(c.Outputs[0])) continue;
            // Every parameter must be statically known or this would need a runtime divide.
            if (c.Inputs.Skip(1).Concat(n.Inputs.Skip(1)).ToArray().Any(nm => !init.TryGetValue(nm, out OnnxTensorData? v) || v.DataType != OnnxDataType.Float))
                continue;

            OnnxTensorData weight = init[c.Inputs[1]];
            if (weight.Dims.Count != 4) continue;
            float[] w = weight.AsFloats();
            float[] gamma = init[n.Inputs[1]].AsFloats();
            float[] beta  = init[n.Inputs[2]].AsFloats();
            float[] mean  = init[n.Inputs[3]].AsFloats();
            float[] var   = init[n.Inputs[4]].AsFloats();

            int oc = checked((int)weight.Dims[0]);
            // Every BN parameter needs one value per output channel, and the kernel must split
            // evenly into per-channel slices.
            if (gamma.Length != oc || beta.Length != oc || mean.Length != oc || var.Length != oc || w.Length % oc != 0) continue;
            // 1e-5 is the ONNX default epsilon.
            float epsilon = n.Attr("epsilon")?.Float ?? 1e-5f;
            if (!float.IsFinite(epsilon) || epsilon < 0) continue;
            // A negative or non-finite running variance is not a firm public
            // operator contract: such parameters can make native ORT behave
            // differently from a generic affine rewrite. Keep those graphs unfused.
            if (var.Any(v => !float.IsFinite(v) || v < 0)) continue;

            // A conv without a bias is folded as if its bias were all zeros.
            float[] convBias = c.Inputs.Count == 3 ? init[c.Inputs[2]].AsFloats() : new float[oc];
            if (convBias.Length != oc) continue;

            int perOc = w.Length / oc;
            // The folded weights go into a fresh array under a new initializer name, so the
            // original tensor keeps its values for any other node that still reads it.
            var weights = new float[w.Length];
            var biases  = new float[oc];
            for (int o = 0; o < oc; o++)
            {
                // Example: gamma 2, var 0.99, epsilon 0.01 give s 2; with conv bias 1, mean 0.5
                // and beta 0.1 the folded bias is (1-0.5)*2+0.1 = 1.1.
                float s = gamma[o] / MathF.Sqrt(var[o] + epsilon);
                biases[o] = (convBias[o] - mean[o]) * s + beta[o];
                for (int i = 0; i < perOc; i++) weights[o * perOc + i] = w[o * perOc + i] * s;
            }

            // OIHW layout: dims[0] is always output channels for any ONNX layout.
            c.Inputs[1] = AddInit(init, c.Inputs[1] + "__bn_w", weight.Dims, weights).Name;
            string bn = AddInit(init, (c.Name.Length == 0 ? c.Outputs[0] : c.Name) + "__bn_b", [oc], biases).Name;
            // A conv that had no bias gains one as its third input.
            if (c.Inputs.Count == 2) c.Inputs.Add(bn); else c.Inputs[2] = bn;

            // Keep the BN's result name so downstream consumers need no rewiring.
            c.Outputs[0] = n.Outputs[0];
            // Removal is deferred until after the loop because the list cannot change during
            // enumeration.
            removed.Add(n);
        }

        nodes.RemoveAll(removed.Contains);
    }

    private readonly record struct Branch(string Input, int Oc, int Ic, int Kh, int Kw, float[] W, float[]? B);

    private static bool Mergeable(OnnxNodeData n, Dictionary<string, OnnxTensorData> init,
        HashSet<string> graphOutputs, out Branch br)
    {
        br = default;
        if (n.OpType != "Conv" || n.Inputs.Count is < 2 or > 3 || n.Outputs.Count != 1 || graphOutputs.Contains(n.Outputs[0])) return false;

        long[] strides = n.IntsAttr("strides");
        long[] dilation = n.IntsAttr("dilations");
        if (strides.Any(v => v != 1) || dilation.Any(v => v != 1) ||
            n.IntAttr("group", 1) != 1) return false;

        string autoPad = n.StringAttr("auto_pad", "NOTSET");
        if (autoPad != "NOTSET" && autoPad != "") return false;

        if (!init.TryGetValue(n.Inputs[1], out OnnxTensorData? weight) || weight.DataType != OnnxDataType.Float || weight.Dims.Count != 4) return false;
        int kh = checked((int)weight.Dims[2]), kw = checked((int)weight.Dims[3]);
        // Both kernels must have odd sizes so the centring offset is a whole number of taps; with
        // a 3-wide and a 1-wide kernel the smaller one lands at offset 1.
        if ((kh & 1) == 0 || (kw & 1) == 0) return false;   // keep the zero-padded overlay well defined
        long[] pads = n.IntsAttr("pads");
        // Absent pads count as zeros, which pass the check below only for a 1x1 kernel.
        if (pads.Length == 0) pads = new long[4];
        // Only "same" padding of (k-1)/2 on every side qualifies, so both branches yield equal
        // spatial sizes and can be summed; a 3x3 kernel needs pads 1, a 5x5 needs 2. Pads order is
        // height-begin, width-begin, height-end, width-end.
        if (pads.Length != 4 || pads[0] != (kh - 1) / 2 || pads[2] != (kh - 1) / 2 ||
            pads[1] != (kw - 1) / 2 || pads[3] != (kw - 1) / 2) return false;

        float[]? bias = null;
        if (n.Inputs.Count == 3)
        {
            if (!init.TryGetValue(n.Inputs[2], out OnnxTensorData? b) || b.DataType != OnnxDataType.Float) return false;
            bias = b.AsFloats();
            if (bias.Length != weight.Dims[0]) return false;
        }

        br = new Branch(n.Inputs[0], checked((int)weight.Dims[0]), checked((int)weight.Dims[1]), kh, kw, weight.AsFloats(), bias);
        return true;
    }

    // ------------------------------------------------------------------
    // 3. Merge two convolutions that convolve the same tensor and feed one Add into
    //    one convolution with a zero padded kernel and summed biases. Pairs are
    //    merged repeatedly until no further pair qualifies.
    // ------------------------------------------------------------------
    private static void MergeParallelConvBranches(List<OnnxNodeData> nodes, Dictionary<string, OnnxTensorData> init,
        HashSet<string> graphOutputs)
    {
        bool changed = true;
        // Producer and consumer maps are rebuilt on every pass because each merge makes them
        // stale. Every merge removes two nodes, so the loop ends.
        while (changed)
        {
            changed = false;
            var producer = new Dictionary<string, OnnxNodeData>(StringComparer.Ordinal);
            foreach (OnnxNodeData n in nodes)
                foreach (string o in n.Outputs)
                    if (o.Length != 0) producer[o] = n;

            Dictionary<string, int> consumers = Consumers(nodes);

            foreach (OnnxNodeData add in nodes)
            {
                if (add.OpType != "Add" || add.Inputs.Count != 2 || add.Outputs.Count != 1) continue;
                // ReferenceEquals excludes an Add whose two inputs come from one node.
                if (!producer.TryGetValue(add.Inputs[0], out OnnxNodeData? a) ||
                    !producer.TryGetValue(add.Inputs[1], out OnnxNodeData? b) || ReferenceEquals(a, b)) continue;
                // Same input and equal output and input channel counts let both kernels overlay in
                // one OIHW tensor.
                if (!Mergeable(a, init, graphOutputs, out Branch ba) || !Mergeable(b, init, graphOutputs, out Branch bb) ||
                    ba.Input != bb.Input || ba.Oc != bb.Oc || ba.Ic != bb.Ic) continue;
                // Only fuse when the Conv output is consumed by nothing but the Add,
                // otherwise the merged weights would change what those consumers see.
                if (consumers.GetValueOrDefault(a.Outputs[0]) != 1 || consumers.GetValueOrDefault(b.Outputs[0]) != 1) continue;

                int kh = Math.Max(ba.Kh, bb.Kh), kw = Math.Max(ba.Kw, bb.Kw);
                // The size is computed in long so the product cannot wrap before allocation. The
                // array starts at zero, which supplies the padding taps.
                var weights = new float[(long)ba.Oc * ba.Ic * kh * kw];
                Accumulate(weights, ba, kh, kw);
                Accumulate(weights, bb, kh, kw);

                // The result goes into `a`, which takes over the Add's output name so
                // none of the consumers of that name need to be renamed. OIHW layout.
                a.Inputs[1] = AddInit(init, a.Inputs[1] + "__merged_w", [ba.Oc, ba.Ic, kh, kw], weights).Name;
                if (ba.B != null || bb.B != null)
                {
                    var bias = new float[ba.Oc];
                    for (int i = 0; i < bias.Length; i++) bias[i] = (ba.B?[i] ?? 0) + (bb.B?[i] ?? 0);
                    // The bias name is derived from the already-renamed merged weight, and Unique
                    // keeps it free.
                    string biasName = AddInit(init, a.Inputs[1] + "_b", [ba.Oc], bias).Name;
                    if (a.Inputs.Count == 2) a.Inputs.Add(biasName);
                    else a.Inputs[2] = biasName;
                }
                // Strides and dilations were required to be 1, so only kernel shape and pads
                // change.
                SetInts(a, "kernel_shape", [kh, kw]);
                SetInts(a, "pads", [(kh - 1) / 2, (kw - 1) / 2, (kh - 1) / 2, (kw - 1) / 2]);
                // The old outputs of a and b are left unread, since the Add, their only consumer,
                // is removed.
                a.Outputs[0] = add.Outputs[0];

                nodes.Remove(b);
                nodes.Remove(add);
                changed = true;
                break;   // iterator invalidated — restart the scan
            }
        }
    }

    // Adds the branch's kernel into the centre of a (kh × kw) OIHW kernel; taps
    // outside the branch's own kernel stay untouched, so they act as zero padding.
    private static void Accumulate(float[] target, Branch b, int kh, int kw)
    {
        // A 3x3 branch inside a 5x5 target gets offsets oy = ox = 1.
        int oy = (kh - b.Kh) / 2, ox = (kw - b.Kw) / 2;
        for (int k = 0; k < b.Oc * b.Ic; k++)
            for (int y = 0; y < b.Kh; y++)
                for (int x = 0; x < b.Kw; x++)
                    target[(k * kh + y + oy) * kw + x + ox] += b.W[(k * b.Kh + y) * b.Kw + x];
    }

    private static void SetInts(OnnxNodeData n, string name, long[] values)
    {
        OnnxAttributeData? a = n.Attr(name);
        // The attribute is created when the node lacks it.
        if (a == null) { a = new OnnxAttributeData { Name = name }; n.Attributes.Add(a); }
        // Old values are cleared first; otherwise the new list would be appended to them.
        a.Ints.Clear();
        a.Ints.AddRange(values);
    }
}
