/*
 * Exchanges a refresh token for a new access token by POSTing it as JSON to the API's token
 * refresh endpoint. Failures come back as an unsucceeded result rather than an exception, except
 * those ExceptionHelper treats as critical. The base URL is read from the provider delegate on
 * each call, and each call gets its own client from the factory and disposes it afterwards. A
 * result succeeds only when the status is a success, the body is non-blank JSON and it carries a
 * non-blank access_token.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORDETEC.Civil3D.Common.Helpers;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal sealed class AuthTokenRefreshService : IAuthTokenRefreshService
    {
        /// <summary>
        /// Invoked on every refresh, so a changed environment URL takes effect without rebuilding
        /// the service.
        /// </summary>
        private readonly Func<string> _apiBaseUrlProvider;
        /// <summary>
        /// Called once per refresh, and the using block disposes whatever it returns, so the
        /// factory must hand out a client that may be disposed after one request.
        /// </summary>
        private readonly Func<HttpClient> _httpClientFactory;

        internal AuthTokenRefreshService(
            Func<string> apiBaseUrlProvider,
            Func<HttpClient> httpClientFactory = null)
        {
            _apiBaseUrlProvider = apiBaseUrlProvider ?? throw new ArgumentNullException(nameof(apiBaseUrlProvider));
            _httpClientFactory = httpClientFactory ?? (() => new HttpClient());
        }

        public async Task<AuthRefreshResult> TryRefreshAsync(
            string refreshToken,
            CancellationToken cancellationToken = default)
        {
            // A blank token fails at once, with no network call.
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

                // Trailing slashes are trimmed so that a base ending in '/' still gives exactly
                // one slash before api/v1/auth/token/refresh.
                using (var client = _httpClientFactory())
                using (var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    apiBaseUrl.TrimEnd('/') + "/api/v1/auth/token/refresh"))
                {
                    // Set on the per-call client before sending; a timeout surfaces as a
                    // cancellation exception and is caught below as a failure.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    request.Headers.Add("Accept", "application/json");
                    request.Headers.Add(
                        "X-Client-Context",
                        "civil3d-webview");
                    request.Headers.Add(
                        "X-Plugin-Bridge-Version",
                        "1");
                    request.Content = new StringContent(
                        JsonConvert.SerializeObject(new { refresh_token = refreshToken }),
                        Encoding.UTF8,
                        "application/json");

                    var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return new AuthRefreshResult { Succeeded = false };
                    }

                    var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(responseBody))
                    {
                        return new AuthRefreshResult { Succeeded = false };
                    }

                    // A malformed body or a non-object one such as an array makes Parse throw a
                    // JsonReaderException, which the JsonException handler turns into a failure.
                    var payload = JObject.Parse(responseBody);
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
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Any other exception that ExceptionHelper does not classify as critical also
                // becomes a failed result; critical ones reach the caller.
                return new AuthRefreshResult { Succeeded = false };
            }
        }
    }
}
