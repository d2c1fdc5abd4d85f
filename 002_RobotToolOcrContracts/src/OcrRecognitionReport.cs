/*
 * Holds the outcome of one recognition call as a serializable object. Each Record call moves Stage
 * to its latest value and appends a "[stage] details" line, so Diagnostics keeps every step in
 * order.
 */
using System;
using System.Collections.Generic;

namespace RobotTool.Ocr.Contracts {
    [Serializable]
    public sealed class OcrRecognitionReport {
        public string Stage { get; set; } = "WORKER_START";
        public string Code { get; set; }
        public string RejectionReason { get; set; }
        public string ErrorDescription { get; set; }
        public List<string> Diagnostics { get; } = new List<string>();
        public void Record(string stage, string details) { Stage = stage; Diagnostics.Add("[" + stage + "] " + details); }
    }
}
