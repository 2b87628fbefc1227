/*
 * Switches ApiClient between a logged-in user's token and the license token saved on disk; an
 * empty user token is ignored and the current token stays in place.
 */
namespace SimulatorTiming.Services
{
    public static class SessionService
    {
        public static string CurrentToken { get; private set; }

        public static void ApplyUserToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            CurrentToken = token;
            ApiClient.Token = token;
        }

        public static void RestoreLicenseToken()
        {
            CurrentToken = null;
            ApiClient.Token = LocalStore.LoadLicense()?.Token;
        }
    }
}
