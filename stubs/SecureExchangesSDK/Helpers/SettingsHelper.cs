// Stand-in for the SecureExchanges SDK's SettingsHelper: the debug switch SESAR sets from App.config.
namespace SecureExchangesSDK.Helpers
{
    public static class SettingsHelper
    {
        public static bool IsLocalDebug { get; set; }
    }
}
