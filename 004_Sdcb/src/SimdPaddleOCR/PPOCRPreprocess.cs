using Sdcb.SimdOnnx.Imaging;

namespace Sdcb.SimdPaddleOCR;

/// <summary>Image-to-tensor steps of the PaddleOCR models.</summary>
internal static class PPOCRPreprocess
{
    private const int DocumentResizeShort = 256, DocumentCrop = 224;

    private static readonly PixelNormalization s_imageNet =
        PixelNormalization.MeanStd([0.485, 0.456, 0.406], [0.229, 0.224, 0.225], ChannelOrder.Rgb);

    /// <summary>Document orientation input: resize the short side to 256 (bilinear), take the
    /// centred 224x224 window, and normalize RGB with the ImageNet mean and std.</summary>
    public static void DocumentOrientation(ReadOnlySpan<byte> source, int width, int height, int stride,
        Span<float> destination, bool nhwc, ImagePixelFormat format)
    {
        double scale = (double)DocumentResizeShort / Math.Min(width, height);
        int rw = Math.Max(DocumentCrop, (int)Math.Round(width * scale));
        int rh = Math.Max(DocumentCrop, (int)Math.Round(height * scale));
        ImageTensor.ResizeLinearCrop(source, width, height, stride, format, rw, rh,
            (rw - DocumentCrop) / 2, (rh - DocumentCrop) / 2, DocumentCrop, DocumentCrop,
            destination, nhwc ? TensorLayout.Nhwc : TensorLayout.Nchw, s_imageNet);
    }
}
