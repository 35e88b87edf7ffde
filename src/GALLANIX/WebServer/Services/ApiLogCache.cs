/*
 * Records REST API usage: callers queue ApiLogModel entries in memory through LogRestAPI, and
 * ApiLogMgr writes them to the ApiLog table every five seconds and once more when the host stops.
 * AddApiLogCacheContext registers the cache as a singleton, so every producer and the flusher
 * share one queue. LogRestAPI does not check IsApiLogEnabled; deciding whether to log is left to
 * the caller. DataSyncMgr only logs that it started and stopped.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GALLANIX.WebServer.Services.ApiLogCache
{
    /// <summary>
    /// One REST API usage entry.
    /// </summary>
    public class ApiLogModel
    {
        /// <summary>
        /// An immutable holder: every value is set here and exposed through a get-only property.
        /// </summary>
        public ApiLogModel(DateTime time, string uri, string queryParams, string method, string clientIp, string userAgent, string referrer,
            string cookie2, bool isFailed, int errorCode, CvEntitiesMsg.UserEntity user, DM2ContentIndexingMsg.CheckCredentialReq loginRequest,
            ApiMsg.DM2ClientType consoleType)
        {
            Time = time;
            Uri = uri;
            QueryParams = queryParams;
            Method = method;
            ClientIp = clientIp;
            UserAgent = userAgent;
            Referrer = referrer;
            Cookie2 = cookie2;
            IsFailed = isFailed;
            ErrorCode = errorCode;
            User = user;
            LoginRequest = loginRequest;
            ConsoleType = consoleType;
        }

        public DateTime Time { get; }
        public string Uri { get; }
        public string QueryParams { get; }
        public string Method { get; }
        public string ClientIp { get; }
        public string UserAgent { get; }
        public string Referrer { get; }
        public string Cookie2 { get; }
        public bool IsFailed { get; }
        public int ErrorCode { get; }
        public CvEntitiesMsg.UserEntity User { get; }
        public DM2ContentIndexingMsg.CheckCredentialReq LoginRequest { get; }
        public ApiMsg.DM2ClientType ConsoleType { get; }
    }

    public interface IApiLogCache
    {
        /// <summary>
        /// The ApiLogEnabled setting is 1.
        /// </summary>
        bool IsApiLogEnabled();
        /// <summary>
        /// Queues one entry.
        /// </summary>
        void LogRestAPI(ApiLogModel apiLog);
        /// <summary>
        /// Writes the queued entries to the ApiLog table and returns how many.
        /// </summary>
        int Flush();
    }

    public class ApiLogCacheContext : CommServDbContext, IApiLogCache
    {
        /// <summary>
        /// A ConcurrentQueue, so requests can enqueue while a flush is dequeuing on the timer
        /// thread.
        /// </summary>
        private readonly ConcurrentQueue<ApiLogModel> queue = new ConcurrentQueue<ApiLogModel>();

        public ApiLogCacheContext(IConfiguration configuration) : base(configuration)
        {
        }

        public bool IsApiLogEnabled()
        {
            return GetSetting("ApiLogEnabled") == "1";
        }

        public void LogRestAPI(ApiLogModel apiLog)
        {
            queue.Enqueue(apiLog);
        }

        public int Flush()
        {
            // Returns 0 without opening a connection when nothing is queued.
            if (queue.IsEmpty)
            {
                return 0;
            }
            using (var connection = Open())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    int count = 0;
                    // Dequeues until the queue is empty, so entries added during the flush are
                    // written in the same transaction. If an insert throws, the transaction is
                    // disposed uncommitted, and entries already dequeued are not put back.
                    while (queue.TryDequeue(out var log))
                    {
                        // VALUES is positional, so the ApiLog table's columns must be in this
                        // order, 14 in all. Time is written in round-trip "o" format, and a null
                        // User or LoginRequest gives null parameters.
                        using (var command = Command(connection, "INSERT INTO ApiLog VALUES ($time, $uri, $query, $method, $ip, $agent, $referrer, $cookie2, $failed, $error, $userId, $userName, $login, $console)",
                            ("$time", log.Time.ToString("o")), ("$uri", log.Uri), ("$query", log.QueryParams), ("$method", log.Method), ("$ip", log.ClientIp),
                            ("$agent", log.UserAgent), ("$referrer", log.Referrer), ("$cookie2", log.Cookie2), ("$failed", log.IsFailed), ("$error", log.ErrorCode),
                            ("$userId", log.User?.userId), ("$userName", log.User?.userName), ("$login", log.LoginRequest?.username), ("$console", log.ConsoleType.ToString())))
                        {
                            command.Transaction = transaction;
                            // count sums the rows each insert reports, which for a one-row insert
                            // is one per entry.
                            count += command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                    return count;
                }
            }
        }
    }
}

namespace GALLANIX.WebServer.Services.HostedServices
{
    using GALLANIX.WebServer.Services.ApiLogCache;

    /// <summary>
    /// Writes the queued API usage entries to the database every few seconds and when it stops.
    /// </summary>
    public class ApiLogMgr : IHostedService
    {
        private readonly IApiLogCache apiLogCache;
        private readonly ICVManagedLoggerService logger;
        private readonly object flushLock = new object();
        private Timer timer;

        public ApiLogMgr(IApiLogCache apiLogCache, ICVManagedLoggerService logger)
        {
            this.apiLogCache = apiLogCache;
            this.logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The first flush runs five seconds after start and then every five seconds. Timer
            // callbacks can overlap when a flush runs long, which is why Flush takes flushLock.
            timer = new Timer(_ => Flush(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            timer?.Dispose();
            // The timer is disposed first, then one last flush writes what is still queued. The
            // lock keeps it from running alongside a callback that is still in progress.
            Flush();
            return Task.CompletedTask;
        }

        private void Flush()
        {
            try
            {
                lock (flushLock)
                {
                    apiLogCache.Flush();
                }
            }
            catch (Exception e)
            {
                // The error is logged, not rethrown. An unhandled exception on the timer's
                // thread-pool thread would end the process.
                logger.Write(Severity.failure, e, nameof(ApiLogMgr));
            }
        }
    }

    /// <summary>
    /// Nothing in this program gives it data to sync: it starts and stops with the server.
    /// </summary>
    public class DataSyncMgr : IHostedService
    {
        private readonly ICVManagedLoggerService logger;

        public DataSyncMgr(ICVManagedLoggerService logger)
        {
            this.logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            logger.Write(Severity.INFO, "Data sync manager started", nameof(DataSyncMgr));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            logger.Write(Severity.INFO, "Data sync manager stopped", nameof(DataSyncMgr));
            return Task.CompletedTask;
        }
    }
}

namespace GALLANIX.WebServer.Services
{
    public static partial class ServiceCollectionExtensions
    {
        public static IServiceCollection AddApiLogCacheContext(this IServiceCollection services)
        {
            // A singleton, so the queue filled by requests is the same one ApiLogMgr flushes.
            return services.AddSingleton<ApiLogCache.IApiLogCache, ApiLogCache.ApiLogCacheContext>();
        }
    }
}
