// Stand-in for Square.OkHttp3 (not the program): requests are really sent, through System.Net.Http.HttpClient.
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Square.OkHttp3
{
    public class OkHttpClient
    {
        internal static readonly HttpClient Http = new HttpClient();
        public ICall NewCall(Request request) => new RealCall(request);
    }

    public interface ICall
    {
        Task<Response> ExecuteAsync();
    }

    class RealCall : ICall
    {
        readonly Request request;
        public RealCall(Request request) { this.request = request; }
        public async Task<Response> ExecuteAsync()
        {
            var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
            try { return new Response(request, await OkHttpClient.Http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)); }
            catch (HttpRequestException e) { throw new IOException(e.Message, e); }
        }
    }

    public class Request
    {
        internal readonly string Url, Method;
        Request(string url, string method) { Url = url; Method = method; }

        public class Builder
        {
            string url, method = "GET";
            public Builder Url(string url) { this.url = url; return this; }
            public Builder Head() { method = "HEAD"; return this; }
            /// <summary>
            /// Build accepts a missing url here, while OkHttp's builder throws
            /// IllegalStateException for it.
            /// </summary>
            public Request Build() => new Request(url, method);
        }
    }

    public class Response
    {
        readonly Request request;
        readonly HttpResponseMessage message;
        ResponseBody body;
        internal Response(Request request, HttpResponseMessage message) { this.request = request; this.message = message; }
        public bool IsSuccessful => message.IsSuccessStatusCode;
        public ResponseBody Body() => body ??= new ResponseBody(message.Content);
        /// <summary>
        /// NetworkResponse is the response itself here, whereas OkHttp gives a separate response
        /// read from the network, or null when the cache served it.
        /// </summary>
        public Response NetworkResponse() => this;
        public string Header(string name)
        {
            if (message.Headers.TryGetValues(name, out var v) || (message.Content != null && message.Content.Headers.TryGetValues(name, out v)))
                return v.FirstOrDefault();
            return null;
        }
        public void Close() => message.Dispose();
        public override string ToString() => $"Response{{protocol=http/1.1, code={(int)message.StatusCode}, message={message.ReasonPhrase}, url={request.Url}}}";
    }

    public class ResponseBody
    {
        readonly HttpContent content;
        internal ResponseBody(HttpContent content) { this.content = content; }
        public long ContentLength() => content?.Headers.ContentLength ?? -1;
        public Stream ByteStream() => content == null ? Stream.Null : content.ReadAsStream();
    }
}
