using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CVWebServiceCore;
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
    /// <summary>The example server (the real Program and Startup) on 127.0.0.1, with its own database file and log folder.</summary>
    public sealed class WebServerHost : IAsyncDisposable
    {
        public const string Token = "token-alice";
        public const string UserGuid = "6f9619ff-8b86-d011-b42d-00c04fc964ff";
        public IHost Host { get; private set; }
        public HttpClient Client { get; private set; }
        public string Url { get; private set; }
        public string Folder { get; private set; }

        public static async Task<WebServerHost> StartAsync(string sql = null, Action<IServiceCollection> configure = null, params string[] args)
        {
            var server = new WebServerHost { Folder = Directory.CreateTempSubdirectory("webserver-test").FullName };
            server.Sql(CommServDbContext.Schema + $"INSERT INTO Session VALUES ('{Token}', '{UserGuid}', 5, 'alice', 2);" + sql);
            server.Host = Example.ExampleServer.CreateHostBuilder(new[] { "--urls=http://127.0.0.1:0", "--applicationName=WebServer",
                    "--AuthenticationMode=QSDKToken", "--InstanceName=Instance001", "--ApplicationMode=FILEHUB", "--ConnectionStrings:CommServ=" + server.ConnectionString,
                    "--CVLogging:LogFolder=" + Path.Combine(server.Folder, "logs") }.Concat(args).ToArray())
                .ConfigureServices(services =>
                {
                    services.AddControllers().AddApplicationPart(typeof(TestController).Assembly);
                    configure?.Invoke(services);
                })
                .Build();
            await server.Host.StartAsync();
            server.Url = server.Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            server.Client = new HttpClient { BaseAddress = new Uri(server.Url) };
            server.Client.DefaultRequestHeaders.Add("Authtoken", Token);
            return server;
        }

        public static StringContent Xml(string text) => new StringContent(text, System.Text.Encoding.UTF8, "application/xml");

        public string ConnectionString => "Data Source=" + Path.Combine(Folder, "CommServ.db");

        public void Sql(string sql)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        public object Scalar(string sql)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        /// <summary>The log file's text once it holds the expected text (lines may follow the response by a moment).</summary>
        public string Log(string expected, string file = "WebServer.log")
        {
            string path = Path.Combine(Folder, "logs", file), text = "";
            for (int i = 0; i < 50 && !text.Contains(expected); i++, Thread.Sleep(100))
            {
                text = File.Exists(path) ? File.ReadAllText(path) : "";
            }
            return text;
        }

        public async ValueTask DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
            Client.Dispose();
        }
    }

    /// <summary>A ProcessingInfoBase-derived type that is not a CSMessageBase.</summary>
    public class Note : ProcessingInfoBase
    {
        public string text { get; set; }
    }

    /// <summary>Actions that show the tests what the pipeline handed them.</summary>
    public class TestController : ControllerBase
    {
        [HttpPost("/test/body")]
        public string Body([FromBody, AllowNull] Example.ExampleMessage message) =>
            $"{HttpContext.Items[CVWebUtil.RequestBodyType_Key]}|{HttpContext.Items[CVWebUtil.RequestBodyStr_Key]}|{message?.name}";

        [HttpGet("/test/session")]
        public string Session([FromServices] IWebSessionInfoService session)
        {
            session.GetLoggedInUserInfo(out Guid guid, out int id, out string name);
            session.GetLoggedInUserInfo(out System.Net.IPAddress ip, out int? nullableId, out string _);
            return $"{guid}|{id}|{name}|{session.ClientType}|{nullableId}|{ip}";
        }

        [HttpPost("/test/note")]
        public Note Echo([FromBody] Note note) => note;

        [HttpGet("/test/throw/{kind}")]
        public string Throw(string kind) => kind switch
        {
            "handler" => throw new GALLANIX.WebServer.Handlers.HandlerException(409),
            "parameter" => throw new GALLANIX.WebServer.Handlers.ParameterException(422, "bad parameter"),
            "backend" => throw new BackendProcessException(BackendProcessException.ErrorType.CvMessageResponseError, 7, "backend failed"),
            "svc" => throw new BackendProcessException(BackendProcessException.ErrorType.CvMessageSerializeError, 8, "Error connecting to svc"),
            "xml" => throw new XMLMessageException(XMLMessageException.ErrorType.DeserializationStringError, "<x"),
            "canceled" => throw new OperationCanceledException(),
            _ => throw new InvalidOperationException(kind),
        };
    }
}
