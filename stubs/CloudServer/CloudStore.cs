// Stand-in for the product's cloud web API: the in-memory store and the helpers every route file uses.
// The store is a partial class: each route file adds its own members and its Map...Routes method.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Radiology.Entities;

namespace CloudServer
{
    /// <summary>What the data file holds (and the store keeps, changed in memory).</summary>
    public partial class CloudData
    {
        public List<CloudUser> Users = new List<CloudUser>();
        public List<MasterUser> Masters = new List<MasterUser>();
        public List<ReadingTeam> Teams = new List<ReadingTeam>();
        /// <summary>Encounters, procedures, patients and staff, in 010's shapes.</summary>
        public EncounterData Data = new EncounterData();
    }

    /// <summary>A cloud user (radiologist or other staff) who logs in with a name and password.</summary>
    public partial class CloudUser
    {
        public int UserId;
        public int ClientId;
        public int StaffId;
        public string UserName;
        public string Password;
        public string FirstName;
        public string LastName;
        public string[] Permissions;
        /// <summary>The user's file key, handed out at login (001 and 006 decrypt the store with it).</summary>
        public string Key;
        /// <summary>Base32 TOTP secret; set means 2FA is on.</summary>
        public string TwoFASecret;
        /// <summary>Handed out at a 2FA login that asks to be remembered; taken instead of the TOTP code after.</summary>
        public string RememberKey;
        /// <summary>The login answers PasswordExpired until the password is changed.</summary>
        public bool PasswordExpired;
        /// <summary>Reading teams the user belongs to.</summary>
        public int[] TeamIds = new int[0];
        /// <summary>The path under which the user's server answers ("east" = /east/api/...); null = the root.</summary>
        public string Site;
    }

    /// <summary>A worklist assistant's master user and the radiologist accounts it manages.</summary>
    public class MasterUser
    {
        public int MasterUserId;
        public string Username;
        public string Password;
        public List<MasterAccount> Accounts = new List<MasterAccount>();
    }

    public class MasterAccount
    {
        public int Id;
        public string UserName;
        public string Password;
    }

    public partial class CloudStore
    {
        /// <summary>Lock this object around every read or change of Data.</summary>
        public readonly object Sync = new object();
        public CloudData Data;

        public static JsonSerializerOptions JsonOptions = SetJsonOptions(new JsonSerializerOptions());

        /// <summary>010's shapes are public fields in PascalCase; enums travel as numbers.</summary>
        public static JsonSerializerOptions SetJsonOptions(JsonSerializerOptions o)
        {
            o.IncludeFields = true;
            o.PropertyNamingPolicy = null;
            o.PropertyNameCaseInsensitive = true;
            o.DefaultIgnoreCondition = JsonIgnoreCondition.Never;
            return o;
        }

        public static CloudStore Load(string path)
        {
            var data = JsonSerializer.Deserialize<CloudData>(File.ReadAllText(path), JsonOptions) ?? new CloudData();
            return new CloudStore { Data = data };
        }

        /// <summary>Maps the routes of every route file. A route file implements its partial method.</summary>
        public void MapRoutes(WebApplication app)
        {
            MapAuthRoutes(app);
            MapAssistantRoutes(app);
            MapProviderRoutes(app);
        }

        partial void MapProviderRoutes(WebApplication app);

        /// <summary>An error as the callers read it: JSON {"Message"} with the status code.</summary>
        public static IResult Error(int status, string message)
        {
            return Results.Json(new Dictionary<string, string> { { "Message", message } }, JsonOptions, statusCode: status);
        }

        /// <summary>Answers with the object in 010's JSON shape.</summary>
        public static IResult Ok(object value)
        {
            return Results.Json(value, JsonOptions);
        }

        /// <summary>The address this request came to, ending in "/", e.g. http://127.0.0.1:5000/.</summary>
        public static string BaseUrl(HttpRequest request)
        {
            return request.Scheme + "://" + request.Host + request.PathBase + "/";
        }

        /// <summary>Splits an auth string (Base64 of name + "\x10" + password). False when it is not one.</summary>
        public static bool ParseAuthString(string authString, out string name, out string password)
        {
            name = password = null;
            if (string.IsNullOrEmpty(authString))
                return false;
            string text;
            try
            {
                text = Encoding.ASCII.GetString(Convert.FromBase64String(authString));
            }
            catch (FormatException)
            {
                return false;
            }
            int sep = text.IndexOf('\x10');
            if (sep < 0)
                return false;
            name = text.Substring(0, sep);
            password = text.Substring(sep + 1);
            return true;
        }

        public static string MakeAuthString(string name, string password)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(name + "\x10" + password));
        }

        /// <summary>The user whose name and password the auth string holds, or null. Call under Sync.</summary>
        public CloudUser FindUser(string authString)
        {
            if (!ParseAuthString(authString, out var name, out var password))
                return null;
            return Data.Users.FirstOrDefault(u =>
                string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase) && u.Password == password);
        }

        /// <summary>The auth string of the header "Authorization: ZalvovelWebAPIAuth &lt;AuthString&gt;", or null.</summary>
        public static string HeaderAuthString(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            const string scheme = "ZalvovelWebAPIAuth ";
            return header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) ? header.Substring(scheme.Length).Trim() : null;
        }

        /// <summary>The user the request's Authorization header names, or null. Call under Sync.</summary>
        public CloudUser AuthUser(HttpRequest request)
        {
            return FindUser(HeaderAuthString(request));
        }
    }
}
