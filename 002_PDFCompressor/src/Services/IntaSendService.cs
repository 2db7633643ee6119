/*
 * Talks to the IntaSend payment API for M-Pesa STK push, hosted checkout links and payment status
 * polling. Keys come from the constructor or SetKeys, and each change rebuilds the HttpClient so
 * the base address follows whether the keys are test or live. Every call builds a JSON body that
 * carries the public key, sends it, and reads only a few fields from the response. Failures come
 * back as result values rather than exceptions, and API error bodies pass through
 * ParseErrorMessage and FormatErrorDetail to become user-facing text.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace PDFCompressor.Services
{
    /// <summary>
    /// Polling outcome; State is upper-cased by the status check, and IsComplete and IsFailed are
    /// derived from it there.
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
        /// <summary>
        /// Both base URLs end with a slash so the relative request paths used below are appended
        /// after "api/v1/" instead of replacing its last segment.
        /// </summary>
        private const string LiveBaseUrl = "https://payment.intasend.com/api/v1/";
        private const string SandboxBaseUrl = "https://sandbox.intasend.com/api/v1/";

        private string _publicKey;
        private string _secretKey;
        private HttpClient _httpClient;

        /// <summary>
        /// Blank arguments fall back to the built-in key strings; given keys are trimmed before
        /// use.
        /// </summary>
        public IntaSendService(string? publicKey = null, string? secretKey = null)
        {
            _publicKey = !string.IsNullOrWhiteSpace(publicKey) 
                ? publicKey.Trim() 
                : "ISPubKey_live_REPLACE_WITH_PUBLIC_KEY";
                
            _secretKey = !string.IsNullOrWhiteSpace(secretKey) 
                ? secretKey.Trim() 
                : "ISSecretKey_live_REPLACE_WITH_SECRET_KEY";

            ConfigureHttpClient();
        }

        /// <summary>
        /// A blank argument keeps the current key, so the secret can be left out to change only the
        /// public key.
        /// </summary>
        public void SetKeys(string publicKey, string? secretKey = null)
        {
            if (!string.IsNullOrWhiteSpace(publicKey))
            {
                _publicKey = publicKey.Trim();
            }
            if (!string.IsNullOrWhiteSpace(secretKey))
            {
                _secretKey = secretKey.Trim();
            }
            ConfigureHttpClient();
        }

        private void ConfigureHttpClient()
        {
            // Either key looking like a test key is enough to select the sandbox host.
            bool isTestKey = _publicKey.StartsWith("ISPubKey_test_", StringComparison.OrdinalIgnoreCase) ||
                             _secretKey.Contains("_test_", StringComparison.OrdinalIgnoreCase);

            // The INTASEND_API_URL environment variable overrides both hosts; it needs a trailing
            // slash for the relative paths to resolve under it.
            string baseUrl = Environment.GetEnvironmentVariable("INTASEND_API_URL") ?? (isTestKey ? SandboxBaseUrl : LiveBaseUrl);

            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseUrl)
            };
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Returns a result in every case: invalid numbers, API errors and thrown exceptions all
        /// come back with Success false and a message.
        /// </summary>
        public async Task<StkPushResult> InitiateMpesaStkPushAsync(string phoneNumber, decimal amount = 500m, string narrative = "SubmitReady PDF Premium")
        {
            string cleanPhone = CleanPhoneNumber(phoneNumber);
            
            // After normalisation a valid Kenyan number is "254" plus nine digits, twelve in all;
            // anything else is rejected before any request is sent.
            if (string.IsNullOrWhiteSpace(cleanPhone) || cleanPhone.Length != 12)
            {
                return new StkPushResult
                {
                    Success = false,
                    ErrorMessage = "Invalid M-Pesa phone number format. Please use 07XXXXXXXX or 01XXXXXXXX."
                };
            }

            // Anonymous object whose snake_case property names become the JSON field names sent to
            // the API.
            var requestPayload = new
            {
                public_key = _publicKey,
                phone_number = cleanPhone,
                amount = amount,
                narrative = narrative,
                reference = "SubmitReady_PDF_Pro"
            };

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "payment/mpesa-stk-push/");
                request.Content = JsonContent.Create(requestPayload);
                
                // Add authorization header using secret key for backend safety
                if (!string.IsNullOrWhiteSpace(_secretKey))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _secretKey);
                }
                
                // Fallback / alternative standard IntaSend transaction header
                if (!string.IsNullOrWhiteSpace(_publicKey))
                {
                    request.Headers.Remove("X-IntaSend-Public-Key");
                    request.Headers.Add("X-IntaSend-Public-Key", _publicKey);
                }

                // Any exception from here on, including a response body that is not valid JSON, is
                // reported by the catch with the "Connection error" prefix.
                var response = await _httpClient.SendAsync(request);
                var responseJson = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(responseJson);
                    var root = doc.RootElement;

                    string? invoiceId = null;
                    string? state = null;
                    string? message = null;

                    // Invoice id and state are read only from the nested "invoice" object; if it
                    // is absent both stay null while Success is still true.
                    if (root.TryGetProperty("invoice", out JsonElement invoiceObj))
                    {
                        if (invoiceObj.TryGetProperty("invoice_id", out JsonElement invId)) invoiceId = invId.GetString();
                        if (invoiceObj.TryGetProperty("state", out JsonElement stateEl)) state = stateEl.GetString();
                    }

                    if (root.TryGetProperty("message", out JsonElement msgEl))
                    {
                        message = msgEl.GetString();
                    }

                    return new StkPushResult
                    {
                        Success = true,
                        InvoiceId = invoiceId,
                        State = state,
                        Message = message
                    };
                }
                else
                {
                    // Parse API error response
                    string errorMessage = ParseErrorMessage(responseJson) ?? $"HTTP {(int)response.StatusCode}";
                    return new StkPushResult
                    {
                        Success = false,
                        ErrorMessage = errorMessage
                    };
                }
            }
            catch (Exception ex)
            {
                return new StkPushResult
                {
                    Success = false,
                    ErrorMessage = $"Connection error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Unlike the STK push and status calls, this request sends no Authorization header; only
        /// the public key goes in the body and header.
        /// </summary>
        public async Task<(bool ok, string? url, string? trackingId, string? error)> CreateWebCheckoutUrlAsync(decimal amount = 500m, string currency = "KES", string? email = null)
        {
            var requestPayload = new
            {
                public_key = _publicKey,
                amount = amount,
                currency = currency,
                email = string.IsNullOrWhiteSpace(email) ? "customer@storefront.example" : email,
                api_ref = "SubmitReady_PDF_Pro",
                redirect_url = "https://storefront.example"
            };

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "checkout/");
                request.Content = JsonContent.Create(requestPayload);
                
                // Add public key via standard intasend client-side header
                if (!string.IsNullOrWhiteSpace(_publicKey))
                {
                    request.Headers.Remove("X-IntaSend-Public-Key");
                    request.Headers.Add("X-IntaSend-Public-Key", _publicKey);
                }

                var response = await _httpClient.SendAsync(request);
                var responseJson = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(responseJson);
                    var root = doc.RootElement;

                    string? url = null;
                    string? trackingId = null;

                    if (root.TryGetProperty("url", out JsonElement urlEl))
                    {
                        url = urlEl.GetString();
                    }
                    // The tracking id is taken from the first of "id", "tracking_id" or
                    // "signature" that exists.
                    if (root.TryGetProperty("id", out JsonElement idEl))
                    {
                        trackingId = idEl.GetString();
                    }
                    else if (root.TryGetProperty("tracking_id", out JsonElement trackEl))
                    {
                        trackingId = trackEl.GetString();
                    }
                    else if (root.TryGetProperty("signature", out JsonElement sigEl))
                    {
                        trackingId = sigEl.GetString();
                    }

                    // A success status without a URL falls through to the error path below, where
                    // a body lacking detail, message or errors is returned whole as the error
                    // text.
                    if (!string.IsNullOrEmpty(url))
                    {
                        return (true, url, trackingId, null);
                    }
                }

                string errorMessage = ParseErrorMessage(responseJson) ?? $"HTTP {(int)response.StatusCode}";
                return (false, null, null, errorMessage);
            }
            catch (Exception ex)
            {
                return (false, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Built for repeated polling: only a successful response can change the state, and
        /// anything else reports PENDING so the caller keeps waiting.
        /// </summary>
        public async Task<PaymentStatusResult> CheckPaymentStatusAsync(string invoiceOrTrackingId)
        {
            // A blank id returns FAILED at once without contacting the API.
            if (string.IsNullOrWhiteSpace(invoiceOrTrackingId))
            {
                return new PaymentStatusResult { State = "FAILED", ErrorMessage = "Invalid payment tracking ID" };
            }

            var payload = new
            {
                public_key = _publicKey,
                invoice_id = invoiceOrTrackingId
            };

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "payment/status/");
                request.Content = JsonContent.Create(payload);
                
                if (!string.IsNullOrWhiteSpace(_secretKey))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _secretKey);
                }
                
                if (!string.IsNullOrWhiteSpace(_publicKey))
                {
                    request.Headers.Remove("X-IntaSend-Public-Key");
                    request.Headers.Add("X-IntaSend-Public-Key", _publicKey);
                }

                var response = await _httpClient.SendAsync(request);
                var responseJson = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(responseJson);
                    var root = doc.RootElement;

                    string state = "PENDING";
                    string? error = null;

                    if (root.TryGetProperty("invoice", out JsonElement invoiceObj))
                    {
                        if (invoiceObj.TryGetProperty("state", out JsonElement stateEl))
                        {
                            state = stateEl.GetString() ?? "PENDING";
                        }
                        // A JSON null failed_reason is skipped so ErrorMessage stays null rather
                        // than empty.
                        if (invoiceObj.TryGetProperty("failed_reason", out JsonElement failedEl) && failedEl.ValueKind != JsonValueKind.Null)
                        {
                            error = failedEl.GetString();
                        }
                    }

                    // Comparisons ignore case: an API state of "complete" becomes State "COMPLETE"
                    // with IsComplete true; "cancelled" and "failed" both set IsFailed.
                    return new PaymentStatusResult
                    {
                        State = state.ToUpperInvariant(),
                        IsComplete = state.Equals("COMPLETE", StringComparison.OrdinalIgnoreCase),
                        IsFailed = state.Equals("FAILED", StringComparison.OrdinalIgnoreCase) || state.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase),
                        ErrorMessage = error
                    };
                }
            }
            catch
            {
                // Ignore poll network drops, pending status continues
            }

            // Reached for non-success HTTP codes, for exceptions, and when the status body cannot
            // be read, all of which look the same to the caller.
            return new PaymentStatusResult { State = "PENDING", IsComplete = false };
        }

        /// <summary>
        /// Keeps only the digits, then adds the 254 prefix for local forms: "0712 345 678" becomes
        /// "254712345678", and "712345678" gets the same result.
        /// </summary>
        private static string CleanPhoneNumber(string phone)
        {
            // Strip non-digit characters
            string digits = new string(phone.Where(char.IsDigit).ToArray());

            if (digits.StartsWith("0") && digits.Length == 10)
            {
                return "254" + digits.Substring(1);
            }
            if (digits.StartsWith("7") && digits.Length == 9)
            {
                return "254" + digits;
            }
            if (digits.StartsWith("1") && digits.Length == 9)
            {
                return "254" + digits;
            }
            
            // Any other shape is returned as bare digits, so "+254712345678" passes as
            // "254712345678" while a wrong length fails the caller's twelve-digit check.
            return digits;
        }

        /// <summary>
        /// Returns null when the body is not JSON or a field has the wrong type, so callers fall
        /// back to the HTTP status code.
        /// </summary>
        private static string? ParseErrorMessage(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Array bodies are read from their first element only, trying detail before
                // message.
                if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                {
                    var firstObj = root[0];
                    if (firstObj.TryGetProperty("detail", out JsonElement detailEl))
                    {
                        string detail = detailEl.GetString() ?? string.Empty;
                        return FormatErrorDetail(detail, json);
                    }
                    if (firstObj.TryGetProperty("message", out JsonElement msgEl))
                    {
                        string msg = msgEl.GetString() ?? string.Empty;
                        return FormatErrorDetail(msg, json);
                    }
                }
                else if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("detail", out JsonElement detailEl))
                    {
                        string detail = detailEl.GetString() ?? string.Empty;
                        return FormatErrorDetail(detail, json);
                    }
                    if (root.TryGetProperty("message", out JsonElement msgEl))
                    {
                        string msg = msgEl.GetString() ?? string.Empty;
                        return FormatErrorDetail(msg, json);
                    }
                    // The errors value is rendered as its raw JSON text, since it may be an object
                    // or an array.
                    if (root.TryGetProperty("errors", out JsonElement errsEl))
                    {
                        string err = errsEl.ToString();
                        return FormatErrorDetail(err, json);
                    }
                }
            }
            catch { return null; }
            // Valid JSON that has none of the known fields is returned unchanged as the message.
            return json;
        }

        /// <summary>
        /// Authentication markers are searched in the full body as well as the extracted text, so
        /// they are caught even when they sit in a field other than the one chosen.
        /// </summary>
        private static string FormatErrorDetail(string text, string fullJson)
        {
            if (fullJson.Contains("authentication_failed", StringComparison.OrdinalIgnoreCase) || 
                fullJson.Contains("not_authenticated", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("invalid account", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("Session expired", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("credentials were not provided", StringComparison.OrdinalIgnoreCase))
            {
                return "IntaSend Account Error: Your IntaSend Public Key or Secret Key was rejected. " +
                       "Please verify your Publishable Public Key and Secret Key under Settings.";
            }
            // Checked only after the authentication patterns, so a body matching both gets the
            // account message.
            if (text.Contains("Problem experienced", StringComparison.OrdinalIgnoreCase))
            {
                return "IntaSend API Error: Problem experienced on IntaSend. Please verify your IntaSend Publishable Public Key or Secret Key under Settings.";
            }
            return text;
        }
    }
}
