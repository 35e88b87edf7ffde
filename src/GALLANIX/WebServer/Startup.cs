using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using AppMgrCppSharp;
using GALLANIX.WebServer.Formatters;
using GALLANIX.WebServer.Services;
using GALLANIX.WebServer.Services.HostedServices;
using GALLANIX.WebServer.Middleware;
using GALLANIX.MQ.Processor;
using CVWebServer.Middleware;
using CVWebServer.Documentation;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Https.Internal;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using System.Net.Http;
using GALLANIX.ApiTemplateMapper;
using CVManagedLoggerService = GALLANIX.WebServer.Services.CVManagedLoggerService;

namespace GALLANIX.WebServer
{
    /// <summary>
    /// Entry point for all PelveVel Web services
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Static defaults are read by the constructor, so any other instance name must be assigned
        /// before the host creates Startup.
        /// </summary>
        public static string InstanceName = "Instance001";
        public static Mode ApplicationMode = Mode.FILEHUB;
        public enum Mode
        {
            FILEHUB,
            WEBSERVER,
        };
        /// <summary>
        /// The constructor fills this from configuration, and ConfigureServices then passes it by
        /// reference to the "openTracingCollectorEndpoint" global parameter lookup.
        /// GetOrCreateOpenTracer reads it at call time.
        /// </summary>
        public static string TracerCollecterEndpoint;

        /// <summary>
        /// Constructor for Startup.
        ///  </summary>
        /// <param name="configuration">
        /// Instance of IConfiguration which is injected by ASP.NET Core runtime.
        /// Note: Don't resolve IConfiguration from ServiceProvider directly, always use constructor injection.
        /// </param>
        public Startup(IConfiguration configuration)
        {
            Console.WriteLine($"Starting the server in [{ApplicationMode}] mode as part of [{InstanceName}] instance. Use {Program.AuthenticationMode} authentication.");

            // Set the instance focus.
            CVFocusCppSharp.setInstanceFocus(InstanceName);
            Console.WriteLine("Focus set");
            EVEventCppSharp eventMgr = new EVEventCppSharp();
            // The instance focus must be set before this call because it reads the focus back
            // through getInstanceFocus.
            eventMgr.setFocusForManaged(CVFocusCppSharp.getInstanceFocus(), SINGLETON.GINSTANCE, true);

            // A failed initialization is only logged and startup continues, so the server runs
            // without events.
            if (eventMgr.initializeEventManaged((uint)CV_EVENT_SOURCE.COMMSERV_ID, "WebServer", 0))
            {
                Console.WriteLine("EvEvent Initialized successfully.");
            }
            else
            {
                Console.WriteLine("EvEvent couldn't be initialized. NO events will be generated " +
                    "unless evEvent is properly re-intialized.");
            }

            // A missing key gives null here, which the IsNullOrEmpty checks treat as no tracing.
            TracerCollecterEndpoint = Convert.ToString(configuration[Services.ConfigurationKey.OpenTracing.OpenTracingCollecterURL]);

            Configuration = configuration;
        }

        /// <summary>
        /// Gets or sets the configuration for this instance.
        /// </summary>
        public IConfiguration Configuration { get; internal set; } 


