using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using DraneRia.DataAccess;
using DraneRia.Layout;

namespace DraneRia.Forms
{
    /// <summary>
    /// Groups the user, expiry and parameter data of one login.
    /// </summary>
    public class LoginData
    {
        public UserData UserData;
        public LoginExpiredData ExpiredData;
        public NameValueCollection Parameters;
    }
}
