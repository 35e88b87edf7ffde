// Stand-ins for libraries of the host installation that the web server calls while starting:
// CVWebLibStandard (per-request user name), CVPatchStatus (patch status provider of the instance),
// GALLANIX.ApiTemplateMapper (API template manager) and GALLANIX.MQ.Processor (message-queue matcher).
// They do nothing with what they are handed; none talks to another process.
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
    /// <summary>
    /// Reports the patch status of one instance.
    /// </summary>
    public class StatusProviderImpl
    {
        public static void Initialize(string instanceName)
        {
        }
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
        public static void Initialize(IConfiguration configuration, object logger)
        {
        }
    }
}

namespace GALLANIX.MQ.Processor
{
    public class MQMatcherService : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
