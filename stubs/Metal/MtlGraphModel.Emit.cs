// Stand-in for the Metal op lowering of the OCR engine (the MtlGraphModel part with Emit(ExecNode),
// which turns each planned node into Metal dispatches). It only drives a Metal device, and none is
// present on these machines: it reports that no Metal device exists.
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Backends.Metal;

internal sealed partial class MtlGraphModel
{
    IEnumerable<MtlDispatch> Emit(ExecNode n) => throw MtlDevice.NoDevice();
}
