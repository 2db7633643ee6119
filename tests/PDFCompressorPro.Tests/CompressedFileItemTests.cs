/*
 * Tests CompressedFileItem's byte formatting and its display properties. Compressed size and
 * savings show only once the status is Completed, and a status change announces them through
 * PropertyChanged.
 */
using System.Collections.Generic;
using PDFCompressor.Models;
using Xunit;

namespace PDFCompressor.Tests
{
    public class CompressedFileItemTests
    {
        /// <summary>
        /// 1536 B is 1536 / 1024 = 1.5 KB, and 5 TiB is expected as 5120 GB, so GB is the largest
        /// unit used.
        /// </summary>
        [Theory]
        [InlineData(0, "0 B")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(5L * 1024 * 1024 * 1024 * 1024, "5120 GB")]
        public void FormatBytesPicksTheUnit(long bytes, string expected)
        {
            Assert.Equal(expected, CompressedFileItem.FormatBytes(bytes));
        }

        [Fact]
        public void SizesAndSavingsShowOnceCompletedAndNotifyTheQueue()
        {
            var item = new CompressedFileItem { FilePath = "/docs/report.pdf", OriginalSizeBytes = 1000, Status = FileCompressionStatus.Compressing };
            item.CompressedSizeBytes = 250;
            Assert.Equal("-", item.SavingsDisplay);
            Assert.Equal("-", item.CompressedSizeDisplay);

            var raised = new List<string?>();
            item.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            item.Status = FileCompressionStatus.Completed;

            Assert.Contains(nameof(CompressedFileItem.SavingsDisplay), raised);
            Assert.Contains(nameof(CompressedFileItem.CompressedSizeDisplay), raised);
            // Savings is 1 − 250 / 1000 = 75%; a compressed size above the original gives "No
            // savings" instead.
            Assert.Equal("75% saved", item.SavingsDisplay);
            Assert.Equal("250 B", item.CompressedSizeDisplay);
            Assert.Equal("Completed", item.StatusDisplay);
            Assert.Equal("report.pdf", item.FileName);

            item.CompressedSizeBytes = 1200;
            Assert.Equal("No savings", item.SavingsDisplay);
        }
    }
}
