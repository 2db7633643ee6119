/*
 * Lists the states a single file's compression can be in.
 */
namespace PDFCompressor.Models
{
    public enum FileCompressionStatus
    {
        Pending,
        Compressing,
        Completed,
        Skipped,
        Failed
    }
}
