/*
 * Wraps the GalsaLia Online and hub HTTP endpoints in typed async calls. Each public method builds
 * its URL with Url from an appSettings base address and a relative path, then goes through the
 * generic SendAsync, which hands off to the string SendAsync and deserialises its JSON text into
 * the requested type. The string SendAsync owns each request: it attaches the bearer token, sends
 * the request, reads the body and turns any unsuccessful status into an exception.
 * CreateDramevexRecordAsync chains up to three calls in a fixed order: an optional
 * default-location lookup, the record creation, and the file upload that needs the new RecordId.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GalsaLia.EmailManager.Common.Api
{
    /// <summary>
    /// Calls the GalsaLia Online API (base URL in the ApiUrl setting) and the DRAMEVEX hub API
    /// (base URL in the HubApiUrl setting) with the signed-in user's bearer token. Bodies are
    /// JSON; a response without a success status throws an HttpRequestException.
    /// </summary>
    public class ApiAccess
    {
        /// <summary>
        /// Url looks these keys up on every request, so a missing setting shows up as a
        /// ConfigurationErrorsException when a call is made, not when ApiAccess is constructed.
        /// </summary>
        private const string ApiUrlKey = "ApiUrl";
        private const string HubApiUrlKey = "HubApiUrl";

        /// <summary>
        /// Every request goes through this one client. ApiAccess never disposes it, so its lifetime
        /// stays with whoever passes it in.
        /// </summary>
        private readonly HttpClient _httpClient;

        public ApiAccess(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<Client[]> GetClientsAsync()
        {
            return SendAsync<Client[]>(HttpMethod.Get, Url(ApiUrlKey, "clients"));
        }

        public Task<Team[]> GetTeamsAsync()
        {
            return SendAsync<Team[]>(HttpMethod.Get, Url(ApiUrlKey, "teams"));
        }

        /// <summary>
        /// A null team asks for the filters that belong to no team.
        /// </summary>
        public Task<Filter[]> GetFiltersAsync(int? teamId)
        {
            // For example, teamId 7 requests "teams/7/filters" and a null teamId requests
            // "filters".
            return SendAsync<Filter[]>(HttpMethod.Get, Url(ApiUrlKey, teamId.HasValue ? $"teams/{teamId.Value}/filters" : "filters"));
        }

        public Task<DocumentStatus[]> GetAvailableDocumentStatuses()
        {
            return SendAsync<DocumentStatus[]>(HttpMethod.Get, Url(ApiUrlKey, "documentstatuses"));
        }

        /// <summary>
        /// Fails for a user without a GalsaLia Online subscription.
        /// </summary>
        public Task<FirmSettingsResponse> GetUsersFirmSettingsAsync()
        {
            return SendAsync<FirmSettingsResponse>(HttpMethod.Get, Url(ApiUrlKey, "firm/settings"));
        }

        /// <summary>
        /// Answered with one created document per record to upload.
        /// </summary>
        public Task<CreateDocumentRequestResponse[]> CreateDocumentAsync(CreateDocumentRequest request)
        {
            return SendAsync<CreateDocumentRequestResponse[]>(HttpMethod.Post, Url(ApiUrlKey, "documents"), Json(request));
        }

        public Task RecordDocumentUploadSuccessAsync(int documentId)
        {
            return SendAsync(HttpMethod.Post, Url(ApiUrlKey, $"documents/{documentId}/success"));
        }

        public Task RemoveDocumentAsync(int documentId)
        {
            return SendAsync(HttpMethod.Delete, Url(ApiUrlKey, $"documents/{documentId}"));
        }

        public Task<DramevexClient[]> GetDramevexEmailClientsAsync(string email, CancellationToken cancellationToken)
        {
            var path = string.Format(Constants.csDramevexHubClientsByEmailEndpoint, Uri.EscapeDataString(email));
            // The null content is passed explicitly so that the cancellation token can be supplied
            // as the fourth argument.
            return SendAsync<DramevexClient[]>(HttpMethod.Get, Url(HubApiUrlKey, path), null, cancellationToken);
        }

        public Task<DramevexClient[]> GetDramevexRecentClientsAsync(CancellationToken cancellationToken)
        {
            return SendAsync<DramevexClient[]>(HttpMethod.Get, Url(HubApiUrlKey, Constants.csDramevexHubClientsByRecentEndpoint), null, cancellationToken);
        }

        /// <summary>
        /// Creates the record, in the hub's default location when it has none, then uploads the
        /// file at its FilePath to it.
        /// </summary>
        public async Task<DramevexCreateRecordResult> CreateDramevexRecordAsync(DramevexCreateRecord record)
        {
            if (!record.LocationId.HasValue)
            {
                // The looked-up location is written back onto the caller's record, so calling
                // again with the same object skips this lookup.
                var location = await SendAsync<DramevexRecordLocation>(HttpMethod.Get, Url(HubApiUrlKey, Constants.csDramevexHubDefaultLocationEndpoint));
                record.LocationId = location.LocationId;
            }

            var result = await SendAsync<DramevexCreateRecordResult>(HttpMethod.Post, Url(HubApiUrlKey, Constants.csDramevexHubCreateRecordEndpoint), Json(record));

            // This step comes after creation because the form carries result.RecordId. If the
            // upload throws, the exception reaches the caller after the record already exists.
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(result.RecordId.ToString()), "recordId");
            // File.OpenRead throws straight away if FilePath is missing. The stream is closed once
            // the request message, and with it its content, is disposed inside SendAsync.
            form.Add(new StreamContent(File.OpenRead(record.FilePath)), "file", Path.GetFileName(record.FilePath));
            await SendAsync(HttpMethod.Post, Url(HubApiUrlKey, Constants.csDramevexHubUploadFileEndpoint), form);

            return result;
        }

        private static string Url(string baseUrlKey, string path)
        {
            var baseUrl = ConfigurationManager.AppSettings[baseUrlKey];
            // A null or empty value is rejected here, so no request is ever sent to a relative or
            // blank URL.
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new ConfigurationErrorsException($"The {baseUrlKey} setting is missing.");
            }

            return baseUrl.TrimEnd('/') + "/" + path;
        }

        private static HttpContent Json(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string url, HttpContent content = null, CancellationToken cancellationToken = default)
        {
            return JsonConvert.DeserializeObject<T>(await SendAsync(method, url, content, cancellationToken));
        }

        /// <summary>
        /// Sends one request with a fresh bearer token and returns the response body.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string url, HttpContent content = null, CancellationToken cancellationToken = default)
        {
            // Disposing the request also disposes its content, which releases the JSON or
            // multipart body after a single send.
            using (var request = new HttpRequestMessage(method, url) { Content = content })
            {
                var token = await AppState.RetrieveExistingTokenAsync();
                // With a null or empty token the request still goes out, just without an
                // Authorization header.
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                using (var response = await _httpClient.SendAsync(request, cancellationToken))
                {
                    // The body is read before the status is checked so that a failure message can
                    // include the server's reply.
                    var body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"{method} {url} failed: {(int)response.StatusCode} {response.ReasonPhrase} {body}".TrimEnd());
                    }

                    return body;
                }
            }
        }
    }
}
