// Stand-ins for libraries of the host installation that the web server calls while starting:
// CVWebLibStandard (per-request user name), CVPatchStatus (patch status provider of the instance),
// GALLANIX.ApiTemplateMapper (API template manager) and GALLANIX.MQ.Processor (message-queue matcher).
// They keep what they are handed; none talks to another process.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace CVWebLibStandard
{
    public static class ThreadSpecific
    {
        public static readonly AsyncLocal<string> UserNameAsync = new AsyncLocal<string>();
    }
}

namespace CVPatchStatus.Services
{
    /// <summary>Reports the patch status of one instance.</summary>
    public class StatusProviderImpl
    {
        public static string InstanceName { get; private set; }
        public static void Initialize(string instanceName) => InstanceName = instanceName;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CVPatchStatusServiceCollectionExtensions
    {
        public static IServiceCollection SetupCVPatchStatus(this IServiceCollection services, string instanceName)
        {
            CVPatchStatus.Services.StatusProviderImpl.Initialize(instanceName);
            return services.AddSingleton<CVPatchStatus.Services.StatusProviderImpl>();
        }
    }
}

namespace GALLANIX.ApiTemplateMapper
{
    public static class TemplateManager
    {
        public static IConfiguration Configuration { get; private set; }
        public static object Logger { get; private set; }
        public static void Initialize(IConfiguration configuration, object logger)
        {
            Configuration = configuration;
            Logger = logger;
        }
    }
}

namespace GALLANIX.MQ.Processor
{
    public class MQMatcherService : IHostedService
    {
        public bool IsRunning { get; private set; }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            IsRunning = true;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            IsRunning = false;
            return Task.CompletedTask;
        }
    }
}
