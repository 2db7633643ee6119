/*
 * Builds one compressed PDF from an ordered mix of image files and PDF pages.
 * ExtractPagesFromSources expands sources into numbered page entries. PrepareAndCompressDocument
 * then runs a fixed sequence: compile the active pages into a temporary PDF, recompress its
 * embedded images through a ladder of quality settings until the target size is met, optionally
 * encrypt the result, and validate it. Recompression decodes each image XObject with ImageSharp,
 * optionally shrinks it and converts it to grayscale, and writes it back as JPEG data. The class
 * holds no fields, so each call works only on its arguments and the files they name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PDFCompressor.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace PDFCompressor.Services
{
    public class PdfCompressionService
    {
        public string CleanFilename(string rawFilename)
        {
            // Blank input falls back to a default name. Otherwise the directory and extension are
            // dropped and .pdf is always appended. For example, "  Annual  Report.docx" trims to
            // "Annual  Report", spaces make it "Annual__Report", and the loop collapses that to
            // "Annual_Report.pdf".
            if (string.IsNullOrWhiteSpace(rawFilename))
                return "Prepared_Document.pdf";

            // Clean invalid characters and spaces
            string cleaned = Path.GetFileNameWithoutExtension(rawFilename).Trim();
            // The invalid-character set comes from the running platform, so the same input can be
            // cleaned differently on different systems.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                cleaned = cleaned.Replace(c, '_');
            }
            cleaned = cleaned.Replace(" ", "_");
            
            // Remove multiple underscores
            while (cleaned.Contains("__"))
            {
                cleaned = cleaned.Replace("__", "_");
            }

            // Reached when nothing is left after trimming, e.g. ".pdf" has an empty name without
            // its extension.
            if (string.IsNullOrWhiteSpace(cleaned))
                cleaned = "Prepared_Document";

            return cleaned + ".pdf";
        }

        public long EstimateOutputSize(long totalInputBytes, OptimizationPreset preset, long targetSizeBytes)
        {
            // The estimate uses a fixed ratio per preset and does not inspect the files. For
            // example, 10,000,000 input bytes under Balanced gives 5,500,000, and with a target of
            // 4,000,000 the result is capped at 4,000,000. A non-positive target means no cap.
            if (totalInputBytes <= 0) return 0;

            double estimatedRatio;
            switch (preset)
            {
                case OptimizationPreset.SmallestFile:
                    estimatedRatio = 0.35;
                    break;
                case OptimizationPreset.Balanced:
                    estimatedRatio = 0.55;
                    break;
                case OptimizationPreset.BestReadability:
                    estimatedRatio = 0.80;
                    break;
                case OptimizationPreset.ScannedDoc:
                    estimatedRatio = 0.30;
                    break;
                default:
                    estimatedRatio = 0.60;
                    break;
            }

            long estimate = (long)(totalInputBytes * estimatedRatio);
            if (targetSizeBytes > 0 && estimate > targetSizeBytes)
            {
                return Math.Min(targetSizeBytes, estimate);
            }
            return estimate;
        }

        public List<PageItem> ExtractPagesFromSources(IEnumerable<DocumentSourceItem> sources)
        {
            var pages = new List<PageItem>();
            int currentOrder = 1;

            // Sources are visited by OrderIndex and missing files are skipped. DisplayOrder runs
            // on from 1 across all sources, so an image followed by a three-page PDF gives order
            // 1, then 2 to 4.
            var sortedSources = sources.OrderBy(s => s.OrderIndex);

            foreach (var source in sortedSources)
            {
                if (!File.Exists(source.FilePath))
                    continue;

                if (source.SourceType == DocumentSourceType.Image)
                {
                    // An image source always becomes a single page with index 1.
                    pages.Add(new PageItem
                    {
                        SourceFilePath = source.FilePath,
                        SourcePageIndex = 1,
                        IsImageSource = true,
                        DisplayOrder = currentOrder++
                    });
                }
                else if (source.SourceType == DocumentSourceType.Pdf)
                {
                    // GetPageCount returns 0 for a PDF it cannot open, so such a file adds no
                    // pages instead of failing. SourcePageIndex is 1-based, and CompilePagesToPdf
                    // subtracts 1 from it.
                    int count = GetPageCount(source.FilePath);
                    for (int i = 1; i <= count; i++)
                    {
                        pages.Add(new PageItem
                        {
                            SourceFilePath = source.FilePath,
                            SourcePageIndex = i,
                            IsImageSource = false,
                            DisplayOrder = currentOrder++
                        });
                    }
                }
            }

            return pages;
        }

        /// <summary>
        /// Prepares a complete production-ready compressed document from a list of pages.
        /// </summary>
        public PdfPreparationResult PrepareAndCompressDocument(
            List<PageItem> pages,
            string outputPath,
            TargetCompressionOptions options,
            CancellationToken cancellationToken = default,
            IProgress<double>? progress = null)
        {
            // Deleted pages are dropped and the rest are sorted by DisplayOrder, which becomes
            // their order in the output.
            var activePages = pages.Where(p => !p.IsDeleted).OrderBy(p => p.DisplayOrder).ToList();
            // Throws rather than writing an empty PDF. The original-size sum that follows reads
            // the full page list, deleted pages included, and counts each existing source file
            // once.
            if (activePages.Count == 0)
                throw new InvalidOperationException("No active pages selected for document preparation.");

            // Calculate original bytes from unique source files
            long originalBytes = pages
                .Select(p => p.SourceFilePath)
                .Distinct()
                .Where(File.Exists)
                .Sum(f => new FileInfo(f).Length);

            // Create temporary unoptimized combined file
            var rawCompiledPdfPath = Path.Combine(Path.GetTempPath(), $"submitready_temp_{Guid.NewGuid():N}.pdf");

            // The finally block removes the temporary combined file whether the steps succeed,
            // throw or are cancelled. A failed delete is swallowed so it cannot replace the
            // exception already in flight.
            try
            {
                // 1. Assemble/Rotate pages into raw combined PDF
                CompilePagesToPdf(activePages, rawCompiledPdfPath, cancellationToken);
                
                // Compiling is reported as the first 25%. CompressToTargetSize then reports from
                // just above 30 up to 90.
                if (progress != null) progress.Report(25.0);

                // 2. Optimize & Compress to meet target size tolerances
                var result = CompressToTargetSize(rawCompiledPdfPath, outputPath, options, cancellationToken, progress);

                // CompressToTargetSize only sees the temporary combined input, so the source-file
                // byte total and the active page count are filled in here.
                result.OriginalBytes = originalBytes;
                result.TotalPages = activePages.Count;

                // 3. Apply Password/Encryption if requested
                if (!string.IsNullOrWhiteSpace(options.UserPassword) || !string.IsNullOrWhiteSpace(options.OwnerPassword))
                {
                    // Encryption rewrites the already compressed output in place. On failure it
                    // deletes that file and rethrows, so no unencrypted output is left.
                    ApplyPasswordProtection(outputPath, options.UserPassword, options.OwnerPassword);
                }

                // 4. Run final validation
                result.ValidationReport = ValidateFinalPdf(outputPath, options.TargetMaxSizeBytes, 0, Path.GetFileName(outputPath), options.UserPassword);

                // The validation report is built after encryption and opens the file with the user
                // password. It is given a page limit of 0 and the output's own file name as the
                // requested name.
                return result;
            }
            finally
            {
                if (File.Exists(rawCompiledPdfPath))
                {
                    try { File.Delete(rawCompiledPdfPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Tries a ladder of (JPEG quality, maximum pixel dimension, grayscale) settings, from
        /// mildest to strongest, each time on the same compiled input, and keeps the smallest
        /// output at finalOutputPath. It stops at the first attempt that fits the target, or after
        /// the first attempt when there is no target. Otherwise it runs every level.
        /// </summary>
        private PdfPreparationResult CompressToTargetSize(
            string inputPdfPath,
            string finalOutputPath,
            TargetCompressionOptions options,
            CancellationToken cancellationToken,
            IProgress<double>? progress)
        {
            long targetMax = options.TargetMaxSizeBytes;
            
            // Selection of parameters queue
            var qualityLevels = new List<(int Quality, int MaxDim, bool Grayscale)>();
            
            if (options.Preset == OptimizationPreset.Custom)
            {
                qualityLevels.Add((options.ManualQuality, options.ManualMaxDimension, options.ConvertScannedToGrayscale));
                // Custom ladder: the user's settings first, then quality 20 lower and size 400
                // pixels lower with grayscale, clamped at 15 and 800, then a fixed floor. For
                // example, quality 30 and 1000 px give (30, 1000), (15, 800, gray), (20, 800,
                // gray).
                qualityLevels.Add((Math.Max(15, options.ManualQuality - 20), Math.Max(800, options.ManualMaxDimension - 400), true));
                qualityLevels.Add((20, 800, true));
            }
            else if (options.Preset == OptimizationPreset.ScannedDoc || options.ConvertScannedToGrayscale)
            {
                // The all-grayscale ladder is used for the ScannedDoc preset, or whenever
                // grayscale conversion is requested outside Custom.
                qualityLevels.Add((50, 1500, true));
                qualityLevels.Add((35, 1000, true));
                qualityLevels.Add((20, 800, true));
                qualityLevels.Add((12, 600, true));
            }
            else
            {
                // Color ladder for the remaining presets. Only its last step switches to
                // grayscale.
                qualityLevels.Add((80, 2000, false));
                qualityLevels.Add((60, 1500, false));
                qualityLevels.Add((45, 1200, false));
                qualityLevels.Add((30, 1000, false));
                qualityLevels.Add((20, 800, true));
            }

            // Starts at the largest value so the first successful attempt always becomes the
            // winner.
            long winningBytes = long.MaxValue;
            int iterationsCount = 0;

            for (int i = 0; i < qualityLevels.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                iterationsCount++;

                var level = qualityLevels[i];
                // The first attempt writes straight to the final path, so a result exists even if
                // later attempts fail. Later attempts go to unique temp files and are copied over
                // the final path only when smaller.
                string attemptOutput = i == 0 ? finalOutputPath : Path.Combine(Path.GetTempPath(), $"attempt_{i}_{Guid.NewGuid():N}.pdf");

                try
                {
                    CompressPdfInternal(inputPdfPath, attemptOutput, level.Quality, level.MaxDim, level.Grayscale, cancellationToken);
                    
                    long attemptSize = new FileInfo(attemptOutput).Length;
                    if (attemptSize < winningBytes)
                    {
                        winningBytes = attemptSize;
                        if (attemptOutput != finalOutputPath)
                        {
                            File.Copy(attemptOutput, finalOutputPath, true);
                        }
                    }

                    if (progress != null)
                    {
                        // Spreads 30 to 90 across the ladder. With five levels, attempt one
                        // reports 42 and attempt five reports 90. A loop that stops early never
                        // reports the higher values.
                        progress.Report(30.0 + (((double)(i + 1) / qualityLevels.Count) * 60.0));
                    }

                    // If we satisfy target size constraints
                    if (targetMax > 0 && attemptSize <= targetMax)
                    {
                        // Every earlier attempt was above the target, so an attempt that fits is
                        // also smaller than all of them and has already been copied to the final
                        // path.
                        break;
                    }
                    else if (targetMax <= 0)
                    {
                        // No specific size constraint, keep the first result
                        break; 
                    }
                }
                finally
                {
                    // Only temp attempts are deleted, including when compression throws. The
                    // exception still propagates and ends the loop.
                    if (attemptOutput != finalOutputPath && File.Exists(attemptOutput))
                    {
                        try { File.Delete(attemptOutput); } catch { }
                    }
                }
            }

            // The size is measured again from disk, and TargetSizeAchieved is judged on that file.
            // With no target it is always true.
            long compressedBytes = File.Exists(finalOutputPath) ? new FileInfo(finalOutputPath).Length : 0;

            return new PdfPreparationResult
            {
                OutputPath = finalOutputPath,
                CompressedBytes = compressedBytes,
                TargetSizeAchieved = targetMax <= 0 || (compressedBytes <= targetMax),
                IterationsPerformed = iterationsCount
            };
        }

        /// <summary>
        /// Builds one unoptimized PDF from the pages in list order, reopening the source PDF for
        /// every page taken from it.
        /// </summary>
        private void CompilePagesToPdf(List<PageItem> pages, string outputPath, CancellationToken cancellationToken)
        {
            using (var outputDoc = new PdfDocument())
            {
                foreach (var page in pages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (page.IsImageSource)
                    {
                        AddImageToDocument(outputDoc, page.SourceFilePath, page.RotationDegrees);
                    }
                    else
                    {
                        using (var inputDoc = PdfReader.Open(page.SourceFilePath, PdfDocumentOpenMode.Import))
                        {
                            // Page indices outside the source's range are skipped without error,
                            // so the output can hold fewer pages than the list.
                            if (page.SourcePageIndex >= 1 && page.SourcePageIndex <= inputDoc.PageCount)
                            {
                                var importedPage = outputDoc.AddPage(inputDoc.Pages[page.SourcePageIndex - 1]);
                                // Apply rotation
                                if (page.RotationDegrees != 0)
                                {
                                    // Adds the requested rotation to any rotation the page already
                                    // has and wraps at 360, e.g. 270 plus 180 gives 90.
                                    importedPage.Rotate = (importedPage.Rotate + page.RotationDegrees) % 360;
                                }
                            }
                        }
                    }
                }

                // Ensure directory exists
                var dir = Path.GetDirectoryName(outputPath);
                // The output directory is created before saving, so a path into a new folder can
                // still be written.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                outputDoc.Save(outputPath);
            }
        }

        /// <summary>
        /// Places one image on a page of its own, sized to the image.
        /// </summary>
        private void AddImageToDocument(PdfDocument document, string imagePath, int rotationDegrees)
        {
            using (var image = Image.Load<Rgb24>(imagePath))
            {
                // Rotate if requested
                if (rotationDegrees != 0)
                {
                    // Only exactly 90, 180 and 270 rotate the image. Any other value, such as -90
                    // or 45, leaves it unrotated.
                    RotateMode mode = rotationDegrees switch
                    {
                        90 => RotateMode.Rotate90,
                        180 => RotateMode.Rotate180,
                        270 => RotateMode.Rotate270,
                        _ => RotateMode.None
                    };
                    if (mode != RotateMode.None)
                    {
                        image.Mutate(x => x.Rotate(mode));
                    }
                }

                using (var memStream = new MemoryStream())
                {
                    // The image is re-encoded as JPEG at quality 90 whatever its source format.
                    // The compression pass may later recompress it at a lower quality.
                    var encoder = new JpegEncoder { Quality = 90 };
                    image.Save(memStream, encoder);
                    memStream.Position = 0;

                    var xImage = XImage.FromStream(memStream);
                    
                    // Set page to image size (in points)
                    var page = document.AddPage();
                    // The page size comes from XImage's point dimensions, and the image is drawn
                    // over the whole page.
                    page.Width = XUnit.FromPoint(xImage.PointWidth);
                    page.Height = XUnit.FromPoint(xImage.PointHeight);

                    using (var gfx = XGraphics.FromPdfPage(page))
                    {
                        gfx.DrawImage(xImage, 0, 0, page.Width.Point, page.Height.Point);
                    }
                }
            }
        }

        /// <summary>
        /// Deep scans and recompresses images inside a PDF document.
        /// </summary>
        private void CompressPdfInternal(string inputPath, string outputPath, int quality, int maxDimension, bool convertToGrayscale, CancellationToken cancellationToken)
        {
            using (var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify))
            {
                foreach (var page in document.Pages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Only image XObjects listed directly in each page's resources are visited.
                    // Images nested inside form XObjects are not reached.
                    var resources = page.Elements.GetDictionary("/Resources");
                    var xObject = resources?.Elements.GetDictionary("/XObject");

                    if (xObject != null)
                    {
                        // The keys are copied into a list so the loop works on a fixed snapshot of
                        // them.
                        var xKeys = new List<string>(xObject.Elements.Keys);
                        foreach (var key in xKeys)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            var item = xObject.Elements.GetDictionary(key);
                            if (item != null)
                            {
                                var subtype = item.Elements.GetName("/Subtype");
                                if (subtype == "/Image")
                                {
                                    // The returned bool is ignored. An image that cannot be
                                    // recompressed stays as it was.
                                    TryRecompressImage(item, quality, maxDimension, convertToGrayscale);
                                }
                            }
                        }
                    }
                }

                // Ensure page contents streams flate compressed
                document.Options.CompressContentStreams = true;
                // Both options are set just before saving so the rewritten file uses compressed
                // content streams.
                document.Options.NoCompression = false;

                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                document.Save(outputPath);
            }
        }

        /// <summary>
        /// Replaces one image XObject's stream with JPEG data when the image can be decoded. It
        /// returns false and leaves the object untouched for the skipped filters, missing data,
        /// non-positive sizes, undecodable data or any exception.
        /// </summary>
        private bool TryRecompressImage(PdfDictionary xObject, int quality, int maxDimension, bool convertToGrayscale)
        {
            try
            {
                var filter = xObject.Elements.GetName("/Filter");
                // Skip CCITT, JPX and unfiltered images - leave unchanged
                if (filter == "/CCITTFaxDecode" || filter == "/JPXDecode" || filter == "")
                    return false;

                // DecodeRawImage loads DCTDecode data directly as JPEG bytes. For other filters
                // these bytes must be raw 8-bit pixel rows.
                byte[] rawBytes = xObject.Stream.UnfilteredValue;
                if (rawBytes == null || rawBytes.Length == 0)
                    return false;

                int width = xObject.Elements.GetInteger("/Width");
                int height = xObject.Elements.GetInteger("/Height");

                if (width <= 0 || height <= 0)
                    return false;

                // Decode into ImageSharp Image
                using (var image = DecodeRawImage(xObject, rawBytes, width, height, filter))
                {
                    if (image == null) return false;

                    bool modified = false;

                    // Resize if dimensions exceed limit
                    if (maxDimension > 0 && (image.Width > maxDimension || image.Height > maxDimension))
                    {
                        // ResizeMode.Max fits the image inside a maxDimension square and keeps the
                        // aspect ratio, so 3000x2000 with 1500 becomes 1500x1000.
                        image.Mutate(ctx => ctx.Resize(new ResizeOptions
                        {
                            Size = new Size(maxDimension, maxDimension),
                            Mode = ResizeMode.Max
                        }));
                        modified = true;
                    }

                    // Grayscale conversion
                    if (convertToGrayscale)
                    {
                        image.Mutate(ctx => ctx.Grayscale());
                        modified = true;
                    }

                    // Compress into JPEG
                    using (var memOut = new MemoryStream())
                    {
                        var encoder = new JpegEncoder { Quality = quality };
                        image.Save(memOut, encoder);
                        byte[] compressedBytes = memOut.ToArray();

                        // Only replace if smaller or modified
                        if (!modified && compressedBytes.Length >= xObject.Stream.Value.Length)
                        {
                            // Without a resize or grayscale change, the new JPEG is kept only if
                            // it is smaller than the stored stream. A changed image is always
                            // written back, even if it is larger.
                            return false;
                        }

                        xObject.Stream.Value = compressedBytes;
                        // The dictionary is rewritten to describe the new data: JPEG, 8 bits per
                        // component, RGB, and the possibly reduced size. DecodeParms belonged to
                        // the old filter, so it is removed.
                        xObject.Elements.SetName("/Filter", "/DCTDecode");
                        xObject.Elements.SetInteger("/Length", compressedBytes.Length);
                        xObject.Elements.SetName("/ColorSpace", "/DeviceRGB");
                        xObject.Elements.SetInteger("/BitsPerComponent", 8);
                        xObject.Elements.SetInteger("/Width", image.Width);
                        xObject.Elements.SetInteger("/Height", image.Height);
                        
                        xObject.Elements.Remove("/DecodeParms");

                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the image data into an Rgb24 image. It returns null for unsupported data or on any
        /// exception.
        /// </summary>
        private Image<Rgb24>? DecodeRawImage(PdfDictionary xObject, byte[] rawBytes, int width, int height, string? filter)
        {
            try
            {
                if (filter == "/DCTDecode")
                {
                    // Already JPEG-compressed, load directly via ImageSharp
                    return Image.Load<Rgb24>(rawBytes);
                }

                // FlateDecode, LZWDecode and other decodable filters
                int bitsPerComponent = xObject.Elements.GetInteger("/BitsPerComponent");
                string? colorSpace = xObject.Elements.GetName("/ColorSpace");

                if (bitsPerComponent != 8) return null; // Only support 8-bit for decoding raw pixel rows

                int channels;
                switch (colorSpace)
                {
                    case "/DeviceRGB": channels = 3; break;
                    case "/DeviceGray": channels = 1; break;
                    case "/DeviceCMYK": channels = 4; break;
                    // Color spaces not listed are read as three channels.
                    default: channels = 3; break;
                }

                int requiredBytes = width * height * channels;
                // Guards the reads below: a 100x50 RGB image needs at least 100 * 50 * 3 = 15,000
                // bytes. Any extra bytes are ignored.
                if (rawBytes.Length < requiredBytes) return null;

                var img = new Image<Rgb24>(width, height);
                img.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < height; y++)
                    {
                        var rowSpan = accessor.GetRowSpan(y);
                        for (int x = 0; x < width; x++)
                        {
                            // Pixels are read as tightly packed rows with no padding. At width 100
                            // in RGB, pixel (2, 1) starts at (1 * 100 + 2) * 3 = 306.
                            int index = (y * width + x) * channels;
                            Rgb24 pixel;

                            switch (channels)
                            {
                                case 1: // Grayscale
                                    byte gray = rawBytes[index];
                                    pixel = new Rgb24(gray, gray, gray);
                                    break;
                                case 4: // CMYK -> RGB
                                    pixel = CmykToRgb(rawBytes[index], rawBytes[index + 1], rawBytes[index + 2], rawBytes[index + 3]);
                                    break;
                                default: // RGB
                                    pixel = new Rgb24(rawBytes[index], rawBytes[index + 1], rawBytes[index + 2]);
                                    break;
                            }

                            rowSpan[x] = pixel;
                        }
                    }
                });

                return img;
            }
            catch
            {
                return null;
            }
        }

        private static Rgb24 CmykToRgb(byte c, byte m, byte y, byte k)
        {
            // Subtractive conversion in integer math: c=0, m=255, y=0, k=128 gives r = 255 * 127 /
            // 255 = 127, g = 0, b = 127. The product is at most 65,025, so int does not overflow.
            byte r = (byte)((255 - c) * (255 - k) / 255);
            byte g = (byte)((255 - m) * (255 - k) / 255);
            byte b = (byte)((255 - y) * (255 - k) / 255);
            return new Rgb24(r, g, b);
        }

        /// <summary>
        /// Assigns PDF encryption passwords.
        /// </summary>
        private void ApplyPasswordProtection(string pdfPath, string? userPassword, string? ownerPassword)
        {
            try
            {
                using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify))
                {
                    // A blank owner password takes the user password's value.
                    doc.SecuritySettings.UserPassword = userPassword;
                    doc.SecuritySettings.OwnerPassword = string.IsNullOrWhiteSpace(ownerPassword) 
                        ? userPassword 
                        : ownerPassword;
                    // Saves over the same file it opened, now with the passwords applied.
                    doc.Save(pdfPath);
                }
            }
            catch
            {
                // If PdfSharp encryption fails, remove the unencrypted output and fail the pipeline
                try { File.Delete(pdfPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Any failure to open the file gives 0 instead of an exception.
        /// </summary>
        public int GetPageCount(string pdfPath)
        {
            try
            {
                using (var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
                {
                    return document.PageCount;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Checks the output's name, existence and extension, and whether it opens with the given
        /// password, and records each result in a report.
        /// </summary>
        public ValidationReport ValidateFinalPdf(string outputPath, long targetSizeBytes, int maxPages, string requestedFilename, string password = "")
        {
            var report = new ValidationReport
            {
                OutputFilePath = outputPath,
                TargetMaxSizeBytes = targetSizeBytes,
                MaxAllowedPages = maxPages,
                RequestedFilename = requestedFilename,
                CleanedFilename = CleanFilename(requestedFilename)
            };

            // The name counts as valid only if cleaning leaves it unchanged, ignoring case.
            // Report.pdf passes, while My Report.pdf cleans to My_Report.pdf and fails.
            report.IsFilenameValid = requestedFilename.Equals(report.CleanedFilename, StringComparison.OrdinalIgnoreCase);

            // A missing file returns early, with size and page count left at their defaults.
            if (!File.Exists(outputPath))
            {
                report.IsPdfFormatValid = false;
                report.CanFileOpen = false;
                return report;
            }

            var fileInfo = new FileInfo(outputPath);
            report.ActualFileSizeBytes = fileInfo.Length;
            report.IsPdfFormatValid = fileInfo.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase);

            try
            {
                // Any open failure, such as a wrong password or a damaged file, is recorded as
                // CanFileOpen false with zero pages.
                using (var document = PdfReader.Open(outputPath, password, PdfDocumentOpenMode.Import))
                {
                    report.CanFileOpen = true;
                    report.ActualPageCount = document.PageCount;
                }
            }
            catch
            {
                report.CanFileOpen = false;
                report.ActualPageCount = 0;
            }

            return report;
        }
    }
}
