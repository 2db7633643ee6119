/*
 * Names four fixed optimization presets plus a Custom choice.
 */
namespace PDFCompressor.Models
{
    public enum OptimizationPreset
    {
        SmallestFile,
        Balanced,
        BestReadability,
        ScannedDoc,
        Custom
    }
}
