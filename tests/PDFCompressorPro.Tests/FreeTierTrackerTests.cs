/*
 * Tests FreeTierTracker's allowance of three free compressions a day: single and batch
 * consumption, refusing a batch larger than what is left, refunds capped at the allowance, and a
 * stored count from an earlier day being reset. Each test's TempFolder sends the tracker's
 * settings file to a fresh folder.
 */
using System.IO;
using PDFCompressor.Services;
using Xunit;

namespace PDFCompressor.Tests
{
    public class FreeTierTrackerTests
    {
        [Fact]
        public void ThreeCompressionsADayThenRefused()
        {
            using var temp = new TempFolder();
            var tracker = new FreeTierTracker();

            Assert.Equal("3 / 3 Free Today", tracker.GetStatusSummary());
            Assert.True(tracker.TryConsumeCredit());
            Assert.True(tracker.TryConsumeCredits(2));
            Assert.Equal(0, tracker.RemainingToday());
            Assert.False(tracker.TryConsumeCredit());
            Assert.False(tracker.CanConsumeCredits(1));
            // The count lives in the settings file, so a new tracker (a restart) sees it too.
            Assert.Equal(0, new FreeTierTracker().RemainingToday());
        }

        [Fact]
        public void BatchPastTheLimitIsRefusedWholeAndRefundsGiveCreditsBack()
        {
            using var temp = new TempFolder();
            var tracker = new FreeTierTracker();
            Assert.True(tracker.TryConsumeCredit());

            // One of three is used, so a batch of three is refused whole and nothing is taken; two
            // remain.
            Assert.False(tracker.CanConsumeCredits(3));
            Assert.False(tracker.TryConsumeCredits(3));
            Assert.Equal(2, tracker.RemainingToday());

            Assert.True(tracker.TryConsumeCredits(2));
            tracker.RefundCredit();
            Assert.Equal(1, tracker.RemainingToday());
            // Refunding five after one was used gives three, never more than the daily allowance.
            tracker.RefundCredits(5);
            Assert.Equal(3, tracker.RemainingToday());
        }

        [Fact]
        public void StoredEarlierDayResetsTheCount()
        {
            using var temp = new TempFolder();
            Directory.CreateDirectory(temp.File("PDFCompressor"));
            // The file says the full count was used on an earlier day; the tracker must treat
            // today as new.
            File.WriteAllText(temp.File("PDFCompressor/settings.json"),
                "{\"DailyCompressionDate\": \"2020-01-01\", \"DailyCompressionCount\": 3}");

            var tracker = new FreeTierTracker();

            Assert.Equal(3, tracker.RemainingToday());
            Assert.True(tracker.TryConsumeCredit());
        }
    }
}
