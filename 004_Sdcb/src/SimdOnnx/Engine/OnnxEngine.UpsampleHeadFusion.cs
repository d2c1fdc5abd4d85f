namespace Sdcb.SimdOnnx.Engine;

/// <summary>
/// Parameters of the fused upsampling head. ToString adds the skip conv kernel and activation only
/// when SkipConv is set.
/// </summary>
internal sealed class UpHeadP
{
    public required float[] Scales;             // Resize 各轴缩放
    public int SkipW = -1, SkipB = -1;          // 残差支 conv 权重/偏置的值下标（-1 表示无）
    public bool ResizeRelu, SkipRelu;           // 上采样后 Relu / 残差支 Relu
    public ActivationKind Act;                  // kernel conv 激活
    public object? KernelPlan;                  // planner 对 kernel conv 的选择
    public ConvP? SkipConv;                     // 残差副分支 conv 参数
    public override string ToString()
    {
        string s = $"rrelu={ResizeRelu} srelu={SkipRelu} act={Act}";
        var sc = SkipConv;
        return s + (sc != null ? $" skip=conv{sc.Kernel[0]}x{sc.Kernel[1]}(In[1]) sact={sc.Act}" : "");
    }
}
