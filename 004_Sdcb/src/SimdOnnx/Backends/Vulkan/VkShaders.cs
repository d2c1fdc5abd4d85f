/*
 * Loads a compiled SPIR-V shader as bytes from embedded resources, looking it up by name plus
 * ".spv" in the given or defining assembly.
 */
using System.Reflection;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

internal static class VkShaders
{
    // Resolution uses ShaderResources.Open against the caller-supplied owner (defaults to this assembly).
    public static byte[] Load(string name, Assembly? owner = null)
    {
        var asm = owner ?? s_core;
        // A missing resource throws, naming the shader and the assembly searched.
        using var s = ShaderResources.Open(asm, name + ".spv")
            ?? throw new InvalidOperationException($"Embedded shader '{name}.spv' not found in {asm.GetName().Name}.");
        var b = new byte[s.Length]; s.ReadExactly(b); return b;
    }
    private static readonly Assembly s_core = typeof(VkShaders).Assembly;
}
