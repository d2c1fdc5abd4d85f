namespace RobotTool.Ocr.Contracts {
    /// <summary>Runs inside the dedicated OCR worker process.</summary>
    public interface IRemoteTextRecognizer {
        /// <summary>
        /// Plain result only; use the diagnostics variant when the cause of a rejection matters.
        /// </summary>
        string Recognize(byte[] image, int expectedLength, bool digitsOnly);
        OcrRecognitionReport RecognizeWithDiagnostics(byte[] image, int expectedLength, bool digitsOnly);
    }
}
