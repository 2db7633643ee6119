/*
 * Plain settings and result types for target-size PDF preparation: one carries the size goal,
 * preset, grayscale and password choices in, the other carries sizes, page count, iterations and a
 * validation report out.
 */
using PDFCompressor.Models;

namespace PDFCompressor.Services
{
    public class TargetCompressionOptions
    {
        /// <summary>
        /// 2 MB is 2,097,152 bytes, or 2048 KB, which lies inside one of the two windows
        /// FreeTierTracker.IsTargetSizeAllowed accepts for free users.
        /// </summary>
        public long TargetMaxSizeBytes { get; set; } = 2 * 1024 * 1024; // default 2 MB
        public OptimizationPreset Preset { get; set; } = OptimizationPreset.Balanced;
        public bool ConvertScannedToGrayscale { get; set; } = false;
        public string UserPassword { get; set; } = string.Empty;
        public string OwnerPassword { get; set; } = string.Empty;

        // Used when preset is Custom
        public int ManualQuality { get; set; } = 60;
        public int ManualMaxDimension { get; set; } = 1500;
    }

    public class PdfPreparationResult
    {
        public string OutputPath { get; set; } = string.Empty;
        public long OriginalBytes { get; set; }
        public long CompressedBytes { get; set; }
        public int TotalPages { get; set; }
        public bool TargetSizeAchieved { get; set; }
        public int IterationsPerformed { get; set; }
        public ValidationReport ValidationReport { get; set; } = new ValidationReport();
    }
}
