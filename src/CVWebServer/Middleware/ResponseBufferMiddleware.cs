/*
 * Buffers a response in memory when the request header CVChunkResponse parses as false, so the
 * response can carry a Content-Length instead of being streamed in chunks. Any other value, or no
 * header at all, passes the request straight on.
 */
using System.IO;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;

namespace CVWebServer.Middleware
{
    public class ResponseBufferMiddleware
    {
        private readonly RequestDelegate _next;

        public ResponseBufferMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var disableResponseChunking = context.Request.Headers.TryGetValue("CVChunkResponse", out var cvChunkResponse) &&
            bool.TryParse(cvChunkResponse.ToString(), out var cvChunkResponseValue) &&
            !cvChunkResponseValue;

            if (disableResponseChunking)
            {
                var originalBodyStream = context.Response.Body;
                using var responseBody = new MemoryStream();
                context.Response.Body = responseBody;
                //_next() has to be done before context.Response.Body.Length>0 can be checked
                long responseBodyContentLength = 0;
                // The callback reads the captured variable when the response starts, which happens
                // after the length is assigned below, not at the time the callback is registered.
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers["Content-Length"] = responseBodyContentLength.ToString();
                    return Task.CompletedTask;
                });

                await _next(context);
                responseBodyContentLength = context.Response.Body.Length;

                // Writing leaves the stream position at the end; without rewinding to the start,
                // the copy would send nothing.
                context.Response.Body.Seek(0, SeekOrigin.Begin);

                await responseBody.CopyToAsync(originalBodyStream);


            }
            else
            {
                await _next(context);
            }
        }
    }
}
