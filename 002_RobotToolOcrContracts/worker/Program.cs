using System.Text;
using System.Text.Json;
using RobotTool.Ocr.Contracts;
using RobotTool.Ocr.Worker;

// The dedicated OCR worker process. The desktop writes one request per line on standard input,
// {"image":"<base64>","expectedLength":4,"digitsOnly":true}, and reads one OcrRecognitionReport
// per line on standard output, {"stage":..,"code":..,"rejectionReason":..,"errorDescription":..,
// "diagnostics":[..]}, until it closes standard input. Non-ASCII text is escaped as \uXXXX.
var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var answers = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
// Anything else that writes to the console goes to standard error, so only answers reach stdout.
Console.SetOut(Console.Error);
string modelDirectory = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "models");
using var recognizer = new WorkerTextRecognizer(modelDirectory);
using var requests = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
string? line;
while ((line = requests.ReadLine()) != null)
{
    if (line.Length == 0) continue;
    OcrRecognitionReport report;
    try
    {
        var request = JsonSerializer.Deserialize<OcrRequest>(line, jsonOptions) ?? throw new InvalidDataException("The request is null.");
        report = recognizer.RecognizeWithDiagnostics(request.Image, request.ExpectedLength, request.DigitsOnly);
    }
    catch (Exception error)
    {
        report = new OcrRecognitionReport { ErrorDescription = OcrExceptionDiagnostics.Describe(error) };
        report.Record("REQUEST", error.GetType().Name + ": " + error.Message.Replace('\n', ' ').Replace('\r', ' '));
    }
    answers.WriteLine(JsonSerializer.Serialize(report, jsonOptions));
}

internal sealed record OcrRequest(byte[] Image, int ExpectedLength, bool DigitsOnly);