        /// <summary>
        /// Gets called by the ASP.NET Core runtime. Used to build services for DI service container.
        /// </summary>
        /// <param name="services">
        /// Instance of IServiceCollection.
        /// </param>
        public void ConfigureServices(IServiceCollection services)
        {
            CVPatchStatus.Services.StatusProviderImpl.Initialize(InstanceName);

            services.AddControllers().AddNewtonsoftJson();

            services.
                AddMvc(options =>
                {
                    // Inserting at positions 0–2 puts the custom formatters ahead of the built-in
                    // ones, and this order decides which formatter wins when several can read the
                    // request.
                    options.InputFormatters.Insert(0, new CVXmlMessageInputFormatter());
                    options.InputFormatters.Insert(1, new CVJsonMessageInputFormatter());
                    options.InputFormatters.Insert(2, new CVPlainTextInputFormatter());

                    //Respect the MIME type sent in the Accept header.If the requested format(MIME type) can't be found, a 406 Not Accepatble response is sent.
                    options.RespectBrowserAcceptHeader = true;

                    // Same ordering rule for responses: these come before the built-in output
                    // formatters.
                    options.OutputFormatters.Insert(0, new CVXmlMessageOutputFormatter());
                    options.OutputFormatters.Insert(1, new CVJsonMessageOutputFormatter());
                    options.OutputFormatters.Insert(2, new CVPlainTextOutputFormatter());

                    CVGlobalParamCppSharp cvGlobalParam = new CVGlobalParamCppSharp();
                    // The value starts at 0, so the filter is added unless the global parameter
                    // reads exactly 1.
                    int disableCompanyInfoFilter = 0;
                    cvGlobalParam.get("DisableCompanyInfoFilter", ref disableCompanyInfoFilter);
                    if (disableCompanyInfoFilter != 1)
                    {
                        options.Filters.Add<Filters.ExtendedEntityInfoPopulateFilter>();
                    }
                    // Global filters of the same kind run in the order they are added here.
                    options.Filters.Add<Filters.CVRequestResponseLogFilter>();
                    options.Filters.Add<Filters.ExecutionException>();
                    options.Filters.Add<Filters.ParameterValidator>();
                    options.Filters.Add<Filters.CVEntityPermissions>();

                    // Disable [ApiExplorerSettings] attribute by adding this filter. Else we will have to decorate all internal methods with this attribute.
                    options.Conventions.Add(new ApiExplorerVisibilityEnabledConvention());
                });

            services.
                AddCVLoggerService().
                AddApplicationCacheService().
                AddXMLMessageHelper().
                AddBackendProcessor().
                AddAuthorizationDbContext().
                AddIDAEntityDbContext().
                AddQSDKAuthCacheService().
                AddGeolocationService().
                AddWebSessionInfoService().
                AddUsersDbContext().
                AddCommServeRESTApiDBContext().
                AddSyncUploadDownloadDbContext().
                AddEdgePlanDbContext().
                AddJobManagerDbContext().
                AddWorkflowDbContext().
                AddEmailTemplateDbContext().
                AddReportsDbContext().
                AddReportsCVCloudDbContext().
                AddReportsLGDbContext().
                AddCommServDBORMContext().
                AddTMTaskDbContext().
                AddTMDataContext().
                AddTaskMgrUtilDBContext().
                AddDM2DbContext().
                AddCloudConnectorDbContext().
                AddMediaManagementDbContext().
                AddAlertDbContext().
                AddRegionDbContext().
                AddLogMonitoringDbContext().
                AddDM2GenericDbContext().
                AddClientDbContext().
                AddExchangeDbContext().
                AddShareDBContext().
                AddBrowseDBContext().
                AddIntelliSnapDbContext().
                AddThirdPartyAppsDbContext().
                AddVirtualizationDbContext().
                AddVirtualizationDbContext().
                AddOffice365DbContext().
                AddCompanyDbContext().
                AddDistributedStorageDbContext().
                AddDatabaseIDADbContext().
                AddCVCacheLoggerService().
                AddRequestResponseLoggerService().
                AddLaptopClientDbContext().
                AddDiscussionContext().
                AddMongoDbContext().
                AddUserLookUpService().
                AddArchiverDbContext().
                AddDRBackupDbContext().
                AddMCCDbContext().
                AddBillingDbContext().
                AddReplicationDbContext().
                AddApiLogCacheContext().
                AddFirewallDbContext().
                AddOpenTracing().
                AddAppFolderConfigDbContext();

			// The matcher service is registered only off Windows, and only when the installer
			// value reads 1. It stays 0 when the subsystem is not installed.
			if (! RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
                CVPlatformInfoCppSharp platform = new CVPlatformInfoCppSharp();
                ulong nINSTALL = 0; // not in commcell
                platform.getValue("Installer/Subsystems/1602", "nINSTALL", ref nINSTALL);
                if (nINSTALL == 1) 
                {
                    services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService, MQMatcherService>();
                }

			}
            // Hosted services are started in registration order.
            services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService, ApiLogMgr>();
            services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService, DataSyncMgr>();
            services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>().AddStorageProvDbContext();
            services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>().AddDistributedSystemDbContext();

            services.SetupCVPatchStatus(InstanceName);

            CVGlobalParamCppSharp cvGlobalParamCppSharp = new CVGlobalParamCppSharp();
            // The global parameter is consulted after the configuration value, so it decides the
            // final endpoint.
            cvGlobalParamCppSharp.get("openTracingCollectorEndpoint", ref TracerCollecterEndpoint);

            // The tracer is registered only if an endpoint is left after both lookups. The factory
            // runs on first resolution, not here.
            if (!string.IsNullOrEmpty(TracerCollecterEndpoint))
            {
                services.AddSingleton<OpenTracing.ITracer>(serviceProvider =>
                {
                    var loggerFactory = serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
                    var tracer = GetOrCreateOpenTracer("web-server", loggerFactory);
                    return tracer;
                });
            }

            services.AddSwaggerGen(c =>
            {
                // The document name "V3" becomes part of the generated document path, for example
                // swagger/V3/swagger.json.
                c.SwaggerDoc("V3", new Microsoft.OpenApi.Models.OpenApiInfo { Title = "Pelvevel REST API", Version = "V3" });
                c.OperationFilter<CVWebServer.Documentation.CVOperationFilters>();
                c.SchemaFilter<CVWebServer.Documentation.CVSchemaFilters>();
                c.ParameterFilter<CVWebServer.Documentation.CVParameterFilters>();
                c.IgnoreObsoleteProperties();

                // Documents the token as an API key sent in the "Authtoken" request header.
                c.AddSecurityDefinition("token", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                {
                    Type = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey,
                    Name = "Authtoken",
                    In = Microsoft.OpenApi.Models.ParameterLocation.Header
                });

                // Applies the "token" scheme to every operation. The Id must match the name given
                // to AddSecurityDefinition.
                c.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement()
                        {
                            {
                                new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                                {
                                    Reference = new Microsoft.OpenApi.Models.OpenApiReference { Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme, Id = "token" }
                                },
                                new List<string>()
                            }
                        });
            });

        }

        /// <summary>
        /// Once any tracer is registered globally, it is returned as is and serviceName is ignored.
        /// The no-op tracer is never registered, so a later call with an endpoint can still create
        /// the Jaeger tracer.
        /// </summary>
        public static OpenTracing.ITracer GetOrCreateOpenTracer(string serviceName, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory = null)
        {
            if (OpenTracing.Util.GlobalTracer.IsRegistered())
            {
                return OpenTracing.Util.GlobalTracer.Instance;
            }
            if (!string.IsNullOrEmpty(TracerCollecterEndpoint))
            {
                // Samples every trace. The reporter buffers at most 100 spans and flushes each
                // second.
                var sampler = new Jaeger.Samplers.ConstSampler(sample: true);
                var reporter = new Jaeger.Reporters.RemoteReporter.Builder()
                .WithMaxQueueSize(100)
                .WithFlushInterval(TimeSpan.FromSeconds(1))
                .WithSender(new Jaeger.Senders.Thrift.HttpSender(TracerCollecterEndpoint)).Build();

                var tracer = new Jaeger.Tracer.Builder(serviceName)
               .WithSampler(sampler)
               .WithReporter(reporter)
               .Build();
                // GlobalTracer allows a single registration per process, which is why the check
                // above comes first.
                OpenTracing.Util.GlobalTracer.Register(tracer);
                return tracer;
            }
            else
            {
                return OpenTracing.Noop.NoopTracerFactory.Create();
            }

        }

        /// <summary>
        /// Gets called by the ASP.NET Core runtime. Used to configure the HTTP request pipeline.
        /// </summary>
        /// <param name="app">
        /// An instance of the IApplicationBuilder for adding middles to the HTTP request pipeline.
        /// </param>
        /// <param name="env">
        /// An instance of the IHostingEnvironment wchich has information related to the web hosting environment.
        /// </param>
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            #region REQUEST PIPELINE BEGIN

            /* Ordering is important. Response buffer middle must be on top as this middleware intercepts request and
             response streams by initializing a custom stream of its own to facilitate further inspection.*/

            app.UseMiddleware<ResponseBufferMiddleware>().                                  // Capture response stream using custom stream.
                // Ensure all of the traces that are started and concluded are properly logged
                UseOpenTracer().                                                                // Trace each request and log them.
                UseRequestResponseLogging().
                UseTelemetryConfigurator();

            // This is a special scenario when WCF is the web server facade but Rest is used to shove the payload to the web server.
            // We need the following to work so webserver can distinwish between API and Hub calls
            // 1. UseWCFErrorHandling
            // 2. UsePathBase
            string nWSCPrimary = Configuration["Session:nWSCPrimary"];
            // A missing or non-numeric value leaves 0, so the proxy and base path are skipped.
            int nWSCPrimaryValue = 0;
            if (int.TryParse(nWSCPrimary, out nWSCPrimaryValue) && nWSCPrimaryValue == 1 && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The proxy is added before UsePathBase, so it sees the path with the
                // "/CVWebService.svc" prefix still on it.
                app.UseMasterWebServerProxyMiddleware();
                app.UsePathBase("/CVWebService.svc"); //this is to make sure that the base path CVWebService.svc is registered for WSC so the url manipulation works fine
            }

            // On Linux the base path is always applied. Requests without the prefix pass through
            // with their path unchanged.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                app.UsePathBase("/SearchSvc/CVWebService.svc"); //this is to make sure that the base path CVWebService.svc is registered for Linux CPP QS so the url manipulation works fine
            }

            app.UseSwagger(c =>
            {
                c.PreSerializeFilters.Add((swagger, httpReq) =>
                {
                    // Every served document advertises the fixed "/webconsole/api" server,
                    // whatever host the request came to.
                    swagger.Servers = new List<Microsoft.OpenApi.Models.OpenApiServer> { new Microsoft.OpenApi.Models.OpenApiServer { Url = "/webconsole/api" } };
                });
            });
            // Placed after UseSwagger, so requests for the swagger document are answered before
            // authentication runs. Requests that reach routing are authenticated first.
            app.UseQSDKAuthentication(new AuthenticationOptions { Mode = Program.AuthenticationMode });

            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            #endregion REQUEST PIPELINE END


            // The minimum is only ever raised, never lowered. For example, with current minimums
            // 8/8 and a configured 200, both become 200. If the worker minimum is already 250,
            // nothing changes, even when the completion-port minimum is lower.
            int minThreadPoolSizeForApplication = 0;
            GALLANIX.WebServer.Services.ICVThirdPartyAppsDbContext db = app.ApplicationServices.GetService<GALLANIX.WebServer.Services.ICVThirdPartyAppsDbContext>();
            db.GetMinThreadPoolSizeForApplication(ref minThreadPoolSizeForApplication);
            if (minThreadPoolSizeForApplication > 0)
            {
                int minWorkerThreads;
                int minCompletionPortThreads;
                ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionPortThreads);
                if (minWorkerThreads < minThreadPoolSizeForApplication)
                {
                    ThreadPool.SetMinThreads(minThreadPoolSizeForApplication, minCompletionPortThreads < minThreadPoolSizeForApplication ? minThreadPoolSizeForApplication : minCompletionPortThreads);
                }
            }


            // Initialize Api Template Manager
            TemplateManager.Initialize(Configuration, app.ApplicationServices.GetService<Services.ICVManagedLoggerService>());
        }
    }
}
