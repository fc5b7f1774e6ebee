/*
 * Data shapes for signing in: a request carrying the credential string, second-factor code and
 * client versions, and a result returning the signed-in user, an error code, two byte arrays,
 * lookup tables and configuration pairs. AuthenticateSet2FA pairs a key with a code. All members
 * are public fields with no logic, so Json.NET writes and reads every one by default.
 */
namespace ObnoRa.Client.Classes
{
    public class AuthenticateRequest
    {
        public bool AutoLogin;
        public string AuthString;
        public string TwoFACode;
        public bool TwoFARemember;
        public string NewAuthString;
        public bool RemindTomorrow;
        public string ViewerVersion;
        public string OSVersion;
    }

    public class AuthenticateResult
    {
        public AuthenticatedUser User;
        /// <summary>
        /// LoginError is a plain int, so its codes are not tied to any enum here.
        /// </summary>
        public int LoginError;
        public string WebUrl;
        public string AuthString;
        public byte[] Key;
        public byte[] Prefix;
        public Dictionaries Dictionaries;
        public string ServiceMessage;
        public string TwoFARememberKey;
        public System.Collections.Generic.Dictionary<string, string> ClientConfiguration;
    }

    public class AuthenticatedUser
    {
        public int UserId;
        public int ClientId;
        public string UserName;
        public bool Enable2FA;
        public string FirstName;
        public string LastName;
        public int StaffId;
        public string[] Permissions;
    }

    public class AuthenticateSet2FA
    {
        public string Key;
        public string Code;
    }

}
