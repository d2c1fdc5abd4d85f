using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Sdcb.SimdOcr.Tests;

/// <summary>The packaged PP-OCRv5 models, a seeded input maker and the reference runtime.</summary>
internal static class Models
{
    public static string Path(string file) => System.IO.Path.Combine(AppContext.BaseDirectory, "models", file);

    public const string Rec = "latin_PP-OCRv5_rec_mobile_infer.onnx";
    public const string Det = "ch_PP-OCRv5_mobile_det.onnx";
    public const string TextlineCls = "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx";
    public const string Dict = "ppocrv5_latin_dict.txt";

    /// <summary>Values in [-1, 1] from a fixed seed, like a normalized image.</summary>
    public static float[] Input(int[] shape, int seed = 7)
    {
        var rng = new Random(seed);
        var a = new float[shape.Aggregate(1, (x, y) => x * y)];
        for (int i = 0; i < a.Length; i++) a[i] = (float)(rng.NextDouble() * 2 - 1);
        return a;
    }

    /// <summary>The single output of <paramref name="model"/> for one input, from ONNX Runtime.</summary>
    public static (float[] Data, int[] Shape) Reference(byte[] model, float[] input, int[] shape)
    {
        using var session = new InferenceSession(model);
        string name = session.InputMetadata.Keys.First();
        var tensor = new DenseTensor<float>(input, shape);
        using var results = session.Run([NamedOnnxValue.CreateFromTensor(name, tensor)]);
        var output = results.First().AsTensor<float>();
        return (output.ToArray(), output.Dimensions.ToArray());
    }

    public static float MaxAbsDiff(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        Assert.Equal(a.Length, b.Length);
        float m = 0;
        for (int i = 0; i < a.Length; i++) m = MathF.Max(m, MathF.Abs(a[i] - b[i]));
        return m;
    }
}
