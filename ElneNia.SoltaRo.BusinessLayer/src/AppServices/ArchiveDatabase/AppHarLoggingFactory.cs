/*
 * Builds the outgoing HTTP handler chain. When the injected logger also implements IHarLogger, it
 * inserts a handler that captures each request and response as a one-entry HAR archive. Capture
 * happens only when Trace is enabled at send time; otherwise requests pass straight through. Each
 * archive goes to LogHarArchive under the LoggerName value that was set when the handler was
 * created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.HttpRecorder;
using ElneNia.HttpRecorder.Logging;
using ElneNia.HttpRecorder.Repositories.HAR;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

namespace ElneNia.SoltaRo.WebApp.Services;

/// <summary>
/// The app's HAR logging factory: requests go out through the handler given. When the logger
/// that the services resolve records HTTP archives (a job run's archive logger) and trace logging
/// is on, each exchange is recorded as an HTTP archive under LoggerName; otherwise nothing is
/// recorded.
/// </summary>
public class AppHarLoggingFactory : ICWHarLoggingFactory
{
    private readonly ILogger _logger;

    public AppHarLoggingFactory(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Read once when GetDelegatingHandler builds a recording handler. Changing it afterwards does
    /// not affect handlers that already exist.
    /// </summary>
    public string LoggerName { get; set; }

    public DelegatingHandler GetDelegatingHandler(HttpClientHandler handler = null)
    {
        if (_logger is IHarLogger harLogger)
            return new HarRecordingHandler(_logger, harLogger, LoggerName) { InnerHandler = handler ?? new() };

        return new NullDelegatingHandler { InnerHandler = handler ?? new() };
    }

    private class HarRecordingHandler : DelegatingHandler
    {
        private readonly ILogger _logger;
        private readonly IHarLogger _harLogger;
        private readonly string _loggerName;

        public HarRecordingHandler(ILogger logger, IHarLogger harLogger, string loggerName)
        {
            _logger = logger;
            _harLogger = harLogger;
            _loggerName = loggerName;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Checked on every request, so turning Trace on or off takes effect without rebuilding
            // the handler.
            if (!_logger.IsEnabled(LogLevel.Trace))
                return await base.SendAsync(request, cancellationToken);

            var entry = new Entry { StartedDateTime = DateTimeOffset.Now };
            // The request body, if there is one, is read as text before sending so it can be
            // stored in PostData.
            entry.Request = new Request
            {
                Method = request.Method.Method,
                Url = request.RequestUri,
                HttpVersion = "HTTP/" + request.Version,
                Headers = GetHeaders(request.Headers, request.Content?.Headers),
                PostData = request.Content == null ? null : new PostData
                {
                    MimeType = request.Content.Headers.ContentType?.MediaType,
                    Text = await request.Content.ReadAsStringAsync(cancellationToken)
                }
            };

            var watch = Stopwatch.StartNew();
            var response = await base.SendAsync(request, cancellationToken);
            // Wait is the time until base.SendAsync returns. Time is measured after the body has
            // been read, and Receive is the difference. For example, 120 ms until the response
            // plus 30 ms of reading gives Wait 120, Time 150 and Receive 30.
            entry.Timings.Wait = watch.Elapsed.TotalMilliseconds;

            // The whole body is read as text, so the recorded Size is the length of the decoded
            // string, not the byte count received.
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            entry.Time = watch.Elapsed.TotalMilliseconds;
            entry.Timings.Receive = entry.Time - entry.Timings.Wait;
            // RedirectUrl falls back to an empty string when the response has no Location header.
            entry.Response = new Response
            {
                Status = (int)response.StatusCode,
                StatusText = response.ReasonPhrase,
                HttpVersion = "HTTP/" + response.Version,
                RedirectUrl = response.Headers.Location?.ToString() ?? string.Empty,
                Headers = GetHeaders(response.Headers, response.Content.Headers),
                Content = new Content { Size = text.Length, MimeType = response.Content.Headers.ContentType?.MediaType, Text = text }
            };

            var archive = new HttpArchive();
            archive.Log.Entries.Add(entry);
            // The archive is written only after the response and its body have been read. If
            // sending or reading throws, no archive is logged for that exchange.
            _harLogger.LogHarArchive(_loggerName, archive);
            return response;
        }

        private static List<Header> GetHeaders(HttpHeaders headers, HttpHeaders contentHeaders)
        {
            // Message headers and content headers are merged into one list. A multi-valued header
            // becomes one entry with its values joined by ", ", so values a and b give "a, b".
            // Null content headers, as for a request without a body, add nothing.
            return headers.Concat(contentHeaders ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
                .Select(h => new Header { Name = h.Key, Value = string.Join(", ", h.Value) })
                .ToList();
        }
    }
}
