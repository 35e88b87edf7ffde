/*
 * WebServerHost is the shared fixture. Each instance gets a new temp folder with a SQLite database
 * seeded with the schema and one session. Start then builds the example server's host from
 * command-line arguments that point at that database and at a logs subfolder, and adds
 * TestController. Callers can run SQL between construction and Start, or use StartAsync, which
 * does both in that order. After Start, Client sends the session token with every request.
 * Parallel test runs are turned off for the assembly because tests change environment variables,
 * the console and the thread pool.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GALLANIX.WebServer.Controllers;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using XmlManagedMsg;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WebServer.Tests
{
    /// <summary>
    /// The example server (the real Program and Startup) on 127.0.0.1, with its own database file and log folder.
    /// </summary>
    public sealed class WebServerHost : IAsyncDisposable
    {
        /// <summary>
        /// This matches the token in the session row the constructor inserts, and Client sends it
        /// as Authtoken.
        /// </summary>
        public const string Token = "token-alice";
        public IHost Host { get; private set; }
        public HttpClient Client { get; private set; }
        public string Url { get; private set; }
        public string Folder { get; private set; }

        /// <summary>
        /// A database with the schema and alice's session; the server is not started yet.
        /// </summary>
        public WebServerHost()
        {
            this.Folder = Directory.CreateTempSubdirectory("webserver-test").FullName;
            // The schema and the session row run as one batch, with the token passed as a SQL
            // parameter.
            this.Sql(CommServDbContext.Schema + "INSERT INTO Session VALUES ($token, '6f9619ff-8b86-d011-b42d-00c04fc964ff', 5, 'alice', 2);", ("$token", Token));
        }

        /// <summary>
        /// The optional SQL runs after the seed and before Start, so rows it adds are in place when
        /// the server starts.
        /// </summary>
        public static async Task<WebServerHost> StartAsync(string sql = null, Action<IServiceCollection> configure = null, params string[] args)
        {
            var server = new WebServerHost();
            if (sql != null)
            {
                server.Sql(sql);
            }
            await server.Start(configure, args);
            return server;
        }

        public async Task Start(Action<IServiceCollection> configure, params string[] args)
        {
            // Caller arguments are appended after the defaults. Port 0 means the bound address is
            // only known after StartAsync, and it is read from IServerAddressesFeature.
            this.Host = Example.ExampleServer.CreateHostBuilder(new[] { "--urls=http://127.0.0.1:0", "--applicationName=WebServer",
                    "--AuthenticationMode=QSDKToken", "--InstanceName=Instance001", "--ApplicationMode=FILEHUB", "--ConnectionStrings:CommServ=" + this.ConnectionString,
                    "--CVLogging:LogFolder=" + Path.Combine(this.Folder, "logs") }.Concat(args).ToArray())
                .ConfigureServices(services =>
                {
                    // Adds the test assembly as an application part so the TestController routes
                    // are mapped.
                    services.AddControllers().AddApplicationPart(typeof(TestController).Assembly);
                    // configure runs after the test controllers are added, so callers can change
                    // options such as MvcOptions on top of them.
                    configure?.Invoke(services);
                })
                .Build();
            await this.Host.StartAsync();
            this.Url = this.Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            this.Client = new HttpClient { BaseAddress = new Uri(this.Url) };
            this.Client.DefaultRequestHeaders.Add("Authtoken", Token);
        }

        public static StringContent Xml(string text)
        {
            return new StringContent(text, System.Text.Encoding.UTF8, "application/xml");
        }

        public string ConnectionString
        {
            get
            {
                return "Data Source=" + Path.Combine(this.Folder, "CommServ.db");
            }
        }

        /// <summary>
        /// Runs the statements with the values as parameters and returns the first value of the first row, if any.
        /// </summary>
        public object Sql(string sql, params (string Name, object Value)[] values)
        {
            // Each call opens its own connection to the database file, so it works both before and
            // after the server starts.
            using (var connection = new SqliteConnection(this.ConnectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var (name, value) in values)
                    {
                        command.Parameters.AddWithValue(name, value);
                    }
                    // ExecuteScalar returns null when the statements produce no rows.
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// The log file's text once it holds the expected text (lines may follow the response by a moment).
        /// </summary>
        public string Log(string expected, string file = "WebServer.log")
        {
            string path = Path.Combine(this.Folder, "logs", file), text = "";
            // Rereads the file up to 50 times, 100 ms apart (about 5 seconds). It returns the last
            // text read even if the expected text never appeared, so the caller's assertion
            // reports the miss.
            for (int i = 0; i < 50 && !text.Contains(expected); i++, Thread.Sleep(100))
            {
                text = File.Exists(path) ? File.ReadAllText(path) : "";
            }
            return text;
        }

        public async ValueTask DisposeAsync()
        {
            // The host is stopped before it is disposed, and the client is disposed after that.
            await this.Host.StopAsync();
            this.Host.Dispose();
            this.Client.Dispose();
        }
    }

    /// <summary>
    /// A ProcessingInfoBase-derived type that is not a CSMessageBase.
    /// </summary>
    public class Note : ProcessingInfoBase
    {
        public string text { get; set; }
    }

    /// <summary>
    /// Actions that show the tests what the pipeline handed them.
    /// </summary>
    public class TestController : ControllerBase
    {
        /// <summary>
        /// Returns the Items body type, the raw body string and the parsed name joined with "|".
        /// AllowNull lets a malformed or empty body reach the action as null.
        /// </summary>
        [HttpPost("/test/body")]
        public string Body([FromBody, AllowNull] Example.ExampleMessage message)
        {
            return $"{HttpContext.Items[CVWebUtil.RequestBodyType_Key]}|{HttpContext.Items[CVWebUtil.RequestBodyStr_Key]}|{message?.name}";
        }

        [HttpPost("/test/note")]
        public Note Echo([FromBody] Note note)
        {
            return note;
        }

        /// <summary>
        /// The catch-all {*rest} segment lets any path under /test/generic reach this action.
        /// </summary>
        [HttpGet("/test/generic/{*rest}")]
        public ApiMsg.GenericResp Generic()
        {
            return new ApiMsg.GenericResp();
        }

        [HttpGet("/test/throw/{kind}")]
        public string Throw(string kind)
        {
            // Maps the route segment to one exception type per case; any other value throws
            // InvalidOperationException with that value as its message.
            switch (kind)
            {
                case "handler":
                    throw new GALLANIX.WebServer.Handlers.HandlerException(409);
                case "parameter":
                    throw new GALLANIX.WebServer.Handlers.ParameterException(422, "bad parameter");
                case "backend":
                    throw new BackendProcessException(BackendProcessException.ErrorType.CvMessageResponseError, 7, "backend failed");
                case "svc":
                    throw new BackendProcessException(BackendProcessException.ErrorType.CvMessageSerializeError, 8, "Error connecting to svc");
                case "xml":
                    throw new XMLMessageException(XMLMessageException.ErrorType.DeserializationStringError, "<x");
                case "canceled":
                    throw new OperationCanceledException();
                default:
                    throw new InvalidOperationException(kind);
            }
        }
    }
}
