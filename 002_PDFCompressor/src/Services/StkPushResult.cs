/*
 * Carries the outcome of an M-Pesa STK push: success, invoice id and state, and messages.
 */
namespace PDFCompressor.Services
{
    public class StkPushResult
    {
        public bool Success { get; set; }
        public string? InvoiceId { get; set; }
        public string? State { get; set; }
        public string? Message { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
