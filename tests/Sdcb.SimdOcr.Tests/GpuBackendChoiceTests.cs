using System.Reflection;
using Google.Protobuf;
using Onnx;
using Sdcb.SimdOnnx.Backends.Metal;
using Sdcb.SimdOnnx.Backends.Vulkan;
using Sdcb.SimdPaddleOCR;
using Sdcb.SimdPaddleOCR.OnnxSharp;
using Xunit;

namespace Sdcb.SimdOcr.Tests;

// The engine is built with the GPU device stand-ins of stubs/, which find no device, as on these machines.
public class GpuBackendChoiceTests
{
    [Fact]
    public void AutoFindsNoGpuAndRunsOnTheCpu()
    {
        Environment.SetEnvironmentVariable("SIMD_OCR_BACKEND", null);
        using IOcrSession session = OcrSessionFactory.Create(Compile(), OcrBackend.Auto);
        Assert.IsType<CpuOcrSession>(session);
        Assert.False(OcrSessionFactory.IsGpuBackend(OcrBackend.Auto));
    }

    [Fact]
    public void AskedForVulkanOrMetalReportsNoDeviceAndRunsOnTheCpu()
    {
        Assert.False(VkBackend.TryGetDefault(out _));
        Assert.Throws<InvalidOperationException>(() => VkBackend.Default);
        Assert.Equal("Metal: no device", Assert.Throws<PlatformNotSupportedException>(() => new MetalBackend()).Message);
        // The recognizer takes its session from the factory with its options' backend.
        foreach (OcrBackend asked in new[] { OcrBackend.Vulkan, OcrBackend.Metal })
        {
            using var recognizer = new PaddleOcrRecognizer(Relu(), ["a"], new PaddleOcrRecognizerOptions { Backend = asked });
            Assert.IsType<CpuOcrSession>(typeof(PaddleOcrRecognizer).GetField("_session", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(recognizer));
        }
    }

    private static CompiledModel Compile() => new(Relu(), [1, 3, 4, 4], 1);

    // A one-node model (Relu over a 1x3x4x4 input) is enough for the factory to pick a device.
    private static Model Relu()
    {
        var shape = new TensorShapeProto();
        foreach (int d in new[] { 1, 3, 4, 4 }) shape.Dim.Add(new TensorShapeProto.Types.Dimension { DimValue = d });
        ValueInfoProto Value(string name) => new()
        {
            Name = name,
            Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = 1, Shape = shape } },
        };
        var graph = new GraphProto { Name = "relu", Input = { Value("x") }, Output = { Value("y") } };
        graph.Node.Add(new NodeProto { OpType = "Relu", Input = { "x" }, Output = { "y" } });
        var model = new ModelProto { IrVersion = 8, Graph = graph, OpsetImport = { new OperatorSetIdProto { Version = 13 } } };
        return Model.Load(model.ToByteArray());
    }
}
