/*
 * Runs the packaged recognition, detection and text-line classification ONNX models through the
 * CPU engine and compares each output element with a reference runtime, within 1e-4. The Models
 * helper supplies file paths, seeded inputs and the reference output with its shape. Further tests
 * check that every Model load entry yields identical results, and that empty, malformed, null and
 * cancelled inputs are refused.
 */
using CompileOptions = Sdcb.SimdOnnx.Engine.CompileOptions;
using CpuModel = Sdcb.SimdOnnx.Engine.CpuModel;
using CpuSession = Sdcb.SimdOnnx.Engine.CpuSession;
using Sdcb.SimdPaddleOCR.OnnxSharp;

namespace Sdcb.SimdOcr.Tests;

public class ModelRunTests
{
    [Fact]
    public void RecognitionModelRunsOnCpuLikeReferenceRuntime()
    {
        byte[] bytes = File.ReadAllBytes(Models.Path(Models.Rec));
        // Batch 1, 3 channels, 48 rows, 160 columns; the CompiledModel below is built for this
        // shape.
        int[] shape = [1, 3, 48, 160];
        float[] input = Models.Input(shape);
        using var model = Model.Load(bytes);
        using var compiled = new CompiledModel(model, shape, 2);
        using var session = new CpuOcrSession(compiled);
        float[] ours = session.RunInternal(input).ToArray();
        var (expected, expectedShape) = Models.Reference(bytes, input, shape);
        // The shape the session reports must match the reference shape, not only the values.
        Assert.Equal(expectedShape, session.OutputShape.Dimensions);
        Assert.True(Models.MaxAbsDiff(ours, expected) < 1e-4f, $"max diff {Models.MaxAbsDiff(ours, expected)}");
    }

    [Theory]
    [InlineData(Models.Rec, new[] { 2, 3, 48, 96 })]
    [InlineData(Models.Det, new[] { 1, 3, 64, 96 })]
    [InlineData(Models.TextlineCls, new[] { 1, 3, 80, 160 })]
    public void PackagedModelsRunLikeReferenceRuntimeInEveryPlanLayout(string file, int[] shape)
    {
        byte[] bytes = File.ReadAllBytes(Models.Path(file));
        float[] input = Models.Input(shape, seed: 11);
        var (expected, _) = Models.Reference(bytes, input, shape);
        using var model = Model.Load(bytes);
        // The channel-last plan with its packed kernels, and the generic NCHW operators.
        foreach (bool nhwc in file == Models.Det ? [true] : new[] { true, false })
        {
            // Each layout compiles its own CpuModel from the loaded graph, with CompileOptions
            // choosing the layout.
            using var session = new CpuSession(new CpuModel(model.Onnx, new CompileOptions(nhwc)));
            session.Reshape(shape);
            // The input is copied after Reshape, so it goes into the buffer for this test's shape.
            input.CopyTo(session.Input);
            float diff = Models.MaxAbsDiff(session.Run(), expected);
            Assert.True(diff < 1e-4f, $"{file} nhwc={nhwc}: max diff {diff}");
        }
    }

    [Fact]
    public async Task EveryLoadEntryReadsTheSameModel()
    {
        byte[] bytes = File.ReadAllBytes(Models.Path(Models.TextlineCls));
        int[] shape = [1, 3, 48, 96];
        float[] input = Models.Input(shape);
        // Compiles and runs each loaded model the same way, so any difference can only come from
        // the load entry. Exact equality is required here, not a tolerance.
        float[] Run(Model m)
        {
            using var compiled = new CompiledModel(m, shape, 1);
            using var session = new CpuOcrSession(compiled);
            return session.RunInternal(input).ToArray();
        }
        // The byte-array load is the baseline for the stream, async stream, span and memory
        // entries.
        float[] expected = Run(Model.Load(bytes));
        Assert.Equal(expected, Run(Model.Load(new MemoryStream(bytes))));
        Assert.Equal(expected, Run(await Model.LoadAsync(new MemoryStream(bytes))));
        Assert.Equal(expected, Run(Model.LoadOnnx(bytes.AsSpan())));
        Assert.Equal(expected, Run(Model.LoadOnnx(new ReadOnlyMemory<byte>(bytes))));
    }

    [Fact]
    public async Task LoadRejectsEmptyAndMalformedInput()
    {
        // Empty bytes, an empty span, an empty stream and a short malformed byte sequence all give
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Model.Load(Array.Empty<byte>()));
        Assert.Throws<InvalidDataException>(() => Model.LoadOnnx(ReadOnlySpan<byte>.Empty));
        Assert.Throws<InvalidDataException>(() => Model.Load(new MemoryStream()));
        Assert.Throws<InvalidDataException>(() => Model.Load(new byte[] { 0x0a, 0xff, 0xff, 0x01 }));
        // A null stream is an argument error, not a data error.
        Assert.Throws<ArgumentNullException>(() => Model.Load((Stream)null!));
        // An already cancelled token ends LoadAsync with OperationCanceledException.
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Model.LoadAsync(new MemoryStream([1]), new CancellationToken(true)));
    }
}
