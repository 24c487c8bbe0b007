namespace LORDETEC.Civil3D.DesktopHost
{
    /// <summary>
    /// Outcome of one browser sign-in: the redeemed tokens on success, else the reason.
    /// </summary>
    internal sealed class DesktopBrowserSignInResult
    {
        internal bool Succeeded { get; set; }
        internal bool UserCancelled { get; set; }
        internal string Error { get; set; }
        internal string AccessToken { get; set; }
        internal string RefreshToken { get; set; }

        internal static DesktopBrowserSignInResult Failed(string error, bool userCancelled)
        {
            return new DesktopBrowserSignInResult { Error = error, UserCancelled = userCancelled };
        }
    }
}
