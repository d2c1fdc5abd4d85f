/*
 * Finds an embedded shader by file name: it opens the first manifest resource whose name ends with
 * ".Shaders." plus that name, matched ordinally, and returns null when no resource matches.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>着色器资源：按文件名从程序集的嵌入资源（*.Shaders.文件名）中打开流。</summary>
internal static class ShaderResources
{
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static Stream? Open(Assembly asm, string fileName)
    {
        string suffix = $".Shaders.{fileName}";
        if (asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(suffix, StringComparison.Ordinal)) is { } name)
            return asm.GetManifestResourceStream(name);
        return null;
    }
}
