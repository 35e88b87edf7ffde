/*
 * Declares database contexts that add only a constructor over CommServDbContext, four service
 * classes with no members, and one extension method per type that registers it as a singleton
 * under its own class. A context's constructor only has the base read the "CommServ" connection
 * string; no connection opens and no schema runs until the base's Open is called. All contexts
 * share the base's static record of prepared connection strings, so the schema is recorded as
 * applied once per string, whichever context opens first.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services
{
    // What Startup registers and nothing in this program calls a member of: each registers its own
    // class with no members.
    public class IDAEntityDbContext : CommServDbContext
    {
        /// <summary>
        /// Passes configuration to the base, which keeps only GetConnectionString("CommServ"); a
        /// missing string is stored as null without throwing here.
        /// </summary>
        public IDAEntityDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    /// <summary>
    /// Inherits only protected helpers, so callers outside the hierarchy can do nothing with an
    /// instance.
    /// </summary>
    public class UsersDbContext : CommServDbContext
    {
        /// <summary>
        /// Construction does no database work, so resolving this singleton never touches the
        /// database file.
        /// </summary>
        public UsersDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class CommServeRESTApiDBContext : CommServDbContext
    {
        /// <summary>
        /// The base constructor is protected, so a derived constructor like this one is the only
        /// way to build it; IConfiguration must be resolvable from the container.
        /// </summary>
        public CommServeRESTApiDBContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class SyncUploadDownloadDbContext : CommServDbContext
    {
        /// <summary>
        /// The one field set is the base's private connection string, fixed for the instance's
        /// lifetime.
        /// </summary>
        public SyncUploadDownloadDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class EdgePlanDbContext : CommServDbContext
    {
        /// <summary>
        /// The base opens a fresh connection per query, so one singleton instance holds no
        /// connection between calls.
        /// </summary>
        public EdgePlanDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class JobManagerDbContext : CommServDbContext
    {
        /// <summary>
        /// Whichever context opens the database first, the base's static dictionary marks the
        /// schema as applied for that connection string.
        /// </summary>
        public JobManagerDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class WorkflowDbContext : CommServDbContext
    {
        /// <summary>
        /// The container builds it on the first resolution of WorkflowDbContext, not when
        /// AddWorkflowDbContext runs.
        /// </summary>
        public WorkflowDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class EmailTemplateDbContext : CommServDbContext
    {
        /// <summary>
        /// Reads the same "CommServ" key as every other context here, so all of them reach one
        /// database.
        /// </summary>
        public EmailTemplateDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class ReportsDbContext : CommServDbContext
    {
        /// <summary>
        /// The connection string is copied once here; later configuration changes don't reach this
        /// singleton.
        /// </summary>
        public ReportsDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class ReportsCVCloudDbContext : CommServDbContext
    {
        /// <summary>
        /// Its only dependency is IConfiguration, which the container supplies from the host.
        /// </summary>
        public ReportsCVCloudDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class ReportsLGDbContext : CommServDbContext
    {
        /// <summary>
        /// Not IDisposable, so the container has nothing to dispose at shutdown; each connection
        /// lives only inside one base Query call.
        /// </summary>
        public ReportsLGDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class CommServDBORMContext : CommServDbContext
    {
        /// <summary>
        /// Any database access would go through the base's protected Open, Query, Command and
        /// GetSetting helpers.
        /// </summary>
        public CommServDBORMContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class TMTaskDbContext : CommServDbContext
    {
        /// <summary>
        /// Must be public so the container, called through AddSingleton&lt;TMTaskDbContext&gt;, can
        /// pick and call it.
        /// </summary>
        public TMTaskDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class TMDataContext : CommServDbContext
    {
        /// <summary>
        /// Keeps no state beyond the base's connection string, so one shared instance suits every
        /// request.
        /// </summary>
        public TMDataContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class TaskMgrUtilDBContext : CommServDbContext
    {
        /// <summary>
        /// Passing configuration through is all it does; the base decides which connection string
        /// is used.
        /// </summary>
        public TaskMgrUtilDBContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class DM2DbContext : CommServDbContext
    {
        /// <summary>
        /// No connection is opened here; a bad connection string would surface only when the base's
        /// Open runs.
        /// </summary>
        public DM2DbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class CloudConnectorDbContext : CommServDbContext
    {
        /// <summary>
        /// Same single-parameter shape as its siblings, so the container needs nothing more than
        /// IConfiguration.
        /// </summary>
        public CloudConnectorDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class MediaManagementDbContext : CommServDbContext
    {
        /// <summary>
        /// Each instance carries its own copy of the connection string, read at construction.
        /// </summary>
        public MediaManagementDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class AlertDbContext : CommServDbContext
    {
        /// <summary>
        /// Created once per container, on first request for AlertDbContext.
        /// </summary>
        public AlertDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class RegionDbContext : CommServDbContext
    {
        /// <summary>
        /// Holds no cache or open connection, only the string the base reads here.
        /// </summary>
        public RegionDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class LogMonitoringDbContext : CommServDbContext
    {
        /// <summary>
        /// The base's schema step keys on the connection string, not on this class, so building
        /// this type adds no extra schema run.
        /// </summary>
        public LogMonitoringDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class DM2GenericDbContext : CommServDbContext
    {
        /// <summary>
        /// Built lazily by the container; until something asks for it, no instance exists.
        /// </summary>
        public DM2GenericDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class ExchangeDbContext : CommServDbContext
    {
        /// <summary>
        /// Reaches SQLite only through the base, which builds each command with named parameters.
        /// </summary>
        public ExchangeDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class ShareDBContext : CommServDbContext
    {
        /// <summary>
        /// Construction copies the "CommServ" connection string and nothing else.
        /// </summary>
        public ShareDBContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class BrowseDBContext : CommServDbContext
    {
        /// <summary>
        /// Resolving this singleton touches neither the schema resource nor the database file.
        /// </summary>
        public BrowseDBContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class IntelliSnapDbContext : CommServDbContext
    {
        /// <summary>
        /// Gives the container its only constructor, which takes IConfiguration.
        /// </summary>
        public IntelliSnapDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class VirtualizationDbContext : CommServDbContext
    {
        /// <summary>
        /// No fields of its own; everything it holds lives in the base.
        /// </summary>
        public VirtualizationDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class Office365DbContext : CommServDbContext
    {
        /// <summary>
        /// The base reads the "CommServ" key, whatever this class is called.
        /// </summary>
        public Office365DbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class CompanyDbContext : CommServDbContext
    {
        /// <summary>
        /// A singleton is workable because nothing here is tied to one request.
        /// </summary>
        public CompanyDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class DistributedStorageDbContext : CommServDbContext
    {
        /// <summary>
        /// Stores the connection string through the base; a null one is kept as is.
        /// </summary>
        public DistributedStorageDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class DatabaseIDADbContext : CommServDbContext
    {
        /// <summary>
        /// Opening, querying and schema setup all stay in the base and run only on demand.
        /// </summary>
        public DatabaseIDADbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class LaptopClientDbContext : CommServDbContext
    {
        /// <summary>
        /// One instance per container, built on first resolution.
        /// </summary>
        public LaptopClientDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class DiscussionContext : CommServDbContext
    {
        /// <summary>
        /// Like the others, it carries the base's connection string and nothing else.
        /// </summary>
        public DiscussionContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class MongoDbContext : CommServDbContext
    {
        /// <summary>
        /// Uses the SQLite path of its base like every context here; construction opens nothing.
        /// </summary>
        public MongoDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class ArchiverDbContext : CommServDbContext
    {
        /// <summary>
        /// Needs only IConfiguration from the container to be built.
        /// </summary>
        public ArchiverDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class DRBackupDbContext : CommServDbContext
    {
        /// <summary>
        /// The connection string is fixed at construction for the life of this singleton.
        /// </summary>
        public DRBackupDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class MCCDbContext : CommServDbContext
    {
        /// <summary>
        /// No work beyond the base constructor, so building it can't fail on the database.
        /// </summary>
        public MCCDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class BillingDbContext : CommServDbContext
    {
        /// <summary>
        /// Shares the base's static prepared-string record with every other context.
        /// </summary>
        public BillingDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class ReplicationDbContext : CommServDbContext
    {
        /// <summary>
        /// Holds the base's copy of the connection string and no other state.
        /// </summary>
        public ReplicationDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class FirewallDbContext : CommServDbContext
    {
        /// <summary>
        /// Constructed once by the container on first request for FirewallDbContext.
        /// </summary>
        public FirewallDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class AppFolderConfigDbContext : CommServDbContext
    {
        /// <summary>
        /// All database reach is inherited; this class adds no queries.
        /// </summary>
        public AppFolderConfigDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class StorageProvDbContext : CommServDbContext
    {
        /// <summary>
        /// Passes configuration straight through; the base picks the "CommServ" entry.
        /// </summary>
        public StorageProvDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    public class DistributedSystemDbContext : CommServDbContext
    {
        /// <summary>
        /// Last context here; like the rest it only stores the connection string through the base.
        /// </summary>
        public DistributedSystemDbContext(IConfiguration configuration) : base(configuration)
        {
        }
    }

    /// <summary>
    /// No members and only the implicit parameterless constructor, so the container builds it with
    /// no dependencies.
    /// </summary>
    public class BackendProcessor
    {
    }

    /// <summary>
    /// Carries no state, so its one shared instance behaves the same for every caller.
    /// </summary>
    public class GeolocationService
    {
    }

    /// <summary>
    /// Holds nothing; resolving it only yields an empty object.
    /// </summary>
    public class CVCacheLoggerService
    {
    }

    /// <summary>
    /// The implicit constructor lets AddSingleton&lt;UserLookUpService&gt; build it with no other
    /// registrations.
    /// </summary>
    public class UserLookUpService
    {
    }

    public static partial class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the concrete type with no interface, so it is resolved by asking for
        /// BackendProcessor itself.
        /// </summary>
        public static IServiceCollection AddBackendProcessor(this IServiceCollection services)
        {
            return services.AddSingleton<BackendProcessor>();
        }

        public static IServiceCollection AddGeolocationService(this IServiceCollection services)
        {
            return services.AddSingleton<GeolocationService>();
        }

        public static IServiceCollection AddCVCacheLoggerService(this IServiceCollection services)
        {
            return services.AddSingleton<CVCacheLoggerService>();
        }

        public static IServiceCollection AddUserLookUpService(this IServiceCollection services)
        {
            return services.AddSingleton<UserLookUpService>();
        }

        /// <summary>
        /// Each call appends a descriptor; called twice, it registers two, and a single resolve
        /// returns the last.
        /// </summary>
        public static IServiceCollection AddIDAEntityDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IDAEntityDbContext>();
        }

        public static IServiceCollection AddUsersDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<UsersDbContext>();
        }

        public static IServiceCollection AddCommServeRESTApiDBContext(this IServiceCollection services)
        {
            return services.AddSingleton<CommServeRESTApiDBContext>();
        }

        public static IServiceCollection AddSyncUploadDownloadDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<SyncUploadDownloadDbContext>();
        }

        public static IServiceCollection AddEdgePlanDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<EdgePlanDbContext>();
        }

        public static IServiceCollection AddJobManagerDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<JobManagerDbContext>();
        }

        public static IServiceCollection AddWorkflowDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<WorkflowDbContext>();
        }

        public static IServiceCollection AddEmailTemplateDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<EmailTemplateDbContext>();
        }

        public static IServiceCollection AddReportsDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ReportsDbContext>();
        }

        public static IServiceCollection AddReportsCVCloudDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ReportsCVCloudDbContext>();
        }

        public static IServiceCollection AddReportsLGDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ReportsLGDbContext>();
        }

        /// <summary>
        /// Returns the same collection, so Startup can chain these calls.
        /// </summary>
        public static IServiceCollection AddCommServDBORMContext(this IServiceCollection services)
        {
            return services.AddSingleton<CommServDBORMContext>();
        }

        public static IServiceCollection AddTMTaskDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<TMTaskDbContext>();
        }

        public static IServiceCollection AddTMDataContext(this IServiceCollection services)
        {
            return services.AddSingleton<TMDataContext>();
        }

        public static IServiceCollection AddTaskMgrUtilDBContext(this IServiceCollection services)
        {
            return services.AddSingleton<TaskMgrUtilDBContext>();
        }

        public static IServiceCollection AddDM2DbContext(this IServiceCollection services)
        {
            return services.AddSingleton<DM2DbContext>();
        }

        public static IServiceCollection AddCloudConnectorDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<CloudConnectorDbContext>();
        }

        public static IServiceCollection AddMediaManagementDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<MediaManagementDbContext>();
        }

        public static IServiceCollection AddAlertDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<AlertDbContext>();
        }

        public static IServiceCollection AddRegionDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<RegionDbContext>();
        }

        public static IServiceCollection AddLogMonitoringDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<LogMonitoringDbContext>();
        }

        public static IServiceCollection AddDM2GenericDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<DM2GenericDbContext>();
        }

        /// <summary>
        /// Singleton lifetime means every scope and request gets the one instance built first.
        /// </summary>
        public static IServiceCollection AddExchangeDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ExchangeDbContext>();
        }

        public static IServiceCollection AddShareDBContext(this IServiceCollection services)
        {
            return services.AddSingleton<ShareDBContext>();
        }

        public static IServiceCollection AddBrowseDBContext(this IServiceCollection services)
        {
            return services.AddSingleton<BrowseDBContext>();
        }

        public static IServiceCollection AddIntelliSnapDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<IntelliSnapDbContext>();
        }

        public static IServiceCollection AddVirtualizationDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<VirtualizationDbContext>();
        }

        public static IServiceCollection AddOffice365DbContext(this IServiceCollection services)
        {
            return services.AddSingleton<Office365DbContext>();
        }

        public static IServiceCollection AddCompanyDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<CompanyDbContext>();
        }

        public static IServiceCollection AddDistributedStorageDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<DistributedStorageDbContext>();
        }

        public static IServiceCollection AddDatabaseIDADbContext(this IServiceCollection services)
        {
            return services.AddSingleton<DatabaseIDADbContext>();
        }

        public static IServiceCollection AddLaptopClientDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<LaptopClientDbContext>();
        }

        /// <summary>
        /// Registered under its own class only; asking for CommServDbContext doesn't resolve to it.
        /// </summary>
        public static IServiceCollection AddDiscussionContext(this IServiceCollection services)
        {
            return services.AddSingleton<DiscussionContext>();
        }

        public static IServiceCollection AddMongoDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<MongoDbContext>();
        }

        public static IServiceCollection AddArchiverDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ArchiverDbContext>();
        }

        public static IServiceCollection AddDRBackupDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<DRBackupDbContext>();
        }

        public static IServiceCollection AddMCCDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<MCCDbContext>();
        }

        public static IServiceCollection AddBillingDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<BillingDbContext>();
        }

        public static IServiceCollection AddReplicationDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ReplicationDbContext>();
        }

        public static IServiceCollection AddFirewallDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<FirewallDbContext>();
        }

        public static IServiceCollection AddAppFolderConfigDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<AppFolderConfigDbContext>();
        }

        public static IServiceCollection AddStorageProvDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<StorageProvDbContext>();
        }

        /// <summary>
        /// Like every registration here, it needs IConfiguration in the container before the first
        /// resolve.
        /// </summary>
        public static IServiceCollection AddDistributedSystemDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<DistributedSystemDbContext>();
        }
    }
}
