// Stand-in for the SecureExchanges SDK's RandomHelper: random passwords.
using System.Linq;

namespace SecureExchangesSDK.Helpers
{
    public static class RandomHelper
    {
        private static readonly string[] CharacterSets = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "!@#$%&*?-_+=" };

        /// <summary>
        /// A password of the given length from a secure random source, with an upper-case letter, a
        /// lower-case letter, a digit and a symbol when the length allows it.
        /// </summary>
        public static string GenerateComplexPassword(int length)
        {
            string all = string.Concat(CharacterSets);
            while (true)
            {
                string password = new string(CryptoHelper.GenerateSecureRandomByteArray(length).Select(b => all[b % all.Length]).ToArray());
                if (length < CharacterSets.Length || CharacterSets.All(set => password.Any(c => set.IndexOf(c) >= 0)))
                {
                    return password;
                }
            }
        }
    }
}
