/*
 * A small synchronous HTTP client over HttpClient. Link sets the base URL and builds the client;
 * each send leaves its outcome in Answered, Succeeded, Status and NoAnswerReason. A send never
 * throws: no answer is a normal outcome, logged and returned as empty text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// The outcome properties describe only the most recent send on this instance, so a caller
    /// reads them right after the call that set them.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;

        public bool Answered { get; private set; }          // an HTTP answer came back
        public bool Succeeded { get; private set; }         // the answer was 2xx
        public int Status { get; private set; }             // HTTP status, 0 when no answer
        public string NoAnswerReason { get; private set; }  // why no answer came back
        public string BaseURL { get; private set; }

        /// <summary>
        /// keepAlive and decompress are fixed at construction and take effect on each client that
        /// Link builds.
        /// </summary>
        private readonly bool keepAlive;
        private readonly bool decompress;
        private string defaultContentType;
        private HttpClient client;

        public SOLNOTECHttp(bool keepAlive, bool decompress)
        {
            this.keepAlive = keepAlive;
            this.decompress = decompress;
        }

        /// <summary>
        /// Link may be called again to point at another base URL. A baseUrl that Uri cannot parse
        /// throws out of Link after BaseURL and the default content type have already been changed,
        /// and the client in use stays as it was.
        /// </summary>
        public void Link(string baseUrl, int timeoutSeconds, string contentType)
        {
            onConsole?.Invoke("SOLNOTECHttp.Link " + baseUrl + " (timeout " + timeoutSeconds + " s)");

            BaseURL = baseUrl;
            defaultContentType = contentType;

            var handler = new HttpClientHandler();
            handler.AutomaticDecompression = decompress ? DecompressionMethods.GZip | DecompressionMethods.Deflate : DecompressionMethods.None;

            var built = new HttpClient(handler, true);
            built.BaseAddress = new Uri(baseUrl);
            // A zero or negative timeout falls back to 100 s, so Link(url, 0, type) waits up to
            // 100 s for each answer.
            built.Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 100);
            // Without keep-alive every request asks the server to close its connection.
            built.DefaultRequestHeaders.ConnectionClose = !keepAlive;

            // The new client is stored before the old one is disposed, so each later send picks up
            // the new client.
            var old = client;
            client = built;
            old?.Dispose();
        }

        public string postString(string path, string body, Dictionary<string, string> headers, string contentType)
        {
            onConsole?.Invoke("SOLNOTECHttp.postString " + path);

            return sendString("POST", path, body, headers, contentType);
        }

        public string sendString(string method, string path, string body, Dictionary<string, string> headers, string contentType)
        {
            onConsole?.Invoke("SOLNOTECHttp.sendString " + method + " " + path);

            // The outcome is reset first so that nothing from an earlier send is left over,
            // whichever path returns.
            Answered = false;
            Succeeded = false;
            Status = 0;
            NoAnswerReason = string.Empty;

            // The client is read once into a local, so a Link or Dispose on another thread cannot
            // swap it halfway through this send.
            var http = client;
            if (http == null)
            {
                NoAnswerReason = "not linked";
                onConsole?.Invoke("SOLNOTECHttp.sendString - no answer: " + NoAnswerReason);
                return string.Empty;
            }

            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(method), path))
                {
                    // With no body the request carries no content and no content type. A given
                    // type replaces the text/plain; charset=utf-8 that StringContent sets, so a
                    // type without a charset parameter drops it.
                    if (body != null)
                    {
                        request.Content = new StringContent(body, Encoding.UTF8);
                        var type = contentType ?? defaultContentType;
                        if (!string.IsNullOrEmpty(type))
                            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(type);
                    }

                    // Request headers take no content headers such as Content-Type, and the false
                    // that TryAddWithoutValidation returns for them is ignored, so such a header
                    // is dropped.
                    if (headers != null)
                        foreach (var header in headers)
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);

                    // A non-2xx answer still counts as answered and its body is returned; for
                    // example, a 404 gives Status 404, Succeeded false and the error text.
                    using (var response = http.Send(request))
                    {
                        Answered = true;
                        Status = (int)response.StatusCode;
                        Succeeded = response.IsSuccessStatusCode;

                        // If reading the body fails, Answered is already true, so the catch logs
                        // an unreadable answer and NoAnswerReason stays empty.
                        using (var reader = new StreamReader(response.Content.ReadAsStream()))
                            return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // No token is passed, so a cancelled send is one that ran past the timeout.
                if (!Answered)
                    NoAnswerReason = ex is OperationCanceledException ? "timeout" : ex.Message;
                onConsole?.Invoke("SOLNOTECHttp.sendString - " + (Answered ? "unreadable answer: " + ex.Message : "no answer: " + NoAnswerReason));
                return string.Empty;
            }
        }

        /// <summary>
        /// After Dispose, each send returns empty text with the reason "not linked" until Link
        /// builds a new client.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHttp.Dispose");

            var old = client;
            client = null;
            old?.Dispose();
        }
    }
}
