using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    /// <summary>A non-2xx answer of the cloud: the HTTP status, the server's code and its message.</summary>
    internal sealed class CloudApiException : Exception
    {
        internal int Status { get; }
        internal string Code { get; }
        internal CloudApiException(int status, string message, string code) : base(message) { Status = status; Code = code; }
    }

    /// <summary>
    /// The HTTP client of the cloud service. Paths under /auth/ carry the token exactly as given;
    /// every other path that is given a token asks AccessToken for the current one, and after a
    /// 401 asks RenewAccessToken once and sends the request again.
    /// </summary>
    internal sealed class CloudApi : IDisposable
    {
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string baseUrl;
        private JObject capabilities;
        internal Func<CancellationToken, Task<string>> AccessToken;
        internal Func<string, CancellationToken, Task<string>> RenewAccessToken;

        internal CloudApi(string baseUrl) { this.baseUrl = (baseUrl ?? InitConfig.GetConfigValue("cloudUrl")).TrimEnd('/'); }

        internal async Task<JObject> Json(string path, object body, string token, HttpMethod method, CancellationToken cancel)
        {
            var bytes = await Send(path, () => body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"), token, method ?? (body == null ? HttpMethod.Get : HttpMethod.Post), cancel);
            try { return JObject.Parse(Encoding.UTF8.GetString(bytes)); }
            catch (JsonException) { throw new System.IO.InvalidDataException("云端响应格式无效。"); }
        }

        /// <summary>Raw bytes up or down, for the pictures under /images.</summary>
        internal Task<byte[]> Bytes(string path, byte[] body, string token, HttpMethod method, CancellationToken cancel)
        {
            return Send(path, () => body == null ? null : new ByteArrayContent(body) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } }, token, method ?? (body == null ? HttpMethod.Get : HttpMethod.Put), cancel);
        }

        private async Task<byte[]> Send(string path, Func<HttpContent> content, string token, HttpMethod method, CancellationToken cancel)
        {
            bool authPath = path.StartsWith("/auth/", StringComparison.Ordinal), renewed = false;
            string bearer = token == null || authPath ? token : await AccessToken(cancel);
            while (true)
            {
                // The content is built for each attempt because a sent request disposes it.
                using (var request = new HttpRequestMessage(method, baseUrl + path) { Content = content() })
                {
                    if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                    using (var response = await http.SendAsync(request, cancel))
                    {
                        var data = await response.Content.ReadAsByteArrayAsync();
                        int status = (int)response.StatusCode;
                        if (status >= 200 && status < 300) return data;
                        if (status == 401 && !authPath && token != null && !renewed) { renewed = true; bearer = await RenewAccessToken(bearer, cancel); continue; }
                        throw Failure(status, data);
                    }
                }
            }
        }

        private static CloudApiException Failure(int status, byte[] data)
        {
            JObject error = null;
            try { error = JObject.Parse(Encoding.UTF8.GetString(data)); } catch (JsonException) { }
            string message = error?.Value<string>("message");
            return new CloudApiException(status, string.IsNullOrWhiteSpace(message) ? "云端服务暂时不可用（HTTP " + status + "）。" : message, error?.Value<string>("error"));
        }

        /// <summary>
        /// GET /capabilities once per instance; a server without the endpoint (404) has neither
        /// feature. Other failures are not remembered, so the next pass asks again.
        /// </summary>
        private async Task<JObject> Capabilities(CancellationToken cancel)
        {
            if (capabilities != null) return capabilities;
            try { return capabilities = await Json("/capabilities", null, string.Empty, null, cancel); }
            catch (CloudApiException error) when (error.Status == 404) { return capabilities = new JObject(); }
        }

        internal async Task<bool> SupportsBootstrap(CancellationToken cancel) { return (await Capabilities(cancel)).Value<bool?>("bootstrap") == true; }
        internal async Task<bool> SupportsTodoSync(CancellationToken cancel) { return (await Capabilities(cancel)).Value<bool?>("todos") == true; }

        public void Dispose() { http.Dispose(); }
    }
}
