// Stand-in for the two-factor key of the maker's library Zalvovel.DB.Common (not to be had here): it hands the
// work on to Otp.NET.
using OtpNet;

namespace Zalvovel.DB.Common
{
    public static class TwoFactorAuth
    {
        /// <summary>
        /// A new random secret for a time-based one-time password (TOTP) app: 20 bytes (the SHA-1 key size),
        /// in Base32 as authenticator apps take it.
        /// </summary>
        public static string GenerateSecretKey()
        {
            return Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        }
    }
}
