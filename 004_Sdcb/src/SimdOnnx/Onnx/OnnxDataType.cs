namespace Sdcb.SimdOnnx.Onnx;

/// <summary>ONNX TensorProto element type codes.</summary>
internal static class OnnxDataType
{
    public const int Float = 1;
    public const int Int64 = 7;
}
