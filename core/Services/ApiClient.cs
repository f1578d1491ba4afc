using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace FenveTro.MVVM.Services
{
    /// <summary>
    /// JSON over HTTP to the backend. The address is the setting FENVETRO_SERVER (default this
    /// machine). Calls block, so view models make them off the main thread.
    /// </summary>
    internal static class ApiClient
    {
        const string DefaultServer = "http://127.0.0.1:5080/";
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        internal static string ServerAddress
        {
            get
            {
                var address = Environment.GetEnvironmentVariable("FENVETRO_SERVER");
                address = string.IsNullOrWhiteSpace(address) ? DefaultServer : address.Trim();
                return address.EndsWith("/") ? address : address + "/";
            }
        }

        internal class Reply<T>
        {
            public int Status;
            public T Body;
            public byte[] Bytes;
            public bool Ok => Status >= 200 && Status < 300;
        }

        /// <summary>
        /// Sends body as JSON (a string is taken as JSON already) with the user's token. A failed
        /// status is kept in SessionContext.StatusCode; no answer throws, with StatusCode 0. A token
        /// given is sent instead of the current one.
        /// </summary>
        internal static Reply<T> Send<T>(HttpMethod method, string path, object body = null, string token = null)
        {
            using var request = new HttpRequestMessage(method, new Uri(new Uri(ServerAddress), path));
            request.Headers.Authorization = token != null ? new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) : Security.TokenHeader.Create();
            if (body != null)
            {
                var json = body as string ?? JsonConvert.SerializeObject(body);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            try
            {
                using var response = http.Send(request);
                var reply = new Reply<T> { Status = (int)response.StatusCode };
                using (var stream = new MemoryStream())
                {
                    response.Content.ReadAsStream().CopyTo(stream);
                    reply.Bytes = stream.ToArray();
                }
                if (!reply.Ok)
                {
                    SessionContext.StatusCode = reply.Status;
                }
                var isJson = response.Content.Headers.ContentType?.MediaType?.Contains("json") == true;
                if (isJson && reply.Bytes.Length > 0)
                {
                    try { reply.Body = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(reply.Bytes)); }
                    catch (JsonException) { }
                }
                return reply;
            }
            catch (Exception)
            {
                SessionContext.StatusCode = 0;
                throw;
            }
        }
    }
}
