/*
 * Sets the text, tooltips and icons of the Account ribbon button from the user's email, and falls
 * back to a generic login prompt when no email can be found. The caller's email is used first, and
 * the session service extracts one from the token only when the caller gave none, so an explicit
 * email overrides whatever the token holds.
 */
using System;
using System.Runtime.InteropServices;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Auth
{
    /// <summary>
    /// Default <see cref="IAccountRibbonLabelPresenter"/> that delegates to
    /// <see cref="AddinRibbonServices.UpdateRibbonButtonInfo"/>. Logs (but swallows) ribbon-update
    /// exceptions so a failure never breaks the sign-in/out flow; only the ribbon label goes stale.
    /// </summary>
    internal sealed class AddinAccountRibbonLabelPresenter : IAccountRibbonLabelPresenter
    {
        public void UpdateAccountLabel(string token, string providedEmail, IAuthSessionService authSessionService)
        {
            try
            {
                // Preference order: a non-blank providedEmail wins; otherwise a non-blank token is
                // handed to the session service; with neither, the label resets to the login
                // state. Example: providedEmail null and token blank gives null, so the else
                // branch runs.
                var emailForLabel = !string.IsNullOrWhiteSpace(providedEmail)
                    ? providedEmail
                    : !string.IsNullOrWhiteSpace(token)
                        ? authSessionService.TryExtractEmailFromToken(token)
                        : null;

                // A blank result from token extraction also lands in the login branch, so an
                // unreadable token shows the same label as being signed out.
                if (!string.IsNullOrWhiteSpace(emailForLabel))
                {
                    AddinRibbonServices.UpdateRibbonButtonInfo(
                        "DRTWRKACCOUNT ",
                        $"Account / {emailForLabel}",
                        $"Signed in as {emailForLabel}",
                        $"Signed in as {emailForLabel}",
                        "Icons/user-small.ico",
                        "Icons/user-large.ico");
                }
                else
                {
                    AddinRibbonServices.UpdateRibbonButtonInfo(
                        "DRTWRKACCOUNT ",
                        "Account / Login",
                        "Sign in to your lordetec account",
                        "Sign in to access your lordetec account and settings",
                        "Icons/user-small.ico",
                        "Icons/user-large.ico");
                }
            }
            catch (ArgumentException ex) { WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update Account/Login ribbon label", ex); }
            catch (ObjectDisposedException ex) { WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update Account/Login ribbon label", ex); }
            catch (InvalidOperationException ex) { WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update Account/Login ribbon label", ex); }
            catch (COMException ex) { WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update Account/Login ribbon label", ex); }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[AUTH] Failed to update Account/Login ribbon label", ex);
            }
        }
    }
}
