/*
 * Builds tiny ONNX graphs, one per group of operators and load-time rewrites. Each graph runs
 * through both the channel-last and the generic CPU plan and is compared with the reference output
 * that Models.Reference produces. Case maps a case name to its model bytes and input shape. A
 * separate test checks, from the loaded node list, that batch-norm folding, branch merging and
 * constant hoisting happened.
 */
using Onnx;
using Sdcb.SimdPaddleOCR.OnnxSharp;
using static Sdcb.SimdOcr.Tests.TinyOnnx;
using CompileOptions = Sdcb.SimdOnnx.Engine.CompileOptions;
using CpuModel = Sdcb.SimdOnnx.Engine.CpuModel;
using CpuSession = Sdcb.SimdOnnx.Engine.CpuSession;

namespace Sdcb.SimdOcr.Tests;

/// <summary>The operators and load-time rewrites the PP-OCR models rest on, each in a tiny graph
/// checked against ONNX Runtime in the channel-last and the generic plan.</summary>
public class GraphOpsTests
{
    /// <summary>
    /// The values come from Models.Input with a one-dimensional shape [n], seeded.
    /// </summary>
    private static float[] Rand(int n, int seed) => Models.Input([n], seed);

    /// <summary>
    /// The element count is the product of the dims. The seed is the sum of the name's character
    /// codes, e.g. "w1" = 119 + 49 = 168, so each tensor's values are fixed across runs.
    /// </summary>
    private static TensorProto W(string name, params long[] dims) =>
        Floats(name, dims, Rand((int)dims.Aggregate(1L, (a, b) => a * b), name.Sum(c => c)));

