using System.Runtime.InteropServices;
using Sdcb.SimdOnnx.Backends.Metal;
using Sdcb.SimdOnnx.Backends.Vulkan;

namespace Sdcb.SimdPaddleOCR.OnnxSharp;

/// <summary>Picks Metal, Vulkan or CPU execution for a compiled recognition model and hands it
/// the matching <see cref="IOcrSession"/>.</summary>
internal static class OcrSessionFactory
{
    /// <summary>
    /// Read on every access. Changing the variable affects later selection, but never the device
    /// already cached in s_vk or s_mtl.
    /// </summary>
    private static string? EnvBackend =>
        Environment.GetEnvironmentVariable("SIMD_OCR_BACKEND");

    private static bool EnvIs(string name) =>
        string.Equals(EnvBackend, name, StringComparison.OrdinalIgnoreCase);

    // Resolved once per process: the first recognizer load that asks decides the shared
    // Vulkan device for every later one.
    private static readonly Lazy<VkBackend?> s_vk = new(() =>
    {
        try
        {
            // Any failure while probing, thrown or reported, caches null for the process. Vulkan
            // is then never retried and loads fall back to CPU.
            return VkBackend.TryGetDefault(out var vk) ? vk : null;
        }
        catch
        {
            return null;
        }
    });

    // Resolved once per process, on macOS only: the first recognizer load that asks decides the
    // shared Metal device for every later one.
    private static readonly Lazy<MetalBackend?> s_mtl = new(() =>
    {
        try
        {
            if (!OperatingSystem.IsMacOS())
            {
                return null;
            }
            MetalBackend m = MetalBackend.Default;
            // Runs once per process, because Lazy caches the result.
            Console.Error.WriteLine($"[metal] device: {m.DeviceName}");
            return m;
        }
        catch
        {
            return null;
        }
    });

    /// <summary>The <c>SIMD_OCR_BACKEND</c> preference (<c>metal</c>/<c>vulkan</c>/<c>cpu</c>): a per-model
    /// backend that is not <see cref="OcrBackend.Auto"/> wins over it, both falling
    /// back to the platform default.</summary>
    private static bool IsMetalSelected(OcrBackend backend) => backend switch
    {
        OcrBackend.Metal => true,
        OcrBackend.Vulkan or OcrBackend.Cpu => false,
        _ => EnvIs("metal")
            || (!EnvIs("cpu") && !EnvIs("vulkan")
                && OperatingSystem.IsMacOS()
                && RuntimeInformation.ProcessArchitecture == Architecture.Arm64),
    };

    private static bool IsVulkanSelected(OcrBackend backend)
    {
        // Browser and WASI never use Vulkan, even when it is requested explicitly.
        if (OperatingSystem.IsBrowser() || OperatingSystem.IsWasi())
        {
            return false;
        }

        return backend switch
        {
            OcrBackend.Vulkan => true,
            OcrBackend.Cpu or OcrBackend.Metal => false,
            _ => !EnvIs("cpu") && !EnvIs("metal"),
        };
    }

    /// <summary>Whether Vulkan is usable here: selected, and the device has cooperative matrices
    /// or a subgroup of at least 64 lanes, or Vulkan was asked for explicitly.</summary>
    private static bool VulkanUsable(OcrBackend backend)
    {
        // Selection is checked first so the Vulkan device is only probed when Vulkan could be
        // chosen.
        if (!IsVulkanSelected(backend) || s_vk.Value is not { } vk)
        {
            return false;
        }

        // An explicit request bypasses the capability gate. For example, a device with a minimum
        // subgroup size of 32 and no fp16 cooperative matrices runs on CPU under Auto but on
        // Vulkan when asked for.
        bool forced = backend == OcrBackend.Vulkan || (backend == OcrBackend.Auto && EnvIs("vulkan"));
        return vk.Device.CooperativeMatrixFp16 || vk.Device.SubgroupSizeMin >= 64 || forced;
    }

    /// <summary>Whether the Metal GPU path is usable: selected and the default Metal device resolves
    /// (macOS only).</summary>
    private static bool MetalUsable(OcrBackend backend) => IsMetalSelected(backend) && s_mtl.Value is not null;

    /// <summary>
    /// When Metal is selected but unusable, this falls back to CPU, never to Vulkan.
    /// </summary>
    internal static IOcrSession Create(
        CompiledModel compiled,
        OcrBackend backend) =>
        IsMetalSelected(backend)
            ? MetalUsable(backend) ? new GpuOcrSession(compiled, metal: true) : new CpuOcrSession(compiled)
            : VulkanUsable(backend) ? new GpuOcrSession(compiled, metal: false) : new CpuOcrSession(compiled);

    /// <summary>Whether this backend will actually run on a GPU here: applies the same
    /// selection and capability gates as <see cref="Create"/>.</summary>
    internal static bool IsGpuBackend(OcrBackend backend) =>
        IsMetalSelected(backend) ? MetalUsable(backend) : VulkanUsable(backend);
}
