/*
 * Describes one input file: its path, whether it is a PDF or an image, and a sort key.
 */
namespace PDFCompressor.Models
{
    public enum DocumentSourceType
    {
        Pdf,
        Image
    }

    public class DocumentSourceItem
    {
        public string FilePath { get; set; } = string.Empty;
        public DocumentSourceType SourceType { get; set; }
        public int OrderIndex { get; set; }
    }
}
