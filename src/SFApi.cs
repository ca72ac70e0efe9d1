/*
 * Calls the online scenes service and holds one user's session: email, password, token, subdomain
 * and chosen scene id. SendAsync builds each authenticated call to the user's subdomain with a
 * Token header from the given token and email. ChosenSubdomain must be set before any of these
 * calls. GetScenes stores the token from the sign-in answer, and CreateSceneAsync and
 * UploadSceneFileAsync then reuse it. The remember-me login is encrypted with Windows DPAPI for
 * the current user and saved as XML under LocalPath.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Valvavex;

namespace SpacePortRhino7
{
    //calls to the online scenes service, and the state of the current session
    public class SFApi
    {
        /// <summary>
        /// One HttpClient is shared by every SFApi instance. Headers are put on each request, never
        /// on the client.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        private string userEmail;
        private string userPassword;
        private string chosenToken;
        private int chosenSceneId;

        public string LocalPath { get; set; }
        public string LogPath { get; set; }
        public string ChosenSubdomain { get; set; }
        public bool PickedCompany { get; set; }
        public JArray ChosenItem { get; set; }
        public JObject authResponse { get; set; }

        public void SetUserEmail(string email) => userEmail = email;
        public string GetUserEmail() => userEmail;
        public void SetUserPassword(string password) => userPassword = password;
        public void SetChosenToken(string token) => chosenToken = token;
        public string GetChosenToken() => chosenToken;
        public void SetChosenSceneId(int sceneId) => chosenSceneId = sceneId;
        public int GetChosenSceneId() => chosenSceneId;

        public bool IsValidEmail(string email)
        {
            return !string.IsNullOrEmpty(email) && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        //true when the service answers at all, whatever the answer
        public bool IsConnectedToInternet()
        {
            try
            {
                // Task.Run keeps the call's continuation off the caller's synchronization context,
                // so blocking on Result does not wait on the calling thread. Any HTTP status
                // counts as connected; only an exception, such as no network or a timeout, gives
                // false.
                using (Task.Run(() => client.GetAsync(ApiEndpoints.BaseUrl)).Result)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        //the JSON array the service returns; an empty one when the request fails
        public async Task<JArray> GetJArrayAsync(string uri, AppLogger logger)
        {
            try
            {
                using (var response = await client.GetAsync(uri))
                {
                    // A failing status throws and is caught below, as is JSON that does not parse.
                    // The caller then gets an empty array and can tell failure from an empty list
                    // only through the log.
                    response.EnsureSuccessStatusCode();
                    return JArray.Parse(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                logger.Error("GET " + uri + " failed: " + ex.Message);
                return new JArray();
            }
        }

        //the JSON object the service answers to the posted content, null when it refuses
        public async Task<JObject> PostAsync(string uri, HttpContent content)
        {
            // Only a failing status gives null here. A network error is not caught and reaches the
            // caller.
            using (var response = await client.PostAsync(uri, content))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        public async Task<JArray> GetScenes(JObject authResponse)
        {
            // The token from the sign-in answer is stored, so later calls reuse it. Without a
            // plugin_auth_token field, SelectToken gives null and ToString throws.
            chosenToken = authResponse.SelectToken("plugin_auth_token").ToString();
            using (var response = await SendAsync(HttpMethod.Get, ApiEndpoints.Scenes, null, chosenToken, userEmail))
            {
                // A failing status throws HttpRequestException to the caller, because nothing is
                // caught in this method.
                response.EnsureSuccessStatusCode();
                return JArray.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        public async Task<JObject> CreateSceneAsync(string name, string latitude, string longitude)
        {
            // Latitude and longitude are sent as JSON strings, exactly as passed.
            var scene = new JObject { ["name"] = name, ["latitude"] = latitude, ["longitude"] = longitude };
            var content = new StringContent(scene.ToString(), Encoding.UTF8, "application/json");
            using (var response = await SendAsync(HttpMethod.Post, ApiEndpoints.Scenes, content, chosenToken, userEmail))
            {
                response.EnsureSuccessStatusCode();
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        //the service's answer to the upload, null when it fails
        public async Task<JObject> UploadSceneFileAsync(int sceneId, Stream stream, string fileName, string mimeType, long fileSize)
        {
            var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            // StreamContent reads from the stream's current position, and the declared length has
            // to match the bytes actually sent.
            fileContent.Headers.ContentLength = fileSize;
            var form = new MultipartFormDataContent { { fileContent, "file", fileName } };
            using (var response = await SendAsync(HttpMethod.Post, ApiEndpoints.Scenes + "/" + sceneId + ApiEndpoints.SceneFiles, form, chosenToken, userEmail))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        //true when the service accepted the scene for processing
        public async Task<bool> PublishSceneAsync(int sceneId, string token, string email)
        {
            try
            {
                // Token and email come from the arguments, not from the stored session, but the
                // host still comes from ChosenSubdomain. Only HttpRequestException becomes false;
                // other exceptions, such as a cancelled request, propagate.
                using (var response = await SendAsync(HttpMethod.Post, ApiEndpoints.Scenes + "/" + sceneId + ApiEndpoints.PublishScene, null, token, email))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        public string Encrypt(string plainText)
        {
            // With CurrentUser scope, only the same Windows user can decrypt the result. No extra
            // entropy is used.
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        public string Decrypt(string encryptedText)
        {
            // Invalid Base64 throws FormatException, and data protected for another user or
            // damaged data throws CryptographicException.
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }

        //saves the login for the remember me feature, in the shape LoadAuthSaveData reads
        public void WriteAuthSaveData(string email, string password)
        {
            var authSave = new XElement("SFAuthSave",
                new XElement("User",
                    new XElement("Email", Encrypt(email)),
                    new XElement("Password", Encrypt(password))));
            // LocalPath must be set first. Each call overwrites the file.
            authSave.Save(Path.Combine(LocalPath, "SFAuthSave.xml"));
        }

        //a call to the signed-in user's subdomain, carrying the header that the Logout code sends
        private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content, string token, string email)
        {
            var request = new HttpRequestMessage(method, "https://" + ChosenSubdomain + "." + ApiEndpoints.SfUrl + path) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Token", "token=" + token + ", email=" + email);
            return client.SendAsync(request);
        }
    }
}
