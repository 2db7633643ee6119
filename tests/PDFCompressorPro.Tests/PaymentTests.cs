using System;
using System.Linq;
using IntaSendStub;
using PDFCompressor.Services;
using Xunit;

namespace PDFCompressor.Tests
{
    // 001's upgrade dialog calls IntaSendService as these tests do, against the IntaSend stand-in.
    public sealed class PaymentTests : IDisposable
    {
        private const string PublicKey = "ISPubKey_live_YOUR_PUBLIC_KEY"; // what the window's new IntaSendService() sends
        private readonly TempFolder _temp = new();
        private readonly IntaSendStubServer _stub = IntaSendStubServer.Start(PublicKey);

        public PaymentTests() => Environment.SetEnvironmentVariable("INTASEND_API_URL", _stub.BaseUrl);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("INTASEND_API_URL", null);
            _stub.Dispose();
            _temp.Dispose();
        }

        [Fact]
        public async System.Threading.Tasks.Task MpesaPushStaysPendingUntilSettled()
        {
            var service = new IntaSendService();

            var push = await service.InitiateMpesaStkPushAsync("0712 345 678", 500m, "KES", "PDFCompressor Pro License");

            Assert.True(push.Success, push.ErrorMessage);
            Assert.Equal("PENDING", push.State);
            Assert.Equal("254712345678", _stub.Invoices[push.InvoiceId!].PhoneNumber);
            var pending = await service.CheckPaymentStatusAsync(push.InvoiceId!);
            Assert.False(pending.IsComplete);
            Assert.False(pending.IsFailed);
            // A new tracker reading the settings file must not show Pro while the payment is
            // unsettled or failed.
            Assert.False(new FreeTierTracker().IsPro);

            _stub.SetInvoiceState(push.InvoiceId!, "COMPLETE");
            Assert.True((await service.CheckPaymentStatusAsync(push.InvoiceId!)).IsComplete);

            _stub.SetInvoiceState(push.InvoiceId!, "FAILED", "Request cancelled by user");
            var failed = await service.CheckPaymentStatusAsync(push.InvoiceId!);
            Assert.True(failed.IsFailed);
            Assert.Equal("Request cancelled by user", failed.ErrorMessage);
            Assert.False(new FreeTierTracker().IsPro);
        }

        [Fact]
        public async System.Threading.Tasks.Task InvalidPhoneIsRefusedBeforeAnyRequest()
        {
            var push = await new IntaSendService().InitiateMpesaStkPushAsync("12345");

            Assert.False(push.Success);
            Assert.StartsWith("Please enter a valid Kenyan phone number", push.ErrorMessage);
            Assert.Empty(_stub.Invoices);
        }

        [Fact]
        public async System.Threading.Tasks.Task WebCheckoutReturnsTheStandInUrl()
        {
            var checkout = await new IntaSendService().CreateWebCheckoutUrlAsync(500m, "KES");

            Assert.True(checkout.Success, checkout.ErrorMessage);
            Assert.StartsWith(_stub.BaseUrl + "checkout/", checkout.CheckoutUrl);
            Assert.Equal("PENDING", _stub.Invoices.Values.Single().State);
        }

        [Fact]
        public async System.Threading.Tasks.Task RejectedKeyGivesTheServiceError()
        {
            var push = await new IntaSendService("ISPubKey_live_other").InitiateMpesaStkPushAsync("254712345678");

            Assert.False(push.Success);
            Assert.Equal("Failed to initiate M-Pesa push: Invalid public key", push.ErrorMessage);
        }

        [Theory]
        [InlineData("0712345678", "254712345678")]
        [InlineData("+254 712-345-678", "254712345678")]
        [InlineData("712345678", "254712345678")]
        public void FormatPhoneNumberGivesInternationalForm(string raw, string expected)
        {
            Assert.Equal(expected, IntaSendService.FormatPhoneNumber(raw));
        }
    }
}
