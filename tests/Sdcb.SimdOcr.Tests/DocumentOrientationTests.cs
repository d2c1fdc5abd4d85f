/*
 * Tests the four-class page orientation classifier on a tiny ONNX model whose output can be worked
 * out by hand. OrientationModel averages each channel, puts weight 2 on the diagonal of a 3 ×
 * classes matrix and adds a bias of 1 to class 3. Solid fills a BGR image with one color. The
 * tests check the label and score, channel order and row stride, and rejection of wrong models,
 * options and image sizes.
 */
using Sdcb.SimdOnnx.Imaging;
using Sdcb.SimdPaddleOCR;
using Sdcb.SimdPaddleOCR.OnnxSharp;
using static Sdcb.SimdOcr.Tests.TinyOnnx;

namespace Sdcb.SimdOcr.Tests;

public class DocumentOrientationTests
{
    // GlobalAveragePool → [1,3] → Gemm → Softmax: class c (c < 3) scores 2 × the mean of
    // normalized channel c (R, G, B), class 3 a constant 1.
    private static byte[] OrientationModel(int classes = 4) => Build(
        [
            Node("GlobalAveragePool", ["x"], ["g"]),
            Node("Reshape", ["g", "flat"], ["f"]),
            Node("Gemm", ["f", "w", "b"], ["logits"]),
            Node("Softmax", ["logits"], ["y"], Int("axis", -1)),
        ],
        "x", [1, 3, 224, 224], "y",
        Int64s("flat", 1, 3),
        Floats("w", [3, classes], Enumerable.Range(0, 3 * classes).Select(i => i % classes == i / classes ? 2f : 0f).ToArray()),
        Floats("b", [classes], Enumerable.Range(0, classes).Select(i => i == 3 ? 1f : 0f).ToArray()));

    private static byte[] Solid(int width, int height, byte b, byte g, byte r)
    {
        var px = new byte[width * height * 3];
        // The tuple writes b, g, r into consecutive bytes, which is BGR order.
        for (int i = 0; i < px.Length; i += 3) (px[i], px[i + 1], px[i + 2]) = (b, g, r);
        return px;
    }

    [Fact]
    public void ClassifyGivesLabelAndScoreOfTheModel()
    {
        using var classifier = new PaddleOcrDocumentOrientationClassifier(Model.Load(OrientationModel()),
            new PaddleOcrDocumentOrientationOptions { IntraOpThreads = 1 });
        var result = classifier.Classify(Solid(300, 200, 255, 0, 0), 300, 200);

        // A blue page normalized with the ImageNet mean and std, in RGB order.
        double[] mean = [(0 - 0.485) / 0.229, (0 - 0.456) / 0.224, (1 - 0.406) / 0.225];
        double[] logits = [2 * mean[0], 2 * mean[1], 2 * mean[2], 1];
        // Blue gives channel means of about -2.12, -2.04 and 2.64, so the logits are about -4.24,
        // -4.07, 5.28 and 1. Class 2 wins, and the score is its softmax share.
        double score = Math.Exp(logits[2]) / logits.Sum(Math.Exp);
        Assert.Equal(2u, result.Label);
        Assert.Equal(score, result.Score, 4);
    }

    [Fact]
    public void ChannelOrderAndStrideOfTheSourceAreHonoured()
    {
        using var classifier = new PaddleOcrDocumentOrientationClassifier(Model.Load(OrientationModel()));
        // Red as RGBA rows padded to 2 extra bytes; red is class 0.
        int w = 240, h = 260, stride = w * 4 + 2;
        var px = new byte[stride * h];
        // In Rgba32, byte 0 of a pixel is red and byte 3 is alpha. Green and blue stay zero.
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) { px[y * stride + x * 4] = 255; px[y * stride + x * 4 + 3] = 255; }
        Assert.Equal(0u, classifier.Classify(px, w, h, stride, PixelFormat.Rgba32).Label);
        // A mid grey leaves every channel near the mean, so the constant class 3 wins.
        Assert.Equal(3u, classifier.Classify(Solid(224, 224, 110, 110, 110), 224, 224).Label);
    }

    [Fact]
    public void ModelsAndImagesOutsideTheContractAreRejected()
    {
        // A model with three output classes does not meet the four-class contract.
        Assert.Throws<ArgumentException>(() => new PaddleOcrDocumentOrientationClassifier(Model.Load(OrientationModel(classes: 3))));
        // An IntraOpThreads value of 17 is rejected as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => new PaddleOcrDocumentOrientationClassifier(Model.Load(OrientationModel()),
            new PaddleOcrDocumentOrientationOptions { IntraOpThreads = 17 }));
        using var classifier = new PaddleOcrDocumentOrientationClassifier(Model.Load(OrientationModel()),
            new PaddleOcrDocumentOrientationOptions { MaxImagePixels = 100 });
        // 20 × 20 = 400 pixels exceeds the MaxImagePixels limit of 100.
        Assert.Throws<InvalidOperationException>(() => classifier.Classify(Solid(20, 20, 0, 0, 0), 20, 20));
        // A 10-pixel BGR row needs 30 bytes, so a 20-byte stride is too short.
        Assert.Throws<ArgumentOutOfRangeException>(() => classifier.Classify(new byte[30], 10, 1, stride: 20));
    }
}
