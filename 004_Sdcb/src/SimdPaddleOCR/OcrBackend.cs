namespace Sdcb.SimdPaddleOCR;

/// <summary>Device that runs a model: Auto picks a usable GPU, else the CPU.</summary>
public enum OcrBackend { Auto, Cpu, Vulkan, Metal }
