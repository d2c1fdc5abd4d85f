using Sdcb.SimdPaddleOCR.OnnxSharp;

namespace Sdcb.SimdOcr.Tests;

public class ModelRunTests
{
    [Fact]
    public void RecognitionModelRunsOnCpuLikeReferenceRuntime()
    {
        byte[] bytes = File.ReadAllBytes(Models.Path(Models.Rec));
        int[] shape = [1, 3, 48, 160];
        float[] input = Models.Input(shape);
        using var model = Model.Load(bytes);
        using var compiled = new CompiledModel(model, shape, 2);
        using var session = new CpuOcrSession(compiled);
        float[] ours = session.RunInternal(input).ToArray();
        var (expected, expectedShape) = Models.Reference(bytes, input, shape);
        Assert.Equal(expectedShape, session.OutputShape.Dimensions);
        Assert.True(Models.MaxAbsDiff(ours, expected) < 1e-3f, $"max diff {Models.MaxAbsDiff(ours, expected)}");
    }
}
