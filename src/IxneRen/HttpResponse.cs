/*
 * Sends synchronous HTTP GET and form-encoded POST requests through HttpWebRequest. sendGet
 * returns the UTF-8 body or null and logs failures through Logger. Both sendPost overloads funnel
 * into CreatePostHttpResponse, which builds the request, applies headers through ApplyHeaders,
 * writes the encoded body and returns the response. For https URLs, both paths OR TLS 1.2 into the
 * process-wide protocol flags and install CheckValidationResult as the global certificate
 * callback. Those settings therefore apply to later requests made anywhere in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TWDSetup;

namespace IxneRen
{
    /// <summary>
    /// Minimal synchronous HTTP helper.
    /// </summary>
    public class HttpResponse
    {
        /// <summary>
        /// Used for every GET, and for POSTs whose userAgent argument is null or empty.
        /// </summary>
        private static readonly string DefaultUserAgent =
            "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

        public static HttpWebResponse sendPost(string url, IDictionary<string, object> parameters, int timeout)
        {
            return sendPost(url, parameters, timeout, null);
        }

        /// <summary>
        /// POST with optional extra headers.
        /// </summary>
        public static HttpWebResponse sendPost(string url, IDictionary<string, object> parameters, int timeout, IDictionary<string, string> headers)
        {
            // Always sends UTF-8 with no custom agent and no cookies, so DefaultUserAgent applies
            // unless a User-Agent header overrides it.
            return CreatePostHttpResponse(url, parameters, timeout, null, Encoding.UTF8, null, headers);
        }

        public static string sendGet(string url, int timeout)
        {
            // A null or empty url returns null without sending anything, whereas the POST path
            // throws instead.
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            try
            {
                var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;

                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    // The OR keeps any protocols already enabled. If setting the flag fails, the
                    // failure is ignored and the existing flags stay.
                    try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
                    catch { }
                    ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;
                    httpWebRequest.ProtocolVersion = HttpVersion.Version11;
                }

                httpWebRequest.Method = "GET";
                httpWebRequest.UserAgent = DefaultUserAgent;
                // Each GET uses its own connection, closed after the response. Timeout covers
                // GetResponse and ReadWriteTimeout covers reading the body, both in milliseconds.
                httpWebRequest.KeepAlive = false;
                httpWebRequest.Timeout = timeout;
                httpWebRequest.ReadWriteTimeout = timeout;

                // GetResponse throws WebException on error status codes, so for those the catch
                // logs the error and the method returns null instead of a body.
                using (var httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    if (httpWebResponse == null)
                    {
                        return null;
                    }

                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        if (stream == null)
                        {
                            return null;
                        }

                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error("Http-Get-Error:", exception.Message);
            }

            return null;
        }

        public static HttpWebResponse CreatePostHttpResponse(
            string url,
            IDictionary<string, object> parameters,
            int? timeout,
            string userAgent,
            Encoding requestEncoding,
            CookieCollection cookies,
            IDictionary<string, string> headers = null)
        {
            // Both argument checks sit outside the try, so these exceptions reach the caller
            // instead of being logged.
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }

            if (requestEncoding == null)
            {
                throw new ArgumentNullException("requestEncoding");
            }

            try
            {
                HttpWebRequest request = null;

                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    }
                    catch
                    {
                    }

                    ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;
                    request = WebRequest.Create(url) as HttpWebRequest;
                    request.ProtocolVersion = HttpVersion.Version11;
                }
                else
                {
                    request = WebRequest.Create(url) as HttpWebRequest;
                }

                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                // The argument takes precedence over the default, but ApplyHeaders runs
                // afterwards, so a User-Agent header overrides both.
                if (!string.IsNullOrEmpty(userAgent))
                {
                    request.UserAgent = userAgent;
                }
                else
                {
                    request.UserAgent = DefaultUserAgent;
                }

                // A Content-Type entry in headers replaces the urlencoded type set above, even
                // though the body is still written urlencoded.
                ApplyHeaders(request, headers);

                // A null timeout leaves HttpWebRequest's default of 100 seconds.
                if (timeout.HasValue)
                {
                    request.Timeout = timeout.Value;
                }

                if (cookies != null)
                {
                    request.CookieContainer = new CookieContainer();
                    request.CookieContainer.Add(cookies);
                }

                // Keys are written raw, and values are converted with ToString and
                // percent-escaped. For example, {a:"x y", b:1} becomes "a=x%20y&b=1". A null value
                // throws inside ToString, which is caught below; the request is then never sent
                // and null is returned. With no parameters, no body is written.
                if (parameters != null && parameters.Count > 0)
                {
                    var buffer = new StringBuilder();
                    int index = 0;

                    foreach (var key in parameters.Keys)
                    {
                        if (index > 0)
                        {
                            buffer.AppendFormat("&{0}={1}", key, Uri.EscapeDataString(parameters[key].ToString()));
                        }
                        else
                        {
                            buffer.AppendFormat("{0}={1}", key, Uri.EscapeDataString(parameters[key].ToString()));
                        }

                        index++;
                    }

                    // ContentLength is the byte count in requestEncoding, so non-ASCII characters
                    // in unescaped keys are counted correctly.
                    byte[] data = requestEncoding.GetBytes(buffer.ToString());
                    request.ContentLength = data.Length;

                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(data, 0, data.Length);
                    }
                }

                // The caller owns the returned response and must dispose it.
                return request.GetResponse() as HttpWebResponse;
            }
            catch (WebException wex)
            {
                // For HTTP error statuses, the server's response is returned so callers can read
                // its status. Only failures that carry no response return null.
                var resp = wex.Response as HttpWebResponse;
                if (resp != null)
                {
                    return resp;
                }

                Logger.Error("Http-Error:", wex.Message);
            }
            catch (Exception exception)
            {
                Logger.Error("Http-Error:", exception.Message);
            }

            return null;
        }

        /// <summary>
        /// Entries with an empty key or null value are skipped. Content-Type, User-Agent, Accept and
        /// Referer must go through their properties, since HttpWebRequest rejects them in the Headers
        /// collection.
        /// </summary>
        private static void ApplyHeaders(HttpWebRequest request, IDictionary<string, string> headers)
        {
            if (request == null || headers == null || headers.Count == 0)
            {
                return;
            }

            foreach (var kv in headers)
            {
                if (string.IsNullOrEmpty(kv.Key) || kv.Value == null)
                {
                    continue;
                }

                if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = kv.Value;
                }
                else if (string.Equals(kv.Key, "User-Agent", StringComparison.OrdinalIgnoreCase))
                {
                    request.UserAgent = kv.Value;
                }
                else if (string.Equals(kv.Key, "Accept", StringComparison.OrdinalIgnoreCase))
                {
                    request.Accept = kv.Value;
                }
                else if (string.Equals(kv.Key, "Referer", StringComparison.OrdinalIgnoreCase))
                {
                    request.Referer = kv.Value;
                }
                else
                {
                    // Other names go through the Headers indexer, which replaces any existing
                    // value. A header that HttpWebRequest restricts throws here; the caller's
                    // catch logs it and returns null.
                    request.Headers[kv.Key] = kv.Value;
                }
            }
        }

        /// <summary>
        /// Accepts a certificate only when no policy errors were reported, so a name mismatch,
        /// chain error or missing certificate fails the handshake.
        /// </summary>
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }
    }
}
