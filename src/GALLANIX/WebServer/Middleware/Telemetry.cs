/*
 * Middleware that sets the Application Insights TelemetryConfiguration.Active.DisableTelemetry
 * flag to true on every request, then passes the request on unchanged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Configuration;
using static GALLANIX.WebServer.Services.ConfigurationKey;

namespace GALLANIX.WebServer.Middleware
{
    /// <summary>
    /// Middleware that turns off application telemetry
    /// </summary>
    public class Telemetry
    {
        RequestDelegate Next { get; }
        IConfiguration Configuration { get; }
        GALLANIX.WebServer.Services.ICVManagedLoggerService Logger { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public Telemetry(
            RequestDelegate next, 
            IActionDescriptorCollectionProvider prov, 
            IConfiguration config,
            GALLANIX.WebServer.Services.ICVManagedLoggerService logger)
        {
            this.Next = next;
            this.Configuration = config;
            this.Logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            // The flag lives on the shared active configuration, so it affects telemetry for the
            // whole process, not just this request. It is set again on each request, but the value
            // is always true.
            Microsoft.ApplicationInsights.Extensibility.TelemetryConfiguration.Active.DisableTelemetry = true;
            await this.Next(context);
        }
    }
}
