/*
 * Holds the native pipeline handles, binding count and name for one pipeline.
 */
using System;
using System.Collections.Concurrent;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

sealed class VkPipeline
{
    public IntPtr Pipeline, Layout, SetLayout;
    public int Bindings;
    public bool PushLayout;
    public string Name = "";
}
