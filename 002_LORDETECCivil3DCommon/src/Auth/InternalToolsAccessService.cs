/*
 * Decides whether the signed-in user may see internal tools by asking the backend's auth status
 * endpoint. It resolves the API base URL and gets a valid session through AuthSessionService,
 * which may refresh or restore tokens. It then sends an authenticated GET and grants access only
 * when the JSON body has isAdmin or isTester set to boolean true. Any failure returns false: no
 * URL, no session, a non-success status, a timeout, cancellation or an unparsable body. Most of
 * these are logged under a ribbon tag.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal sealed class InternalToolsAccessService : IInternalToolsAccessService
    {
        /// <summary>
        /// Shared instance; the factory creates a new HttpClient for each check.
        /// </summary>
        internal static IInternalToolsAccessService Current { get; } = new InternalToolsAccessService(
            () => EnvironmentManager.Instance.GetApiUrl(),
            cancellationToken => AuthSessionService.Current.GetValidStateAsync(cancellationToken),
            () => new HttpClient());

        private const string EndpointPath = "/api/v1/auth/status";
        /// <summary>
        /// Applied to each client. When it expires, HttpClient throws TaskCanceledException, which
        /// the OperationCanceledException catch below turns into false without logging.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

        private readonly Func<string> _apiBaseUrlProvider;
        private readonly Func<CancellationToken, Task<AuthTokenStore.AuthState>> _authStateProvider;
        private readonly Func<HttpClient> _httpClientFactory;

        internal InternalToolsAccessService(
            Func<string> apiBaseUrlProvider,
            Func<CancellationToken, Task<AuthTokenStore.AuthState>> authStateProvider,
            Func<HttpClient> httpClientFactory)
        {
            _apiBaseUrlProvider = apiBaseUrlProvider ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
            _authStateProvider = authStateProvider ?? throw new ArgumentNullException(nameof(authStateProvider));
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        public async Task<bool> IsInternalToolsUserAsync(CancellationToken cancellationToken = default)
        {
            string apiBaseUrl;
            try
            {
                apiBaseUrl = _apiBaseUrlProvider();
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                LogDenied("could not resolve the API base URL", ex);
                return false;
            }

            // With no base URL there is nothing to call.
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
            {
                return false;
            }

            AuthTokenStore.AuthState authState;
            try
            {
                // Cancellation denies access without logging; other non-critical errors are
                // logged, then deny access.
                authState = await _authStateProvider(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                LogDenied("could not resolve a valid auth state", ex);
                return false;
            }

            // A session without an access token has nothing to authenticate with, so access is
            // denied.
            if (authState == null || string.IsNullOrWhiteSpace(authState.Token))
            {
                return false;
            }

            try
            {
                // The client, request and response are all disposed after each check.
                using (var client = _httpClientFactory())
                using (var request = new HttpRequestMessage(HttpMethod.Get, apiBaseUrl.TrimEnd('/') + EndpointPath))
                {
                    // Set before the first send, because HttpClient rejects changes to Timeout
                    // once it has started a request.
                    client.Timeout = RequestTimeout;
                    request.Headers.Add("Accept", "application/json");
                    request.Headers.Add("Authorization", "Bearer " + authState.Token);
                    request.Headers.Add("X-Client-Context", "civil3d-plugin");

                    using (var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            WebView2InitLogger.Instance.LogMessage(
                                $"[RIBBON] Internal tools access check returned {(int)response.StatusCode}; hiding internal tools");
                            return false;
                        }

                        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return ParseInternalToolsAccess(content);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (HttpRequestException ex)
            {
                LogDenied("the auth status request failed", ex);
                return false;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                LogDenied("the auth status request could not be completed", ex);
                return false;
            }
        }

        /// <summary>
        /// Only a JSON object can grant access. A top-level array or malformed text makes
        /// JObject.Parse throw, which is logged and returns false.
        /// </summary>
        internal static bool ParseInternalToolsAccess(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return false;
            }

            try
            {
                var payload = JObject.Parse(responseBody);
                return IsTrueBoolean(payload, "isAdmin") || IsTrueBoolean(payload, "isTester");
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                LogDenied("the auth status response could not be parsed", ex);
                return false;
            }
        }

        /// <summary>
        /// Requires a real JSON boolean. For example, {"isAdmin":"true","isTester":1} grants
        /// nothing, because a string or a number does not count.
        /// </summary>
        private static bool IsTrueBoolean(JObject payload, string propertyName)
        {
            var token = payload[propertyName];
            return token != null && token.Type == JTokenType.Boolean && token.Value<bool>();
        }

        private static void LogDenied(string reason, Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage(
                $"[RIBBON] Hiding internal tools because {reason}",
                ex);
        }
    }
}
