namespace PDFCompressor.Services;

/// <summary>
/// The largest image side in pixels that PdfCompressionService keeps: the long side of an A4
/// page (11.69 in) at that resolution, or 0 for no downscale.
/// </summary>
public enum ImageDownsamplePreset
{
    None = 0,
    Max150Dpi = 1754,
    Max96Dpi = 1123
}
