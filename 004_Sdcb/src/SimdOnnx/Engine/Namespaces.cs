// Namespaces that files import although they declare no type of their own yet.
namespace Sdcb.SimdOnnx.OpSet { }
namespace Sdcb.SimdOnnx.Simd { }
namespace Sdcb.SimdOnnx.Runtime { }
