/*
 * Turns an exception and up to three inner exceptions into one semicolon-separated line: type
 * name, HResult as eight hex digits, the file name from a failed assembly load, and a shortened
 * stack trace. Describe wraps the work so that a failure while formatting still yields a short
 * fallback line.
 */
using System;
using System.IO;
using System.Text;

namespace RobotTool.Ocr.Contracts {
    /// <summary>Pure text facts only. Higher layers must not turn this into a recognition-success flag.</summary>
    public static class OcrExceptionDiagnostics {
        public static string Describe(Exception error) {
            if (error == null) return string.Empty;
            try {
                return DescribeCore(error);
            } catch {
                // Diagnostics must never replace the original failure or make a rejection look successful.
                return error.GetType().FullName + "; HResult=" + error.HResult.ToString("X8") + "; diagnosticDetailsUnavailable=True";
            }
        }

        private static string DescribeCore(Exception error) {
            var sb = new StringBuilder();
            // The depth limit stops after four exceptions, so any further nested ones are left
            // out.
            for (int depth = 0; error != null && depth < 4; depth++, error = error.InnerException) {
                if (depth > 0) sb.Append("; inner=");
                sb.Append(error.GetType().FullName).Append("; HResult=").Append(error.HResult.ToString("X8"));
                string fusion = (error as FileNotFoundException)?.FileName
                    ?? (error as FileLoadException)?.FileName
                    ?? (error as BadImageFormatException)?.FileName;
                if (!string.IsNullOrEmpty(fusion)) {
                    // Keeps the text before the first comma, then its last path segment: "Foo,
                    // Culture=neutral" gives "Foo", and "C:\libs\Foo.dll" gives "Foo.dll".
                    fusion = Path.GetFileName(fusion.Split(',')[0]);
                    sb.Append("; dependency=").Append(OneLine(fusion, 160));
                }
                if (!string.IsNullOrEmpty(error.StackTrace)) sb.Append("; stack=").Append(OneLine(error.StackTrace, 1200));
            }
            return sb.ToString();
        }

        private static string OneLine(string value, int limit) {
            // Tabs and line breaks become spaces so the text stays on one line.
            value = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            return value.Length <= limit ? value : value.Substring(0, limit) + "...";
        }
    }
}
