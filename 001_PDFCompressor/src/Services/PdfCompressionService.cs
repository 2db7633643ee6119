/*
 * Shrinks a PDF by re-encoding its embedded raster images as JPEG, downscaling them when a size
 * limit applies, and saving with compressed content streams. Compress opens the file for
 * modification, walks each page's XObject resources and hands each image dictionary to
 * TryRecompressImage. That method decodes the image through DecodeRawImage, resizes and encodes
 * it, and swaps the stream in place only when this pays off. Unsupported or failing images are
 * counted as skipped rather than ending the run. Cancellation is checked between pages and between
 * images, and progress is reported per page as a percentage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace PDFCompressor.Services;

public class CompressionOptions
{
    public int Quality { get; set; } = 60; // 1–100, JPEG quality
    public ImageDownsamplePreset DownsamplePreset { get; set; }
    public int CustomMaxDimension { get; set; } = 0; // if > 0, overrides preset
}

public class PdfCompressionResult
{
    /// <summary>
    /// Byte sizes of the input file and of the written output file.
    /// </summary>
    public long OriginalBytes { get; set; }
    public long CompressedBytes { get; set; }
    public int ImagesProcessed { get; set; }
    public int ImagesSkipped { get; set; }
    public int PageCount { get; set; }
}

public class PdfCompressionService
{
    /// <summary>
    /// Runs compression synchronously on a background Task thread.
    /// </summary>
    public PdfCompressionResult Compress(
        string inputPath,
        string outputPath,
        CompressionOptions options,
        CancellationToken cancellationToken = default,
        IProgress<double>? progress = null)
    {
        if (!File.Exists(inputPath))
        {
            throw new FileNotFoundException("Input PDF file not found.", inputPath);
        }

        // Out-of-range qualities such as 0 or 150 become 1 and 100.
        int quality = Math.Clamp(options.Quality, 1, 100);
        // The preset's integer value serves as the pixel limit; a result of zero or below disables
        // resizing in TryRecompressImage.
        int maxDimension = options.CustomMaxDimension > 0
            ? options.CustomMaxDimension
            : (int)options.DownsamplePreset;

        var result = new PdfCompressionResult
        {
            OriginalBytes = new FileInfo(inputPath).Length
        };

        cancellationToken.ThrowIfCancellationRequested();

        // Modify mode edits objects in memory; the input file stays as it is, and the result goes
        // only to outputPath.
        using var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify);
        result.PageCount = document.PageCount;

        int totalPages = document.Pages.Count;
        int currentPage = 0;

        // 1. Recompress embedded images on each page
        foreach (var page in document.Pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            currentPage++;
            if (progress != null)
            {
                // Reported before the page is processed, so with 4 pages the values are 25, 50, 75
                // and 100, and 100 arrives before the last page is done.
                progress.Report(((double)currentPage / Math.Max(1, totalPages)) * 100.0);
            }

            var resources = page.Elements.GetDictionary("/Resources");
            var xObjects = resources?.Elements.GetDictionary("/XObject");

            if (xObjects != null)
            {
                var keys = new List<string>(xObjects.Elements.Keys);
                foreach (var key in keys)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var xObject = xObjects.Elements.GetDictionary(key);
                    // Entries that are not dictionaries are skipped without being counted.
                    if (xObject == null) continue;

                    var subtype = xObject.Elements.GetName("/Subtype");
                    // Only image XObjects are handled; form XObjects are neither counted nor
                    // searched for the images they contain.
                    if (subtype != "/Image") continue;

                    bool processed = TryRecompressImage(xObject, quality, maxDimension);
                    if (processed)
                    {
                        result.ImagesProcessed++;
                    }
                    else
                    {
                        result.ImagesSkipped++;
                    }
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // 2. Compress document structures and fonts
        document.Options.CompressContentStreams = true;
        document.Options.NoCompression = false;

        // Ensure output directory exists
        string? directory = Path.GetDirectoryName(outputPath);
        // A bare file name has no directory part and is saved relative to the current directory.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        document.Save(outputPath);

        // The size is read from the written file, so it reflects the real output.
        result.CompressedBytes = new FileInfo(outputPath).Length;
        return result;
    }

    /// <summary>
    /// Import mode only reads; any failure returns 0, so 0 means either an unreadable file or a
    /// document without pages.
    /// </summary>
    public int GetPageCount(string pdfPath)
    {
        try
        {
            using var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            return doc.PageCount;
        }
        catch
        {
            return 0;
        }
    }

    private bool TryRecompressImage(PdfDictionary xObject, int quality, int maxDimension)
    {
        try
        {
            // GetName returns an empty string when /Filter is absent, so unfiltered images are
            // skipped by the check below.
            string filter = xObject.Elements.GetName("/Filter");

            // Skip CCITT, JPX, or unfiltered images
            if (filter == "/CCITTFaxDecode" || filter == "/JPXDecode" || filter == "")
            {
                return false;
            }

            // Skip images without stream data
            byte[] rawBytes = xObject.Stream.UnfilteredValue;
            if (rawBytes == null || rawBytes.Length == 0)
            {
                return false;
            }

            int width = xObject.Elements.GetInteger("/Width");
            int height = xObject.Elements.GetInteger("/Height");

            if (width <= 0 || height <= 0)
            {
                return false;
            }

            // Null means a layout DecodeRawImage does not handle.
            using var image = DecodeRawImage(xObject, rawBytes, width, height, filter);
            if (image == null)
            {
                return false;
            }

            // Resize if needed
            bool wasResized = false;
            // ResizeMode.Max fits the image inside a square box and keeps the aspect ratio:
            // 4000x3000 with a limit of 2000 becomes 2000x1500.
            if (maxDimension > 0)
            {
                if (image.Width > maxDimension || image.Height > maxDimension)
                {
                    image.Mutate(ctx =>
                    {
                        ctx.Resize(new SixLabors.ImageSharp.Processing.ResizeOptions
                        {
                            Size = new SixLabors.ImageSharp.Size(maxDimension, maxDimension),
                            Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max
                        });
                    });
                    wasResized = true;
                }
            }

            // Re-encode as JPEG with specified quality
            using var outStream = new MemoryStream();
            var encoder = new JpegEncoder { Quality = quality };
            image.Save(outStream, encoder);

            byte[] newBytes = outStream.ToArray();

            // Only replace if the new encoding is smaller than the original
            // or if we had to resize it (downsampling overrides size rule as it reduces memory footprint)
            if (!wasResized && newBytes.Length >= xObject.Stream.Value.Length)
            {
                return false;
            }

            // Update PDF dictionary values
            xObject.Stream.Value = newBytes;
            xObject.Elements.SetName("/Filter", "/DCTDecode");
            xObject.Elements.SetInteger("/Length", newBytes.Length);
            xObject.Elements.SetName("/ColorSpace", "/DeviceRGB");
            xObject.Elements.SetInteger("/BitsPerComponent", 8);
            xObject.Elements.SetInteger("/Width", image.Width);
            xObject.Elements.SetInteger("/Height", image.Height);
            xObject.Elements.Remove("/DecodeParms");

            return true;
        }
        catch
        {
            return false;
        }
    }

    private Image<Rgb24>? DecodeRawImage(PdfDictionary xObject, byte[] rawBytes, int width, int height, string filter)
    {
        if (filter == "/DCTDecode")
        {
            try
            {
                // JPEG data is decoded by ImageSharp and converted to Rgb24 whatever its own
                // layout.
                return Image.Load<Rgb24>(rawBytes);
            }
            catch
            {
                return null;
            }
        }

        // Raw uncompressed pixels (Flate, RLE, or plain)
        int bpc = xObject.Elements.GetInteger("/BitsPerComponent");
        string colorSpace = xObject.Elements.GetName("/ColorSpace");

        // Only 8 bits per component are decoded; other depths are skipped.
        if (bpc != 8)
        {
            return null; // Currently supporting only 8-bit bitmaps to preserve color accuracy
        }

        // Any other color space, such as an indexed one, is read as three bytes per pixel.
        int channels = colorSpace switch
        {
            "/DeviceRGB" => 3,
            "/DeviceGray" => 1,
            "/DeviceCMYK" => 4,
            _ => 3
        };

        // A 100x50 gray image needs 5000 bytes; shorter buffers are rejected, while longer ones
        // are accepted and their extra bytes ignored.
        int expectedSize = width * height * channels;
        if (rawBytes.Length < expectedSize)
        {
            return null;
        }

        var img = new Image<Rgb24>(width, height);
        img.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < height; y++)
            {
                var rowSpan = accessor.GetRowSpan(y);
                for (int x = 0; x < width; x++)
                {
                    // Pixels are packed row by row with no row padding; in a 100-pixel-wide RGB
                    // image, pixel (2, 1) starts at (1*100+2)*3 = 306.
                    int offset = (y * width + x) * channels;
                    switch (channels)
                    {
                        case 1:
                        {
                            byte v = rawBytes[offset];
                            rowSpan[x] = new Rgb24(v, v, v);
                            break;
                        }
                        case 4:
                        {
                            rowSpan[x] = CmykToRgb(rawBytes[offset], rawBytes[offset + 1], rawBytes[offset + 2], rawBytes[offset + 3]);
                            break;
                        }
                        default:
                        {
                            rowSpan[x] = new Rgb24(rawBytes[offset], rawBytes[offset + 1], rawBytes[offset + 2]);
                            break;
                        }
                    }
                }
            }
        });

        return img;
    }

    private static Rgb24 CmykToRgb(byte c, byte m, byte y, byte k)
    {
        // Plain arithmetic conversion with no color profile: c = 0 with k = 128 gives r =
        // 255*127/255 = 127. The largest product, 255*255, fits easily in an int.
        byte r = (byte)((255 - c) * (255 - k) / 255);
        byte g = (byte)((255 - m) * (255 - k) / 255);
        byte b = (byte)((255 - y) * (255 - k) / 255);
        return new Rgb24(r, g, b);
    }
}
