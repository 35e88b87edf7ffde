/*
 * Middleware that sends every request to the master web server and copies its answer back. The
 * constructor does not keep next, so no middleware after this one runs. The method, the full path
 * with its base and query, the headers except Host, and the body when present are forwarded.
 * Response headers except Transfer-Encoding are copied, and the body is streamed back.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace GALLANIX.WebServer.Middleware
{
    /// <summary>
    /// Forwards each request, path prefix included, to the master web server named by
    /// Session:MasterWebServerURL and writes its answer back.
    /// </summary>
    public class MasterWebServerProxy
    {
        public const string MasterWebServerKey = "Session:MasterWebServerURL";
        private static readonly HttpClient client = new HttpClient();
        private readonly string master;

        public MasterWebServerProxy(RequestDelegate next, IConfiguration configuration)
        {
            // The URL is read once when the middleware is built, so later configuration changes
            // are not seen.
            this.master = configuration[MasterWebServerKey];
        }

        public async Task Invoke(HttpContext context)
        {
            var request = context.Request;
            var forward = new HttpRequestMessage(new HttpMethod(request.Method), master.TrimEnd('/') + request.PathBase + request.Path + request.QueryString);
            // A body is forwarded only when it has a positive length or is chunked. The request
            // stream is passed through without buffering.
            if (request.ContentLength > 0 || request.Headers.ContainsKey("Transfer-Encoding"))
            {
                forward.Content = new StreamContent(request.Body);
            }
            // Host is left out so that HttpClient sets the master's host. Headers that the request
            // object rejects, such as Content-Type, are put on the content instead, and are
            // dropped when there is no body.
            foreach (var header in request.Headers.Where(h => h.Key != "Host"))
            {
                if (!forward.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                {
                    forward.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                }
            }

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // rather than buffered. If the client aborts, the send is cancelled.
            using (var answer = await client.SendAsync(forward, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted))
            {
                context.Response.StatusCode = (int)answer.StatusCode;
                // Transfer-Encoding is dropped because this server frames the copied body itself.
                foreach (var header in answer.Headers.Concat(answer.Content.Headers).Where(h => h.Key != "Transfer-Encoding"))
                {
                    context.Response.Headers[header.Key] = header.Value.ToArray();
                }
                await answer.Content.CopyToAsync(context.Response.Body);
            }
        }
    }
}
