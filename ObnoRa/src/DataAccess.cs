using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ObnoRa.Client.Classes;
using RE = Radiology.Entities;

namespace ObnoRa.Source
{
    /// <summary>
    /// The provider's client of the cloud web API (JSON over HTTP): the login, the worklist, the
    /// file lists and files, the uploads and the calls the viewer hands on. Requests carry the
    /// user's auth string in the header "Authorization: ZalvovelWebAPIAuth ..."; a 302 moves the
    /// user's ServerUrl and a 404 sends it back to the configured address.
    /// </summary>
    public class DataAccess
    {
        /// <summary>Maximum number of requests per call when following redirects</summary>
        private const int MaxRedirectCount = 3;
        private const string RadiologyUrl = "api/radiology/";
        private const string AuthUrl = "api/auth/";

        private HttpClient CreateClient(AccessParam accessData)
        {
            // Automatic redirects are off so that a 302 reaches ProcessResponseRedirect.
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                BaseAddress = new Uri(accessData == null || string.IsNullOrEmpty(accessData.ServerUrl)
                    ? ConfigManager.LoginUrl : accessData.ServerUrl),
                Timeout = TimeSpan.FromMinutes(10)
            };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (accessData != null)
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("ZalvovelWebAPIAuth", accessData.AuthString);
            return client;
        }

        /// <summary>False when the request must be made again at the changed address.</summary>
        private static bool ProcessResponseRedirect(HttpResponseMessage response, AccessParam accessParam)
        {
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

        /// <summary>The "Message" of a JSON error body, else the reason phrase.</summary>
        private static string GetErrorMessage(HttpResponseMessage response)
        {
            string msg = null;
            try
            {
                var errorData = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                    response.Content.ReadAsStringAsync().Result);
                msg = errorData["Message"] as string;
            }
            catch (Exception)
            {
            }
            return string.IsNullOrEmpty(msg) ? response.ReasonPhrase : msg;
        }

        /// <summary>Sends the request built by makeRequest, following redirects, and hands the answer to read.</summary>
        private async Task<T> Send<T>(AccessParam accessParam, Func<HttpRequestMessage> makeRequest,
            Func<HttpResponseMessage, Task<T>> read, CancellationToken token = default(CancellationToken))
        {
            var step = 0;
            while (step++ < MaxRedirectCount)
            {
                using (var client = CreateClient(accessParam))
                using (var request = makeRequest())
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    if (!ProcessResponseRedirect(response, accessParam))
                        continue;
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException(request.RequestUri + ": " + GetErrorMessage(response));
                    return await read(response).ConfigureAwait(false);
                }
            }
            throw new HttpRequestException("To many redirects");
        }

        private static Task<T> ReadJson<T>(HttpResponseMessage response)
        {
            return response.Content.ReadAsAsync<T>();
        }

        public T Get<T>(AccessParam accessParam, string action)
        {
            return Send(accessParam, () => new HttpRequestMessage(HttpMethod.Get, RadiologyUrl + action), ReadJson<T>).Result;
        }

        public T Post<T>(AccessParam accessParam, string action, object body)
        {
            return Send(accessParam, () => new HttpRequestMessage(HttpMethod.Post, RadiologyUrl + action)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json")
            }, ReadJson<T>).Result;
        }

        /// <summary>
        /// Logs in at the cloud. Returns the login reply, or null with the cloud's refusal in
        /// error (wrong password, 2FA code needed, password expired, update needed).
        /// </summary>
        public RE.LoginResponse Login(RE.LoginRequest request, out RE.LoginErrorResponse error)
        {
            error = null;
            using (var client = CreateClient(null))
            using (var response = client.PostAsJsonAsync(AuthUrl + "login", request).Result)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    error = response.Content.ReadAsAsync<RE.LoginErrorResponse>().Result;
                    return null;
                }
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException("Login: " + GetErrorMessage(response));
                return response.Content.ReadAsAsync<RE.LoginResponse>().Result;
            }
        }

        public bool Set2FA(AccessParam accessParam, RE.Set2FARequest request)
        {
            using (var client = CreateClient(null))
            using (var response = client.PostAsJsonAsync(AuthUrl + "Set2FA", request).Result)
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException("Set2FA: " + GetErrorMessage(response));
                return response.Content.ReadAsAsync<bool>().Result;
            }
        }

        public RE.WorkListData GetWorkList(AccessParam accessParam)
        {
            return Get<RE.WorkListData>(accessParam, "GetWorkList");
        }

        public RE.FileListData GetEncounterFiles(AccessParam accessParam, int encounterId, bool historyReports)
        {
            return Get<RE.FileListData>(accessParam,
                "GetEncounterFiles?encounterId=" + encounterId + "&historyReports=" + historyReports);
        }

        /// <summary>Writes the bytes of a file or document into the stream.</summary>
        public Task DownloadFileAsync(AccessParam accessParam, FileSpec file, CancellationToken token, Stream stream)
        {
            return Send(accessParam, () => new HttpRequestMessage(HttpMethod.Get, RadiologyUrl + "GetFile?clientId=" + file.ClientId +
                    "&id=" + file.Id + "&isDocument=" + file.IsDocument),
                async response =>
                {
                    using (var content = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        await content.CopyToAsync(stream, 81920, token).ConfigureAwait(false);
                    return true;
                }, token);
        }

        /// <summary>Uploads a file for procedures; the cloud answers the new file's id.</summary>
        public long UploadFile(AccessParam accessParam, RE.UploadFileTask task, Stream stream, string fileName)
        {
            return Send(accessParam, () => new HttpRequestMessage(HttpMethod.Post, RadiologyUrl + "UploadFile")
            {
                Content = new MultipartFormDataContent
                {
                    { new StringContent(JsonConvert.SerializeObject(task), System.Text.Encoding.UTF8, "application/json"), "task" },
                    { new StreamContent(stream), "file", fileName }
                }
            }, ReadJson<long>).Result;
        }

        /// <summary>Finishes procedures, with the dictation audio when there is one.</summary>
        public void FinishProcedures(AccessParam accessParam, RE.FinishTaskRequest request, Stream audio, string audioFileName)
        {
            Send(accessParam, () =>
            {
                var content = new MultipartFormDataContent
                {
                    { new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8, "application/json"), "task" }
                };
                if (audio != null)
                    content.Add(new StreamContent(audio), "audio", Path.GetFileName(audioFileName));
                return new HttpRequestMessage(HttpMethod.Post, RadiologyUrl + "FinishProcedures") { Content = content };
            }, ReadJson<bool>).Wait();
        }

        public void SetQualityRating(AccessParam accessParam, int[] procedureIds, RE.QualityReview review)
        {
            Post<bool>(accessParam, "SetQualityRating", new RE.SetQualityReviewRequest
            {
                ProcedureIds = procedureIds,
                Review = review
            });
        }
    }
}
