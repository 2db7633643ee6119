// Stand-in for the IntaSend payment API: a small local HTTP server that answers the calls that
// both IntaSendService classes make (M-Pesa STK push, payment status, web checkout). It is not
// IntaSend and moves no money: every invoice stays PENDING, and only a test's own in-process call
// to SetInvoiceState can mark one COMPLETE or FAILED.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace IntaSendStub
{
    public sealed record StubInvoice(string InvoiceId, string? PhoneNumber, decimal Amount, string State, string? FailedReason);

    public sealed class IntaSendStubServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly ConcurrentDictionary<string, StubInvoice> _invoices = new();
        private readonly string _publicKey;

        public string BaseUrl { get; }

        public IReadOnlyDictionary<string, StubInvoice> Invoices => _invoices;

        private IntaSendStubServer(int port, string publicKey)
        {
            _publicKey = publicKey;
            BaseUrl = $"http://127.0.0.1:{port}/api/v1/";
            _listener.Prefixes.Add(BaseUrl);
        }

        /// <summary>Starts the stand-in on 127.0.0.1; port 0 takes a free port.</summary>
        public static IntaSendStubServer Start(string publicKey, int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            var server = new IntaSendStubServer(port, publicKey);
            server._listener.Start();
            _ = Task.Run(server.AcceptLoopAsync);
            return server;
        }

        /// <summary>In-process only: what the payer's phone would settle. No request can do this.</summary>
        public void SetInvoiceState(string invoiceId, string state, string? failedReason = null)
        {
            _invoices[invoiceId] = _invoices[invoiceId] with { State = state, FailedReason = failedReason };
        }

        public void Dispose() => _listener.Close();

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url!.AbsolutePath;
            string route = path.Length > "/api/v1/".Length ? path.Substring("/api/v1/".Length) : string.Empty;
            try
            {
                if (context.Request.HttpMethod == "GET" && route.StartsWith("checkout/"))
                {
                    Reply(context, 200, "text/plain", "IntaSend stand-in checkout page. No payment can be made here: the checkout stays PENDING.");
                    return;
                }
                if (context.Request.HttpMethod != "POST")
                {
                    ReplyJson(context, 405, new { detail = "Method not allowed" });
                    return;
                }

                using var body = JsonDocument.Parse(new System.IO.StreamReader(context.Request.InputStream).ReadToEnd());
                var root = body.RootElement;
                if (ReadString(root, "public_key") != _publicKey)
                {
                    ReplyJson(context, 401, new { detail = "Invalid public key", code = "authentication_failed" });
                    return;
                }

                switch (route)
                {
                    case "payment/mpesa-stk-push/":
                        string? phone = ReadString(root, "phone_number");
                        if (string.IsNullOrWhiteSpace(phone) || !root.TryGetProperty("amount", out var amount) || amount.ValueKind != JsonValueKind.Number)
                        {
                            ReplyJson(context, 400, new { detail = "phone_number and amount are required" });
                            return;
                        }
                        var invoice = NewInvoice(phone, amount.GetDecimal());
                        ReplyJson(context, 200, new { invoice = new { invoice_id = invoice.InvoiceId, state = invoice.State } });
                        return;

                    case "payment/status/":
                        string? invoiceId = ReadString(root, "invoice_id");
                        if (invoiceId == null || !_invoices.TryGetValue(invoiceId, out var known))
                        {
                            ReplyJson(context, 404, new { detail = "Invoice not found" });
                            return;
                        }
                        ReplyJson(context, 200, new { invoice = new { invoice_id = known.InvoiceId, state = known.State, failed_reason = known.FailedReason } });
                        return;

                    case "checkout/":
                        decimal checkoutAmount = root.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDecimal() : 0m;
                        var checkout = NewInvoice(null, checkoutAmount);
                        ReplyJson(context, 200, new { url = $"{BaseUrl}checkout/{checkout.InvoiceId}/", id = checkout.InvoiceId });
                        return;

                    default:
                        ReplyJson(context, 404, new { detail = "Not found" });
                        return;
                }
            }
            catch (JsonException)
            {
                ReplyJson(context, 400, new { detail = "Request body is not JSON" });
            }
        }

        private StubInvoice NewInvoice(string? phone, decimal amount)
        {
            var invoice = new StubInvoice(Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(), phone, amount, "PENDING", null);
            _invoices[invoice.InvoiceId] = invoice;
            return invoice;
        }

        private static string? ReadString(JsonElement root, string name) =>
            root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        private static void ReplyJson(HttpListenerContext context, int status, object body) =>
            Reply(context, status, "application/json", JsonSerializer.Serialize(body));

        private static void Reply(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
