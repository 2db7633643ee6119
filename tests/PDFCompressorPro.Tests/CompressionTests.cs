/*
 * Runs PdfCompressionService.Compress on PDFs built by TempFolder and inspects the image XObjects
 * saved in the output. The checks cover re-encoding to JPEG, downscaling to the preset's longest
 * side, and keeping an image whose JPEG would be larger. They also cover the handling of a missing
 * input and of an already cancelled token.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PDFCompressor.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace PDFCompressor.Tests
{
    public class CompressionTests
    {
        /// <summary>
        /// Lists each image XObject of each page as (filter, width, height) by resolving the
        /// references in the page's /Resources /XObject dictionary; it relies on every page having
        /// both dictionaries and on indirect references, as on the pages TempFolder draws.
        /// </summary>
        private static (string Filter, int Width, int Height)[] Images(string pdfPath)
        {
            using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            return document.Pages.Cast<PdfPage>()
                .SelectMany(p => p.Elements.GetDictionary("/Resources")!.Elements.GetDictionary("/XObject")!.Elements.Values
                    .Select(v => (PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)v!).Value))
                .Select(x => (x.Elements.GetName("/Filter"), x.Elements.GetInteger("/Width"), x.Elements.GetInteger("/Height")))
                .ToArray();
        }

        [Fact]
        public void BalancedPresetRecompressesAndDownsamplesEveryImage()
        {
            using var temp = new TempFolder();
            // One PNG-stored 2400×1800 page (Flate) and one JPEG 1800×2400 page (DCT), so both
            // kinds of stored image go through recompression.
            string input = temp.MakeImagePdf("scan.pdf", (2400, 1800, false), (1800, 2400, true));
            string output = temp.File("scan_compressed.pdf");
            // The Balanced button's settings in MainWindow.
            var options = new CompressionOptions { Quality = 60, DownsamplePreset = ImageDownsamplePreset.Max150Dpi };

            var result = new PdfCompressionService().Compress(input, output, options);

            Assert.Equal(2, result.PageCount);
            Assert.Equal(2, result.ImagesProcessed);
            Assert.Equal(0, result.ImagesSkipped);
            Assert.Equal(new FileInfo(input).Length, result.OriginalBytes);
            Assert.Equal(new FileInfo(output).Length, result.CompressedBytes);
            // Quality 60 plus downscaling must bring the noise-filled file below half its original
            // size.
            Assert.True(result.CompressedBytes < result.OriginalBytes / 2);
            var images = Images(output);
            Assert.Equal(2, images.Length);
            Assert.All(images, i => Assert.Equal("/DCTDecode", i.Filter));
            Assert.All(images, i => Assert.True(Math.Max(i.Width, i.Height) <= (int)ImageDownsamplePreset.Max150Dpi));
            // The 2400×1800 image is scaled so its long side is 1754: 1800 × 1754 / 2400 = 1315.5,
            // expected as a height of 1316.
            Assert.Contains(images, i => i.Width == (int)ImageDownsamplePreset.Max150Dpi && i.Height == 1316);
        }

        [Fact]
        public void NoDownscalePresetKeepsImageDimensions()
        {
            using var temp = new TempFolder();
            string input = temp.MakeImagePdf("photo.pdf", (2000, 1500, false));
            string output = temp.File("photo_compressed.pdf");

            var result = new PdfCompressionService().Compress(input, output, new CompressionOptions { Quality = 80, DownsamplePreset = ImageDownsamplePreset.None });

            Assert.Equal(1, result.ImagesProcessed);
            Assert.Equal(("/DCTDecode", 2000, 1500), Images(output).Single());
        }

        [Fact]
        public void FlatFlateImageIsKeptWhenJpegIsLargerThanItsStoredStream()
        {
            using var temp = new TempFolder();
            // A single flat colour compresses very well under Flate, so a quality-80 JPEG comes
            // out larger and the image is expected to stay as it was.
            string input = temp.MakeImagePdf("flat.pdf", (w, h) => new Image<Rgb24>(w, h, new Rgb24(200, 220, 240)), (1600, 1200, false));
            string output = temp.File("flat_compressed.pdf");
            // The High Quality button's settings in MainWindow.
            var options = new CompressionOptions { Quality = 80, DownsamplePreset = ImageDownsamplePreset.None };

            var result = new PdfCompressionService().Compress(input, output, options);

            Assert.Equal(0, result.ImagesProcessed);
            Assert.Equal(1, result.ImagesSkipped);
            Assert.Equal(("/FlateDecode", 1600, 1200), Images(output).Single());
        }

        [Fact]
        public void MissingInputThrowsFileNotFound()
        {
            using var temp = new TempFolder();
            // A path inside the fresh, empty temp folder gives the missing input.
            Assert.Throws<FileNotFoundException>(() =>
                new PdfCompressionService().Compress(temp.File("missing.pdf"), temp.File("out.pdf"), new CompressionOptions()));
        }

        [Fact]
        public void CancelledRunThrowsAndWritesNoOutput()
        {
            using var temp = new TempFolder();
            string input = temp.MakeImagePdf("a.pdf", (400, 300, true));
            using var cts = new CancellationTokenSource();
            cts.Cancel();

            // The token is cancelled before the call, so Compress must throw and leave no output
            // file behind.
            Assert.ThrowsAny<OperationCanceledException>(() =>
                new PdfCompressionService().Compress(input, temp.File("a_compressed.pdf"), new CompressionOptions(), cts.Token));
            Assert.False(File.Exists(temp.File("a_compressed.pdf")));
        }
    }
}
