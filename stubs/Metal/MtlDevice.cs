// Stand-in for the Metal device layer (MtlDevice, MtlEncoder, MtlSlot) of the OCR engine's Metal
// backend (004_Sdcb/src/SimdOnnx/Backends/Metal). No Metal device exists on these machines: Probe
// finds none, so MetalBackend reports "Metal: no device" and the OCR session factory runs on the CPU.
// The Metal shader library is not part of the stand-in: no pipeline is ever built.
using System.Reflection;

namespace Sdcb.SimdOnnx.Backends.Metal;

/// <summary>Where a dispatch binding points: the arena, the const page, the dummy buffer, or a
/// buffer held directly by the bind.</summary>
internal enum MtlSlot { Arena, Consts, Dummy, Direct }

internal sealed unsafe class MtlDevice : IDisposable
{
    private MtlDevice() { }

    /// <summary>The system default Metal device, or null when there is none (always, here).</summary>
    public static MtlDevice? Probe() => null;

    internal static Exception NoDevice() => new PlatformNotSupportedException("Metal: no device");

    public static string DescribeError(nint error) => throw NoDevice();
    public string Name => throw NoDevice();
    public MtlBuffer NewBuffer(nuint length) => throw NoDevice();
    public MtlBuffer NewBuffer(void* bytes, nuint length) => throw NoDevice();
    public MtlPipeline? Pipe(string shader, Assembly? owner = null) => throw NoDevice();
    public MtlEncoder BeginCommands(bool interleave = false) => throw NoDevice();
    public void Dispose() { }
}

/// <summary>A command buffer with one open compute encoder.</summary>
internal sealed unsafe class MtlEncoder
{
    private MtlEncoder() { }

    public nint Cmd => throw MtlDevice.NoDevice();
    public void SetPipeline(MtlPipeline pipe) => throw MtlDevice.NoDevice();
    public void SetBuffer(MtlBuffer buffer, ulong offset, int index) => throw MtlDevice.NoDevice();
    public void SetPc(void* bytes, nuint length, int index) => throw MtlDevice.NoDevice();
    public void Dispatch(uint gx, uint gy, uint gz, uint tx, uint ty, uint tz) => throw MtlDevice.NoDevice();
    public void BarrierBuffers() => throw MtlDevice.NoDevice();
    public void End() => throw MtlDevice.NoDevice();
    public void Commit() => throw MtlDevice.NoDevice();
    public void CommitAndWait() => throw MtlDevice.NoDevice();
}
