using System.Text;
using RobotTool.Ocr.Contracts;
using Sdcb.SimdPaddleOCR;
using StbImageSharp;
using ImagePixelFormat = Sdcb.SimdOnnx.Imaging.PixelFormat;

namespace RobotTool.Ocr.Worker;

/// <summary>
/// The worker's side of <see cref="IRemoteTextRecognizer"/>: decodes the image, reads its text
/// with the PP-OCRv5 latin recognition model on the CPU, and accepts the text only when it has
/// the expected length. Each step is recorded in the report.
/// </summary>
public sealed class WorkerTextRecognizer : IRemoteTextRecognizer, IDisposable
{
    public const string ModelFile = "latin_PP-OCRv5_rec_mobile_infer.onnx";
    public const string DictionaryFile = "ppocrv5_latin_dict.txt";

    private readonly string _modelDirectory;
    private PaddleOcrRecognizer? _recognizer;

    public WorkerTextRecognizer(string modelDirectory) => _modelDirectory = modelDirectory;

    /// <summary>The accepted text, or null when it was rejected or failed.</summary>
    public string Recognize(byte[] image, int expectedLength, bool digitsOnly) =>
        RecognizeWithDiagnostics(image, expectedLength, digitsOnly).Code;

    public OcrRecognitionReport RecognizeWithDiagnostics(byte[] image, int expectedLength, bool digitsOnly)
    {
        var report = new OcrRecognitionReport();
        report.Record("WORKER_START", "pid=" + Environment.ProcessId);
        try
        {
            if (image == null || image.Length == 0) throw new ArgumentException("The image is empty.", nameof(image));
            // Any PNG, JPEG, GIF (first frame) or BMP becomes packed RGB bytes.
            ImageResult decoded = ImageResult.FromMemory(image, ColorComponents.RedGreenBlue);
            report.Record("DECODE", decoded.Width + "x" + decoded.Height + " from " + image.Length + " bytes");

            if (_recognizer == null)
            {
                _recognizer = Load();
                report.Record("MODEL", "loaded " + ModelFile);
            }
            PaddleOcrRecognitionResult result = _recognizer.Recognize(decoded.Data, decoded.Width, decoded.Height, 0, ImagePixelFormat.Rgb24);
            report.Record("RECOGNIZE", "text=" + result.Text + "; score=" + result.Score.ToString("0.000"));

            // A captcha has no spaces, so any the model reads between characters are dropped.
            var text = new StringBuilder(result.Text.Length);
            foreach (char c in result.Text)
                if (!char.IsWhiteSpace(c) && (!digitsOnly || char.IsAsciiDigit(c))) text.Append(c);
            string code = text.ToString();
            if (digitsOnly) report.Record("DIGITS_ONLY", "text=" + code);

            string? rejection = code.Length == 0 ? "no text was read"
                : expectedLength > 0 && code.Length != expectedLength
                    ? "expected " + expectedLength + " characters, read " + code.Length + " (" + code + ")"
                    : null;
            if (rejection != null)
            {
                report.RejectionReason = rejection;
                report.Record("REJECTED", rejection);
                return report;
            }
            report.Code = code;
            report.Record("ACCEPTED", "text=" + code);
        }
        catch (Exception error)
        {
            report.ErrorDescription = OcrExceptionDiagnostics.Describe(error);
            report.Record("FAILED", error.GetType().Name + ": " + error.Message.Replace('\n', ' ').Replace('\r', ' '));
        }
        return report;
    }

    private PaddleOcrRecognizer Load()
    {
        string[] labels = File.ReadAllLines(Path.Combine(_modelDirectory, DictionaryFile));
        using FileStream model = File.OpenRead(Path.Combine(_modelDirectory, ModelFile));
        return new PaddleOcrRecognizer(model, labels);
    }

    public void Dispose() => _recognizer?.Dispose();
}
