/*
 * Exercises IntaSendService against a local IntaSend stub server, covering M-Pesa STK push, web
 * checkout, status polling and key rejection. xUnit builds a new instance for each test, so every
 * test gets a fresh stub, a fresh temp folder and the INTASEND_API_URL variable pointing at that
 * stub, and Dispose undoes all three. Through the stub's invoice table and SetInvoiceState, tests
 * can move a payment from one state to the next.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IntaSendStub;
using PDFCompressor.Services;
using Xunit;

namespace PDFCompressor.Tests
{
    // 002's upgrade modal sets the keys from its boxes, then calls IntaSendService as these tests do.
    public sealed class PaymentTests : IDisposable
    {
        private const string PublicKey = "ISPubKey_test_stand_in";
        private readonly TempFolder _temp = new();
        /// <summary>
        /// The stub is started with the same public key that the constructor later passes to
        /// SetKeys, and any other key is answered as rejected.
        /// </summary>
        private readonly IntaSendStubServer _stub = IntaSendStubServer.Start(PublicKey);
        private readonly IntaSendService _service = new();

        public PaymentTests()
        {
            // Field initializers have already created the service by this point, so the tests rely
            // on the URL being read after construction.
            Environment.SetEnvironmentVariable("INTASEND_API_URL", _stub.BaseUrl);
            _service.SetKeys(PublicKey, "ISSecretKey_test_stand_in");
        }

        public void Dispose()
        {
            // Clearing the variable stops the address of this now-stopped stub from reaching later
            // tests.
            Environment.SetEnvironmentVariable("INTASEND_API_URL", null);
            _stub.Dispose();
            _temp.Dispose();
        }

        [Fact]
        public async Task MpesaPushStaysPendingUntilSettled()
        {
            var push = await _service.InitiateMpesaStkPushAsync("0712345678", 500, "SubmitReady PDF Premium");

            Assert.True(push.Success, push.ErrorMessage);
            // The local number 0712345678 reaches the stub as 254712345678, with the leading 0
            // replaced by the 254 prefix.
            Assert.Equal("254712345678", _stub.Invoices[push.InvoiceId!].PhoneNumber);
            var pending = await _service.CheckPaymentStatusAsync(push.InvoiceId!);
            Assert.Equal("PENDING", pending.State);
            Assert.False(pending.IsComplete);
            // A pending invoice must not unlock Pro in a newly loaded tracker.
            Assert.False(new FreeTierTracker().IsPro);

            // The payment is settled only on the stub, and each CheckPaymentStatusAsync call reads
            // its current state again.
            _stub.SetInvoiceState(push.InvoiceId!, "COMPLETE");
            Assert.True((await _service.CheckPaymentStatusAsync(push.InvoiceId!)).IsComplete);

            _stub.SetInvoiceState(push.InvoiceId!, "FAILED", "Insufficient balance");
            var failed = await _service.CheckPaymentStatusAsync(push.InvoiceId!);
            Assert.True(failed.IsFailed);
            Assert.Equal("Insufficient balance", failed.ErrorMessage);
            // Even after a COMPLETE status has been seen, the status checks in this test leave Pro
            // off.
            Assert.False(new FreeTierTracker().IsPro);
        }

        [Fact]
        public async Task PhoneWithoutDigitsIsRefusedBeforeAnyRequest()
        {
            var push = await _service.InitiateMpesaStkPushAsync("my phone");

            Assert.False(push.Success);
            Assert.StartsWith("Invalid M-Pesa phone number format", push.ErrorMessage);
            // An empty invoice table shows the number was refused before any request reached the
            // stub.
            Assert.Empty(_stub.Invoices);
        }

        [Fact]
        public async Task WebCheckoutReturnsUrlAndTrackingIdThatVerifyChecks()
        {
            var (ok, url, trackingId, error) = await _service.CreateWebCheckoutUrlAsync(500, "KES", null);

            Assert.True(ok, error);
            // BaseUrl ends with a slash, so the expected link is the stub address followed by
            // checkout/{trackingId}/.
            Assert.Equal($"{_stub.BaseUrl}checkout/{trackingId}/", url);
            Assert.False((await _service.CheckPaymentStatusAsync(trackingId!)).IsComplete);
            // Single also asserts that the checkout call created exactly one invoice.
            Assert.Equal("PENDING", _stub.Invoices.Values.Single().State);
        }

        [Fact]
        public async Task RejectedKeyGivesTheAccountErrorMessage()
        {
            // These keys differ from the one the stub was started with, so both flows below are
            // refused.
            _service.SetKeys("YOUR_INTASEND_PUBLIC_KEY", "YOUR_INTASEND_SECRET_KEY");

            // Both calls leave the amount and the other arguments to the service's defaults.
            var push = await _service.InitiateMpesaStkPushAsync("0712345678");
            var checkout = await _service.CreateWebCheckoutUrlAsync();

            Assert.False(push.Success);
            Assert.StartsWith("IntaSend Account Error", push.ErrorMessage);
            Assert.False(checkout.ok);
            Assert.StartsWith("IntaSend Account Error", checkout.error);
        }
    }
}
