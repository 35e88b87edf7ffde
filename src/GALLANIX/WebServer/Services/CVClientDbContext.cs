/*
 * Reads the SQLite database named by the CommServ connection string through the inherited Query
 * and GetSetting helpers, which open a fresh connection per call and return rows as object arrays.
 * The methods here turn those rows into id maps, permission lists, settings and sessions. Only the
 * session lookup keeps a one-minute memory cache in front of the database. The extension methods
 * register each class as a singleton behind its interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CvEntitiesMsg;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services
{
    public interface ICVClientDbContext
    {
        /// <summary>
        /// Entity type -> name of the field that holds an entity's id.
        /// </summary>
        Dictionary<int, string> GetEntityTypeNameMap();
        Dictionary<int, EntityBaseInfo> GetEntityBaseInfo(List<int> entityIds, int entityType);
        Dictionary<int, List<Tag>> GetTagsInfo(List<int> entityIds, int entityType);
        bool IsMSPCommcell();
    }

    public class CVClientDbContext : CommServDbContext, ICVClientDbContext
    {
        public CVClientDbContext(IConfiguration configuration) : base(configuration)
        {
        }

        public Dictionary<int, string> GetEntityTypeNameMap()
        {
            // Convert.ToInt32 is needed because SQLite returns integers as long; a repeated
            // EntityType makes ToDictionary throw, and a NULL IdFieldName arrives as DBNull and
            // fails the string cast.
            return Query("SELECT EntityType, IdFieldName FROM EntityType").ToDictionary(r => Convert.ToInt32(r[0]), r => (string)r[1]);
        }

        public Dictionary<int, EntityBaseInfo> GetEntityBaseInfo(List<int> entityIds, int entityType)
        {
            // The ids go in as one JSON array text, so the statement keeps one shape for any
            // count: [5, 9] becomes "[5,9]" and json_each yields 5 and 9. An empty list gives "[]"
            // and an empty dictionary; ids with no EntityCompany row are absent from the result.
            return Query("SELECT EntityId, CompanyId, CompanyName, MultiCommcellId FROM EntityCompany WHERE EntityType = $type AND EntityId IN (SELECT value FROM json_each($ids))",
                    ("$type", entityType), ("$ids", IdList(entityIds)))
                .ToDictionary(r => Convert.ToInt32(r[0]), r => new EntityBaseInfo { companyId = Convert.ToInt32(r[1]), companyName = (string)r[2], multiCommcellId = Convert.ToInt32(r[3]) });
        }

        public Dictionary<int, List<Tag>> GetTagsInfo(List<int> entityIds, int entityType)
        {
            // Grouping keeps rowid order inside each entity's list, and entities without tags get
            // no key rather than an empty list; Value uses "as string", so a NULL value becomes a
            // null tag value.
            return Query("SELECT EntityId, Name, Value FROM EntityTag WHERE EntityType = $type AND EntityId IN (SELECT value FROM json_each($ids)) ORDER BY rowid",
                    ("$type", entityType), ("$ids", IdList(entityIds)))
                .GroupBy(r => Convert.ToInt32(r[0]))
                .ToDictionary(g => g.Key, g => g.Select(r => new Tag { name = (string)r[1], value = r[2] as string }).ToList());
        }

        public bool IsMSPCommcell()
        {
            // Only the exact text "1" counts: an absent setting (null), "true" or " 1" all give
            // false.
            return GetSetting("IsMSPCommcell") == "1";
        }
    }

    public interface ICVAuthDbContext
    {
        /// <summary>
        /// The user's ApiMsg.Permissions on the entity; a database error comes back as a positive code and its message.
        /// </summary>
        (int errorCode, string errorMessage, object permissions) GetPermissionsOnEntity(int userId, int clientId, int applicationId, int backupsetId,
            int instanceId, int entityId, int extraEntityId1, int extraEntityId2, int extraEntityId3, int extraEntityId4, int extraEntityId5,
            int option1, int option2, int option3);
    }

    public class CVAuthDbContext : CommServDbContext, ICVAuthDbContext
    {
        public CVAuthDbContext(IConfiguration configuration) : base(configuration)
        {
        }

        public (int errorCode, string errorMessage, object permissions) GetPermissionsOnEntity(int userId, int clientId, int applicationId, int backupsetId,
            int instanceId, int entityId, int extraEntityId1, int extraEntityId2, int extraEntityId3, int extraEntityId4, int extraEntityId5,
            int option1, int option2, int option3)
        {
            try
            {
                // Names come back in rowid order; no matching row gives an empty list with code 0,
                // not an error.
                var names = Query("SELECT PermissionName FROM Permission WHERE UserId = $user AND ClientId = $client AND ApplicationId = $app " +
                    "AND BackupsetId = $backupset AND InstanceId = $instance AND EntityId = $entity ORDER BY rowid",
                    ("$user", userId), ("$client", clientId), ("$app", applicationId), ("$backupset", backupsetId), ("$instance", instanceId), ("$entity", entityId));
                return (0, string.Empty, new ApiMsg.Permissions { permissions = names.Select(r => (string)r[0]).ToList() });
            }
            catch (SqliteException e)
            {
                // Only SqliteException is turned into a return value; other failures, such as a
                // NULL name failing the string cast, still reach the caller.
                return (e.SqliteErrorCode, e.Message, null);
            }
        }
    }

    public interface ICVThirdPartyAppsDbContext
    {
        void GetMinThreadPoolSizeForApplication(ref int minThreadPoolSize);
    }

    public class CVThirdPartyAppsDbContext : CommServDbContext, ICVThirdPartyAppsDbContext
    {
        public CVThirdPartyAppsDbContext(IConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Leaves the value as it was when the setting is absent or not a number.
        /// </summary>
        public void GetMinThreadPoolSizeForApplication(ref int minThreadPoolSize)
        {
            // A setting of "16" sets the value to 16; an absent setting, "" or "abc" leaves the
            // caller's value as it was.
            if (int.TryParse(GetSetting("MinThreadPoolSizeForApplication"), out int size))
            {
                minThreadPoolSize = size;
            }
        }
    }

    /// <summary>
    /// A signed-in user's session, as the sign-in service left it in the Session table.
    /// </summary>
    public class WebSession
    {
        public Guid UserGuid { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public ApiMsg.DM2ClientType ClientType { get; set; }
    }

    public interface IQSDKAuthCacheService
    {
        /// <summary>
        /// The session of the token, or null.
        /// </summary>
        WebSession GetSession(string token);
    }

    /// <summary>
    /// Looks a token's session up; sessions found are cached for a minute.
    /// </summary>
    public class QSDKAuthCacheService : CommServDbContext, IQSDKAuthCacheService
    {
        private readonly IMemoryCache cache;

        public QSDKAuthCacheService(IConfiguration configuration, IMemoryCache cache) : base(configuration)
        {
            this.cache = cache;
        }

        public WebSession GetSession(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            // A hit hands every caller the same WebSession object for up to a minute, so changes
            // to the Session row show only once the entry expires.
            if (cache.TryGetValue("QSDKSession:" + token, out WebSession session))
            {
                return session;
            }
            // Guid.Parse throws on malformed UserGuid text, and any stored integer casts to
            // ApiMsg.DM2ClientType, named member or not; with several rows for a token, only the
            // first is used.
            session = Query("SELECT UserGuid, UserId, UserName, ClientType FROM Session WHERE Token = $token", ("$token", token))
                .Select(r => new WebSession { UserGuid = Guid.Parse((string)r[0]), UserId = Convert.ToInt32(r[1]), UserName = (string)r[2], ClientType = (ApiMsg.DM2ClientType)Convert.ToInt32(r[3]) })
                .FirstOrDefault();
            // Misses aren't cached, so a session written later is found on the next call, while an
            // unknown token queries the database every time.
            if (session != null)
            {
                // Absolute expiry: a session cached at time t is served from memory until t + 60
                // s, then read again.
                cache.Set("QSDKSession:" + token, session, TimeSpan.FromMinutes(1));
            }
            return session;
        }
    }

    public static partial class ServiceCollectionExtensions
    {
        public static IServiceCollection AddClientDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVClientDbContext, CVClientDbContext>();
        }

        public static IServiceCollection AddAuthorizationDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVAuthDbContext, CVAuthDbContext>();
        }

        public static IServiceCollection AddThirdPartyAppsDbContext(this IServiceCollection services)
        {
            return services.AddSingleton<ICVThirdPartyAppsDbContext, CVThirdPartyAppsDbContext>();
        }

        public static IServiceCollection AddQSDKAuthCacheService(this IServiceCollection services)
        {
            // AddMemoryCache provides the IMemoryCache the constructor needs; a second call, as
            // AddApplicationCacheService makes, adds no second cache.
            return services.AddMemoryCache().AddSingleton<IQSDKAuthCacheService, QSDKAuthCacheService>();
        }
    }
}
