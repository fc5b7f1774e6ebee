/*
 * Field-only containers grouping a login's user data, a login/password/message record and a string
 * dictionary of client configuration.
 */
using DraneRia.DataAccess;
using System.Collections.Generic;

namespace DraneRia.Forms
{
    public class LoginExpiredData
    {
        public string Login,Password,Message;
    }

    public class LoginResult
    {
        public UserData UserData;
        public LoginExpiredData ExpiredData;
        public Dictionary<string, string> ClientConfiguration;
    }
}
