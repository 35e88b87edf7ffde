/*
 * Appends text log lines to files, filtered by a numeric level read once from configuration. Each
 * line holds the time, the severity number, the async-local request id and user name, the call
 * site and the message, and is written under a per-instance lock. CVRequestResponseLogger reuses
 * the same code with another file name, and both are registered as singletons.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services
{
    public interface ICVManagedLoggerService
    {
        int CurrentLogLevel { get; }
        void Write(Severity severity, string message, string site = "", int line = 0);
        void Write(Severity severity, Exception exception, string site = "");
    }

    public interface ICVRequestResponseLogger
    {
        void Write(Severity severity, string message, string site = "");
    }

    /// <summary>
    /// Appends one line per write to a file in the configured log folder: time, level, request id,
    /// user, site and message.
    /// </summary>
    public class CVManagedLoggerService : ICVManagedLoggerService
    {
        private readonly string path;
        private readonly object fileLock = new object();

        public int CurrentLogLevel { get; }

        public CVManagedLoggerService(IConfiguration configuration) : this(configuration, "WebServer.log")
        {
        }

        protected CVManagedLoggerService(IConfiguration configuration, string fileName)
        {
            // Without a LogFolder key, logs go to "Log Files" under the working directory;
            // CreateDirectory does nothing if the folder exists.
            string folder = configuration[ConfigurationKey.Logging.LogFolder] ?? "Log Files";
            Directory.CreateDirectory(folder);
            this.path = Path.Combine(folder, fileName);
            // A missing or non-numeric LogLevel means 4 (DEBUG), so levels 0 to 4 are written and
            // DebugLocal and the Verbose levels are dropped.
            CurrentLogLevel = int.TryParse(configuration[ConfigurationKey.Logging.LogLevel], out int level) ? level : (int)Severity.DEBUG;
        }

        public void Write(Severity severity, string message, string site = "", int line = 0)
        {
            // Higher numbers are more verbose: at level 3, a DEBUG (4) write is skipped and
            // DebugError (1) is written.
            if ((int)severity > CurrentLogLevel)
            {
                return;
            }
            // Site becomes "Method:42" only when line is positive; the request id reads 0 on flows
            // where it was never set.
            string text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {(int)severity} {CVAsyncConsts.LoggerRequestId.Value} " +
                $"[{CVWebLibStandard.ThreadSpecific.UserNameAsync.Value}] {site}{(line > 0 ? ":" + line : "")} {message}{Environment.NewLine}";
            lock (fileLock)
            {
                File.AppendAllText(path, text);
            }
        }

        public void Write(Severity severity, Exception exception, string site = "")
        {
            // ToString puts the type, message, stack trace and inner exceptions into one
            // multi-line entry, with no line number.
            Write(severity, exception.ToString(), site);
        }
    }

    /// <summary>
    /// The same lines, in a file of their own for request/response summaries.
    /// </summary>
    public class CVRequestResponseLogger : CVManagedLoggerService, ICVRequestResponseLogger
    {
        public CVRequestResponseLogger(IConfiguration configuration) : base(configuration, "WebServerRequestResponse.log")
        {
        }

        void ICVRequestResponseLogger.Write(Severity severity, string message, string site)
        {
            Write(severity, message, site);
        }
    }

    public static partial class ServiceCollectionExtensions
    {
        public static IServiceCollection AddCVLoggerService(this IServiceCollection services)
        {
            return services.AddSingleton<ICVManagedLoggerService, CVManagedLoggerService>();
        }

        public static IServiceCollection AddRequestResponseLoggerService(this IServiceCollection services)
        {
            return services.AddSingleton<ICVRequestResponseLogger, CVRequestResponseLogger>();
        }
    }
}
