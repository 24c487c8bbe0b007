namespace LORDETEC.Civil3D.Common.Auth
{
    internal interface IAccountRibbonLabelPresenter
    {
        /// <summary>
        /// Updates the ribbon "Account" label: sign-in state, or email from <paramref name="token"/> / <paramref name="providedEmail"/> (or extracted).
        /// </summary>
        void UpdateAccountLabel(string token, string providedEmail, IAuthSessionService authSessionService);
    }
}
