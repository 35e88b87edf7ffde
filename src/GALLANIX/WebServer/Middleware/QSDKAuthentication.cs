/*
 * Middleware that checks the Authtoken header against the session cache before letting a request
 * through. Without a session the request ends with a 401 and an empty body, and next is not
 * called.
 */
using System.Threading.Tasks;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Http;

namespace GALLANIX.WebServer.Middleware
{
    /// <summary>
    /// QSDKToken mode: the Authtoken header must name a session, else 401. Trusted mode: the gateway
    /// has authenticated the request. Combined: a sent token is checked, a request without one is trusted.
    /// </summary>
    public class QSDKAuthentication
    {
        private readonly RequestDelegate next;
        private readonly AuthenticationOptions options;
        private readonly IQSDKAuthCacheService authCache;
        private readonly ICVManagedLoggerService logger;

        public QSDKAuthentication(RequestDelegate next, AuthenticationOptions options, IQSDKAuthCacheService authCache, ICVManagedLoggerService logger)
        {
            this.next = next;
            this.options = options;
            this.authCache = authCache;
            this.logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            // A missing header converts to a null string.
            string token = context.Request.Headers["Authtoken"];
            bool trusted = options.Mode.HasFlag(AuthenticationMode.Trusted);
            // With QSDKToken alone, every request is checked. With both flags, only requests that
            // carry a token are checked. With Trusted alone, or with neither flag, no request is
            // checked.
            if (options.Mode.HasFlag(AuthenticationMode.QSDKToken) && (!trusted || !string.IsNullOrEmpty(token)))
            {
                var session = authCache.GetSession(token);
                if (session == null)
                {
                    logger.Write(Severity.Info, $"{context.Request.Method} {context.Request.Path} : no valid Authtoken. Response status code set to 401", nameof(QSDKAuthentication));
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            await next(context);
        }
    }
}
