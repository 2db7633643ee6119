namespace PDFCompressor.Models
{
    public class PageItem
    {
        public string SourceFilePath { get; set; } = string.Empty;
        // 1-based page number inside the source PDF; an image source is its own page 1.
        public int SourcePageIndex { get; set; }
        public bool IsImageSource { get; set; }
        public int DisplayOrder { get; set; }
        public int RotationDegrees { get; set; }
        public bool IsDeleted { get; set; }
    }
}
