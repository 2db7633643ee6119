/*
 * Tests the document-preparation path of PdfCompressionService. ExtractPagesFromSources turns
 * ordered PDF and image sources into PageItems. PrepareAndCompressDocument builds one PDF from the
 * pages that are not deleted, in DisplayOrder, with rotation, an optional password and compression
 * toward a size target. ValidateFinalPdf reports on the result. CleanFilename and
 * EstimateOutputSize are also covered, and outputs are checked by reopening them with PdfSharp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf.IO;
using PDFCompressor.Models;
using PDFCompressor.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using Xunit;

namespace PDFCompressor.Tests
{
    public class DocumentPreparationTests
    {
        private readonly PdfCompressionService _service = new();

        /// <summary>
        /// Writes a noise JPEG straight to disk to serve as an image source.
        /// </summary>
        private static string MakeJpeg(TempFolder temp, string name, int width, int height)
        {
            string path = temp.File(name);
            using var image = TempFolder.NoiseImage(width, height);
            image.Save(path, new JpegEncoder { Quality = 90 });
            return path;
        }

        [Fact]
        public void MergesPdfAndImageWithPagesRotatedDeletedAndSwapped()
        {
            using var temp = new TempFolder();
            string pdf = temp.MakeImagePdf("letter.pdf", (300, 200, true), (300, 200, false));
            string photo = MakeJpeg(temp, "passport.jpg", 600, 400);
            // As the window builds them: files in list order, then its page manager's changes.
            var pages = _service.ExtractPagesFromSources(new[]
            {
                new DocumentSourceItem { FilePath = pdf, SourceType = DocumentSourceType.Pdf, OrderIndex = 0 },
                new DocumentSourceItem { FilePath = photo, SourceType = DocumentSourceType.Image, OrderIndex = 1 }
            });
            // Index 0 is the letter's first page, 1 its second, 2 the photo: rotating 0, deleting
            // 1 and swapping the display orders of 0 and 2 should put the photo first, then the
            // rotated page.
            pages[0].RotationDegrees = 90;
            pages[1].IsDeleted = true;
            (pages[0].DisplayOrder, pages[2].DisplayOrder) = (pages[2].DisplayOrder, pages[0].DisplayOrder);
            string output = temp.File("Application.pdf");

            var result = _service.PrepareAndCompressDocument(pages, output, new TargetCompressionOptions());

            Assert.Equal(output, result.OutputPath);
            Assert.Equal(2, result.TotalPages);
            // OriginalBytes is expected to be the sum of both source files' sizes.
            Assert.Equal(new FileInfo(pdf).Length + new FileInfo(photo).Length, result.OriginalBytes);
            Assert.Equal(new FileInfo(output).Length, result.CompressedBytes);
            Assert.True(result.TargetSizeAchieved);
            Assert.Equal(1, result.IterationsPerformed);
            using (var document = PdfReader.Open(output, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, document.PageCount);
                // The photo comes first at its own size, then the PDF's first A4 page turned by 90.
                Assert.NotEqual(595, (int)document.Pages[0].Width.Point);
                Assert.Equal(0, document.Pages[0].Rotate);
                Assert.Equal(90, document.Pages[1].Rotate);
            }
            var report = result.ValidationReport;
            Assert.True(report.CanFileOpen);
            Assert.True(report.IsPdfFormatValid);
            Assert.Equal(2, report.ActualPageCount);
            Assert.Equal(result.CompressedBytes, report.ActualFileSizeBytes);
        }

        [Fact]
        public void UnreachableTargetRunsEveryLevelAndKeepsTheSmallest()
        {
            using var temp = new TempFolder();
            string pdf = temp.MakeImagePdf("scan.pdf", (1600, 1200, false));
            var pages = _service.ExtractPagesFromSources(new[] { new DocumentSourceItem { FilePath = pdf, SourceType = DocumentSourceType.Pdf } });
            string output = temp.File("out.pdf");

            // A 1024-byte target cannot be met by a 1600×1200 noise image, so all five levels run
            // and the result must still be smaller than the source.
            var result = _service.PrepareAndCompressDocument(pages, output, new TargetCompressionOptions { TargetMaxSizeBytes = 1024 });

            Assert.Equal(5, result.IterationsPerformed);
            Assert.False(result.TargetSizeAchieved);
            Assert.True(result.CompressedBytes < result.OriginalBytes);
        }

        [Fact]
        public void PasswordIsThenNeededToOpenTheOutput()
        {
            using var temp = new TempFolder();
            string photo = MakeJpeg(temp, "id.jpg", 300, 200);
            var pages = _service.ExtractPagesFromSources(new[] { new DocumentSourceItem { FilePath = photo, SourceType = DocumentSourceType.Image } });
            string output = temp.File("Protected.pdf");

            // The report still finds the file openable with one page, although opening without the
            // password fails below.
            var result = _service.PrepareAndCompressDocument(pages, output, new TargetCompressionOptions { UserPassword = "s3cret" });
            Assert.True(result.ValidationReport.CanFileOpen);
            Assert.Equal(1, result.ValidationReport.ActualPageCount);

            Assert.ThrowsAny<Exception>(() => PdfReader.Open(output, PdfDocumentOpenMode.Import).Dispose());
            using var document = PdfReader.Open(output, "s3cret", PdfDocumentOpenMode.Import);
            Assert.Equal(1, document.PageCount);
        }

        [Fact]
        public void NoActivePagesThrows()
        {
            // Every page is deleted, leaving nothing to build; InvalidOperationException is
            // expected even though a.pdf does not exist.
            var pages = new List<PageItem> { new PageItem { SourceFilePath = "a.pdf", SourcePageIndex = 1, IsDeleted = true } };

            Assert.Throws<InvalidOperationException>(() => _service.PrepareAndCompressDocument(pages, "out.pdf", new TargetCompressionOptions()));
        }

        [Fact]
        public void ExtractPagesFollowsOrderIndexAndSkipsMissingFiles()
        {
            using var temp = new TempFolder();
            string pdf = temp.MakeImagePdf("two.pdf", (100, 100, true), (100, 100, true));
            string photo = MakeJpeg(temp, "photo.jpg", 100, 100);

            var pages = _service.ExtractPagesFromSources(new[]
            {
                new DocumentSourceItem { FilePath = pdf, SourceType = DocumentSourceType.Pdf, OrderIndex = 2 },
                new DocumentSourceItem { FilePath = temp.File("gone.pdf"), SourceType = DocumentSourceType.Pdf, OrderIndex = 0 },
                new DocumentSourceItem { FilePath = photo, SourceType = DocumentSourceType.Image, OrderIndex = 1 }
            });

            // Sorted by OrderIndex, the missing gone.pdf is dropped, the photo becomes page 1 with
            // DisplayOrder 1, and the PDF's two pages follow as 2 and 3, so DisplayOrder is
            // 1-based and runs across sources.
            Assert.Equal(new[] { (photo, 1, true, 1), (pdf, 1, false, 2), (pdf, 2, false, 3) },
                pages.Select(p => (p.SourceFilePath, p.SourcePageIndex, p.IsImageSource, p.DisplayOrder)));
        }

        /// <summary>
        /// Runs of spaces and underscores become one underscore, leading spaces go, the extension
        /// becomes .pdf, and a blank name gives the default.
        /// </summary>
        [Theory]
        [InlineData("Application_2026_John_Doe.pdf", "Application_2026_John_Doe.pdf")]
        [InlineData("  John  Doe__CV.docx", "John_Doe_CV.pdf")]
        [InlineData("   ", "Prepared_Document.pdf")]
        public void CleanFilenameGivesAPortalSafeName(string raw, string expected)
        {
            Assert.Equal(expected, _service.CleanFilename(raw));
        }

        [Fact]
        public void EstimateOutputSizeUsesThePresetRatioCappedAtTheTarget()
        {
            const long tenMb = 10 * 1024 * 1024;
            // The estimate is the preset's ratio of the original (0.35 SmallestFile, 0.55
            // Balanced), capped at a nonzero target: 5.5 MB stays under 6 MB, but a 4 MB target
            // caps it at 4 MB.
            Assert.Equal((long)(tenMb * 0.35), _service.EstimateOutputSize(tenMb, OptimizationPreset.SmallestFile, 0));
            Assert.Equal((long)(tenMb * 0.55), _service.EstimateOutputSize(tenMb, OptimizationPreset.Balanced, 6 * 1024 * 1024));
            Assert.Equal(4 * 1024 * 1024, _service.EstimateOutputSize(tenMb, OptimizationPreset.Balanced, 4 * 1024 * 1024));
            Assert.Equal(0, _service.EstimateOutputSize(0, OptimizationPreset.Balanced, tenMb));
        }

        [Fact]
        public void ValidateFinalPdfReportsFilenameMissingFileAndNonPdf()
        {
            using var temp = new TempFolder();
            // A missing file fails the format and open checks, and the name with a space fails and
            // is cleaned to My_CV.pdf.
            var missing = _service.ValidateFinalPdf(temp.File("none.pdf"), 1024, 5, "My CV.pdf");
            Assert.False(missing.IsFilenameValid);
            Assert.Equal("My_CV.pdf", missing.CleanedFilename);
            Assert.False(missing.IsPdfFormatValid);
            Assert.False(missing.CanFileOpen);
            Assert.Equal(5, missing.MaxAllowedPages);

            string fake = temp.File("fake.pdf");
            File.WriteAllText(fake, "not a pdf");
            // A text file named .pdf is expected to pass IsPdfFormatValid, so only CanFileOpen
            // catches the bad content; 9 is the byte length of "not a pdf".
            var notPdf = _service.ValidateFinalPdf(fake, 1024, 0, "fake.pdf");
            Assert.True(notPdf.IsFilenameValid);
            Assert.True(notPdf.IsPdfFormatValid);
            Assert.False(notPdf.CanFileOpen);
            Assert.Equal(0, notPdf.ActualPageCount);
            Assert.Equal(9, notPdf.ActualFileSizeBytes);
        }
    }
}
