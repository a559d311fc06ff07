/*
 * Sends web trigger HTTP requests described by a configuration string parsed on each call.
 * BuildRequestInfo decrypts secrets, expands @ variables, moves URL credentials into a Basic
 * Authorization header and adds a delivery id. For methods other than GET and HEAD it also builds
 * a JSON body, signed when a signing secret is set. Synchronous triggers send once and throw on
 * failure. Fire-and-forget triggers run on a background task limited by this instance's semaphore,
 * retry transient failures with caller-supplied backoff, and only log the outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.Triggers
{
    internal class WebTriggerClient : IWebTriggerClient
    {
        /// <summary>
        /// The semaphore belongs to this instance, so the limit on fire-and-forget triggers in
        /// flight applies per client.
        /// </summary>
        internal WebTriggerClient(
            HttpClient httpClient,
            FlexibleBufferPool bufferPool,
            Func<int, TimeSpan> getAttemptBackoff)
        {
            mHttpClient = httpClient;
            mBufferPool = bufferPool;
            mGetAttemptBackoff = getAttemptBackoff;
            mThrottle = new SemaphoreSlim(FIRE_AND_FORGET_MAX_CONCURRENT_REQUESTS);
        }

        void IWebTriggerClient.ExecuteTrigger(
            string uri,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage)
        {
            // A configuration that does not parse throws before any request is made, in both
            // modes.
            if (!ParseWebTriggerConfig.TryParse(uri, out WebTriggerConfig config))
                throw new Exception($"Invalid web trigger configuration: {uri}");

            // Returns to the caller before the request is sent. The caller's dictionaries, raw
            // input and line list are read later on the background task.
            if (config.FireAndForget)
            {
                // The task is discarded, and ExecuteFireAndForget logs its own failures instead of
                // surfacing them.
                _ = Task.Run(() => ExecuteFireAndForget(
                    config,
                    environmentVariables,
                    plasticVariables,
                    rawInput,
                    inputLines,
                    humanReadableMessage,
                    mGetAttemptBackoff,
                    mBufferPool,
                    mHttpClient,
                    mThrottle));
                return;
            }

            ExecuteSync(
                config,
                environmentVariables,
                plasticVariables,
                rawInput,
                inputLines,
                humanReadableMessage,
                mBufferPool,
                mHttpClient);
        }

        /// <summary>
        /// Blocks on HttpClient.Send, and transport errors propagate as thrown. A non-success
        /// status is logged with credentials removed from the URL and then thrown as an Exception
        /// carrying the response body.
        /// </summary>
        static void ExecuteSync(
            WebTriggerConfig config,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage,
            FlexibleBufferPool bufferPool,
            HttpClient httpClient)
        {
            RequestInfo info = BuildRequestInfo(
                config,
                environmentVariables,
                plasticVariables,
                rawInput,
                inputLines,
                humanReadableMessage,
                bufferPool);

            using HttpRequestMessage request = CreateHttpRequestMessage(info);
            using HttpResponseMessage response = httpClient.Send(request);
            if (response.IsSuccessStatusCode)
                return;

            string errorContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            mLog.ErrorFormat(
                "Web trigger to '{0}': failed ({1}): {2}",
                GetLoggableUrl(config.Url),
                (int)response.StatusCode,
                errorContent);

            throw new Exception(errorContent);
        }

        /// <summary>
        /// Waits for a throttle slot, builds the request data once, then tries up to MAX_ATTEMPTS
        /// times. Success, a non-transient status or a refused address ends it at once. A transient
        /// status, any other HttpRequestException or a timeout waits getAttemptBackoff(attempt) and
        /// retries. With 4 attempts, backoff is asked for attempts 1 to 3 and the fourth failure is
        /// logged as final. The slot stays held across the delays.
        /// </summary>
        static async Task ExecuteFireAndForget(
            WebTriggerConfig config,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage,
            Func<int, TimeSpan> getAttemptBackoff,
            FlexibleBufferPool bufferPool,
            HttpClient httpClient,
            SemaphoreSlim throttle)
        {
            // Taken from the configured URL before variable expansion, with any user info removed,
            // so log lines do not show URL credentials.
            string loggableUrl = GetLoggableUrl(config.Url);
            await throttle.WaitAsync().ConfigureAwait(false);
            try
            {
                // Built once, so every attempt carries the same delivery id and signature.
                RequestInfo info = BuildRequestInfo(
                    config,
                    environmentVariables,
                    plasticVariables,
                    rawInput,
                    inputLines,
                    humanReadableMessage,
                    bufferPool);

                for (int attempt = 1; attempt <= MAX_ATTEMPTS; attempt++)
                {
                    string failureReason;
                    try
                    {
                        using HttpRequestMessage request = CreateHttpRequestMessage(info);
                        using HttpResponseMessage response = await httpClient
                            .SendAsync(request)
                            .ConfigureAwait(false);

                        if (response.IsSuccessStatusCode)
                            return;

                        string errorContent = await response.Content
                            .ReadAsStringAsync()
                            .ConfigureAwait(false);
                        // Long bodies are cut to MAX_LOGGED_ERROR_CONTENT (2000) characters plus
                        // "..." before logging.
                        if (errorContent.Length > MAX_LOGGED_ERROR_CONTENT)
                            errorContent = errorContent.Substring(0, MAX_LOGGED_ERROR_CONTENT) + "...";

                        int statusCode = (int)response.StatusCode;
                        // Statuses such as 400 or 404 are not retried: the error is logged once
                        // and the task ends.
                        if (!IsTransientStatus(statusCode))
                        {
                            mLog.ErrorFormat(
                                "Web trigger to '{0}': failed ({1}): {2}",
                                loggableUrl,
                                statusCode,
                                errorContent);
                            return;
                        }

                        failureReason = $"({statusCode}) - {errorContent}";
                    }
                    catch (HttpRequestException e) when (IsAddressNotAllowed(e))
                    {
                        // The when filter routes a socket AccessDenied here ahead of the general
                        // HttpRequestException catch, and this case is not retried.
                        mLog.ErrorFormat(
                            "Web trigger to '{0}': refused, its address is not allowed",
                            loggableUrl);
                        return;
                    }
                    catch (HttpRequestException e)
                    {
                        // Includes the status code in the reason when the exception carries one.
                        failureReason = e.StatusCode == null
                            ? e.Message
                            : $"({(int)e.StatusCode.Value}) - {e.Message}";
                    }
                    catch (TaskCanceledException)
                    {
                        // HttpClient reports its timeout as TaskCanceledException, so a timed-out
                        // attempt is retried like a transient failure.
                        failureReason = "Timeout";
                    }

                    if (attempt == MAX_ATTEMPTS)
                    {
                        mLog.ErrorFormat(
                            "Web trigger to '{0}': failed all {1} attempts: {2}",
                            loggableUrl,
                            MAX_ATTEMPTS,
                            failureReason);
                        return;
                    }

                    // getAttemptBackoff receives the 1-based number of the attempt that just
                    // failed.
                    TimeSpan delay = getAttemptBackoff(attempt);
                    mLog.WarnFormat(
                        "Web trigger to '{0}': failed attempt {1}/{2}: {3}. Retrying in {4}s.",
                        loggableUrl,
                        attempt,
                        MAX_ATTEMPTS,
                        failureReason,
                        delay.TotalSeconds);

                    await Task.Delay(delay).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // Catches what escapes the loop, such as failures in BuildRequestInfo or the
                // backoff delegate, so failures inside the try do not fault the discarded task.
                mLog.ErrorFormat(
                    "Web trigger to '{0}' error: {1}{2}{3}",
                    loggableUrl,
                    e.Message,
                    Environment.NewLine,
                    e.StackTrace);
            }
            finally
            {
                // Released on every path, early returns included, so a slot is never kept after a
                // trigger ends.
                throttle.Release();
            }
        }

        /// <summary>
        /// Secrets are decrypted before any variable expansion, so the URL, headers and signing key
        /// get decrypted values. User info is read for the Authorization header before it is
        /// stripped from the URI. The signature is computed over the exact body string that is
        /// later sent.
        /// </summary>
        static RequestInfo BuildRequestInfo(
            WebTriggerConfig config,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage,
            FlexibleBufferPool bufferPool)
        {
            // Rewrites SigningSecret and Variables in the config object itself. Each
            // ExecuteTrigger call parses its own config.
            DecryptSecrets(config, plasticVariables, bufferPool);

            // A URL that is still invalid after expansion throws UriFormatException here.
            Uri uri = new Uri(ReplaceVariables(config.Url, config.Variables));

            // Capacity covers the configured headers plus Authorization, delivery id and
            // signature.
            List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>(config.Headers.Count + 3);
            foreach (KeyValuePair<string, string> header in config.Headers)
            {
                headers.Add(new KeyValuePair<string, string>(
                  header.Key,
                  ReplaceVariables(header.Value, config.Variables)));
            }

            // Only user info containing a colon becomes a header: "user:pass" gives "Basic
            // dXNlcjpwYXNz". Percent escapes are decoded first, so an encoded character in the
            // password is sent as itself.
            if (ContainsBasicAuthentication(uri.UserInfo))
            {
                headers.Add(new KeyValuePair<string, string>(
                    AUTHORIZATION_HEADER,
                    GetBasicAuthenticationValue(Uri.UnescapeDataString(uri.UserInfo))));
            }

            headers.Add(new KeyValuePair<string, string>(
                DELIVERY_ID_HEADER,
                Guid.NewGuid().ToString()));

            // User info is removed whether or not it became a header, so credentials never stay in
            // the request URI.
            uri = GetUriWithoutUserInfo(uri);

            // GET and HEAD get neither a body nor a signature.
            if (!MethodAllowsRequestBody(config.HttpMethod))
            {
                return new RequestInfo(
                    config.HttpMethod,
                    uri,
                    headers,
                    null);
            }

            string body = GetSerializedData(
                environmentVariables,
                config.JsonInput,
                rawInput,
                inputLines,
                FormatWebTriggerMessage.HumanReadableMessageToString(humanReadableMessage));

            // No signature header is added when there is no secret or the body is empty.
            if (string.IsNullOrEmpty(config.SigningSecret) || string.IsNullOrEmpty(body))
            {
                return new RequestInfo(
                    config.HttpMethod,
                    uri,
                    headers,
                    body);
            }

            // The value is the HMAC-SHA256 of the UTF-8 body, keyed by the expanded secret,
            // written as 64 lowercase hex characters.
            headers.Add(new KeyValuePair<string, string>(
                SIGNATURE_HEADER,
                ConvertToHexStringLower(SignBody(
                    body,
                    ReplaceVariables(config.SigningSecret, config.Variables),
                    bufferPool))));

            return new RequestInfo(
                config.HttpMethod,
                uri,
                headers,
                body);
        }

        /// <summary>
        /// The key may be null when the workspace provides none. Whether each value changes is left
        /// to DecryptIfNeeded.
        /// </summary>
        static void DecryptSecrets(
            WebTriggerConfig config,
            Dictionary<string, string> plasticVariables,
            FlexibleBufferPool bufferPool)
        {
            byte[] encryptionKey = TryGetEncryptionKey(plasticVariables);
            config.SigningSecret = DecryptWebTriggerSecret.DecryptIfNeeded(
                config.SigningSecret,
                encryptionKey,
                bufferPool);

            // Entries are replaced by index because KeyValuePair cannot be modified. Keys stay as
            // they are.
            for (int i = 0; i < config.Variables.Count; i++)
            {
                KeyValuePair<string, string> variable = config.Variables[i];
                config.Variables[i] = new KeyValuePair<string, string>(
                    variable.Key,
                    DecryptWebTriggerSecret.DecryptIfNeeded(
                        variable.Value,
                        encryptionKey,
                        bufferPool));
            }
        }

        /// <summary>
        /// Returns null when the variables, the key entry or its value is missing or empty. A value
        /// that is not valid Base64 throws FormatException.
        /// </summary>
        static byte[] TryGetEncryptionKey(Dictionary<string, string> plasticVariables)
        {
            if (plasticVariables == null)
                return null;

            if (!plasticVariables.TryGetValue(
                    WORKSPACE_ENCRYPTION_KEY_VARIABLE,
                    out string base64Key))
            {
                return null;
            }

            if (string.IsNullOrEmpty(base64Key))
                return null;

            return Convert.FromBase64String(base64Key);
        }

        /// <summary>
        /// A SocketException with AccessDenied as the inner exception marks a destination the
        /// socket layer refused.
        /// </summary>
        static bool IsAddressNotAllowed(HttpRequestException e)
        {
            return e.InnerException is System.Net.Sockets.SocketException socketException
                && socketException.SocketErrorCode == System.Net.Sockets.SocketError.AccessDenied;
        }

        /// <summary>
        /// Retried statuses: 408, 429 and 500 to 599.
        /// </summary>
        static bool IsTransientStatus(int statusCode)
        {
            return statusCode == (int)System.Net.HttpStatusCode.RequestTimeout  // 408
                || statusCode == (int)System.Net.HttpStatusCode.TooManyRequests // 429
                || (statusCode >= (int)System.Net.HttpStatusCode.InternalServerError && statusCode < 600); // 5xx
        }

        /// <summary>
        /// "user" alone is not treated as Basic credentials, but "user:" is.
        /// </summary>
        static bool ContainsBasicAuthentication(string userInfo)
        {
            return !string.IsNullOrEmpty(userInfo) && userInfo.Contains(':');
        }

        /// <summary>
        /// A fresh message is built per send, since an HttpRequestMessage cannot be sent twice.
        /// Headers from RequestInfo are added without validation, and the body goes out as UTF-8
        /// JSON content. If anything throws before the caller's using takes ownership, the message
        /// is disposed here.
        /// </summary>
        static HttpRequestMessage CreateHttpRequestMessage(RequestInfo info)
        {
            HttpRequestMessage request = new HttpRequestMessage(info.Method, info.Uri);
            try
            {
                request.Headers.Add(
                    ACCEPT_HEADER,
                    CONTENT_TYPE_PLAIN_TEXT);

                foreach (KeyValuePair<string, string> header in info.Headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                if (info.Body != null)
                {
                    request.Content = new StringContent(
                        info.Body,
                        Encoding.UTF8,
                        CONTENT_TYPE_APPLICATION_JSON);
                }

                return request;
            }
            catch
            {
                request.Dispose();
                throw;
            }
        }

        static bool MethodAllowsRequestBody(HttpMethod method)
        {
            return method != HttpMethod.Get && method != HttpMethod.Head;
        }

        /// <summary>
        /// The environment variables form the top-level JSON object. content and INPUT are set
        /// after them, so they replace variables of the same name. With JsonInput, INPUT is the raw
        /// input if present, else the non-empty line list, else null. Without it, INPUT is a string
        /// holding the lines as a JSON array: lines a and b give the string ["a","b"], and null
        /// lines give "[]".
        /// </summary>
        static string GetSerializedData(
            Dictionary<string, string> environmentVariables,
            bool jsonInput,
            object rawInput,
            List<string> inputLines,
            string humanReadableMessage)
        {
            Dictionary<string, object> values =
                new Dictionary<string, object>(environmentVariables.Count + 2);

            foreach (KeyValuePair<string, string> variable in environmentVariables)
            {
                values[variable.Key] = variable.Value;
            }

            values[CONTENT_KEY] = humanReadableMessage;

            values[INPUT_KEY] = jsonInput
                ? rawInput ?? (inputLines != null && inputLines.Count > 0 ? inputLines : null)
                : Serialize(inputLines ?? new List<string>(0));

            return Serialize(values);
        }

        /// <summary>
        /// IncludeFields makes public fields, not only properties, part of the JSON, which affects
        /// raw input objects.
        /// </summary>
        static string Serialize(object value)
        {
            return JsonSerializer.Serialize(value, mJsonSerializerOptions);
        }

        /// <summary>
        /// Clears user and password. A URI without user info is returned unchanged.
        /// </summary>
        static Uri GetUriWithoutUserInfo(Uri uri)
        {
            if (string.IsNullOrEmpty(uri.UserInfo))
                return uri;

            UriBuilder builder = new UriBuilder(uri)
            {
                UserName = string.Empty,
                Password = string.Empty
            };

            return builder.Uri;
        }

        /// <summary>
        /// A string that is not an absolute URI, or that has no user info, is logged as given.
        /// </summary>
        static string GetLoggableUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || string.IsNullOrEmpty(uri.UserInfo))
                return url;

            return GetUriWithoutUserInfo(uri).ToString();
        }

        static string ReplaceVariables(string text, List<KeyValuePair<string, string>> variables)
        {
            if (variables.Count == 0 || text.IndexOf(EXPANDABLE_VARIABLE_PREFIX) < 0)
                return text;

            string result = text;
            foreach (KeyValuePair<string, string> variable in variables)
            {
                result = result.Replace(
                    EXPANDABLE_VARIABLE_PREFIX + variable.Key,
                    variable.Value);
            }

            return result;
        }

        /// <summary>
        /// Encodes the unescaped user info as ISO-8859-1, then Base64, behind the "Basic " scheme.
        /// </summary>
        static string GetBasicAuthenticationValue(string userInfo)
        {
            return BASIC_AUTH_SCHEME + Convert.ToBase64String(
                Encoding.GetEncoding("ISO-8859-1").GetBytes(userInfo));
        }

        /// <summary>
        /// Encodes the body into a pooled buffer that can be longer than needed, so only
        /// bytesWritten bytes are hashed. The buffer goes back to the pool even when hashing
        /// throws.
        /// </summary>
        static byte[] SignBody(
            string body,
            string secret,
            FlexibleBufferPool bufferPool)
        {
            int bufferSize = Encoding.UTF8.GetByteCount(body);
            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(bufferSize);
            try
            {
                int bytesWritten = Encoding.UTF8.GetBytes(
                    body,
                    0,
                    body.Length,
                    buffer,
                    0);

                using HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));

                return hmac.ComputeHash(
                    buffer,
                    0,
                    bytesWritten);
            }
            finally
            {
                bufferPool.ReturnBuffer(buffer);
            }
        }

        static string ConvertToHexStringLower(byte[] bytes)
        {
            // Convert.ToHexString gives uppercase, while the header uses lowercase.
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        static readonly JsonSerializerOptions mJsonSerializerOptions = new JsonSerializerOptions
        {
            IncludeFields = true
        };

        /// <summary>
        /// Messages go to the logger named TriggerProcess.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("TriggerProcess");

        readonly HttpClient mHttpClient;
        readonly FlexibleBufferPool mBufferPool;
        readonly Func<int, TimeSpan> mGetAttemptBackoff;
        readonly SemaphoreSlim mThrottle;

        /// <summary>
        /// Number of fire-and-forget requests allowed in flight per client instance.
        /// </summary>
        const int FIRE_AND_FORGET_MAX_CONCURRENT_REQUESTS = 50;
        /// <summary>
        /// Total tries, counting the first one.
        /// </summary>
        const int MAX_ATTEMPTS = 4;
        const int MAX_LOGGED_ERROR_CONTENT = 2000;

        const string INPUT_KEY = "INPUT";
        const string CONTENT_KEY = "content";
        const string SIGNATURE_HEADER = "X-UVCS-Signature";
        const string DELIVERY_ID_HEADER = "X-UVCS-DeliveryId";
        const string AUTHORIZATION_HEADER = "Authorization";
        const string ACCEPT_HEADER = "Accept";
        const string CONTENT_TYPE_PLAIN_TEXT = "text/plain";
        const string CONTENT_TYPE_APPLICATION_JSON = "application/json";
        const string BASIC_AUTH_SCHEME = "Basic ";
        /// <summary>
        /// Plastic variable holding the Base64 key used to decrypt secrets.
        /// </summary>
        const string WORKSPACE_ENCRYPTION_KEY_VARIABLE = "_privateTriggerEncryptionKey";
        const char EXPANDABLE_VARIABLE_PREFIX = '@';

        /// <summary>
        /// Request data built once and reused to create a new message for every attempt.
        /// </summary>
        sealed class RequestInfo
        {
            internal readonly HttpMethod Method;
            internal readonly Uri Uri;
            internal readonly IReadOnlyList<KeyValuePair<string, string>> Headers;
            internal readonly string Body;

            internal RequestInfo(
                HttpMethod method,
                Uri uri,
                IReadOnlyList<KeyValuePair<string, string>> headers,
                string body)
            {
                Method = method;
                Uri = uri;
                Headers = headers;
                Body = body;
            }
        }
    }
}
