/*
 * Each method registers one middleware class, and the order of the Use calls in the pipeline sets
 * the order in which they run. Only QSDKAuthentication gets an argument at registration, its
 * options. Every other constructor dependency is resolved from dependency injection.
 */
using Microsoft.AspNetCore.Builder;

namespace GALLANIX.WebServer.Middleware
{
    public static class MiddlewareExtensions
    {
        public static IApplicationBuilder UseRequestResponseLogging(this IApplicationBuilder app)
        {
            return app.UseMiddleware<ReqRespProcessor>();
        }

        public static IApplicationBuilder UseTelemetryConfigurator(this IApplicationBuilder app)
        {
            return app.UseMiddleware<Telemetry>();
        }

        public static IApplicationBuilder UseOpenTracer(this IApplicationBuilder app)
        {
            return app.UseMiddleware<OpenTracer>();
        }

        public static IApplicationBuilder UseQSDKAuthentication(this IApplicationBuilder app, AuthenticationOptions options)
        {
            // options is handed to UseMiddleware as a constructor argument, so
            // AuthenticationOptions need not be registered as a service.
            return app.UseMiddleware<QSDKAuthentication>(options);
        }

        public static IApplicationBuilder UseMasterWebServerProxyMiddleware(this IApplicationBuilder app)
        {
            return app.UseMiddleware<MasterWebServerProxy>();
        }
    }
}