    /// <summary>
    /// An unknown name throws ArgumentOutOfRangeException, so the theory's data must match these
    /// switch arms.
    /// </summary>
    private static (byte[] Model, int[] Shape) Case(string name) => name switch
    {
        // 3x3 conv on 16 channels (Winograd), depthwise 5x5 with HardSwish, 1x1 conv, fused 2x2 max pool.
        "winograd+depthwise+pointwise+pool" => (Build(
            [
                Node("Conv", ["x", "w1", "b1"], ["c1"], Ints("pads", 1, 1, 1, 1)),
                Node("Conv", ["c1", "w2"], ["c2"], Int("group", 16), Ints("pads", 2, 2, 2, 2)),
                Node("HardSwish", ["c2"], ["h"]),
                Node("Conv", ["h", "w3", "b3"], ["c3"]),
                Node("MaxPool", ["c3"], ["y"], Ints("kernel_shape", 2, 2), Ints("strides", 2, 2)),
            ], "x", [1, 16, 10, 12], "y", W("w1", 16, 16, 3, 3), W("b1", 16), W("w2", 16, 1, 5, 5), W("w3", 24, 16, 1, 1), W("b3", 24)),
            [1, 16, 10, 12]),
        // Conv + BatchNormalization (folded at load), then a Constant node's value added.
        "conv+batchnorm+constant" => (Build(
            [
                Node("Conv", ["x", "w"], ["c"], Ints("pads", 1, 1, 1, 1), Ints("strides", 2, 2)),
                Node("BatchNormalization", ["c", "g", "be", "m", "v"], ["bn"], Float("epsilon", 1e-3f)),
                Node("Constant", [], ["k"], Tensor("value", Floats("", [1, 8, 1, 1], Rand(8, 5)))),
                Node("Add", ["bn", "k"], ["y"]),
            ], "x", [1, 3, 9, 9], "y", W("w", 8, 3, 3, 3), W("g", 8), W("be", 8), W("m", 8),
            Floats("v", [8], Rand(8, 9).Select(v => v * v + 0.5f).ToArray())),
            [1, 3, 9, 9]),
        // Two parallel convs over one input whose sum is merged into one conv at load.
        "parallel conv branches" => (Build(
            [
                Node("Conv", ["x", "wa", "ba"], ["a"], Ints("pads", 1, 1, 1, 1)),
                Node("Conv", ["x", "wb", "bb"], ["b"]),
                Node("Add", ["a", "b"], ["s"]),
                Node("Relu", ["s"], ["y"]),
            ], "x", [1, 4, 6, 7], "y", W("wa", 6, 4, 3, 3), W("ba", 6), W("wb", 6, 4, 1, 1), W("bb", 6)),
            [1, 4, 6, 7]),
        // The attention-style neck: reshape to tokens, LayerNorm, batched MatMul of the tokens
        // with their transpose, Softmax, Gemm projection.
        "tokens+layernorm+matmul+softmax" => (Build(
            [
                Node("Reshape", ["x", "tok"], ["t0"]),
                Node("Transpose", ["t0"], ["t"], Ints("perm", 0, 2, 1)),
                Node("LayerNormalization", ["t", "ls", "lb"], ["n"], Int("axis", -1)),
                Node("Transpose", ["n"], ["nt"], Ints("perm", 0, 2, 1)),
                Node("MatMul", ["n", "nt"], ["att"]),
                Node("Softmax", ["att"], ["p"], Int("axis", -1)),
                Node("MatMul", ["p", "n"], ["ctx"]),
                Node("MatMul", ["ctx", "wp"], ["y"]),
            ], "x", [1, 8, 2, 5], "y", Int64s("tok", 1, 8, 10), W("ls", 8), W("lb", 8), W("wp", 8, 6)),
            [1, 8, 2, 5]),
        // Data movement: reflect Pad, strided Slice, Concat, bilinear Resize, average pool.
        "pad+slice+concat+resize+avgpool" => (Build(
            [
                Node("Pad", ["x", "pads"], ["p"], new AttributeProto { Name = "mode", Type = AttributeProto.Types.AttributeType.String, S = Google.Protobuf.ByteString.CopyFromUtf8("reflect") }),
                Node("Slice", ["p", "st", "en", "ax", "sp"], ["s"]),
                Node("Concat", ["s", "s"], ["c"], Int("axis", 1)),
                Node("Resize", ["c", "", "scales"], ["r"], new AttributeProto { Name = "mode", Type = AttributeProto.Types.AttributeType.String, S = Google.Protobuf.ByteString.CopyFromUtf8("linear") }),
                Node("AveragePool", ["r"], ["y"], Ints("kernel_shape", 3, 3), Ints("pads", 1, 1, 1, 1), Ints("strides", 1, 1)),
            ], "x", [1, 3, 6, 8], "y", Int64s("pads", 0, 0, 1, 2, 0, 0, 2, 1), Int64s("st", 1, 0), Int64s("en", 9, 11),
            Int64s("ax", 2, 3), Int64s("sp", 2, 1), Floats("scales", [4], [1, 1, 2, 2])),
            [1, 3, 6, 8]),
        // Upsample + ReLU'd skip + 1x1 conv + Sigmoid: the fused decoder head.
        "resize+skip+head" => (Build(
            [
                Node("Conv", ["x", "wa"], ["a"], Ints("strides", 2, 2)),
                Node("Resize", ["a", "", "scales"], ["r"], new AttributeProto { Name = "mode", Type = AttributeProto.Types.AttributeType.String, S = Google.Protobuf.ByteString.CopyFromUtf8("linear") }),
                Node("Conv", ["x", "ws"], ["s"], Ints("pads", 1, 1, 1, 1)),
                Node("Relu", ["s"], ["sr"]),
                Node("Add", ["r", "sr"], ["sum"]),
                Node("Conv", ["sum", "wh", "bh"], ["h"]),
                Node("Sigmoid", ["h"], ["y"]),
            ], "x", [1, 8, 8, 8], "y", W("wa", 8, 8, 1, 1), Floats("scales", [4], [1, 1, 2, 2]), W("ws", 8, 8, 3, 3), W("wh", 2, 8, 1, 1), W("bh", 2)),
            [1, 8, 8, 8]),
        // The same head whose skip conv (widening 4 to 8 channels, also read elsewhere) is
        // recomputed inside the fused operator.
        "resize+skip conv+head" => (Build(
            [
                Node("Conv", ["x", "wa"], ["a"], Ints("strides", 2, 2)),
                Node("Resize", ["a", "", "scales"], ["r"], new AttributeProto { Name = "mode", Type = AttributeProto.Types.AttributeType.String, S = Google.Protobuf.ByteString.CopyFromUtf8("linear") }),
                Node("Conv", ["x", "ws", "bs"], ["s"], Ints("pads", 1, 1, 1, 1)),
                Node("Add", ["r", "s"], ["sum"]),
                Node("Conv", ["sum", "wh", "bh"], ["h"]),
                Node("Sigmoid", ["h"], ["p"]),
                Node("Concat", ["p", "s"], ["y"], Int("axis", 1)),
            ], "x", [1, 4, 8, 8], "y", W("wa", 8, 4, 1, 1), Floats("scales", [4], [1, 1, 2, 2]), W("ws", 8, 4, 3, 3), W("bs", 8), W("wh", 2, 8, 1, 1), W("bh", 2)),
            [1, 4, 8, 8]),
        // GELU written with the halving first, whose Erf output is also read after the chain.
        "gelu halving first+shared erf" => (Build(
            [
                Node("Div", ["x", "sqrt2"], ["d"]),
                Node("Erf", ["d"], ["e"]),
                Node("Add", ["e", "one"], ["a"]),
                Node("Mul", ["a", "half"], ["h"]),
                Node("Mul", ["x", "h"], ["g"]),
                Node("Add", ["g", "e"], ["y"]),
            ], "x", [1, 4, 3, 5], "y", Floats("sqrt2", [], [MathF.Sqrt(2f)]), Floats("one", [], [1f]), Floats("half", [], [0.5f])),
            [1, 4, 3, 5]),
        _ => throw new ArgumentOutOfRangeException(nameof(name)),
    };

