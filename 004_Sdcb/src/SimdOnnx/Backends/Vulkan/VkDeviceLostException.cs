/*
 * Reports a Vulkan operation that failed because the device was lost.
 */
namespace Sdcb.SimdOnnx.Backends.Vulkan;

using System;

/// <summary>
/// The message embeds `what`, e.g. "Vulkan submit failed: ErrorDeviceLost".
/// </summary>
internal sealed class VkDeviceLostException(string what) : InvalidOperationException("Vulkan " + what + " failed: ErrorDeviceLost");
