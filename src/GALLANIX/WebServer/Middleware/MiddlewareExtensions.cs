using Microsoft.AspNetCore.Builder;

namespace GALLANIX.WebServer.Middleware
{
    public static class MiddlewareExtensions
    {
        public static IApplicationBuilder UseRequestResponseLogging(this IApplicationBuilder app) => app.UseMiddleware<ReqRespProcessor>();

        public static IApplicationBuilder UseTelemetryConfigurator(this IApplicationBuilder app) => app.UseMiddleware<Telemetry>();

        public static IApplicationBuilder UseOpenTracer(this IApplicationBuilder app) => app.UseMiddleware<OpenTracer>();

        public static IApplicationBuilder UseQSDKAuthentication(this IApplicationBuilder app, AuthenticationOptions options) =>
            app.UseMiddleware<QSDKAuthentication>(options);

        public static IApplicationBuilder UseMasterWebServerProxyMiddleware(this IApplicationBuilder app) => app.UseMiddleware<MasterWebServerProxy>();
    }
}
