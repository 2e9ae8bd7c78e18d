/*
 * Downloads a URL to a local file after asking the external EProxy.exe helper which proxy to use.
 * GetProxy runs that helper under its own timeout, linked to the caller's token. It returns the
 * first output line, or null for DIRECT, a missing helper or any failure, so both download paths
 * fall back to a direct connection. Curl.Download hands the proxy and a whole-second --max-time to
 * a curl process, then maps its exit code and cancellation to TimeoutException or
 * TaskCanceledException. Http.Download streams the response through an HttpClient cached per proxy
 * and deletes the output file on every failure. RedactProxy masks credentials before any proxy
 * value is logged.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Microsoft.Extensions.Logging;

namespace BelneVan.Adem.Agents.Core;

/// <summary>
/// FileDownloader Tool
/// </summary>
public static class FileDownloader
{
    /// <summary>
    /// Get the proxy for the specified URL.
    /// </summary>
    /// <remarks>
    /// The proxy value is the raw value as returned from EProxy.exe, a string of URL ["USER:PASS@"] + HOST + [":" + PORT].
    /// 
    /// Null is returned when EProxy.exe returns "DIRECT" or when the proxy cannot be resolved.
    /// 
    /// </remarks>
    /// <param name="logger"></param>
    /// <param name="sourceUrl"></param>
    /// <param name="timeout"></param>
    /// <param name="cancellationToken"></param>
    public static async Task<string?> GetProxy(ILogger logger, string sourceUrl, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The helper is looked up by a relative path, so it resolves against the process's current
        // directory. If it is not there, the download goes ahead without a proxy.
        var eproxyPath = "EProxy.exe";
        if (!File.Exists(eproxyPath))
        {
            logger.LogWarning("Unable to resolve proxy for {url}, {eproxy} doesn't exist.", sourceUrl, eproxyPath);
            return null;
        }

        try
        {
            
            // Either the timeout or the caller's token, whichever comes first, cancels the helper
            // run.
            using var timeoutSource = new CancellationTokenSource(timeout);
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token, cancellationToken);
            var result = await ShellExecutor.Execute(eproxyPath, linkedTokenSource.Token, true, "--tool", sourceUrl);
            if (!result.Succeeded)
            {
                logger.LogWarning("Unable to resolve proxy for {url}, {eproxy} failed with code {code}: {errorOutput}.", sourceUrl, eproxyPath, result.ReturnCode, result.ErrorOutput);
                return null;
            }

            // Output is split on CRLF, with blank entries dropped and the rest trimmed, so the
            // first non-empty line is used. For example, output "\r\n host:8080 \r\n" gives
            // "host:8080". A successful run never yields an empty proxy string.
            var lines = result.Output.Split("\r\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length == 0)
            {
                logger.LogWarning("Unable to resolve proxy for {url}, {eproxy} returned no output.", sourceUrl, eproxyPath);
                return null;
            }

            var proxy = lines[0];
            // The check ignores case, so "direct" or "Direct" also means no proxy.
            if (proxy.ToUpperInvariant() == "DIRECT")
            {
                logger.LogInformation("Bypassing proxy for {url}, {eproxy} returned {proxy}.", sourceUrl, eproxyPath, proxy);
                return null;
            }

            logger.LogInformation("Using proxy for {url}, {eproxy} returned {proxy}.", sourceUrl, eproxyPath, RedactProxy(proxy));
            return proxy;
        }
        catch (Exception e)
        {
            // Any exception, including one caused by cancellation, ends in a null proxy rather
            // than propagating to the caller.
            logger.LogError("Bypassing proxy for {url}, error running {eproxy}: {exception}", sourceUrl, eproxyPath, e);
            return null;
        }
    }

    /// <summary>
    /// Hide the user credentials of a proxy value before it is logged.
    /// </summary>
    private static string RedactProxy(string proxy)
    {
        // LastIndexOf is used so that a password containing '@' is still hidden in full. A value
        // with no '@' has no credentials and is returned unchanged.
        var at = proxy.LastIndexOf('@');
        if (at < 0)
            return proxy;

        var schemeEnd = proxy.IndexOf("://", StringComparison.Ordinal);
        var prefix = schemeEnd >= 0 && schemeEnd < at ? proxy[..(schemeEnd + 3)] : string.Empty;
        return prefix + "***@" + proxy[(at + 1)..];
    }

    /// <summary>
    /// Helper class for file download via curl.
    /// </summary>
    public static class Curl
    {
        // Exit code on error due to timeout
        const int CurlTimeoutExitCode = 28;

        /// <summary>
        /// Smaller timeouts are raised to this value before the proxy lookup, so the lookup also
        /// gets at least two seconds.
        /// </summary>
        private static readonly TimeSpan MinimumTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Download file using curl.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="sourceUrl">The URL.</param>
        /// <param name="outputPathName">The path&filename of the output file.</param>
        /// <param name="curlPath">The full path to curl binary.</param>
        /// <param name="eventType">AgentLogEvent event type</param>
        /// <param name="timeout">Timeout when curl hangs, raised to the minimum timeout when smaller</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="ArgumentException">Thrown when <paramref name="sourceUrl"/>, <paramref name="outputPathName"/> or <paramref name="curlPath"/> is null or white space.</exception>
        /// <exception cref="TimeoutException">Thrown when given <paramref name="timeout"/> duration is reached when download for <paramref name="sourceUrl"/>.</exception>
        /// <exception cref="TaskCanceledException">Thrown when the download is canceled</exception>
        public static async Task Download(ILogger logger, string sourceUrl, string outputPathName, string curlPath, Dem.Protobuf.AgentLogEventType eventType,
            TimeSpan timeout, CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sourceUrl);
            ArgumentException.ThrowIfNullOrWhiteSpace(outputPathName);
            ArgumentException.ThrowIfNullOrWhiteSpace(curlPath);

            if (timeout < MinimumTimeout)
            {
                logger.LogWarning("{timeout} is less than the minimum timeout {MinimumTimeout}, ignoring and using the minimum",timeout, MinimumTimeout);
                timeout = MinimumTimeout;
            }
            
            // The proxy lookup gets the same timeout as the download, so the worst-case wait is
            // about twice the timeout plus one second. For example, a 10 s timeout can spend up to
            // 10 s in EProxy and 11 s waiting on curl.
            var proxy = await FileDownloader.GetProxy(logger, sourceUrl, timeout, cancellationToken);
            
            //Make sure curl actually times out before the client-side CancellationToken is canceled and throws TimeoutException
            TimeSpan clientSideTimeout = timeout + TimeSpan.FromSeconds(1);
            // The client-side timer starts only here, after the proxy lookup. It is linked with
            // the caller's token so that either one cancels the curl process.
            using var timeoutSource = new CancellationTokenSource(clientSideTimeout);
            var timeoutToken = timeoutSource.Token;
            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutToken, cancellationToken);
            
            try
            {
                // curl gets whole seconds, rounded up; for example, 2.3 s becomes "3". Since
                // ceil(t) is always below t + 1, curl's own limit still runs out before the
                // client-side one.
                var secondsStr = ((int)Math.Ceiling(timeout.TotalSeconds)).ToString(CultureInfo.InvariantCulture);

                var args = BuildArgs(sourceUrl, secondsStr, outputPathName, proxy);
                // A second argument list is built only for logging, so credentials never reach the
                // log while the real list still carries them.
                var loggedArgs = proxy == null ? args : BuildArgs(sourceUrl, secondsStr, outputPathName, RedactProxy(proxy));

                //Use --fail (-f) to make curl exit with an error upon server error, for more information see https://curl.se/docs/manpage.html#-f
                logger.LogInformation("Executing {curlPath} {args}", curlPath, loggedArgs);
                var result = await ShellExecutor.Execute(curlPath, linkedSource.Token, true, args.ToArray());
                if (!result.Succeeded)
                {
                    // An unsuccessful result is wrapped in ShellException so the handler below can
                    // inspect the exit code.
                    throw new ShellException(result);
                }
            }
            catch (ShellException e)
            {
                // If curl times out
                if (e.Result?.ReturnCode == CurlTimeoutExitCode)
                {
                    // This check comes before e.Canceled, so a timeout reported by curl becomes a
                    // TimeoutException even if cancellation was also flagged.
                    var errorMsg = $"Timeout from curl after waiting for {timeout}.";
                    AgentLogUtil.LogError(logger, eventType, errorMsg);
                    throw new TimeoutException(errorMsg, e);
                }
                if (e.Canceled)
                {
                    // Cancellation reported through ShellException becomes a TaskCanceledException
                    // that names the URL and keeps the original as its inner exception.
                    var errorMsg = "Download from '" + sourceUrl + "' is canceled.";
                    AgentLogUtil.LogError(logger, eventType, errorMsg);
                    throw new TaskCanceledException(errorMsg, e);
                }
                // Any other failure, such as an HTTP error status that --fail turns into a
                // non-zero exit, propagates as the original ShellException.
                throw;
            }
            catch (TaskCanceledException)
            {
                // Reached when a TaskCanceledException escapes from the shell call directly. The
                // partial file is removed, and any deletion error is ignored so the original
                // cancellation is the one rethrown.
                if (File.Exists(outputPathName))
                {
                    try
                    {
                        //Cleanup the output file 
                        File.Delete(outputPathName);
                    }
                    catch
                    {
                    }
                }

                throw;
            }
            catch (Exception e)
                when (e.InnerException is TaskCanceledException && timeoutToken.IsCancellationRequested) // When curl gets hanged and does not timeout by itself
            {
                // The filter matches only when the client-side timer fired, not the caller's
                // token, which means curl did not stop on its own --max-time.
                var errorMsg = $"Timeout after waiting for {clientSideTimeout}.";
                AgentLogUtil.LogError(logger, eventType, errorMsg);
                throw new TimeoutException(errorMsg, e);
            }
        }

        internal static List<string> BuildArgs(string sourceUrl, string maxTime, string outputPathName, string? proxy)
        {
            var args = new List<string>
            {
                sourceUrl,
                "--max-time", maxTime,
                "--fail",
                "--output", outputPathName
            };
            if (proxy != null)
            {
                args.Add("--proxy");
                args.Add(proxy);
            }
            
            return args;
        }
    }

    /// <summary>
    /// Http-based file downloader (replaces curl.exe)
    /// </summary>
    public static class Http
    {
        private static readonly TimeSpan MinimumTimeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Clients are keyed by proxy string, or "direct", so each proxy keeps its own handler and
        /// connection pool across downloads.
        /// </summary>
        private static readonly int MaxCachedClients = 10;
        private static readonly ConcurrentDictionary<string, HttpClient> _clientCache = new();

        /// <summary>
        /// Download file using HTTP (.NET native).
        /// Supports both HTTP and HTTPS url.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="sourceUrl">The URL.</param>
        /// <param name="outputPathName">The path&filename of the output file.</param>
        /// <param name="eventType">The AgentLog event type</param>
        /// <param name="timeout">Timeout when download hangs</param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="ArgumentException">Thrown when <paramref name="sourceUrl"/> or <paramref name="outputPathName"/> is null or white space.</exception>
        /// <exception cref="TimeoutException">Thrown when given <paramref name="timeout"/> duration is reached when download for <paramref name="sourceUrl"/>.</exception>
        /// <exception cref="TaskCanceledException">Thrown when the download is canceled</exception>
        public static async Task Download(
            ILogger logger,
            string sourceUrl,
            string outputPathName,
            Dem.Protobuf.AgentLogEventType eventType,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sourceUrl);
            ArgumentException.ThrowIfNullOrWhiteSpace(outputPathName);

            // Validate output directory exists
            var outputDir = Path.GetDirectoryName(outputPathName);
            // A bare file name has an empty directory part, so it skips this check and is written
            // relative to the current directory.
            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            {
                throw new DirectoryNotFoundException($"Output directory does not exist: {outputDir}");
            }

            // Enforce minimum timeout
            if (timeout < MinimumTimeout)
            {
                logger.LogInformation("Timeout {timeout} is less than minimum {MinimumTimeout}, using minimum", timeout, MinimumTimeout);
                timeout = MinimumTimeout;
            }

            // Detect proxy using FileDownloader.GetProxy (preserves EProxy.exe integration)
            var proxy = await FileDownloader.GetProxy(logger, sourceUrl, timeout, cancellationToken);
            if (proxy != null)
            {
                logger.LogDebug("Using proxy: {proxy}", RedactProxy(proxy));
            }

            // Get or create cached HttpClient
            var proxyKey = string.IsNullOrEmpty(proxy) ? "direct" : proxy;

            // Clear cache if limit reached to prevent unbounded growth
            if (_clientCache.Count >= MaxCachedClients && !_clientCache.ContainsKey(proxyKey))
            {
                logger.LogDebug("HttpClient cache limit reached ({limit}), clearing cache", MaxCachedClients);
                _clientCache.Clear();
            }

            // Under concurrency, GetOrAdd keeps one client per key, even if the factory runs more
            // than once.
            var httpClient = _clientCache.GetOrAdd(proxyKey, _ => CreateHttpClient(proxy));

            // One linked source carries both the caller's token and the timeout, and its timer
            // starts after the proxy lookup has finished.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);

            try
            {
                logger.LogInformation("Downloading {url} to {output} (timeout: {timeout})", sourceUrl, outputPathName, timeout);

                timeoutSource.Token.ThrowIfCancellationRequested();

                // ResponseHeadersRead returns as soon as the headers arrive, and the body is read
                // during the copy below under the same token. The timeout therefore covers the
                // whole transfer, not just the connection.
                using var response = await httpClient.GetAsync(
                    sourceUrl,
                    HttpCompletionOption.ResponseHeadersRead, // Stream instead of buffering
                    timeoutSource.Token);

                // A non-success status throws HttpRequestException before the file is created.
                // Deleting it in the handler does nothing, because File.Delete ignores a missing
                // file.
                response.EnsureSuccessStatusCode();

                long fileSize;

                // Stream directly to file
                using (var fileStream = new FileStream(outputPathName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // FileMode.Create truncates any existing file at this path, and FileShare.None
                    // keeps other handles out while it is written.
                    await response.Content.CopyToAsync(fileStream, timeoutSource.Token);

                    // Flush to ensure all data is written to disk
                    await fileStream.FlushAsync(timeoutSource.Token);

                    // Length is read while the stream is still open; a success response with an
                    // empty body gives 0.
                    fileSize = fileStream.Length;
                }

                // An empty body counts as a failure. The file is deleted here and again by the
                // general handler below, which does no harm because the file is already gone.
                if (fileSize == 0)
                {
                    DeletePartialFile(logger, outputPathName);
                    throw new InvalidOperationException($"Downloaded file is empty: {outputPathName}");
                }

                logger.LogInformation("Download completed: {url} ({size} bytes)", sourceUrl, fileSize);
            }
            catch (HttpRequestException e)
            {
                DeletePartialFile(logger, outputPathName);
                AgentLogUtil.LogError(logger, eventType, $"HTTP error downloading from '{sourceUrl}': {e.Message}");
                throw;
            }
            catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
            {
                // Timeout from timeoutSource
                DeletePartialFile(logger, outputPathName);
                // The filter separates the two causes: if the caller's token is not canceled, the
                // cancellation came from CancelAfter, so it is reported as a TimeoutException.
                AgentLogUtil.LogError(logger, eventType, $"Timeout downloading from '{sourceUrl}' after {timeout}");
                throw new TimeoutException($"Timeout downloading from '{sourceUrl}' after {timeout}", e);
            }
            catch (OperationCanceledException e)
            {
                // External cancellation
                DeletePartialFile(logger, outputPathName);
                // Caller cancellation is rethrown as a new TaskCanceledException that names the
                // URL and keeps the original as its inner exception.
                AgentLogUtil.LogError(logger, eventType, $"Download from '{sourceUrl}' was canceled");
                throw new TaskCanceledException($"Download from '{sourceUrl}' was canceled", e);
            }
            catch (Exception e)
            {
                DeletePartialFile(logger, outputPathName);
                // Everything else, including the empty-file error and file-system errors, is
                // logged and rethrown unchanged after cleanup.
                AgentLogUtil.LogError(logger, eventType, $"Unexpected error downloading from '{sourceUrl}': {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Delete partial/corrupted file safely
        /// </summary>
        private static void DeletePartialFile(ILogger logger, string filePath)
        {
            try
            {
                // Access and I/O errors are logged as warnings and swallowed, so the download
                // error that led here is still the one the caller sees.
                File.Delete(filePath);
            }
            catch (UnauthorizedAccessException e)
            {
                logger.LogWarning("Cannot delete partial file {path}: {error}", filePath, e.Message);
            }
            catch (IOException e)
            {
                logger.LogWarning("Cannot delete partial file {path}: {error}", filePath, e.Message);
            }
        }

        /// <summary>
        /// Create configured HttpClient with optional proxy
        /// </summary>
        private static HttpClient CreateHttpClient(string? proxy)
        {
            // Redirects are followed for up to ten hops. PooledConnectionLifetime recycles
            // connections after two minutes, so a long-lived cached client reconnects periodically
            // and picks up DNS changes.
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 10,
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            };

            // Configure proxy if available
            if (proxy != null)
            {
                // A proxy is set only when one was resolved; with null, the handler keeps its
                // default proxy settings. WebProxy does not use the user:pass@ part of the
                // address, so it is handed on as the proxy's credentials.
                var webProxy = new WebProxy(proxy);
                var userInfo = webProxy.Address!.UserInfo.Split(':', 2);
                if (userInfo[0].Length > 0)
                    webProxy.Credentials = new NetworkCredential(Uri.UnescapeDataString(userInfo[0]), Uri.UnescapeDataString(userInfo.ElementAtOrDefault(1) ?? ""));
                handler.Proxy = webProxy;
                handler.UseProxy = true;
            }

            return new HttpClient(handler)
            {
                // Do not set Timeout here - we use CancellationTokenSource with CancelAfter instead
                // HttpClient.Timeout is a hard limit that throws TaskCanceledException
            };
        }
    }
}
