/*
 * Wraps the rest of the pipeline in one span of the injected OpenTracing tracer, named by the
 * request's method and path, for example "GET /V3/Client". After the inner middleware finishes,
 * the span is tagged with the response status, finished, and logged.
 */
using System.Threading.Tasks;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Http;

namespace GALLANIX.WebServer.Middleware
{
    /// <summary>
    /// One span per request through the registered tracer, finished with the status code.
    /// </summary>
    public class OpenTracer
    {
        private readonly RequestDelegate next;
        private readonly OpenTracing.ITracer tracer;
        private readonly ICVManagedLoggerService logger;

        public OpenTracer(RequestDelegate next, OpenTracing.ITracer tracer, ICVManagedLoggerService logger)
        {
            this.next = next;
            this.tracer = tracer;
            this.logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            string operation = $"{context.Request.Method} {context.Request.Path}";
            var span = tracer.BuildSpan(operation).Start();
            try
            {
                await next(context);
            }
            finally
            {
                span.SetTag("http.status_code", context.Response.StatusCode);
                span.Finish();
                logger.Write(Severity.DebugInfo, $"Traced {operation} : {context.Response.StatusCode}", nameof(OpenTracer));
            }
        }
    }
}
