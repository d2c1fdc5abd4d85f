global using ImagePixelFormat = Sdcb.SimdOnnx.Imaging.PixelFormat;

namespace Sdcb.SimdOnnx.Imaging;

/// <summary>Byte layout of a source pixel (public as <c>ImagePixelFormat</c>).</summary>
public enum PixelFormat { Bgr24, Rgb24, Bgra32, Rgba32 }

internal enum ChannelOrder { Bgr, Rgb }

internal enum TensorLayout { Nchw, Nhwc }

/// <summary>Where padding goes: the default puts it above and to the left.</summary>
internal enum ImagePadding { TopLeft, BottomRight }
