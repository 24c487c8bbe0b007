/*
 * Tells the backend the user signed in from Civil 3D by sending one authenticated POST, and turns
 * each outcome into a boolean. The result is true only for a success status. It is false for a
 * blank token, a missing API URL, a non-success status or a handled failure. The API base URL is
 * read on each call, so a change of environment takes effect on the next report.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Auth
{
    /// <summary>
    /// POSTs <c>/api/v1/users/me/civil3d-login</c> with the access token to report a Civil 3D login.
    /// Returns true when the server answers with a success status.
    /// </summary>
    internal sealed class Civil3DLoginReporter : ICivil3DLoginReporter
    {
        /// <summary>
        /// The shared instance resolves the API URL through the environment manager at report time,
        /// not when this instance is created.
        /// </summary>
        internal static ICivil3DLoginReporter Default { get; } = new Civil3DLoginReporter(
            () => EnvironmentManager.Instance.GetApiUrl());

        private const string EndpointPath = "/api/v1/users/me/civil3d-login";

        private readonly Func<string> _apiBaseUrlProvider;
        private readonly Func<HttpClient> _httpClientFactory;

        internal Civil3DLoginReporter(Func<string> apiBaseUrlProvider, Func<HttpClient> httpClientFactory = null)
        {
            _apiBaseUrlProvider = apiBaseUrlProvider ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
            // Each report creates a client through this factory and disposes it afterwards, so a
            // supplied factory must hand out a client the reporter may dispose.
            _httpClientFactory = httpClientFactory ?? (() => new HttpClient());
        }

        public async Task<bool> ReportAsync(string accessToken, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return false;
            }

            try
            {
                var apiBaseUrl = _apiBaseUrlProvider();
                if (string.IsNullOrWhiteSpace(apiBaseUrl))
                {
                    return false;
                }

                using (var client = _httpClientFactory())
                using (var request = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl.TrimEnd('/') + EndpointPath))
                {
                    // Five seconds caps the request. HttpClient signals a timeout as a
                    // cancellation exception, which the first catch below turns into a silent
                    // false.
                    client.Timeout = TimeSpan.FromSeconds(5);
                    request.Headers.Add("Accept", "application/json");
                    request.Headers.Add("Authorization", "Bearer " + accessToken);
                    request.Headers.Add("X-Client-Context", "civil3d-webview");
                    request.Headers.Add("X-Plugin-Bridge-Version", "1");

                    using (var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            // Only the numeric status is logged, not the response body.
                            WebView2InitLogger.Instance.LogMessage(
                                $"[AUTH] Civil 3D login report returned {(int)response.StatusCode}");
                        }

                        return response.IsSuccessStatusCode;
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Timeout.
            }
            catch (HttpRequestException ex)
            {
                // Network failures are logged and fall through to the final false.
                WebView2InitLogger.Instance.LogMessage("[AUTH] Civil 3D login report failed", ex);
            }
            catch (ObjectDisposedException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Civil 3D login report disposed", ex);
            }
            catch (InvalidOperationException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Civil 3D login report invalid", ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Civil 3D login report failed", ex);
            }

            return false;
        }
    }
}
