/*
 * Checks the free-tier rules kept by FreeTierTracker: separate monthly quotas for each workflow, a
 * reset when the stored month is an earlier one, gates on premium features, and refusal of a Pro
 * flag that lacks a valid signature. Tests that need prior state write settings.json into the temp
 * folder before constructing the tracker, and the tracker picks that file up when it is built.
 */
using System.IO;
using PDFCompressor.Services;
using Xunit;

namespace PDFCompressor.Tests
{
    public class FreeTierTrackerTests
    {
        [Fact]
        public void MonthlyLimitsPerWorkflow()
        {
            using var temp = new TempFolder();
            var tracker = new FreeTierTracker();

            // The quotas are three single compressions, one multiple-document prep and one portal
            // wizard run. The fourth single call fails while the other workflows stay open, so
            // each count is kept on its own.
            for (int i = 0; i < 3; i++) Assert.True(tracker.TryConsumeSingleCompress());
            Assert.False(tracker.CanRunSingleCompress());
            Assert.False(tracker.TryConsumeSingleCompress());
            Assert.True(tracker.TryConsumeMultiplePrep());
            Assert.False(tracker.CanRunMultiplePrep());
            Assert.True(tracker.CanRunPortalWizard());
            Assert.True(tracker.TryConsumePortalWizard());
            Assert.False(tracker.TryConsumePortalWizard());
            // A new tracker must produce exactly this string, so any change to the wording or the
            // limits in GetStatusSummary breaks this assertion.
            Assert.Equal("Free: Single PDF (0/3) | Multiple Docs (0/1) | Portal Wizard (0/1)", new FreeTierTracker().GetStatusSummary());
        }

        [Fact]
        public void StoredEarlierMonthResetsTheCounts()
        {
            using var temp = new TempFolder();
            Directory.CreateDirectory(temp.File("SubmitReadyPDF"));
            // Every count already sits at its limit, so without a month reset all three workflows
            // would be refused.
            File.WriteAllText(temp.File("SubmitReadyPDF/settings.json"),
                "{\"MonthlyCompressionMonth\": \"2020-01\", \"SingleCompressCount\": 3, \"MultiplePrepCount\": 1, \"PortalWizardCount\": 1}");

            var tracker = new FreeTierTracker();

            // The remaining count is back to the full 3 because the stored month is not the
            // current one.
            Assert.Equal(3, tracker.SingleCompressRemaining());
            Assert.True(tracker.CanRunMultiplePrep());
            Assert.True(tracker.CanRunPortalWizard());
        }

        [Fact]
        public void PremiumFeaturesAreRefusedToFreeUsers()
        {
            using var temp = new TempFolder();
            var tracker = new FreeTierTracker();

            // For free users only the 1 MiB (1,048,576 bytes) and 2 MiB targets pass, while 500
            // KiB, 5 MiB and zero are all refused.
            Assert.True(tracker.IsTargetSizeAllowed(1024 * 1024));
            Assert.True(tracker.IsTargetSizeAllowed(2 * 1024 * 1024));
            Assert.False(tracker.IsTargetSizeAllowed(500 * 1024));
            Assert.False(tracker.IsTargetSizeAllowed(5 * 1024 * 1024));
            Assert.False(tracker.IsTargetSizeAllowed(0));
            Assert.False(tracker.IsPageRotationOrDeletionAllowed());
            Assert.False(tracker.IsPasswordProtectionAllowed());
            // A batch of one file is allowed, but a batch of two is refused.
            Assert.True(tracker.IsBatchProcessingAllowed(1));
            Assert.False(tracker.IsBatchProcessingAllowed(2));
        }

        /// <summary>
        /// Covers both a missing signature and a signature the tracker does not accept, and both
        /// cases must fall back to free.
        /// </summary>
        [Theory]
        [InlineData("{\"IsProUnlocked\": true}")]
        [InlineData("{\"IsProUnlocked\": true, \"ProLicenseSignature\": \"0123ABCD\"}")]
        public void ProFlagWithoutAValidSignatureIsNotPro(string settings)
        {
            using var temp = new TempFolder();
            Directory.CreateDirectory(temp.File("SubmitReadyPDF"));
            File.WriteAllText(temp.File("SubmitReadyPDF/settings.json"), settings);

            var tracker = new FreeTierTracker();

            Assert.False(tracker.IsPro);
            Assert.False(tracker.IsTargetSizeAllowed(500 * 1024));
            // Constructing the tracker also rewrites settings.json with the flag cleared, so this
            // checks the file on disk as well as the property.
            Assert.Contains("\"IsProUnlocked\": false", File.ReadAllText(temp.File("SubmitReadyPDF/settings.json")));
        }
    }
}
