/*
 * Builds a benchmark event for one CAD export run and posts it as JSON to the API without blocking
 * the caller. The event holds block-lot identifiers, counts, timings, the outcome and a drawing
 * fingerprint. QueueReport builds the payload synchronously, so the document and block lots are
 * read before any background work starts. It then hands the payload to ReportAsync on a
 * thread-pool task that nothing awaits. ReportAsync asks the injected delegates for the base URL
 * and auth state on every send, and skips quietly when either is missing. Failures are logged
 * through WebView2InitLogger and not rethrown, except exceptions that ExceptionHelper treats as
 * critical.
 */
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Auth;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Common.Commands
{
    internal sealed class BenchmarkCadExportReporter
    {
        /// <summary>
        /// Joined to the base URL after its trailing slashes are trimmed, so a base ending in "/"
        /// or "//" still gives exactly one slash before "api".
        /// </summary>
        private const string EndpointPath = "/api/v1/benchmarks/cad-export-events";
        /// <summary>
        /// Called on each send rather than cached, so a changed environment URL takes effect on the
        /// next report.
        /// </summary>
        private readonly Func<string> _apiBaseUrlProvider;
        /// <summary>
        /// Also called per send with the caller's token, so each report uses whatever state the
        /// session returns at that moment.
        /// </summary>
        private readonly Func<CancellationToken, Task<AuthTokenStore.AuthState>> _authStateProvider;
        /// <summary>
        /// Called once per send; the client it returns is disposed when that send finishes.
        /// </summary>
        private readonly Func<HttpClient> _httpClientFactory;

        /// <summary>
        /// Shared instance wired to the environment manager, the current auth session and a fresh
        /// HttpClient for each request.
        /// </summary>
        internal static BenchmarkCadExportReporter Default { get; } =
            new BenchmarkCadExportReporter(
                () => EnvironmentManager.Instance.GetApiUrl(),
                cancellationToken => AuthSessionService.Current.GetValidStateAsync(cancellationToken),
                () => new HttpClient());

        /// <summary>
        /// Every delegate is required; a null one throws ArgumentNullException here, so the rest of
        /// the class calls them without checks.
        /// </summary>
        internal BenchmarkCadExportReporter(
            Func<string> apiBaseUrlProvider,
            Func<CancellationToken, Task<AuthTokenStore.AuthState>> authStateProvider,
            Func<HttpClient> httpClientFactory)
        {
            _apiBaseUrlProvider = apiBaseUrlProvider ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
            _authStateProvider = authStateProvider ?? throw new ArgumentNullException(nameof(authStateProvider));
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        /// <summary>
        /// Returns before any network work starts. If building the payload fails with a
        /// non-critical exception, the failure is logged and nothing is sent; critical exceptions
        /// reach the caller.
        /// </summary>
        internal void QueueReport(
            Document activeDocument,
            BlockLots blockLots,
            string exportStatus,
            int featureLineCount,
            DateTime startedAtUtc,
            DateTime? completedAtUtc,
            ExportResult? result = null,
            IDictionary<string, object?>? diagnosticMetadata = null)
        {
            BenchmarkCadExportEvent? payload;

            try
            {
                payload = BuildPayload(
                    activeDocument,
                    blockLots,
                    exportStatus,
                    featureLineCount,
                    startedAtUtc,
                    completedAtUtc,
                    result,
                    diagnosticMetadata);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[BENCHMARK] Failed to build CAD export event", ex);
                return;
            }

            // BuildPayload either returns an object or throws, so this only guards its nullable
            // return type.
            if (payload == null)
            {
                return;
            }

            // The task is discarded, so its errors must be caught and logged inside it.
            // ReportAsync gets no token here, which leaves the five-second client timeout as the
            // only limit on the send.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ReportAsync(payload).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    WebView2InitLogger.Instance.LogMessage("[BENCHMARK] Failed to queue CAD export event", ex);
                }
            });
        }

        /// <summary>
        /// Returns without sending when the payload is null, the base URL is blank or the auth
        /// state has no token. The token is passed to both the auth provider and SendAsync.
        /// </summary>
        internal async Task ReportAsync(BenchmarkCadExportEvent? payload, CancellationToken cancellationToken = default)
        {
            if (payload == null)
            {
                return;
            }

            var apiBaseUrl = _apiBaseUrlProvider();
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
            {
                return;
            }

            // This call sits outside the try below, so an exception from the auth provider
            // propagates to the caller. When called from QueueReport, the task's handler catches
            // and logs it.
            var authState = await _authStateProvider(cancellationToken).ConfigureAwait(false);
            if (authState == null || string.IsNullOrWhiteSpace(authState.Token))
            {
                return;
            }

            try
            {
                using var client = _httpClientFactory();
                using var request = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl.TrimEnd('/') + EndpointPath);

                // Set before the request is sent. An elapsed timeout surfaces as a
                // TaskCanceledException, which the OperationCanceledException handler swallows
                // without logging.
                client.Timeout = TimeSpan.FromSeconds(5);
                request.Headers.Add("Accept", "application/json");
                request.Headers.Add("Authorization", $"Bearer {authState.Token}");
                request.Headers.Add("X-Client-Context", "civil3d-plugin");
                request.Headers.Add("X-Plugin-Bridge-Version", "1");
                // Serialized inside the try, so a Json.NET failure lands in the JsonException
                // handler instead of escaping.
                request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

                using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // A non-success status is logged by its numeric code only; there is no retry and
                // nothing is thrown.
                if (!response.IsSuccessStatusCode)
                {
                    WebView2InitLogger.Instance.LogMessage($"[BENCHMARK] CAD export event request returned {(int)response.StatusCode}");
                }
            }
            catch (OperationCanceledException)
            {
                // Benchmark reporting is best-effort.
            }
            catch (HttpRequestException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[BENCHMARK] CAD export event request failed", ex);
            }
            catch (ObjectDisposedException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[BENCHMARK] CAD export event request disposed", ex);
            }
            catch (InvalidOperationException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[BENCHMARK] CAD export event request invalid", ex);
            }
            catch (JsonException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[BENCHMARK] CAD export event serialization failed", ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Catches any remaining non-critical exception. The specific handlers above differ
                // from it only in the message they log.
                WebView2InitLogger.Instance.LogMessage("[BENCHMARK] CAD export event reporting failed", ex);
            }
        }

        /// <summary>
        /// Merges metadata in order: first the telemetry context for the document, then error_stage
        /// from the result, then diagnosticMetadata. A later source overwrites an earlier one on
        /// the same key. For example, if both the context and the diagnostics carry "drawing_id",
        /// Metadata holds the diagnostics value, but the hash still uses the context value.
        /// </summary>
        private static BenchmarkCadExportEvent? BuildPayload(
            Document activeDocument,
            BlockLots blockLots,
            string exportStatus,
            int featureLineCount,
            DateTime startedAtUtc,
            DateTime? completedAtUtc,
            ExportResult? result,
            IDictionary<string, object?>? diagnosticMetadata)
        {
            // Copied into a separate dictionary, so later overrides never change the context that
            // GetCadFingerprintSource reads below.
            var metadata = PluginTelemetryContextFactory.Create(activeDocument);
            var mergedMetadata = new Dictionary<string, object?>();
            foreach (var kvp in metadata)
            {
                mergedMetadata[kvp.Key] = kvp.Value;
            }

            // With a null result, ErrorStage reads as null here and the key is left out.
            if (!string.IsNullOrWhiteSpace(result?.ErrorStage))
            {
                mergedMetadata["error_stage"] = result.ErrorStage;
            }

            if (diagnosticMetadata != null)
            {
                foreach (var kvp in diagnosticMetadata)
                {
                    mergedMetadata[kvp.Key] = kvp.Value;
                }
            }

            // A null blockLots gives null for every identifier and for LotCount instead of
            // throwing. FeatureLineCount, the timestamps and exportStatus are taken as given.
            return new BenchmarkCadExportEvent
            {
                ProjectId = NormalizeUuid(blockLots?.ProjectId),
                LotSetId = NormalizeUuid(blockLots?.LotSetId),
                SolutionId = NormalizeUuid(blockLots?.SolutionId),
                JobId = NormalizeUuid(blockLots?.JobId),
                TestingFileId = NormalizeUuid(blockLots?.TestingFileId),
                TestingFileVersionId = NormalizeUuid(blockLots?.TestingFileVersionId),
                BlockLotsUuid = NormalizeString(blockLots?.Uuid),
                PluginVersion = EnvironmentManager.Instance.Version,
                ExportStatus = exportStatus,
                FeatureLineCount = featureLineCount,
                LotCount = blockLots?.Lots?.Count,
                ExportSettings = blockLots?.ExportSettings,
                CadDocumentHash = ComputeSha256Hex(GetCadFingerprintSource(metadata, activeDocument)),
                StartedAt = startedAtUtc,
                CompletedAt = completedAtUtc,
                ErrorCode = NormalizeString(result?.ErrorCode),
                ErrorMessage = NormalizeString(result?.ErrorMessage),
                Metadata = mergedMetadata,
            };
        }

        /// <summary>
        /// Prefers a non-blank "drawing_id" from the context, tested through ToString so non-string
        /// values also work. Otherwise it falls back to the document name. A null document gives
        /// null, which ComputeSha256Hex turns into a null hash.
        /// </summary>
        private static string? GetCadFingerprintSource(IDictionary<string, object?> context, Document? activeDocument)
        {
            if (context.TryGetValue("drawing_id", out var drawingId)
                && drawingId != null
                && !string.IsNullOrWhiteSpace(drawingId.ToString()))
            {
                return drawingId.ToString();
            }

            return activeDocument?.Name;
        }

        /// <summary>
        /// Trims and parses any format Guid.TryParse accepts, then writes the hyphenated lower-case
        /// form, so a braced or upper-case GUID is normalized. Text that does not parse becomes
        /// null rather than being sent as is.
        /// </summary>
        private static string? NormalizeUuid(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return Guid.TryParse(value.Trim(), out var parsed)
                ? parsed.ToString()
                : null;
        }

        private static string? NormalizeString(string? value)
        {
            // Blank or whitespace-only input becomes null, so the JSON carries null instead of an
            // empty string; other input is trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Hashes the trimmed UTF-8 text. The 32-byte SHA-256 digest becomes 64 lower-case hex
        /// characters through "x2", two per byte. Blank input returns null.
        /// </summary>
        private static string? ComputeSha256Hex(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            using var sha256 = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(value.Trim());
            var hash = sha256.ComputeHash(bytes);
            var builder = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// JSON body for the benchmark endpoint, with snake_case names set by JsonProperty. ReportAsync
    /// serializes it with default Json.NET settings, so null properties are written as null and
    /// dates in ISO 8601.
    /// </summary>
    internal sealed class BenchmarkCadExportEvent
    {
        [JsonProperty("project_id")]
        public string? ProjectId { get; set; }

        [JsonProperty("lot_set_id")]
        public string? LotSetId { get; set; }

        [JsonProperty("solution_id")]
        public string? SolutionId { get; set; }

        [JsonProperty("job_id")]
        public string? JobId { get; set; }

        [JsonProperty("testing_file_id")]
        public string? TestingFileId { get; set; }

        [JsonProperty("testing_file_version_id")]
        public string? TestingFileVersionId { get; set; }

        [JsonProperty("block_lots_uuid")]
        public string? BlockLotsUuid { get; set; }

        [JsonProperty("plugin_version")]
        public string? PluginVersion { get; set; }

        [JsonProperty("export_status")]
        public string? ExportStatus { get; set; }

        [JsonProperty("feature_line_count")]
        public int? FeatureLineCount { get; set; }

        [JsonProperty("lot_count")]
        public int? LotCount { get; set; }

        /// <summary>
        /// Typed as object, so Json.NET writes whatever shape the block lots' settings have at
        /// runtime.
        /// </summary>
        [JsonProperty("export_settings")]
        public object? ExportSettings { get; set; }

        [JsonProperty("cad_document_hash")]
        public string? CadDocumentHash { get; set; }

        [JsonProperty("started_at")]
        public DateTime? StartedAt { get; set; }

        [JsonProperty("completed_at")]
        public DateTime? CompletedAt { get; set; }

        [JsonProperty("error_code")]
        public string? ErrorCode { get; set; }

        [JsonProperty("error_message")]
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so "metadata" serializes as {} unless the property is
        /// replaced.
        /// </summary>
        [JsonProperty("metadata")]
        public Dictionary<string, object?> Metadata { get; set; } = new();
    }
}
