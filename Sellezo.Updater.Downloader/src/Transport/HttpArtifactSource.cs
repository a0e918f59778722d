/*
 * Downloads hub archives to disk and small documents into memory over HTTP(S), and checks whether
 * an address exists. Each public operation first checks that the address is an absolute http or
 * https URI. It then runs up to MaxAttempts attempts, waiting between them for an exponential
 * back-off through IRetryDelay. Each download attempt sends one GET, copies the body into an
 * IDownloadTarget with a time limit on every read, and returns either null or a failure text.
 * Partial bytes kept from a failed attempt are resumed on the next attempt with an open-ended
 * Range request. A 404, a refused redirect, a hub login failure or an oversized document ends the
 * operation at once, and credentialed requests use a client that does not follow redirects.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace Sellezo.Updater.Downloader.Transport;

/// <summary>
/// HTTP(S) implementation of <see cref="IArtifactSource"/>, owned by this library. It writes
/// large archives straight to disk and resumes them with an RFC 9110 <c>Range</c> request. It
/// refuses to follow a redirect while basic-auth credentials are attached, so they are never
/// forwarded to another location. It accepts only the <c>identity</c> encoding, bounds both
/// timeouts, and uses an exponential back-off capped per attempt. Any transfer that fell short
/// of its advertised <c>Content-Length</c> is treated as a failed attempt.
/// </summary>
public sealed partial class HttpArtifactSource : IArtifactSource, IDisposable
{
    /// <summary>
    /// The per-request <c>Accept-Encoding</c> value that disables gzip content-coding, so the
    /// bytes written to disk are exactly the bytes the server stores.
    /// </summary>
    private const string IdentityEncoding = "identity";
    /// <summary>
    /// Read from the non-validated header collection, so a malformed value still reaches the parse
    /// check in ValidateContentRange.
    /// </summary>
    private const string ContentRangeHeader = "Content-Range";
    private const string AcceptEncodingHeader = "Accept-Encoding";
    private const string UserAgentHeader = "User-Agent";
    private const string BasicScheme = "Basic";
    /// <summary>
    /// Used both as the FileStream buffer size and as the size of the one copy buffer reused for
    /// every read.
    /// </summary>
    private const int BufferSize = 81920;

    /// <summary>
    /// Marker in an exception message that refers to its inner exception. When it is present,
    /// the inner exception's message is appended because it names the actual problem.
    /// </summary>
    private const string InnerExceptionHint = "inner exception";

    /// <summary>
    /// Hub documents and version manifests sit well under 1 MiB; the cap keeps a misdirected or
    /// hostile server from filling memory through <see cref="DownloadString"/>.
    /// </summary>
    private const long MaxDocumentBytes = 1024L * 1024;

    /// <summary>
    /// Upper bound on a single back-off wait; GetRetryDelay returns at most 300 seconds however
    /// many attempts came before.
    /// </summary>
    private const double MaxRetryDelaySeconds = 300;

    private readonly DownloaderSettings _settings;
    private readonly IUpdaterLogger _logger;
    private readonly IRetryDelay _retryDelay;
    /// <summary>
    /// Carries only credentialed requests; its default handler does not follow redirects, so
    /// RunAttemptAsync sees every 3xx status itself.
    /// </summary>
    private readonly HttpClient _hubClient;
    /// <summary>
    /// Carries every anonymous request, including HEAD checks and documents; its default handler
    /// follows redirects on its own.
    /// </summary>
    private readonly HttpClient _publicClient;

    /// <summary>
    /// Limits each single body read and is re-armed after every read, so a large archive may take
    /// any total time as long as bytes keep arriving.
    /// </summary>
    private TimeSpan ReadTimeout => TimeSpan.FromSeconds(_settings.ReadWriteTimeoutSeconds);

    /// <summary>
    /// Initializes a new instance of the <see cref="HttpArtifactSource"/> class with the default
    /// transport handlers and thread-sleep retry delay.
    /// </summary>
    /// <param name="settings">The effective downloader settings.</param>
    /// <param name="logger">The logger for the <c>--verbose</c>/<c>-v</c> transfer trace.</param>
    /// <exception cref="ArgumentNullException">When a constructor argument is <see langword="null"/>.</exception>
    public HttpArtifactSource(DownloaderSettings settings, IUpdaterLogger logger)
        : this(settings, logger, hubHandler: null, publicHandler: null, new ThreadSleepRetryDelay())
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HttpArtifactSource"/> class over the supplied
    /// transport handlers, so the no-auto-redirect contract, the authentication headers and the
    /// resume bookkeeping are exercised in-process instead of against the live hub. The timeouts
    /// come from <paramref name="settings"/>: a blanket <see cref="HttpClient.Timeout"/> would
    /// govern the whole body transfer and abort every download of a real archive, so the bound
    /// on a finished header set and the bound on each body read are applied per call.
    /// </summary>
    /// <param name="settings">The effective downloader settings.</param>
    /// <param name="logger">The logger for the <c>--verbose</c>/<c>-v</c> transfer trace.</param>
    /// <param name="hubHandler">The handler for authenticated transfers, or <see langword="null"/>.</param>
    /// <param name="publicHandler">The handler for unauthenticated transfers, or <see langword="null"/>.</param>
    /// <param name="retryDelay">The back-off delay used between attempts.</param>
    /// <exception cref="ArgumentNullException">When a constructor argument is <see langword="null"/>.</exception>
    public HttpArtifactSource(
        DownloaderSettings settings,
        IUpdaterLogger logger,
        HttpMessageHandler? hubHandler,
        HttpMessageHandler? publicHandler,
        IRetryDelay retryDelay)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _retryDelay = retryDelay ?? throw new ArgumentNullException(nameof(retryDelay));
        // An injected handler is used as given, so the test handler decides its own redirect
        // behavior.
        _hubClient = CreateClient(hubHandler ?? CreateHandler(allowAutoRedirect: false));
        _publicClient = CreateClient(publicHandler ?? CreateHandler(allowAutoRedirect: true));
    }

    /// <summary>
    /// Cookies and automatic decompression are turned off, so no state carries over between
    /// requests and the body reaches the target as the server sent it. Together with the identity
    /// Accept-Encoding, this keeps the stored byte count comparable with Content-Length.
    /// </summary>
    private static SocketsHttpHandler CreateHandler(bool allowAutoRedirect) => new()
    {
        AllowAutoRedirect = allowAutoRedirect,
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false
    };

    /// <summary>
    /// Creates a client whose every governing timeout is applied per request instead of being
    /// frozen into <see cref="HttpClient.Timeout"/>, which would still govern the body stream
    /// started after the header bound and would abort a slow but healthy transfer.
    /// </summary>
    private static HttpClient CreateClient(HttpMessageHandler handler) => new(handler, disposeHandler: true)
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    /// <inheritdoc />
    public void DownloadFile(string source, string target, HubCredentials? credentials)
    {
        // Non-null credentials select the hub client; null sends the request anonymously through
        // the public client.
        Download(source, new FileTarget(target), credentials);
    }

    /// <inheritdoc />
    public string DownloadString(string source)
    {
        // The buffer is limited to MaxDocumentBytes; the using disposes it after ReadText has
        // copied its content into a string.
        using var target = new MemoryTarget(MaxDocumentBytes);

        try
        {
            // Always anonymous, so documents go through the public client, which follows
            // redirects.
            Download(source, target, credentials: null);
        }
        catch (InvalidDataException)
        {
            // In this file only the two size checks raise InvalidDataException. TryDownload does
            // not catch it, so an oversized document fails on its first attempt instead of being
            // retried.
            throw new DownloaderException(DownloaderMessages.DocumentTooLarge(source, MaxDocumentBytes));
        }

        return target.ReadText();
    }

    /// <inheritdoc />
    public bool Exists(string source)
    {
        // Throws before any request when the address is not an absolute http or https URI.
        var uri = CreateUri(source, credentials: null);
        int maxAttempts = _settings.MaxAttempts;
        string? failure = null;

        // If MaxAttempts is zero or less, the loop does not run and the exception below carries a
        // null failure.
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (attempt > 1)
            {
                // The wait depends on the attempt that just failed; for example, the wait before
                // attempt 3 uses completed attempt 2.
                _retryDelay.Wait(GetRetryDelay(attempt - 1));
            }

            // Null means a retryable result (a 5xx status or a network error); true or false ends
            // the loop at once.
            bool? exists = TryProbe(uri, source, attempt, out failure);
            if (exists.HasValue)
            {
                return exists.Value;
            }
        }

        // Reached only after every attempt ended in a retryable failure; failure holds the last
        // one.
        throw new DownloaderException(DownloaderMessages.ScenarioProbeFailed(source, failure));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Both clients were created with disposeHandler set, so an injected handler is disposed
        // here too.
        _hubClient.Dispose();
        _publicClient.Dispose();
    }

    /// <summary>
    /// Responsible for resetting the storage and streaming the response body into it.
    /// </summary>
    /// <remarks>
    /// <see cref="FileTarget"/> streams the body to disk block by block for archives, while
    /// <see cref="MemoryTarget"/> buffers it in memory for the documents read by
    /// <see cref="DownloadString(string)"/>. Both writing and copying stay behind this boundary so
    /// that the resume, stall, truncation and size checks run unchanged against either target.
    /// </remarks>
    private interface IDownloadTarget
    {
        /// <summary>
        /// Gets the number of bytes already held from a previous transfer.
        /// </summary>
        long Length { get; }

        /// <summary>
        /// Gets the largest number of bytes the target accepts before failing as
        /// <see cref="InvalidDataException"/>, which
        /// <see cref="DownloadString(string)"/> turns into a document-size error while
        /// <see cref="DownloadFile(string, string, HubCredentials?)"/> leaves it unbounded.
        /// </summary>
        long MaxLength { get; }

        /// <summary>
        /// Discards any previously stored data before a transfer that starts from scratch.
        /// </summary>
        void Reset();

        /// <summary>
        /// Streams the response body to the target, appending when <paramref name="append"/> is true.
        /// </summary>
        /// <param name="body">The response body stream to read.</param>
        /// <param name="append">Whether to append to existing data instead of replacing it.</param>
        /// <param name="readTimeout">The maximum time to wait for any single read to make progress.</param>
        /// <returns>A task that completes when the write operation finishes.</returns>
        Task WriteAsync(Stream body, bool append, TimeSpan readTimeout);
    }

    /// <summary>
    /// Writes the body straight to the file at the path; Length asks DownloaderFileSystem for the
    /// current file size and Reset deletes the file.
    /// </summary>
    private sealed class FileTarget : IDownloadTarget
    {
        private readonly string _path;

        public FileTarget(string path) => _path = path;

        public long Length => DownloaderFileSystem.GetFileLength(_path);

        /// <summary>
        /// Archives have no size limit, so both the Content-Length pre-check and the copy limit use
        /// long.MaxValue.
        /// </summary>
        public long MaxLength => long.MaxValue;

        public void Reset() => DownloaderFileSystem.DeleteFile(_path);

        public async Task WriteAsync(Stream body, bool append, TimeSpan readTimeout)
        {
            DownloaderFileSystem.EnsureParentDirectory(_path);

            // Append continues after the resumed bytes, and Create truncates the file when the
            // server sent the whole body. FileShare.None keeps other handles out while the copy
            // runs.
            await using var file = new FileStream(
                _path,
                append ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                BufferSize);

            await CopyWithStallTimeoutAsync(body, file, readTimeout, long.MaxValue).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps a document in a MemoryStream; both Length and the remaining size limit are measured on
    /// that stream.
    /// </summary>
    private sealed class MemoryTarget : IDownloadTarget, IDisposable
    {
        private readonly MemoryStream _content = new();

        public MemoryTarget(long maxLength) => MaxLength = maxLength;

        public long Length => _content.Length;

        public long MaxLength { get; }

        public void Reset() => _content.SetLength(0);

        public async Task WriteAsync(Stream body, bool append, TimeSpan readTimeout)
        {
            if (!append)
            {
                _content.SetLength(0);
            }

            // Moves the position to the end so that appended bytes follow the bytes already kept.
            _content.Position = _content.Length;
            // The limit passed on is what remains of MaxLength after the kept bytes; for example,
            // with a 1 MiB cap and 300,000 bytes kept, 748,576 more bytes are accepted.
            await CopyWithStallTimeoutAsync(body, _content, readTimeout, MaxLength - _content.Length).ConfigureAwait(false);
        }

        public string ReadText()
        {
            _content.Position = 0;
            // Decodes as UTF-8 unless a byte-order mark names another encoding; leaveOpen leaves
            // disposal of the stream to the target's own Dispose.
            using var reader = new StreamReader(_content, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            return reader.ReadToEnd();
        }

        public void Dispose() => _content.Dispose();
    }

    /// <summary>
    /// The verdict of one attempt: a success with the stored size, an HTTP failure with its status
    /// code, or a transfer failure with status code 0.
    /// </summary>
    private sealed class AttemptOutcome
    {
        public int StatusCode { get; private init; }

        public string? Failure { get; private init; }

        public long Size { get; private init; }

        /// <summary>
        /// False when the server sent no Content-Length; the size could not be checked, and
        /// HandleOutcome logs that.
        /// </summary>
        public bool ContentLengthReported { get; private init; }

        /// <summary>
        /// Success is the only factory that sets no failure text, so a null Failure marks it.
        /// </summary>
        public bool IsSuccess => Failure is null;

        public static AttemptOutcome Success(long size, bool contentLengthReported) =>
            new() { Size = size, ContentLengthReported = contentLengthReported };

        public static AttemptOutcome HttpFailure(int statusCode, string failure) =>
            new() { StatusCode = statusCode, Failure = failure };

        public static AttemptOutcome TransferFailure(string failure) =>
            new() { Failure = failure };
    }

    /// <summary>
    /// Runs the attempt loop for both kinds of target; the URI is checked once, and the client is
    /// chosen by whether credentials are present.
    /// </summary>
    private void Download(string source, IDownloadTarget target, HubCredentials? credentials)
    {
        var uri = CreateUri(source, credentials);
        var client = credentials is null ? _publicClient : _hubClient;
        int maxAttempts = _settings.MaxAttempts;
        string? failure = null;

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (attempt > 1)
            {
                _retryDelay.Wait(GetRetryDelay(attempt - 1));
            }

            // Null means the attempt stored a complete body; a non-null text is the reason to
            // retry and is kept for the final exception. Failures that must not be retried arrive
            // as exceptions and leave this loop directly.
            failure = TryDownload(client, uri, source, target, credentials, attempt);
            if (failure is null)
            {
                return;
            }
        }

        throw new DownloaderException(DownloaderMessages.DownloadFailed(source, maxAttempts, failure));
    }

    private static Uri CreateUri(string source, HubCredentials? credentials)
    {
        // Only absolute http and https addresses pass, so a relative path is rejected before any
        // network work.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new DownloaderException(DownloaderMessages.UnsupportedAddress(source));
        }

        // Credentials are accepted only with https, so the basic-auth header is not sent over
        // plain http.
        if (credentials is not null && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new DownloaderException(DownloaderMessages.CredentialsOverInsecureConnection(source));
        }

        return uri;
    }

    /// <summary>
    /// Returns true for any 2xx status and false for 404. It throws at once for any other status
    /// below 500, and returns null for a 5xx status or a network error so that Exists retries.
    /// </summary>
    private bool? TryProbe(Uri uri, string source, int attempt, out string? failure)
    {
        failure = null;

        try
        {
            // HEAD asks only for headers, so no body is read and no per-read limit applies; the
            // check is anonymous even for hub addresses.
            using var request = CreateRequest(HttpMethod.Head, uri, credentials: null, resumeFrom: 0);
            // Blocks on the async send; GetResult rethrows the original exception rather than an
            // AggregateException, which the catch filter below depends on.
            using var response = SendAsync(_publicClient, request).GetAwaiter().GetResult();

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }

            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            failure = DescribeStatus(response);
            int statusCode = (int)response.StatusCode;
            if (statusCode < 500)
            {
                throw new DownloaderException(DownloaderMessages.ScenarioProbeFailed(source, failure));
            }

            _logger.WriteLineInfo(DownloaderMessages.HttpErrorOnAttempt(statusCode, attempt, failure));
        }
        catch (Exception exception) when (exception is HttpRequestException or TimeoutException or IOException)
        {
            // The last network failure is returned through the out parameter so that Exists can
            // report it after the final attempt.
            failure = DescribeFailure(exception);
            _logger.WriteLineInfo(DownloaderMessages.NetworkErrorOnAttempt(attempt, failure));
        }

        return null;
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, Uri uri, HubCredentials? credentials, long resumeFrom)
    {
        var request = new HttpRequestMessage(method, uri);

        if (credentials is not null)
        {
            // The token is already the base64 form of user:password built by
            // HubCredentials.Create, so it goes into the header unchanged.
            request.Headers.Authorization = new AuthenticationHeaderValue(BasicScheme, credentials.Token);
        }

        // Sent on every request, because the handlers do not decompress and a body with a
        // content-coding would be written to the target still encoded.
        request.Headers.TryAddWithoutValidation(AcceptEncodingHeader, IdentityEncoding);

        if (!string.IsNullOrWhiteSpace(_settings.UserAgent))
        {
            request.Headers.TryAddWithoutValidation(UserAgentHeader, _settings.UserAgent);
        }

        // Only a positive offset adds a Range header; for example, resumeFrom 4000 produces
        // bytes=4000-, an open range up to the end.
        if (resumeFrom > 0)
        {
            request.Headers.Range = new RangeHeaderValue(resumeFrom, to: null);
        }

        return request;
    }

    /// <summary>
    /// The delay doubles with each completed attempt and is capped at MaxRetryDelaySeconds. With an
    /// initial delay of 5 seconds the waits are 5, 10, 20 and 40 seconds, and from completed
    /// attempt 7 on (5 × 64 = 320) the wait is the 300-second cap.
    /// </summary>
    private TimeSpan GetRetryDelay(int completedAttempt)
    {
        double backoffDelaySeconds = Math.Pow(2, completedAttempt - 1) * _settings.InitialRetryDelaySeconds;
        return TimeSpan.FromSeconds(Math.Min(backoffDelaySeconds, MaxRetryDelaySeconds));
    }

    /// <summary>
    /// Awaits only the headers (ResponseHeadersRead), so ResponseTimeoutSeconds limits the wait for
    /// the status line and headers; the body is read later under the per-read limit.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_settings.ResponseTimeoutSeconds));

        try
        {
            return await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // Only a cancellation from this timer becomes a TimeoutException, which the retry
            // loops treat as a network failure; any other cancellation passes through unchanged.
            throw new TimeoutException(DownloaderMessages.OperationTimedOut);
        }
    }

    /// <summary>
    /// Runs one attempt: it decides whether to resume, sends the request, and turns the outcome
    /// into null or a failure text. Network and file errors become retryable failures, while
    /// DownloaderException and InvalidDataException pass through and end the operation.
    /// </summary>
    private string? TryDownload(
        HttpClient client,
        Uri uri,
        string source,
        IDownloadTarget target,
        HubCredentials? credentials,
        int attempt)
    {
        int maxAttempts = _settings.MaxAttempts;
        // Measured before anything is reset, so a resumed attempt knows how many bytes it already
        // holds.
        long existingSize = target.Length;

        // An HTTP range is a contract with the server: after a failed attempt some bytes may
        // already be on disk, but resuming from a length we did not account for would splice the
        // archive out of order. Anything other than this attempt's own partial bytes is discarded
        // and transferred again from the first byte.
        bool resume = attempt > 1 && existingSize > 0;

        try
        {
            if (resume)
            {
                _logger.WriteLineInfo(DownloaderMessages.AttemptResume(attempt, maxAttempts, existingSize));
            }
            else
            {
                // On the first attempt, any stored bytes date from before this operation and are
                // removed, so every operation starts empty.
                target.Reset();
                _logger.WriteLineInfo(DownloaderMessages.Attempt(attempt, maxAttempts));
            }

            // Passes the kept size only when resuming; 0 sends no Range header.
            var outcome = RunAttemptAsync(
                client,
                uri,
                source,
                target,
                credentials,
                resume ? existingSize : 0L).GetAwaiter().GetResult();

            // HandleOutcome throws for a credentialed 401 and for 404, and those exceptions leave
            // the retry loop.
            return HandleOutcome(outcome, source, target, credentials, attempt);
        }
        catch (Exception exception) when (exception is HttpRequestException or TimeoutException)
        {
            string failure = DescribeFailure(exception);
            _logger.WriteLineInfo(DownloaderMessages.NetworkErrorOnAttempt(attempt, failure));
            return failure;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // File-system and stream errors are retried like network errors but logged with their
            // own message.
            string failure = DescribeFailure(exception);
            _logger.WriteLineInfo(DownloaderMessages.ErrorOnAttempt(attempt, failure));
            return failure;
        }
    }

    /// <summary>
    /// Sends one attempt and copies its body. Everything here runs while the response is alive;
    /// the verdict is returned rather than acted on so that the response can be disposed before
    /// the outcome is interpreted.
    /// </summary>
    private async Task<AttemptOutcome> RunAttemptAsync(
        HttpClient client,
        Uri uri,
        string source,
        IDownloadTarget target,
        HubCredentials? credentials,
        long resumeFrom)
    {
        using var request = CreateRequest(HttpMethod.Get, uri, credentials, resumeFrom);

        using var response = await SendAsync(client, request).ConfigureAwait(false);
        int statusCode = (int)response.StatusCode;

        // With auto-redirect off, a redirect received while credentials are attached is refused,
        // so the basic-auth header never reaches another location.
        if (credentials is not null && statusCode is >= 300 and < 400)
        {
            // TryDownload does not catch DownloaderException, so a refused redirect ends the
            // download with no further attempts; the Location value is reported, not followed.
            throw new DownloaderException(DownloaderMessages.RedirectRefused(
                statusCode,
                response.Headers.Location?.OriginalString,
                source));
        }

        // Any other non-2xx status, including a 3xx that the public client did not follow, is left
        // to HandleOutcome.
        if (!response.IsSuccessStatusCode)
        {
            return AttemptOutcome.HttpFailure(statusCode, DescribeStatus(response));
        }

        // A 200 in answer to a range request means the server ignored the range and sent the whole
        // body; in that case append is false below and the stored bytes are replaced.
        bool serverAcceptedRange = resumeFrom > 0 && response.StatusCode == HttpStatusCode.PartialContent;

        if (serverAcceptedRange)
        {
            // The returned start must equal the kept size; for example, with resumeFrom 4000,
            // bytes 4000-9999/10000 passes and bytes 0-9999/10000 fails.
            string? rangeProblem = ValidateContentRange(response, resumeFrom);
            if (rangeProblem is not null)
            {
                // Drops the kept bytes, so the next attempt finds nothing to resume and asks for
                // the body from the first byte.
                target.Reset();
                return AttemptOutcome.TransferFailure(rangeProblem);
            }
        }

        // Counts the resume offset toward the expected size only when the server honored the
        // range.
        long existingSize = serverAcceptedRange ? resumeFrom : 0L;
        long? contentLength = response.Content.Headers.ContentLength;

        // Rejects a declared size above the target's limit before any body is read. With no
        // Content-Length the lifted comparison is false, and only the limit inside the copy
        // applies.
        if (contentLength + existingSize > target.MaxLength)
        {
            throw new InvalidDataException("The response exceeds the size accepted for this download.");
        }

        await using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        {
            // append equals serverAcceptedRange, so a 206 extends the stored bytes and a 200
            // overwrites them.
            await target.WriteAsync(body, serverAcceptedRange, ReadTimeout).ConfigureAwait(false);
        }

        // Read after WriteAsync has closed its stream, so the size includes every byte written.
        long size = target.Length;

        // Without Content-Length there is nothing to compare, so a copy that reached the end of
        // the body counts as success.
        if (contentLength is null)
        {
            return AttemptOutcome.Success(size, contentLengthReported: false);
        }

        // For example, a resume at 4000 with Content-Length 6000 expects 10000 bytes; holding 9500
        // gives a truncation failure, and the next attempt resumes from 9500.
        long expected = existingSize + contentLength.Value;
        return size == expected
            ? AttemptOutcome.Success(size, contentLengthReported: true)
            : AttemptOutcome.TransferFailure(DownloaderMessages.Truncated(expected, size));
    }

    /// <summary>
    /// Logs a success and returns null, or sorts a failure into retryable (returns its text) or
    /// final (throws).
    /// </summary>
    private string? HandleOutcome(
        AttemptOutcome outcome,
        string source,
        IDownloadTarget target,
        HubCredentials? credentials,
        int attempt)
    {
        if (outcome.IsSuccess)
        {
            if (!outcome.ContentLengthReported)
            {
                _logger.WriteLineInfo(DownloaderMessages.ContentLengthMissing);
            }

            _logger.WriteLineInfo(DownloaderMessages.Downloaded(outcome.Size));
            return null;
        }

        int statusCode = outcome.StatusCode;

        // Status 0 marks a transfer failure, such as a truncation or a bad Content-Range, and is
        // always retried.
        if (statusCode == 0)
        {
            _logger.WriteLineInfo(DownloaderMessages.ErrorOnAttempt(attempt, outcome.Failure));
            return outcome.Failure;
        }

        // A 401 ends the operation only when credentials were sent; an anonymous 401 is retried
        // like other statuses.
        if (statusCode == 401 && credentials is not null)
        {
            throw new DownloaderException(DownloaderMessages.HubLoginFailure);
        }

        // A missing file is not retried; the DownloaderException leaves the attempt loop.
        if (statusCode == 404)
        {
            throw new DownloaderException(DownloaderMessages.FileNotFound(source));
        }

        // A rejected range means the partial data cannot be resumed; the next attempt starts over.
        if (statusCode == 416)
        {
            // Without this reset, the next attempt would send the same Range header and be
            // rejected again.
            target.Reset();
        }

        // Other statuses, such as 403, 500 or 503, are logged and retried.
        _logger.WriteLineInfo(DownloaderMessages.HttpErrorOnAttempt(statusCode, attempt, outcome.Failure));
        return outcome.Failure;
    }

    /// <summary>
    /// Checks that the start of the returned <c>Content-Range</c> matches the requested resume
    /// offset; a missing or unparseable start is rejected, while the end and length are not checked.
    /// </summary>
    private static string? ValidateContentRange(HttpResponseMessage response, long resumeFrom)
    {
        // An absent header becomes an empty string, which then fails the pattern and is reported
        // as unparseable.
        string contentRange = response.Content.Headers.NonValidated.TryGetValues(ContentRangeHeader, out var values)
            ? values.ToString()
            : string.Empty;

        var match = ContentRangeStartPattern().Match(contentRange);

        // NumberStyles.None accepts digits only, and TryParse fails on a value too large for a
        // long.
        if (!match.Success
            || !long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var start))
        {
            return DownloaderMessages.ContentRangeUnparseable(contentRange);
        }

        return start != resumeFrom
            ? DownloaderMessages.ContentRangeMismatch(start, resumeFrom)
            : null;
    }

    /// <summary>
    /// Captures only the number after the bytes unit; matching ignores case, allows surrounding
    /// whitespace, and gives up after one second.
    /// </summary>
    [GeneratedRegex(@"^\s*bytes\s+(\d+)-", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ContentRangeStartPattern();

    /// <summary>
    /// Copies until the body ends. It fails with TimeoutException when one read waits longer than
    /// readTimeout, and with InvalidDataException when more than allowance bytes arrive.
    /// </summary>
    private static async Task CopyWithStallTimeoutAsync(
        Stream body,
        Stream output,
        TimeSpan readTimeout,
        long allowance)
    {
        // One buffer per copy, allocated once and reused for every read.
        var buffer = new byte[BufferSize];
        // Each read gets a new deadline, because CancelAfter is called again at the top of every
        // loop.
        var stall = new CancellationTokenSource();

        try
        {
            long copied = 0;

            while (true)
            {
                stall.CancelAfter(readTimeout);

                int read;
                try
                {
                    read = await body.ReadAsync(buffer.AsMemory(), stall.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stall.IsCancellationRequested)
                {
                    // Cancelling a read surfaces as a cancellation rather than a timeout, so the
                    // condition is rewritten and the retry machinery treats it as normal transport.
                    throw new TimeoutException(DownloaderMessages.OperationTimedOut);
                }

                // A completed read rearms the stall timer. If the armed timer already fired and
                // cancelled, the source is in a failed state and is replaced.
                if (!stall.TryReset())
                {
                    stall.Dispose();
                    stall = new CancellationTokenSource();
                }

                // A read that returns zero bytes marks the end of the body.
                if (read == 0)
                {
                    return;
                }

                copied += read;
                // Checked before writing, so the chunk that crosses the limit is not stored. For
                // example, with an allowance of 1,048,576, reaching 1,048,577 bytes throws and
                // leaves only the earlier chunks in the target.
                if (copied > allowance)
                {
                    throw new InvalidDataException("The response exceeds the size accepted for this download.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            }
        }
        finally
        {
            // Disposes whichever token source is current, including a replacement created inside
            // the loop.
            stall.Dispose();
        }
    }

    /// <summary>
    /// Uses the status enum name when the server sent no reason phrase.
    /// </summary>
    private static string DescribeStatus(HttpResponseMessage response) =>
        DownloaderMessages.HttpStatus((int)response.StatusCode, response.ReasonPhrase ?? response.StatusCode.ToString());

    /// <summary>
    /// Adds the inner message only when the outer message refers to the inner exception; otherwise
    /// the outer message is returned alone.
    /// </summary>
    private static string DescribeFailure(Exception exception)
    {
        return exception.InnerException is not null
            && exception.Message.Contains(InnerExceptionHint, StringComparison.OrdinalIgnoreCase)
                ? $"{exception.Message} {exception.InnerException.Message}"
                : exception.Message;
    }
}
