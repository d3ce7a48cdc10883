/*
 * Downloads files over HTTP to disk. The two bool-returning methods send a HEAD request, skip the
 * download when a local file already has the reported Content-Length, and otherwise stream a GET
 * response straight into the target; every failure is logged and turned into false.
 * GetFileSizeAsync reads only the Content-Length of a HEAD response. The progress-reporting
 * DownloadAsync wraps InnerDownloadAsync in its own cancellation source, which fires on caller
 * cancellation or on a network-loss event. InnerDownloadAsync writes to "savePath.tmp", keeps the
 * server ETag in "savePath.etag" so a later call can ask for a ranged resume, and moves the
 * temporary file into place when the stream ends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using DalveLio.Core.Common;

namespace DalveLio.Core.Downloader
{
    internal class FileDownloader
    {
        /// <summary>
        /// Returns true when the local file already matches the remote length or after it is fully
        /// written. Returns false on a non-success GET status or on any exception, including a
        /// malformed URL thrown by new Uri.
        /// </summary>
        public static async Task<bool> DownloadAsync(IHttpClientFactory httpClientFactory, ILogger logger, string url, string targetPath)
        {
            try
            {
                logger.LogInformation("Try to download file from: " + url);
                
                var httpClient = httpClientFactory.CreateClient();
                var headRequetMessage = new HttpRequestMessage
                {
                    Method = HttpMethod.Head,
                    RequestUri = new Uri(url.Trim())
                };
                // The HEAD status is not checked; its Content-Length is used only for the skip
                // test below.
                using var headResponseMessage = await httpClient.SendAsync(headRequetMessage);
                if (File.Exists(targetPath))
                {
                    // long compared with long? is false when the header is absent, so the file is
                    // downloaded again. Example: local 1,048,576 bytes and header 1,048,576
                    // returns true with no GET.
                    if (new FileInfo(targetPath).Length == headResponseMessage.Content.Headers.ContentLength)
                    {
                        logger.LogInformation("File: " + targetPath + " already exists skip download");
                        return true;
                    }
                }

                var getRequestMessage = new HttpRequestMessage();
                getRequestMessage.RequestUri = new Uri(url.Trim());
                getRequestMessage.Method = HttpMethod.Get;
                // The default completion option reads the whole body before SendAsync returns.
                using var responseMessage = await httpClient.SendAsync(getRequestMessage);
                if (responseMessage == null || !responseMessage.IsSuccessStatusCode)
                {
                    // Empty text when no response object exists, so the log line still forms.
                    var responseMessageStatus = responseMessage?.StatusCode.ToString() ?? string.Empty;
                    logger.LogWarning("Failed to download file from: " + url + " with status code " + responseMessageStatus);
                    return false;
                }

                using (var stream = await responseMessage.Content.ReadAsStreamAsync())
                {
                    // FileMode.Create truncates any existing file at targetPath; bytes go straight
                    // to the final path, with no temporary file.
                    using (var fileStream = new FileStream(targetPath, FileMode.Create))
                    {
                        await stream.CopyToAsync(fileStream);
                        logger.LogInformation("Succeed to download file from: " + url);

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // The error names the target path and the warning carries the full exception text,
                // so the cause is in the logs even though the caller only gets false.
                logger.LogError("Failed to download file: " + targetPath);
                logger.LogWarning(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Same flow as the bool DownloadAsync, except that the text of
        /// Config.TestDeviceIndicatorFile, when the file exists and is non-empty, is trimmed and
        /// sent as an x-rzr-endpoint header on both the HEAD and the GET request.
        /// </summary>
        public static async Task<bool> DownloadDeviceImageAsync(IHttpClientFactory httpClientFactory, ILogger logger, string url, string targetPath)
        {
            try
            {
                logger.LogInformation("Try to download file from: " + url);

                var httpClient = httpClientFactory.CreateClient();
                var headRequetMessage = new HttpRequestMessage
                {
                    Method = HttpMethod.Head,
                    RequestUri = new Uri(url.Trim())
                };
                
                // The indicator file is read separately for each request. A file holding only
                // whitespace passes the emptiness check and adds an empty header value after
                // trimming.
                if (File.Exists(Config.TestDeviceIndicatorFile))
                {
                    var specialEndpoint = File.ReadAllText(Config.TestDeviceIndicatorFile);
                    if (!string.IsNullOrEmpty(specialEndpoint))
                    {
                        logger.LogInformation("DownloadDeviceImageAsync check file size with Header with x-rzr-endpoint: " + specialEndpoint.Trim());
                        headRequetMessage.Headers.Add("x-rzr-endpoint", specialEndpoint.Trim());
                    }
                }

                using var headResponseMessage = await httpClient.SendAsync(headRequetMessage);
                if (File.Exists(targetPath))
                {
                    // Same skip rule as above: a missing Content-Length never equals the local
                    // length, so the file is fetched again.
                    if (new FileInfo(targetPath).Length == headResponseMessage.Content.Headers.ContentLength)
                    {
                        logger.LogInformation("File: " + targetPath + " already exists skip download");
                        return true;
                    }
                }

                var getRequestMessage = new HttpRequestMessage();
                getRequestMessage.Method = HttpMethod.Get;
                getRequestMessage.RequestUri = new Uri(url.Trim());

                // Read again for the GET because each HttpRequestMessage carries its own headers.
                if (File.Exists(Config.TestDeviceIndicatorFile))
                {
                    var specialEndpoint = File.ReadAllText(Config.TestDeviceIndicatorFile);
                    if (!string.IsNullOrEmpty(specialEndpoint))
                    {
                        logger.LogInformation("DownloadDeviceImageAsync download file with Header with x-rzr-endpoint: " + specialEndpoint.Trim());
                        getRequestMessage.Headers.Add("x-rzr-endpoint", specialEndpoint.Trim());
                    }
                }
                using var responseMessage = await httpClient.SendAsync(getRequestMessage);
                if (responseMessage == null || !responseMessage.IsSuccessStatusCode)
                {
                    var responseMessageStatus = responseMessage?.StatusCode.ToString() ?? string.Empty;
                    logger.LogWarning("Failed to download file from: " + url + " with status code " + responseMessageStatus);
                    return false;
                }

                using (var stream = await responseMessage.Content.ReadAsStreamAsync())
                {
                    using (var fileStream = new FileStream(targetPath, FileMode.Create))
                    {
                        await stream.CopyToAsync(fileStream);
                        logger.LogInformation("Succeed to download file from: " + url);

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError("Failed to download file: " + targetPath);
                logger.LogWarning(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Unlike the bool methods, this throws: ArgumentNullException for a null or empty URL,
        /// HttpRequestException from EnsureSuccessStatusCode, and ApplicationException when the
        /// server sends no Content-Length.
        /// </summary>
        public static async Task<long> GetFileSizeAsync(IHttpClientFactory httpClientFactory, string downloadUrl, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(downloadUrl))
            {
                throw new ArgumentNullException(nameof(downloadUrl));
            }

            if (httpClientFactory == null)
            {
                throw new ArgumentNullException(nameof(httpClientFactory));
            }

            using (var req = new HttpRequestMessage(HttpMethod.Head, downloadUrl))
            {
                using (var res = await httpClientFactory.CreateClient().SendAsync(req, ct))
                {
                    res.EnsureSuccessStatusCode();
                    var contentLength = res.Content.Headers.ContentLength;
                    if (!contentLength.HasValue)
                    {
                        throw new ApplicationException("The response content header doesn't have a length.");
                    }

                    return contentLength.Value;
                }
            }
        }

        /// <summary>
        /// Download a file to the specified destination.
        /// </summary>
        /// <param name="httpClientFactory">The http client factory.</param>
        /// <param name="downloadUrl">The download url.</param>
        /// <param name="savePath">The save full path</param>
        /// <param name="progressChanged">The download progress callback.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="ct">The cancellation token.</param>
        /// <exception cref="ArgumentNullException">
        /// downloadUrl
        /// or
        /// savePath
        /// or
        /// httpClientFactory
        /// </exception>
        public static async Task DownloadAsync(IHttpClientFactory httpClientFactory, string downloadUrl, string savePath, Action<FileDownloadProgressEventArgs>? progressChanged, ILogger logger, CancellationToken ct)
        {
            // Validation is repeated in InnerDownloadAsync, so these checks only make the failure
            // happen before any handler is subscribed.
            if (string.IsNullOrEmpty(downloadUrl))
            {
                throw new ArgumentNullException(nameof(downloadUrl));
            }

            if (string.IsNullOrEmpty(savePath))
            {
                throw new ArgumentNullException(nameof(savePath));
            }

            if (httpClientFactory == null)
            {
                throw new ArgumentNullException(nameof(httpClientFactory));
            }

            // Separate source whose token goes to InnerDownloadAsync; the caller's token and the
            // network event both cancel it.
            var cts = new CancellationTokenSource();
            // Set only by the network handler; the catch below reads it to decide how a failure is
            // reported.
            var networkAvailable = true;
            EventHandler<NetworkAvailabilityChangedEventArgs> networkChangedHandler = (sender, e) =>
            {
                // Reacts only to loss of the network. The IsCancellationRequested test avoids
                // cancelling twice, and the empty catch keeps an exception from Cancel out of the
                // event raiser.
                if (!e.IsAvailable && !cts.IsCancellationRequested)
                {
                    networkAvailable = false;
                    try
                    {
                        cts.Cancel();
                    }
                    catch
                    { }
                }
            };

            // Subscribed before the download starts and removed in finally, so the handler lives
            // only for this call.
            NetworkHelper.NetworkAvailabilityChanged += networkChangedHandler;
            // The registration is disposed when this call ends. It can fire after cts has been
            // disposed, and the empty catch absorbs the resulting ObjectDisposedException.
            using var ctRegistration = ct.Register(() =>
            {
                try
                {
                    if (!cts.IsCancellationRequested)
                    {
                        cts.Cancel();
                    }
                }
                catch
                { }
            });

            try
            {
                await InnerDownloadAsync(httpClientFactory, downloadUrl, savePath, progressChanged, logger, cts.Token);
            }
            catch (Exception ex)
            {
                // Example: the network drops mid-read, cts cancels, the read loop ends with a
                // cancellation exception, and the caller receives HttpRequestException("Network
                // unavailable.") with that exception inside. Caller cancellation is rethrown
                // unchanged.
                if (!networkAvailable)
                {
                    throw new HttpRequestException("Network unavailable.", ex);
                }

                throw;
            }
            finally
            {
                // Unsubscribing before Dispose narrows the window in which the handler could touch
                // a disposed source.
                NetworkHelper.NetworkAvailabilityChanged -= networkChangedHandler;
                cts.Dispose();
            }
        }

        private static async Task InnerDownloadAsync(IHttpClientFactory httpClientFactory, string downloadUrl, string savePath, Action<FileDownloadProgressEventArgs>? progressChanged, ILogger logger, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(downloadUrl))
            {
                throw new ArgumentNullException(nameof(downloadUrl));
            }

            if (string.IsNullOrEmpty(savePath))
            {
                throw new ArgumentNullException(nameof(savePath));
            }

            if (httpClientFactory == null)
            {
                throw new ArgumentNullException(nameof(httpClientFactory));
            }

            // Example: savePath "a.bin" uses "a.bin.tmp" for the partial data and "a.bin.etag" for
            // the stored ETag.
            var tmpPath = savePath + ".tmp";
            var etagPath = savePath + ".etag";
            string etag = string.Empty;
            bool fileResumeAvailable = false;
            // A resume is attempted only when both files exist and the stored ETag is non-empty.
            if (File.Exists(tmpPath) && File.Exists(etagPath))
            {
                etag = File.ReadAllText(etagPath);
                if (!string.IsNullOrEmpty(etag))
                {
                    fileResumeAvailable = true;
                }
            }

            long? totalSize = null;
            long totalRead = 0;
            // Start time for throttling progress reports; the read loop updates it.
            var progressReportTicks = Environment.TickCount;
            // One buffer is reused by every read in the loop; reads and writes never overlap, so
            // sharing it is consistent.
            var buffer = new byte[8192];
            var hasMoreToRead = true;
            using (var req = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
            {
                // OpenOrCreate keeps bytes from an earlier run; FileShare.None blocks other
                // openers while the download runs.
                using (var fs = new FileStream(tmpPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 8192))
                {
                    if (fileResumeAvailable)
                    {
                        logger?.LogInformation("There is a part of the file, try to resume the download.");
                        // Asks for the rest of the file from the current length. Example: a
                        // 500,000-byte temporary file sends "bytes=500000-".
                        req.Headers.Range = new RangeHeaderValue(fs.Length, null)
                        {
                            Unit = "bytes"
                        };
                        // With If-Range the server sends 206 only when its entity still matches
                        // this ETag; otherwise it returns the full body with 200.
                        req.Headers.IfRange = new RangeConditionHeaderValue("\"" + etag + "\"");
                    }

                    // ResponseHeadersRead returns once headers arrive, so the body is streamed
                    // instead of buffered in memory.
                    using (var res = await httpClientFactory.CreateClient().SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        res.EnsureSuccessStatusCode();
                        // Stored without quotes, because the quotes are added back when If-Range
                        // is built. It is written before the body is read, so a later call can
                        // resume even if this one fails.
                        var remoteETag = res.Headers.ETag?.Tag?.Trim(new[] { '"' }) ?? string.Empty;
                        if (!string.IsNullOrEmpty(remoteETag))
                        {
                            File.WriteAllText(etagPath, remoteETag);
                        }

                        // For 206, ContentRange.Length is the full file size and reading continues
                        // from the existing bytes. Example: total 2,000,000 with 500,000 kept
                        // gives a first progress of 0.25.
                        if (res.StatusCode == HttpStatusCode.PartialContent)
                        {
                            logger?.LogInformation("Download successfully resumed with a file length of " + ByteConverter.Format(fs.Length) + ".");
                            totalSize = res.Content.Headers.ContentRange?.Length;
                            totalRead = fs.Length;
                            fs.Seek(0, SeekOrigin.End);
                        }
                        else
                        {
                            // For a full 200 body the old partial bytes are dropped so they are
                            // not mixed with new data. ContentLength may be null here.
                            totalSize = res.Content.Headers.ContentLength;
                            fs.SetLength(0);
                        }

                        // With an unknown size, (1, 0) meets the constructor's positive-total rule
                        // and reports 0.
                        progressChanged?.Invoke(new FileDownloadProgressEventArgs(totalSize ?? 1, totalSize == null ? 0 : totalRead));
                        // Completes when the loop ends or when ct fires, so the await below
                        // returns promptly on cancellation even if a read ignores the token.
                        var readTcs = new TaskCompletionSource<int>();
                        ct.Register(() =>
                        {
                            readTcs.TrySetCanceled();
                        });

                        using (var httpStream = await res.Content.ReadAsStreamAsync())
                        {
                            // Runs on the thread pool and shares totalRead, hasMoreToRead,
                            // progressReportTicks and the buffer with this method through the
                            // closure.
                            var readLoop = Task.Run(async () =>
                            {
                                do
                                {
                                    // The check before the read and the one after it keep bytes
                                    // that arrive after cancellation from being written.
                                    ct.ThrowIfCancellationRequested();
                                    var read = await httpStream.ReadAsync(buffer, 0, buffer.Length, ct);
                                    ct.ThrowIfCancellationRequested();
                                    // A zero-byte read means the response body has ended.
                                    if (read == 0)
                                    {
                                        hasMoreToRead = false;
                                    }
                                    else
                                    {
                                        await fs.WriteAsync(buffer, 0, read);
                                        totalRead += read;
                                        // Reports only for a known size and at most about once per
                                        // 300 ms. A null totalSize makes the comparison false.
                                        // Example: reads every 100 ms give roughly one report per
                                        // four reads.
                                        if (totalSize > 0 && Environment.TickCount - progressReportTicks > 300)
                                        {
                                            progressReportTicks = Environment.TickCount;
                                            progressChanged?.Invoke(new FileDownloadProgressEventArgs(totalSize.Value, totalRead));
                                        }
                                    }
                                }
                                while (hasMoreToRead);
                            })
                            .ContinueWith(task =>
                            {
                                // Maps the loop's outcome onto readTcs; a fault is passed on as
                                // the AggregateException of the loop task.
                                if (task.IsFaulted)
                                {
                                    readTcs.TrySetException((Exception?)task.Exception ?? new ApplicationException("Unknown error."));
                                }
                                else if (task.IsCanceled)
                                {
                                    readTcs.TrySetCanceled();
                                }
                                else
                                {
                                    readTcs.SetResult(0);
                                }
                            });

                            try
                            {
                                await readTcs.Task;
                            }
                            finally
                            {
                                // A cancelled await ends at once. Closing the HTTP stream ends a
                                // read still under way, and the file is closed only after the read
                                // loop has stopped writing to it.
                                httpStream.Dispose();
                                // readLoop is the continuation task, so WhenAny waits for the loop
                                // to stop without rethrowing anything.
                                await Task.WhenAny(readLoop);
                            }
                        }
                    }
                }
            }

            // Reached only after every byte was read. A file already at savePath is replaced, and
            // the .etag file is left in place.
            File.Move(tmpPath, savePath, true);
            // Final report of complete progress: an unknown size gives (1, 1), which is 1.0.
            progressChanged?.Invoke(new FileDownloadProgressEventArgs(totalSize ?? 1, totalSize ?? 1));
        }
    }
}