    [Theory]
    [InlineData("winograd+depthwise+pointwise+pool")]
    [InlineData("conv+batchnorm+constant")]
    [InlineData("parallel conv branches")]
    [InlineData("tokens+layernorm+matmul+softmax")]
    [InlineData("pad+slice+concat+resize+avgpool")]
    [InlineData("resize+skip+head")]
    [InlineData("resize+skip conv+head")]
    [InlineData("gelu halving first+shared erf")]
    public void OpsMatchReferenceRuntime(string name)
    {
        var (bytes, shape) = Case(name);
        float[] input = Models.Input(shape, seed: 21);
        // The reference runtime supplies both the expected values and the expected output shape.
        var (expected, expectedShape) = Models.Reference(bytes, input, shape);
        using var model = Model.Load(bytes);
        // true compiles the channel-last (NHWC) plan and false the generic plan. Both come from
        // the same rewritten graph, so load-time rewrites are checked in each.
        foreach (bool nhwc in new[] { true, false })
        {
            var cpu = new CpuModel(model.Onnx, new CompileOptions(nhwc));
            using var session = new CpuSession(cpu);
            // Reshape sizes the session for this shape before the input is copied into its buffer.
            session.Reshape(shape);
            input.CopyTo(session.Input);
            // The tolerance scales with the largest output magnitude, with a floor of 1. If the
            // largest |expected| is 40, diff must stay under 4e-4, and small outputs use an
            // absolute 1e-5.
            float diff = Models.MaxAbsDiff(session.Run(), expected), scale = Math.Max(1f, expected.Max(Math.Abs));
            Assert.Equal(expectedShape, session.OutputShape());
            Assert.True(diff < 1e-5f * scale, $"{name} nhwc={nhwc}: max diff {diff} at scale {scale}");
        }
    }

    [Fact]
    public void LoadFoldsBatchNormMergesBranchesAndTurnsConstantsIntoInitializers()
    {
        using var folded = Model.Load(Case("conv+batchnorm+constant").Model);
        // BatchNormalization is folded into the Conv, and the Constant becomes initializer "k", so
        // only Conv and Add remain.
        Assert.Equal(["Conv", "Add"], folded.Onnx.Graph.Nodes.Select(n => n.OpType));
        Assert.Contains(folded.Onnx.Graph.Initializers, t => t.Name == "k");
        using var merged = Model.Load(Case("parallel conv branches").Model);
        // The two parallel convs and their Add become a single Conv, leaving only that Conv and
        // the Relu.
        Assert.Equal(["Conv", "Relu"], merged.Onnx.Graph.Nodes.Select(n => n.OpType));
        Assert.Equal(17, merged.Onnx.Opset);
    }
}
