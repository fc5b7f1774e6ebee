namespace DecryptFiles
{
    /// <summary>
    /// The shapes of the cloud login (api/auth/login) that DecryptFiles sends and reads.
    /// </summary>
    public class LoginRequest
    {
        public string AuthString;
        public string TwoFACode;
        public string ClientVersion;
        public string MachineName;
    }

    public class UserData
    {
        public int ClientId;
        public string UserName;
    }

    /// <summary>
    /// A successful login gives User and Key; a refused one is made from LoginErrorResponse (ErrorCode,
    /// ServiceMessage) with no User.
    /// </summary>
    public class LoginResponse
    {
        public UserData User;
        public string Key;
        public LoginError ErrorCode;
        public string ServiceMessage;
    }

    public class LoginErrorResponse
    {
        public LoginError Code;
        public string Message;
    }

    /// <summary>
    /// A file picked from the store; Correct tells whether it belongs to the logged-in user's key.
    /// </summary>
    public class FileItem
    {
        public string FilePath { get; set; }
        public bool Correct { get; set; }
    }
}
