// Stand-in for the SecureExchanges SDK's MimeHelper: tells encrypted files apart by their extension.
using System;
using System.IO;

namespace SecureExchangesSDK.Helpers
{
    public static class MimeHelper
    {
        public static bool IsSecfFile(string filePath)
        {
            return string.Equals(Path.GetExtension(filePath), ".secf", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSeeFile(string filePath)
        {
            return string.Equals(Path.GetExtension(filePath), ".see", StringComparison.OrdinalIgnoreCase);
        }
    }
}
