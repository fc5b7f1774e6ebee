using System.Collections.Generic;

namespace DraneRia.DataAccess
{
    /// <summary>
    /// Reply structure that have user authentiocation
    /// requestr.
    /// </summary>
    public class AuthenticateResult
    {
        /// <summary>
        /// Carries the login reply; LoginError and ServiceMessage hold the outcome when sign-in
        /// does not produce a user.
        /// </summary>
        public UserData User;
		public byte[] Key;
		public byte[] Prefix;
		public string ServiceMessage;
		public string TwoFARememberKey;
		public LoginError LoginError;
		public Dictionary<string, string> ClientConfiguration;
    }
}
