/*
 * Holds the checks made on a finished PDF: target and actual size, page limit and count, requested
 * and cleaned file name, whether it is a PDF and whether it opens.
 */
namespace PDFCompressor.Models
{
    public class ValidationReport
    {
        public string OutputFilePath { get; set; } = string.Empty;
        public long TargetMaxSizeBytes { get; set; }
        public long ActualFileSizeBytes { get; set; }
        // 0 means no page limit.
        public int MaxAllowedPages { get; set; }
        public int ActualPageCount { get; set; }
        public string RequestedFilename { get; set; } = string.Empty;
        public string CleanedFilename { get; set; } = string.Empty;
        public bool IsFilenameValid { get; set; }
        public bool IsPdfFormatValid { get; set; }
        public bool CanFileOpen { get; set; }
    }
}
