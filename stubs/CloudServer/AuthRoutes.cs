// Stand-in for the product's cloud web API: the login routes (api/auth/...) of 001 DecryptFiles and
// 013 WorklistAssistant, checked against the store's users and master users.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using OtpNet;
using Radiology.Entities;

namespace CloudServer
{
    public partial class CloudStore
    {
        private void MapAuthRoutes(WebApplication app)
        {
            app.MapPost("api/auth/login", (LoginRequest request, HttpRequest http) => Login(request, http));
            app.MapPost("api/auth/AssistantLogin", (LoginRequest request) => AssistantLogin(request));
            app.MapPost("api/auth/AssistantAddMaster", (MasterAuthRequest request) => AddMaster(request));
            app.MapPost("api/auth/AssistantEditMaster", (MasterEditRequest request) => EditMaster(request));
        }

        private static IResult LoginError(LoginError code, string message)
        {
            return Results.Json(new LoginErrorResponse { Code = code, Message = message }, JsonOptions, statusCode: 401);
        }

        /// <summary>
        /// A user logs in; with 2FA on, a right TOTP code (Base64 in TwoFACode) is needed too, or the remember key
        /// an earlier login with TwoFARemember handed back. An expired password must be changed (NewAuthString).
        /// </summary>
        private IResult Login(LoginRequest request, HttpRequest http)
        {
            lock (Sync)
            {
                var user = FindUser(request.AuthString);
                if (user == null)
                    return LoginError(Radiology.Entities.LoginError.Unknown, "Wrong user name or password.");
                if (!string.IsNullOrEmpty(user.TwoFASecret))
                {
                    string code = null;
                    try
                    {
                        code = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(request.TwoFACode ?? ""));
                    }
                    catch (FormatException)
                    {
                    }
                    if (string.IsNullOrEmpty(code))
                        return LoginError(Radiology.Entities.LoginError.NeedAuthCode, "Enter the code of your authenticator app.");
                    var totp = new Totp(Base32Encoding.ToBytes(user.TwoFASecret));
                    if (code != user.RememberKey && !totp.VerifyTotp(code, out _, VerificationWindow.RfcSpecifiedNetworkDelay))
                        return LoginError(Radiology.Entities.LoginError.NeedAuthCode, "Wrong authentication code.");
                    if (request.TwoFARemember && user.RememberKey == null)
                        user.RememberKey = Guid.NewGuid().ToString("N");
                }
                if (user.PasswordExpired && string.IsNullOrEmpty(request.NewAuthString))
                    return LoginError(Radiology.Entities.LoginError.PasswordExpired, "Your password has expired. Choose a new one.");
                // A password change (the viewer's Change Password): NewAuthString holds the new password and its repeat.
                var authString = request.AuthString;
                if (!string.IsNullOrEmpty(request.NewAuthString))
                {
                    if (!ParseAuthString(request.NewAuthString, out var newPassword, out var repeat) || string.IsNullOrEmpty(newPassword) || newPassword != repeat)
                        return LoginError((Radiology.Entities.LoginError)5, "The new password is not accepted."); // the viewer's NewPasswordNotAccepted
                    user.Password = newPassword;
                    user.PasswordExpired = false;
                    authString = MakeAuthString(user.UserName, newPassword);
                }
                var teams = Data.Teams.Where(t => user.TeamIds.Contains(t.Id)).ToArray();
                return Ok(new LoginResponse
                {
                    User = new UserData
                    {
                        UserId = user.UserId,
                        ClientId = user.ClientId,
                        UserName = user.UserName,
                        Enable2FA = !string.IsNullOrEmpty(user.TwoFASecret),
                        StaffId = user.StaffId,
                        FirstName = user.FirstName,
                        LastName = user.LastName,
                        Permissions = user.Permissions ?? new string[0],
                    },
                    ServerUrl = BaseUrl(http) + (user.Site == null ? "" : user.Site + "/"),
                    // The web site's root (no "/" at the end): the viewer's pages are WebUrl + "/zalvovel_radiology/...".
                    WebUrl = BaseUrl(http).TrimEnd('/'),
                    AuthString = authString,
                    Key = user.Key,
                    TwoFARememberKey = request.TwoFARemember ? user.RememberKey : null,
                    Dictionaries = new Dictionaries
                    {
                        ReadingTeams = teams,
                        Radiologists = Data.Data.Staffs ?? new Staff[0],
                    },
                });
            }
        }

        private MasterUser FindMaster(string authString)
        {
            if (!ParseAuthString(authString, out var name, out var password))
                return null;
            return Data.Masters.FirstOrDefault(m =>
                string.Equals(m.Username, name, StringComparison.OrdinalIgnoreCase) && m.Password == password);
        }

        private static AssistantMasterUser ToAssistantMaster(MasterUser master)
        {
            return new AssistantMasterUser
            {
                MasterUserId = master.MasterUserId,
                Username = master.Username,
                AuthString = MakeAuthString(master.Username, master.Password),
                Users = master.Accounts.Select(ToAssistantRadUser).ToArray(),
            };
        }

        private static AssistantRadUser ToAssistantRadUser(MasterAccount account)
        {
            return new AssistantRadUser
            {
                Id = account.Id,
                Username = account.UserName,
                AuthString = MakeAuthString(account.UserName, account.Password),
            };
        }

        /// <summary>A master user logs in (by hand or with the stored auth string) and gets its accounts.</summary>
        private IResult AssistantLogin(LoginRequest request)
        {
            lock (Sync)
            {
                var master = FindMaster(request.AuthString);
                if (master == null)
                    return Error(401, "Wrong user name or password.");
                return Ok(new LoginAssistResponse { User = ToAssistantMaster(master) });
            }
        }

        private IResult AddMaster(MasterAuthRequest request)
        {
            if (!ParseAuthString(request.AuthString, out var name, out var password) || string.IsNullOrWhiteSpace(name))
                return Error(400, "A user name is needed.");
            lock (Sync)
            {
                if (Data.Masters.Any(m => string.Equals(m.Username, name, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "A master user with this name already exists.");
                Data.Masters.Add(new MasterUser
                {
                    MasterUserId = Data.Masters.Select(m => m.MasterUserId).DefaultIfEmpty().Max() + 1,
                    Username = name,
                    Password = password,
                });
                return Ok(true);
            }
        }

        /// <summary>Renames a master and/or changes its password; answers the new auth string.</summary>
        private IResult EditMaster(MasterEditRequest request)
        {
            lock (Sync)
            {
                var master = FindMaster(request.OldAuthString);
                if (master == null)
                    return Error(401, "Wrong user name or password.");
                if (!ParseAuthString(request.NewAuthString, out var name, out var password) || string.IsNullOrWhiteSpace(name))
                    return Error(400, "A user name is needed.");
                if (Data.Masters.Any(m => m != master && string.Equals(m.Username, name, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "A master user with this name already exists.");
                master.Username = name;
                master.Password = password;
                return Ok(MakeAuthString(name, password));
            }
        }
    }
}
