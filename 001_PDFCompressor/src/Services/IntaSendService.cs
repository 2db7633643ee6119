/*
 * Wraps three IntaSend HTTP endpoints for selling a pro license: an M-Pesa STK push to the buyer's
 * phone, a status query for the resulting invoice, and a hosted checkout URL. A caller starts a
 * push, keeps the returned invoice id, then calls the status check repeatedly until it reports
 * complete or failed. Every call posts JSON carrying the public key through one HttpClient, whose
 * base address an environment variable can override. Failures come back inside result values
 * rather than as exceptions.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PDFCompressor.Services;

/// <summary>
/// Outcome of one status query: State holds the upper-cased remote state, and IsComplete and
/// IsFailed are derived from it; a new instance reads as pending.
/// </summary>
public class PaymentStatusResult
{
    public string State { get; set; } = "PENDING";
    public bool IsComplete { get; set; }
    public bool IsFailed { get; set; }
    public string? ErrorMessage { get; set; }
}

public class IntaSendService
{
    private const string DefaultPublicKey = "ISPubKey_live_YOUR_PUBLIC_KEY";
    private const string BaseApiUrl = "https://payment.intasend.com/api/v1/";

    /// <summary>
    /// One client per service instance, reused by every call; the 30-second timeout makes a hung
    /// request end in a caught exception.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _publicKey;

    public IntaSendService(string? publicKey = null)
    {
        // A null or blank key falls back to the built-in default key.
        _publicKey = string.IsNullOrWhiteSpace(publicKey) ? DefaultPublicKey : publicKey;
        // The relative request paths are appended to the base address only if it ends in a slash;
        // without one, Uri resolution would replace its last segment.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("INTASEND_API_URL") ?? BaseApiUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Formats a local phone number into standard international E.164 format.
    /// '0712345678' -> '254712345678'
    /// '254712345678' -> '254712345678'
    /// '712345678' -> '254712345678'
    /// </summary>
    public static string FormatPhoneNumber(string rawPhone)
    {
        // Non-digits are stripped first, so "+254 712-345 678" becomes "254712345678"; null is
        // treated as empty.
        string digits = Regex.Replace(rawPhone ?? string.Empty, @"[^\d]", "");
        // Ten digits with a leading 0 lose the 0 and gain the country prefix: "0712345678" gives
        // "254712345678".
        if (digits.StartsWith("0") && digits.Length == 10)
        {
            return "254" + digits.Substring(1);
        }
        if (digits.StartsWith("254") && digits.Length == 12)
        {
            return digits;
        }
        if (digits.Length == 9)
        {
            return "254" + digits;
        }
        // Any other length is returned as bare digits; callers decide validity, as
        // InitiateMpesaStkPushAsync does by requiring 12 digits.
        return digits;
    }

    public async Task<StkPushResult> InitiateMpesaStkPushAsync(
        string phoneNumber, 
        decimal amount = 500m, 
        string currency = "KES", 
        string narrative = "PDFCompressor Pro License",
        string? email = null)
    {
        string formattedPhone = FormatPhoneNumber(phoneNumber);
        // Only a 12-digit result is accepted, so input matching none of the rules above is
        // rejected before any network call.
        if (string.IsNullOrWhiteSpace(formattedPhone) || formattedPhone.Length != 12)
        {
            return new StkPushResult { Success = false, ErrorMessage = "Please enter a valid Kenyan phone number (e.g., 0712345678 or 254712345678)." };
        }

        // The property names of the anonymous object become the JSON field names exactly as
        // written.
        var payload = new
        {
            public_key = _publicKey,
            phone_number = formattedPhone,
            email = string.IsNullOrWhiteSpace(email) ? "customer@store.example" : email,
            amount = amount,
            currency = currency,
            narrative = narrative
        };

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "payment/mpesa-stk-push/");
            request.Content = JsonContent.Create(payload);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _publicKey);

            var response = await _httpClient.SendAsync(request);
            string content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;

                // 'invoice' is typically in response
                string? invoiceId = null;
                // Used when the response carries no state of its own.
                string state = "PROCESSING";

                // Two response shapes are accepted, an invoice object or invoice_id at the root;
                // with neither, the push is still reported as successful with a null InvoiceId.
                if (root.TryGetProperty("invoice", out var invoice))
                {
                    if (invoice.TryGetProperty("invoice_id", out var idVal))
                        invoiceId = idVal.GetString();
                    
                    if (invoice.TryGetProperty("state", out var stateVal))
                        state = stateVal.GetString() ?? "PROCESSING";
                }
                else if (root.TryGetProperty("invoice_id", out var invRootVal))
                {
                    invoiceId = invRootVal.GetString();
                }

                return new StkPushResult
                {
                    Success = true,
                    InvoiceId = invoiceId,
                    State = state,
                    Message = "STK Push sent to your phone. Please enter your M-Pesa PIN."
                };
            }
            else
            {
                // When the body gives no readable error, the status code is used instead, for
                // example "HTTP 400".
                string error = ParseErrorMessage(content) ?? $"HTTP {(int)response.StatusCode}";
                return new StkPushResult { Success = false, ErrorMessage = "Failed to initiate M-Pesa push: " + error };
            }
        }
        catch (Exception ex)
        {
            // Covers network failures, the timeout, and a success body that is not valid JSON.
            return new StkPushResult { Success = false, ErrorMessage = "Connection error: " + ex.Message };
        }
    }

    /// <summary>
    /// Meant for repeated polling: every outcome other than a parsed success response is reported
    /// as pending rather than as a failure.
    /// </summary>
    public async Task<PaymentStatusResult> CheckPaymentStatusAsync(string invoiceId)
    {
        if (string.IsNullOrWhiteSpace(invoiceId))
        {
            // A blank id returns FAILED at once, without a network call.
            return new PaymentStatusResult { State = "FAILED", ErrorMessage = "Invalid invoice ID" };
        }

        var payload = new { public_key = _publicKey, invoice_id = invoiceId };

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "payment/status/");
            request.Content = JsonContent.Create(payload);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _publicKey);

            var response = await _httpClient.SendAsync(request);
            string content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;

                string state = "PENDING";
                string? failReason = null;

                if (root.TryGetProperty("invoice", out var invoice))
                {
                    if (invoice.TryGetProperty("state", out var stateVal))
                        state = stateVal.GetString() ?? "PENDING";
                    
                    if (invoice.TryGetProperty("failed_reason", out var reasonVal))
                        if (reasonVal.ValueKind != JsonValueKind.Null)
                            failReason = reasonVal.GetString();
                }

                // States are compared ignoring case, so "complete" yields State "COMPLETE" and
                // IsComplete true; both FAILED and CANCELLED set IsFailed.
                return new PaymentStatusResult
                {
                    State = state.ToUpperInvariant(),
                    IsComplete = state.Equals("COMPLETE", StringComparison.OrdinalIgnoreCase),
                    IsFailed = state.Equals("FAILED", StringComparison.OrdinalIgnoreCase) || state.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase),
                    ErrorMessage = failReason
                };
            }
        }
        catch
        {
            // Swallow polling exceptions to allow next poll loop to proceed
        }

        // Reached after a non-success status code or any exception, so a poller keeps going;
        // bounding the number of polls is left to the caller.
        return new PaymentStatusResult { State = "PENDING", IsComplete = false };
    }

    /// <summary>
    /// Calls the checkout endpoint to generate a secure IntaSend Hosted Checkout URL.
    /// Useful if you want to open a browser window instead of prompt STK Push directly.
    /// </summary>
    public async Task<(bool Success, string? CheckoutUrl, string? ErrorMessage)> CreateWebCheckoutUrlAsync(
        decimal amount = 500m, 
        string currency = "KES", 
        string? email = null)
    {
        var payload = new
        {
            public_key = _publicKey,
            amount = amount,
            currency = currency,
            email = string.IsNullOrWhiteSpace(email) ? "customer@store.example" : email,
            redirect_url = "https://store.example" // App open fallback URL
        };

        try
        {
            var response = await _httpClient.PostAsJsonAsync("checkout/", payload);
            string content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(content);
                // A success response without a "url" property falls through to the error path
                // below.
                if (doc.RootElement.TryGetProperty("url", out var urlVal))
                {
                    return (true, urlVal.GetString(), null);
                }
            }

            string error = ParseErrorMessage(content) ?? $"HTTP {(int)response.StatusCode}";
            return (false, null, error);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Checks detail, then message, then errors, and the first one present wins; errors is returned
    /// as raw JSON text. A body that is not JSON, or whose matching field is not a string, yields
    /// null, and JSON with none of the fields yields the whole body.
    /// </summary>
    private static string? ParseErrorMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("detail", out var detail)) return detail.GetString();
            if (root.TryGetProperty("message", out var message)) return message.GetString();
            if (root.TryGetProperty("errors", out var errors)) return errors.ToString();
        }
        catch { return null; }
        return json;
    }
}
