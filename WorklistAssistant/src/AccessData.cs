/*
 * Wraps the worklist assistant web service in async calls built on HttpClient with JSON bodies.
 * Each call creates a client through CreateClient and posts or gets one relative path. On success
 * it reads a typed result; on failure it turns the response into a message with GetErrorMessage.
 * It reports through the caller's postAction callback and also returns the result. Login and
 * master-account calls send no Authorization header. Worklist-user calls reuse the credentials
 * stored by SetMasterUser, so that method must run first. GetWorklistInfo alone retries, following
 * 302 and 404 responses by hand.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Radiology.Entities;

namespace WorklistAssistant
{
    /// <summary>
    /// Server address and authorization value for one client. A null or empty ServerUrl makes
    /// CreateClient use ConfigManager.AssistUrl, and ProcessResponseRedirect rewrites ServerUrl in
    /// place on the caller's object.
    /// </summary>
    public class AccessParam
    {
        public string ServerUrl;
        public string AuthString;
    }
    /// <summary>
    /// Handles access to the worklist web service
    /// </summary>
    public class DataAccess
    {
        /// <summary>
        /// Maximum number of requests per call when following redirects
        /// </summary>
        private const int MaxRedirectCount = 3;
        /// <summary>
        /// Relative paths joined to the client's BaseAddress, so each ends in a slash before the
        /// action name is appended.
        /// </summary>
        private const string RadiologyUrl = "api/radiology/";
        private const string AssistantUrl = "api/assistant/";
        private const string AuthUrl = "api/auth/";

        /// <summary>
        /// Set only by SetMasterUser; while it is null, SetWorklistUser and DeleteWorklistUser send
        /// no Authorization header and go to the configured URL.
        /// </summary>
        private AccessParam _assistantAccess;

        /// <summary>
        /// Set up the header for the web address
        /// </summary>
        /// <returns></returns>
        private HttpClient CreateClient(AccessParam accessData)
        {
            // Automatic redirects are turned off so that a 302 reaches ProcessResponseRedirect
            // instead of being followed silently by the handler.
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                BaseAddress = new Uri(
                    accessData == null  || string.IsNullOrEmpty(accessData.ServerUrl) ? 
                        ConfigManager.AssistUrl : accessData.ServerUrl),
            };

            // Default headers are cleared and then accept JSON only; when accessData is given,
            // AuthString goes out as the parameter of the custom Authorization scheme.
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            //Enables authentication information in the HttpClient requests
            if (accessData != null)
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("ZalvovelWebAPIAuth", accessData.AuthString);

            return client;
        }

        /// <summary>
        /// Helper method to process web response methods
        /// </summary>
        /// <param name="response"></param>
        /// <param name="accessParam"></param>
        /// <returns></returns>
        private bool ProcessResponseRedirect(HttpResponseMessage response, AccessParam accessParam)
        {
            // Returns false when the caller should try again. A 302 stores the Location URI as the
            // new ServerUrl, and a 404 clears ServerUrl so the next CreateClient falls back to the
            // configured URL. Every other status, errors included, returns true and is left to the
            // caller.
            switch ((int)response.StatusCode)
            {
                case 302:
                    accessParam.ServerUrl = response.Headers.Location.AbsoluteUri;
                    return false;
                case 404:
                    accessParam.ServerUrl = null;
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Encode the username and password into a base64 string
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public string GetAuthString(string userName, string password)
        {
            // Joins the name and password with one separator character and Base64-encodes the
            // ASCII bytes; Encoding.ASCII turns any non-ASCII character into '?'.
            return Convert.ToBase64String(
                Encoding.ASCII.GetBytes(userName + "\x0010" + password));
        }

        /// <summary>
        /// Prefers the "Message" entry of a JSON error body; if the body is not a JSON object,
        /// lacks that key or holds a non-string, it falls back to the HTTP reason phrase. The
        /// result is logged with the title before being returned.
        /// </summary>
        private string GetErrorMessage(string title, HttpResponseMessage response)
        {
            string msg;
            try
            {
                var jsonString = response.Content.ReadAsStringAsync().Result;
                var errorData = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
                msg = errorData["Message"] as string;
            }
            catch (Exception)
            {
                msg = null;
            }
            if (string.IsNullOrEmpty(msg))
                msg = response.ReasonPhrase;
            Logger.LogInfo("ERROR " + title + ": " + System.Environment.NewLine + msg);
            return msg;
        }

        /// <summary>
        /// Authenticate at the worklist assistant service
        /// </summary>
        /// <param name="isAuto"></param>
        /// <param name="authString"></param>
        /// <param name="postAction"></param>
        /// <returns></returns>
        public async Task<LoginAssistResponse> Authenticate(
            bool isAuto, string authString, string version, Action<UserData, string> postAction)
        {
            // Logs in against the configured URL without credentials. postAction receives the
            // translated user with the service message, or null with the error text, and the raw
            // response object is returned.
            using (var client = CreateClient(null))
            {
                HttpResponseMessage response = await client.PostAsJsonAsync(
                    AuthUrl + "AssistantLogin",
                    new LoginRequest { 
                        AutoLogin = isAuto, 
                        AuthString = authString,
                        ClientVersion = version,
                        MachineName = Environment.MachineName
                    });
                try
                {
                    //If the Http Command works correctly
                    if (response.IsSuccessStatusCode)
                    {
                        //Deserialize the data to get a user
                        var userData = await response.Content.ReadAsAsync<LoginAssistResponse>();
                        postAction.Invoke(DataTranslator.ServiceToBusiness(userData.User), userData.ServiceMessage);
                        return userData;
                    }
                    else
                    {
                        postAction.Invoke(null, GetErrorMessage("Authenticate", response));
                        return null;
                    }
                }
                finally
                {
                    // The response is disposed in both branches, after its content has been read.
                    if (response != null)
                        response.Dispose();
                }
            }//end client
        }
        public async Task<bool> AddMaster(string userName, string password, Action<bool, string> postAction)
        {
            // Registers a master account from the encoded name and password; the service's boolean
            // reply is passed both to postAction and to the caller.
            using (var client = CreateClient(null))
            {
                using (HttpResponseMessage response = await client.PostAsJsonAsync(
                    AuthUrl + "AssistantAddMaster",
                    new MasterAuthRequest
                        {
                            AuthString = GetAuthString(userName, password),
                        }))
                {
                    //If the Http Command works correctly
                    if (response.IsSuccessStatusCode)
                    {
                        //Deserialize the data to get a status
                        var status = await response.Content.ReadAsAsync<bool>();
                        postAction.Invoke(status, null);
                        return status;
                    }
                    else
                    {
                        postAction.Invoke(false, GetErrorMessage("AddMaster", response));
                        return false;
                    }
                }//end using
            }//end client
        }
        public void SetMasterUser(UserData user)
        {
            // Stores the logged-in master's credentials against the configured URL for later
            // worklist-user calls.
            _assistantAccess = new AccessParam
            {
                ServerUrl = ConfigManager.AssistUrl,
                AuthString = user.AuthString
            };
        }
        public async Task<string> EditMaster(string oldName, string oldPwd, 
            string newName, string newPwd, Action<string, string> postAction)
        {
            // Sends the old and new credentials, each encoded by GetAuthString; the string the
            // service returns on success is handed on unchanged.
            using (var client = CreateClient(null))
            {
                using (HttpResponseMessage response = await client.PostAsJsonAsync(
                    AuthUrl + "AssistantEditMaster",
                    new MasterEditRequest {
                        OldAuthString = GetAuthString(oldName, oldPwd),
                        NewAuthString = GetAuthString(newName, newPwd),
                    }))
                {
                    //If the Http Command works correctly
                    if (response.IsSuccessStatusCode)
                    {
                        //Deserialize the data to get a status
                        var authString = await response.Content.ReadAsAsync<string>();
                        postAction.Invoke(authString, null);
                        return authString;
                    }
                    else
                    {
                        postAction.Invoke(null, GetErrorMessage("EditMaster", response));
                        return null;
                    }
                }//end using
            }//end client
        }
        public async Task<AssistantRadUser> SetWorklistUser(int id, string userName, string password, Action<AssistantRadUser, string> postAction)
        {
            // Runs with the stored master credentials; postAction gets the service's user record,
            // or null with an error message.
            using (var client = CreateClient(_assistantAccess))
            {
                using (HttpResponseMessage response = await client.PostAsJsonAsync(
                    AssistantUrl + "SetUser",
                    new SetUserRequest { 
                        UserId = id,
                        AuthString = GetAuthString(userName, password) 
                    }))
                {
                    //If the Http Command works correctly
                    if (response.IsSuccessStatusCode)
                    {
                        //Deserialize the data to validate user
                        var user = await response.Content.ReadAsAsync<AssistantRadUser>();
                        postAction.Invoke(user, null);
                        return user;
                    }
                    else
                    {
                        postAction.Invoke(null, GetErrorMessage("SetWorklistUser", response));
                        return null;
                    }
                }//end using
            }//end client
        }
        public async Task<bool> DeleteWorklistUser(int id, Action<bool, string> postAction)
        {
            // Removes a worklist user by id with the master credentials; a failed response yields
            // false plus the error text.
            using (var client = CreateClient(_assistantAccess))
            {
                using (HttpResponseMessage response = await client.PostAsJsonAsync(
                    AssistantUrl + "DeleteUser", new DeleteUserRequest { UserId = id }))
                {
                    //If the Http Command works correctly
                    if (response.IsSuccessStatusCode)
                    {
                        //Deserialize the data to validate user
                        var status = await response.Content.ReadAsAsync<bool>();
                        postAction.Invoke(status, null);
                        return status;
                    }
                    else
                    {
                        postAction.Invoke(false, GetErrorMessage("DeleteWorklistUser", response));
                        return false;
                    }
                }//end using
            }//end client
        }

        public async Task<WorkListInfo> GetWorklistInfo(
            AccessParam accessParam, Action<WorkListInfo, string> postAction)
        {
            // The post-increment allows three requests: step goes 0→1, 1→2 and 2→3 before the
            // check 3 < 3 ends the loop. With a 302, then a 404, then a 200, the third response is
            // read.
            int step = 0;
            while (step++ < MaxRedirectCount)
            {
                using (var client = CreateClient(accessParam))
                {
                    using (HttpResponseMessage response = await client.GetAsync(RadiologyUrl + "GetWorkInfo"))
                    {
                        // A redirect or 404 has already updated accessParam, so the next pass
                        // builds a fresh client against the new address.
                        if (!ProcessResponseRedirect(response, accessParam))
                            continue;

                        //If the Http Command works correctly
                        if (response.IsSuccessStatusCode)
                        {
                            //Deserialize the data to validate user
                            var workList = await response.Content.ReadAsAsync<WorkListInfo>();
                            postAction.Invoke(workList, null);
                            return workList;
                        }
                        else
                        {
                            postAction.Invoke(null, GetErrorMessage("GetWorklistInfo", response));
                            return null;
                        }
                    }//end using
                }//end client
            }
            // Reached only when all three responses were 302 or 404.
            Logger.LogInfo("ERROR GetWorklistInfo: " + System.Environment.NewLine + "To many redirects");
            postAction.Invoke(null, "To many redirects.");
            return null;
        }
    }//end DataAccess
}
