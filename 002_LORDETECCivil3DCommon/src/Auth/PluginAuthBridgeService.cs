/*
 * Connects auth events from the hosted WebView to the stored session and the account ribbon label.
 * Once AuthBridgeOriginValidator accepts the source URL, AuthLogout clears the store and blanks
 * the label. AuthSessionAvailable restores tokens from the shared WebView cookies, shows the
 * account and reports a login when the session is new. InitializeRibbonAsync sets the label at
 * startup from GetValidStateAsync and clears the session if loading fails. Between events the
 * instance remembers only the key of a session whose login report failed, so a later event for
 * that session retries the report.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Helpers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Auth
{
    internal sealed class PluginAuthBridgeService : IPluginAuthBridgeService
    {
        private readonly IAuthSessionService _authSessionService;
        private readonly IAccountRibbonLabelPresenter _accountRibbonLabelPresenter;
        private readonly ICivil3DLoginReporter _loginReporter;
        /// <summary>
        /// Session key (see SessionKey) whose login report returned false; set back to null once a
        /// report succeeds.
        /// </summary>
        private string _unreportedSessionKey;

        /// <summary>
        /// Shared instance wired to the shared session service and the default login reporter.
        /// </summary>
        internal static IPluginAuthBridgeService Current { get; } = new PluginAuthBridgeService(
            AuthSessionService.Current,
            new AddinAccountRibbonLabelPresenter(),
            Civil3DLoginReporter.Default);

        internal PluginAuthBridgeService(
            IAuthSessionService authSessionService,
            IAccountRibbonLabelPresenter accountRibbonLabelPresenter,
            ICivil3DLoginReporter loginReporter)
        {
            _authSessionService = authSessionService ?? throw new ArgumentNullException(nameof(authSessionService));
            _accountRibbonLabelPresenter = accountRibbonLabelPresenter ?? throw new ArgumentNullException(nameof(accountRibbonLabelPresenter));
            _loginReporter = loginReporter ?? throw new ArgumentNullException(nameof(loginReporter));
        }

        /// <summary>
        /// Returns at once. The task is discarded, so handling and its error logging run in the
        /// background with no cancellation token.
        /// </summary>
        public void HandleAuthBridgeEvent(EventData eventData, string sourceUrl, string configuredAppUrl)
        {
            _ = HandleAuthBridgeEventInternalAsync(eventData, sourceUrl, configuredAppUrl);
        }

        /// <summary>
        /// Awaitable form of HandleAuthBridgeEvent that also accepts a cancellation token.
        /// </summary>
        internal Task ProcessAuthBridgeEventForTestsAsync(
            EventData eventData,
            string sourceUrl,
            string configuredAppUrl,
            CancellationToken cancellationToken = default)
        {
            return HandleAuthBridgeEventInternalAsync(eventData, sourceUrl, configuredAppUrl, cancellationToken);
        }

        /// <summary>
        /// Cancellation is rethrown to the caller. Any other non-critical failure while loading
        /// state clears the stored session and blanks the label instead of throwing.
        /// </summary>
        public async Task InitializeRibbonAsync(CancellationToken cancellationToken = default)
        {
            AuthTokenStore.AuthState authState;
            try
            {
                authState = await _authSessionService.GetValidStateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                ResetRibbonAfterStateLoadFailure(ex);
                return;
            }
            catch (InvalidOperationException ex)
            {
                ResetRibbonAfterStateLoadFailure(ex);
                return;
            }
            catch (ArgumentException ex)
            {
                ResetRibbonAfterStateLoadFailure(ex);
                return;
            }
            catch (System.IO.IOException ex)
            {
                ResetRibbonAfterStateLoadFailure(ex);
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                ResetRibbonAfterStateLoadFailure(ex);
                return;
            }
            catch (System.Security.SecurityException ex)
            {
                ResetRibbonAfterStateLoadFailure(ex);
                return;
            }
            catch (JsonException ex)
            {
                ResetRibbonAfterStateLoadFailure(ex);
                return;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                ResetRibbonAfterStateLoadFailure(ex);
                return;
            }

            // A null state gives the signed-out label (null token and email).
            TryUpdateAccountLabel(authState?.Token, authState?.Email);
        }

        private async Task HandleAuthBridgeEventInternalAsync(
            EventData eventData,
            string sourceUrl,
            string configuredAppUrl,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Events without a type, and types other than the two handled here (compared
                // case-insensitively), are dropped before the origin check.
                if (eventData == null || string.IsNullOrWhiteSpace(eventData.Type))
                {
                    return;
                }

                if (!string.Equals(eventData.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(eventData.Type, "AuthSessionAvailable", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Only events whose source URL the validator accepts for this event type go
                // further; others are logged with the URL and dropped.
                if (!AuthBridgeOriginValidator.IsAllowedAuthBridgeEvent(eventData.Type, sourceUrl, configuredAppUrl))
                {
                    WebView2InitLogger.Instance.LogMessage(
                        $"[AUTH] Ignored auth bridge event from untrusted source URL: {sourceUrl ?? "<null>"}");
                    return;
                }

                if (string.Equals(eventData.Type, "AuthLogout", StringComparison.OrdinalIgnoreCase))
                {
                    _authSessionService.Clear();
                    // Called directly rather than through TryUpdateAccountLabel, so a label
                    // failure reaches the catches below and is logged as a bridge event failure.
                    _accountRibbonLabelPresenter.UpdateAccountLabel(null, null, _authSessionService);
                    WebView2InitLogger.Instance.LogMessage("[AUTH] Received AuthLogout; cleared stored token");
                    return;
                }

                // State captured before the restore, so ReportLoginIfNeededAsync can tell whether
                // the restore produced a different session.
                var previousState = _authSessionService.LoadStoredState();
                var restoredState = await _authSessionService.TryRestoreFromWebViewProfileAsync(cancellationToken).ConfigureAwait(false);
                // A failed restore leaves the stored state and the current label as they were.
                if (restoredState == null || string.IsNullOrWhiteSpace(restoredState.Token))
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[AUTH] Received AuthSessionAvailable but could not restore auth cookies from the shared profile");
                    return;
                }

                _accountRibbonLabelPresenter.UpdateAccountLabel(restoredState.Token, restoredState.Email, _authSessionService);
                WebView2InitLogger.Instance.LogMessage("[AUTH] Restored auth session from hosted webview cookies");
                // Reporting happens after the label update; its errors land in the same catches.
                await ReportLoginIfNeededAsync(previousState, restoredState, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                LogHostedBridgeEventFailure(ex);
            }
            catch (InvalidOperationException ex)
            {
                LogHostedBridgeEventFailure(ex);
            }
            catch (ArgumentException ex)
            {
                LogHostedBridgeEventFailure(ex);
            }
            catch (System.IO.IOException ex)
            {
                LogHostedBridgeEventFailure(ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                LogHostedBridgeEventFailure(ex);
            }
            catch (System.Security.SecurityException ex)
            {
                LogHostedBridgeEventFailure(ex);
            }
            catch (JsonException ex)
            {
                LogHostedBridgeEventFailure(ex);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LogHostedBridgeEventFailure(ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                LogHostedBridgeEventFailure(ex);
            }
        }

        /// <summary>
        /// Reports when the restored session is new, or when it is the session whose earlier report
        /// failed. Example: on the first event there is no previous state and the restored refresh
        /// token is R1, so the session is new; the report fails and R1 is remembered. On the next
        /// event previous and restored are both R1, so it is not new, but it matches the remembered
        /// key and the report is retried; success clears the key.
        /// </summary>
        private async Task ReportLoginIfNeededAsync(
            AuthTokenStore.AuthState previousState,
            AuthTokenStore.AuthState restoredState,
            CancellationToken cancellationToken)
        {
            var sessionKey = SessionKey(restoredState);
            if ((!string.IsNullOrWhiteSpace(sessionKey) && string.Equals(_unreportedSessionKey, sessionKey, StringComparison.Ordinal)) ||
                IsNewSession(previousState, restoredState))
            {
                var reported = await _loginReporter.ReportAsync(restoredState.Token, cancellationToken).ConfigureAwait(false);
                // A failed report for a different session replaces any key remembered earlier.
                _unreportedSessionKey = reported ? null : sessionKey;
            }
        }

        /// <summary>
        /// New means the restored key is non-empty and differs from the previous key; a null
        /// previous state always differs.
        /// </summary>
        internal static bool IsNewSession(AuthTokenStore.AuthState previousState, AuthTokenStore.AuthState restoredState)
        {
            var restoredSessionKey = SessionKey(restoredState);
            return !string.IsNullOrWhiteSpace(restoredSessionKey) &&
                   !string.Equals(SessionKey(previousState), restoredSessionKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// The refresh token is preferred, so refreshing only the access token (A1 to A2 under R1)
        /// keeps key R1 and does not count as a new login. The access token is used only when there
        /// is no refresh token.
        /// </summary>
        private static string SessionKey(AuthTokenStore.AuthState state)
        {
            if (state == null)
            {
                return null;
            }

            return !string.IsNullOrWhiteSpace(state.RefreshToken) ? state.RefreshToken : state.Token;
        }

        /// <summary>
        /// Treats unloadable state as signed out: logs the failure, deletes the stored session and
        /// blanks the label.
        /// </summary>
        private void ResetRibbonAfterStateLoadFailure(Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to initialize account ribbon state", ex);
            _authSessionService.Clear();
            TryUpdateAccountLabel(null, null);
        }

        private void LogHostedBridgeEventFailure(Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to process hosted auth bridge event", ex);
        }

        /// <summary>
        /// Label errors are logged and swallowed, so ribbon setup does not fail on them; critical
        /// exceptions still propagate.
        /// </summary>
        private void TryUpdateAccountLabel(string token, string email)
        {
            try
            {
                _accountRibbonLabelPresenter.UpdateAccountLabel(token, email, _authSessionService);
            }
            catch (ArgumentException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update account ribbon label", ex);
            }
            catch (ObjectDisposedException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update account ribbon label", ex);
            }
            catch (InvalidOperationException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update account ribbon label", ex);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update account ribbon label", ex);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update account ribbon label", ex);
            }
        }
    }
}
