namespace Sdcb.SimdOnnx.Engine;

/// <summary>Activation applied by a kernel after its main operation.</summary>
internal enum ActivationKind { None, Relu, HardSwish, Swish, Sigmoid, Gelu }

/// <summary>Operator of one <see cref="ExecNode"/>.</summary>
internal enum ExecOp
{
    Conv, ConvT, ConvTranspose, Gemm, GemmDot, MatMul, Elementwise, Pad, Slice, Concat, Transpose, Ext, Copy,
    Attention, ChannelGate, AvgPool, MaxPool, GlobalAvgPool, Clip, DepthToSpace, SpaceToDepth, Erf, Gelu,
    HardSigmoid, HardSwish, LayerNorm, LeakyRelu, ReduceMean, Relu, ResizeBilinear, ResizeNearest, Sigmoid,
    Softmax, Sqrt, Swish, Tanh,
}

internal enum PadMode { Constant, Reflect, Circular }

internal enum EwOp { Add, Sub, Mul, Div }

/// <summary>When a compile pass runs: on the logical (NCHW) graph or after the physical layout pass.</summary>
internal enum PassStage { Logical, Physical }

internal enum PlanTarget { Cpu, Vulkan, Metal }

/// <summary>A compiled CPU plan handed to an <see cref="InferenceSession"/>.</summary>
internal sealed class CompiledModel(ExecPlan plan)
{
    public ExecPlan Plan { get; } = plan;
}
