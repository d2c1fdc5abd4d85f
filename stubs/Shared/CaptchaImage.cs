// Stand-in piece shared by stubs/Upstream138 and stubs/Upstream166: draws the login captcha of an
// upstream platform as a plain black-on-white PNG of the digits the stand-in keeps per session.
using SkiaSharp;

namespace UpstreamStandIn;

static class CaptchaImage
{
    public static string NewCode() => Random.Shared.Next(4, 7) switch
    {
        4 => Random.Shared.Next(0, 10000).ToString("D4"),
        5 => Random.Shared.Next(0, 100000).ToString("D5"),
        _ => Random.Shared.Next(0, 1000000).ToString("D6")
    };

    public static byte[] Draw(string code)
    {
        using var typeface = SKTypeface.FromFamilyName("DejaVu Sans", SKFontStyle.Bold) ?? SKTypeface.Default;
        using var font = new SKFont(typeface, 32);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        int width = 24 + code.Length * 24;
        using var surface = SKSurface.Create(new SKImageInfo(width, 48));
        surface.Canvas.Clear(SKColors.White);
        for (int i = 0; i < code.Length; i++)
            surface.Canvas.DrawText(code[i].ToString(), 12 + i * 24, 36 + Random.Shared.Next(-2, 3), font, paint);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
