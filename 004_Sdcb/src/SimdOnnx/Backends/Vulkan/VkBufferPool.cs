using Sdcb.SimdOnnx.Onnx;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

/// <summary>Reusable device-memory set for pooled multi-session inference (see <see cref="VkBackend.CreateBufferPool"/> and
/// <see cref="VkBackend.NewSession(OnnxModel, int[], CompileOptions, VkBufferPool)"/>).
/// Dispose the pool only after the sessions using it are done.</summary>
internal sealed class VkBufferPool : IDisposable
{
	internal VkBufferPool(VkBackend backend)
	{
		Backend = backend;
		// The pool owns this buffer set; sessions given the pool use it without owning it, and
		// only Dispose frees it.
		Buffers = new VkSessionBuffers(backend.Dev);
	}

	public VkBackend Backend { get; }
	internal VkSessionBuffers Buffers { get; }

	public void Dispose() => Buffers.Dispose();
}
