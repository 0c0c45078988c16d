// Stand-in for the SecureExchanges SDK's LicenceHelper: the plan ids, read by SESAR through reflection
// (typeof(LicenceHelper).GetFields(), the values matter, not the names).
namespace SecureExchangesSDK.Helpers
{
    public static class LicenceHelper
    {
        public static readonly string DEBASE = "DEBASE";
        public static readonly string DEBASE_P = "DEBASE-P";
        public static readonly string COMPLET = "COMPLET";
        public static readonly string COMPLET_P = "COMPLET-P";
        public static readonly string COMPLET2100 = "COMPLET2100";
        public static readonly string COMPLET2100_P = "COMPLET2100-P";
    }
}
