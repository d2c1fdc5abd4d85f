// Placeholders for the GPU names that the CPU side of the OCR engine reaches while Backends/Vulkan,
// Backends/Metal and GpuOcrSession.cs are left out of the build. Every member throws; delete this
// file when those files build against their device stand-ins.
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Backends.Vulkan
{
    internal sealed class VkBackend
    {
        public static bool TryGetDefault(out VkBackend? backend) => throw GpuPlaceholder.Missing();
        public GpuDeviceInfo Device => throw GpuPlaceholder.Missing();
    }

    internal sealed class VkDevice
    {
        public bool ConvDot => throw GpuPlaceholder.Missing();
        public bool Vec4Eltwise => throw GpuPlaceholder.Missing();
    }

    internal readonly struct VkBind;

    internal sealed class VkDispatch;

    internal sealed class VkGraphModel
    {
        public ExecPlan Plan => throw GpuPlaceholder.Missing();
        internal VkDevice Device => throw GpuPlaceholder.Missing();
        public bool F16 => throw GpuPlaceholder.Missing();
        public void RequireNhwc(int valueId) => throw GpuPlaceholder.Missing();
        public VkBind Bind(int valueId, ConstKind? kind = null) => throw GpuPlaceholder.Missing();
        public VkBind BindOrDummy(int valueId, ConstKind? kind = null) => throw GpuPlaceholder.Missing();
        public VkDispatch Dispatch(ExecNode n, string shader, VkBind[] binds, byte[] pc, uint gx, uint gy = 1, uint gz = 1)
            => throw GpuPlaceholder.Missing();
        public static byte[] PcOf(params uint[] ints) => throw GpuPlaceholder.Missing();
        public static byte[] PcOfF(uint[] ints, params float[] floats) => throw GpuPlaceholder.Missing();
        public static uint[] U(params int[] v) => throw GpuPlaceholder.Missing();
        public static uint G(uint n) => throw GpuPlaceholder.Missing();
    }
}

namespace Sdcb.SimdOnnx.Backends.Metal
{
    internal sealed class MetalBackend
    {
        public static MetalBackend Default => throw GpuPlaceholder.Missing();
        public string DeviceName => throw GpuPlaceholder.Missing();
    }

    internal readonly struct MtlBind;

    internal sealed class MtlDispatch;

    internal sealed class MtlGraphModel
    {
        public ExecPlan Plan => throw GpuPlaceholder.Missing();
        public void RequireNhwc(int valueId) => throw GpuPlaceholder.Missing();
        public MtlBind Bind(int valueId, ConstKind? kind = null) => throw GpuPlaceholder.Missing();
        public MtlBind BindOrDummy(int valueId, ConstKind? kind = null) => throw GpuPlaceholder.Missing();
        public MtlDispatch Dispatch(ExecNode n, string shader, MtlBind[] binds, byte[] pc, uint gx, uint gy = 1, uint gz = 1)
            => throw GpuPlaceholder.Missing();
        public static byte[] PcOf(params uint[] ints) => throw GpuPlaceholder.Missing();
        public static byte[] PcOfF(uint[] ints, params float[] floats) => throw GpuPlaceholder.Missing();
        public static uint[] U(params int[] v) => throw GpuPlaceholder.Missing();
        public static uint G(uint n) => throw GpuPlaceholder.Missing();
    }
}

namespace Sdcb.SimdPaddleOCR.OnnxSharp
{
    internal sealed class GpuOcrSession : IOcrSession
    {
        private static NotImplementedException Missing() => Sdcb.SimdOnnx.Backends.GpuPlaceholder.Missing();
        public GpuOcrSession(CompiledModel compiled, bool metal) => throw Missing();
        public TensorShape InputShape => throw Missing();
        public TensorShape OutputShape => throw Missing();
        public Span<float> InputData => throw Missing();
        public bool InputIsNhwc => throw Missing();
        public int IntraOpThreads { get => throw Missing(); set => throw Missing(); }
        public int HighWaterInputVolume => throw Missing();
        public bool PlanForCtcProjection { get => throw Missing(); set => throw Missing(); }
        public bool GpuAlive => throw Missing();
        public bool IsProfilingEnabled => throw Missing();
        public void Reshape(ReadOnlySpan<int> inputShape) => throw Missing();
        public ReadOnlySpan<float> RunInternal(ReadOnlySpan<float> input) => throw Missing();
        public bool TryRunUntilCtcProjection(ReadOnlySpan<float> input, out CtcProjectionOperands operands) => throw Missing();
        public ReadOnlySpan<float> RunInternalSkipFinalSoftmax(ReadOnlySpan<float> input, out bool outputIsLogits) => throw Missing();
        public void NoteProfile(string operation, long started) => throw Missing();
        public void Dispose() { }
    }
}

namespace Sdcb.SimdOnnx.Backends
{
    internal static class GpuPlaceholder
    {
        public static NotImplementedException Missing() =>
            new("OCR engine GPU backends (Vulkan, Metal) build against device stand-ins");
    }
}
