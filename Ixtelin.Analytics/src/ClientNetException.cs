/*
 * Builds a readable summary of the failed request when the exception is created: URL, method,
 * string body and headers, each capped in length. That summary is returned as Message. Outside
 * debug mode, the values of identifying headers are shortened to a masked form. Subclasses put
 * status or server details around this summary, so every client error shows what was sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// DataReport 过程中引发的异常
    /// </summary>
    public class ClientNetException : Exception
    {
        /// <summary>
        /// These caps count characters. The URL and the body are cut to their first 512 characters.
        /// Header values longer than 256 are shortened separately, further below.
        /// </summary>
        private const int MaxUrlPrintLength = 512;
        private const int MaxBodyPrintLength = 512;

        private const int MaxHeaderPrintLength = 256;

        /// <summary>
        /// When true, header values are printed unmasked, though still length-capped.
        /// </summary>
        private readonly bool _debug;
        private readonly string _message;

        /// <summary>
        /// 创建 <see cref="ClientNetException"/>
        /// </summary>
        public ClientNetException(Exception innerEx, HttpRequestMessage request, bool debug) : base(null, innerEx)
        {
            Request = request;
            _debug = debug;
            // The summary is fixed once, here, so later changes to the request do not change
            // Message. _debug is assigned first because RequestToString reads it.
            _message = RequestToString(request);
        }

        /// <summary>
        /// 创建 <see cref="ClientNetException"/>
        /// </summary>
        public ClientNetException(HttpRequestMessage request, bool debug) : this(null, request, debug)
        {
            Request = request;
        }

        /// <summary>
        /// 发送的请求信息
        /// </summary>
        public HttpRequestMessage Request { get; private set; }

        public override string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// 把请求信息转成字符串
        /// </summary>
        private string RequestToString(HttpRequestMessage request)
        {
            if (request == null)
            {
                // A null request still gives a non-null Message, so callers can always print it.
                return "request is null.";
            }

            StringBuilder stringBuilder = new StringBuilder();

            // print url
            string url = request.RequestUri != null
                ? request.RequestUri.OriginalString
                : string.Empty;
            // For example, a 600-character URL keeps only its first 512 characters. A request
            // without a URI prints "URL:" followed by nothing.
            if (url.Length > MaxUrlPrintLength)
            {
                url = url.Substring(0, MaxUrlPrintLength);
            }

            stringBuilder.Append("URL:");
            stringBuilder.AppendLine(url);

            stringBuilder.Append("METHOD:");
            stringBuilder.Append(request.Method);

            // print content
            if (request.Content is StringContent)
            {
                // Only StringContent bodies are read, and synchronously through Result. Other
                // content types leave the BODY line out of the summary.
                string body = request.Content.ReadAsStringAsync().Result;
                if (body.Length > MaxBodyPrintLength)
                {
                    body = body.Substring(0, MaxBodyPrintLength);
                }

                stringBuilder.AppendLine();
                stringBuilder.Append("BODY:");
                stringBuilder.Append(body);
            }

            // print headers
            stringBuilder.AppendLine();
            stringBuilder.Append("HEADER:");

            if (request.Headers != null)
            {
                foreach (KeyValuePair<string, IEnumerable<string>> kv in request.Headers)
                {
                    stringBuilder.Append(kv.Key);
                    stringBuilder.Append("=");

                    // check if key contains "id", "account", "email", "token" or "authorization"
                    string key = (kv.Key ?? string.Empty).ToLowerInvariant();
                    // A header with several values is joined with commas before masking. For
                    // example, two values a and b become "a,b".
                    string value = string.Join(",", kv.Value) ?? string.Empty;
                    if (!_debug && !string.IsNullOrEmpty(value))
                    {
                        // Outside debug mode, headers whose lowercase name contains id, account,
                        // email, token or authorization are masked, which covers UserID and Authorization.
                        if (key.Contains("id") || key.Contains("account") || key.Contains("email") || key.Contains("token") || key.Contains("authorization"))
                        {
                            // For example, a 40-character token becomes its first 8 characters,
                            // "*", then its last 8, 17 characters in all. "abcdefghij" becomes
                            // "abcdefgh*". "abcde" becomes "abcd*", so a short value always loses
                            // at least its last character.
                            value = value.Length < 17
                            ? value.Substring(0, Math.Min(8, value.Length - 1)) + "*"
                            : value.Substring(0, 8) + "*" + value.Substring(value.Length - 8, 8);
                        }
                    }

                    // This runs after masking, so only unmasked values reach it, that is debug
                    // mode or non-identifying names. Those longer than 256 characters become their
                    // first 8 characters, "*", and their last 8.
                    if (value.Length > MaxHeaderPrintLength)
                    {
                        value = value.Length < 17
                            ? value.Substring(0, MaxHeaderPrintLength)
                            : value.Substring(0, 8) + "*" + value.Substring(value.Length - 8, 8);
                    }

                    stringBuilder.Append(value);
                    stringBuilder.Append('|');
                }

                // Removes the '|' after the last header, so the line reads
                // "HEADER:Name=value|Name=value". With no headers it stays just "HEADER:".
                if (request.Headers.Any())
                {
                    stringBuilder.Remove(stringBuilder.Length - 1, 1);
                }
            }

            return stringBuilder.ToString();
        }
    }
}
