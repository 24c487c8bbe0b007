/*
 * Exchanges a refresh token for new tokens by posting it as JSON to the API's token refresh
 * endpoint, using a base URL taken from a delegate at call time. Any outcome other than a response
 * with a non-blank access_token becomes a result with Succeeded false and is never null. That
 * covers blank input, a missing base URL, a non-success status, an empty or malformed body, a
 * timeout and cancellation. Callers therefore check Succeeded instead of catching ordinary
 * failures.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal sealed class AuthTokenRefreshService : IAuthTokenRefreshService
    {
        private readonly Func<string> _apiBaseUrlProvider;
        private readonly Func<HttpClient> _httpClientFactory;

        internal AuthTokenRefreshService(
            Func<string> apiBaseUrlProvider,
            Func<HttpClient> httpClientFactory = null)
        {
            _apiBaseUrlProvider = apiBaseUrlProvider ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
            // Without a factory, a new HttpClient is created for each call and disposed by the
            // using block below.
            _httpClientFactory = httpClientFactory ?? (() => new HttpClient());
        }

        public async Task<AuthRefreshResult> TryRefreshAsync(
            string refreshToken,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return new AuthRefreshResult { Succeeded = false };
            }

            try
            {
                var apiBaseUrl = _apiBaseUrlProvider();
                if (string.IsNullOrWhiteSpace(apiBaseUrl))
                {
                    return new AuthRefreshResult { Succeeded = false };
                }

                // Trailing slashes are trimmed from the base URL so the endpoint path is joined
                // with exactly one slash.
                using (var httpClient = _httpClientFactory())
                using (var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    apiBaseUrl.TrimEnd('/') + "/api/v1/auth/token/refresh"))
                {
                    // Ten-second limit. A timeout surfaces as an OperationCanceledException and is
                    // handled below like caller cancellation.
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    request.Headers.Add("Accept", "application/json");
                    request.Headers.Add("X-Client-Context", "civil3d-webview");
                    request.Headers.Add("X-Plugin-Bridge-Version", "1");
                    // The anonymous type's property name becomes the JSON key, so the body carries
                    // a single refreshToken field.
                    request.Content = new StringContent(
                        JsonConvert.SerializeObject(new { refreshToken }),
                        System.Text.Encoding.UTF8,
                        "application/json");

                    var response = await httpClient
                        .SendAsync(request, cancellationToken)
                        .ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return new AuthRefreshResult { Succeeded = false };
                    }

                    var payloadJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(payloadJson))
                    {
                        return new AuthRefreshResult { Succeeded = false };
                    }

                    // The response uses snake_case keys. refresh_token is optional and is left
                    // null when absent, so callers must keep their previous refresh token.
                    var payload = JObject.Parse(payloadJson);
                    var accessToken = payload["access_token"]?.ToString();
                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        return new AuthRefreshResult { Succeeded = false };
                    }

                    return new AuthRefreshResult
                    {
                        Succeeded = true,
                        AccessToken = accessToken,
                        RefreshToken = payload["refresh_token"]?.ToString()
                    };
                }
            }
            catch (OperationCanceledException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (HttpRequestException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (ObjectDisposedException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (JsonException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (InvalidOperationException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (ArgumentException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (FormatException)
            {
                return new AuthRefreshResult { Succeeded = false };
            }
            catch (Exception exception) when (!ExceptionHelper.IsCriticalException(exception))
            {
                return new AuthRefreshResult { Succeeded = false };
            }
        }
    }
}
