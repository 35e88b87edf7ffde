/*
 * Checks startup side effects and request-wide behavior of the example server. It covers the
 * console lines and the thread pool minimum read from the Settings table, the generated and cached
 * help page, and the Swagger document. It also covers chunked replies controlled by the
 * CVChunkResponse header, and request logging under different CVLogging settings. Log checks go
 * through WebServerHost.Log, which polls because log lines may be written after the response.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GALLANIX.WebServer.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebServer.Tests
{
    public class StartupTests
    {
        [Fact]
        public async Task StartPrintsItsLinesAndRaisesTheThreadPoolMinimum()
        {
            // Console output is redirected to capture the startup lines, and the finally block
            // restores it even when an assertion fails.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            ThreadPool.GetMinThreads(out int workers, out _);
            try
            {
                var server = new WebServerHost();
                // The setting is inserted before Start because it is read at startup. Using the
                // current minimum plus 3 makes sure the raise is observable.
                server.Sql("INSERT INTO Settings VALUES ('MinThreadPoolSizeForApplication', $size);", ("$size", (workers + 3).ToString()));
                await using (server)
                {
                    await server.Start(null);
                    Assert.Contains("Starting the server in [FILEHUB] mode as part of [Instance001] instance. Use QSDKToken authentication.", output.ToString());
                    Assert.Contains("EvEvent Initialized successfully.", output.ToString());
                    ThreadPool.GetMinThreads(out int raised, out int ports);
                    Assert.Equal(workers + 3, raised);
                    // The completion-port minimum is only required to be at least the new worker
                    // value, not exactly equal to it.
                    Assert.True(ports >= workers + 3);
                    Assert.True((await server.Client.GetAsync("/help")).IsSuccessStatusCode);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public async Task HelpListsTheRoutesAndIsServedFromTheCacheAfterwards()
        {
            await using (var server = await WebServerHost.StartAsync())
            {
                var first = await server.Client.GetAsync("/help");
                Assert.Equal("text/html", first.Content.Headers.ContentType.MediaType);
                string page = await first.Content.ReadAsStringAsync();
                Assert.Contains("<table border=\"1\">", page);
                Assert.Contains("<tr><td>GET</td><td>help</td></tr>", page);
                Assert.Contains("<tr><td>GET</td><td>V3/Example/Clients</td></tr>", page);

                var cache = server.Host.Services.GetRequiredService<IApplicationCacheService>();
                // The first request stored the page under APP_CACHEKEY_HELPPAGE. Overwriting that
                // entry shows that later requests are served from the cache, including the path
                // with the SearchSvc/CVWebService.svc prefix.
                Assert.True(cache.TryGet(cache.CacheKey.APP_CACHEKEY_HELPPAGE, out string cached));
                Assert.Equal(page, cached);
                cache.Set(cache.CacheKey.APP_CACHEKEY_HELPPAGE, "from the cache", ApplicationCacheEvictionRule.ValidUntilApplicationExit);
                Assert.Equal("from the cache", await server.Client.GetStringAsync("/help"));
                Assert.Equal("from the cache", await server.Client.GetStringAsync("/SearchSvc/CVWebService.svc/help"));
            }
        }

        [Fact]
        public async Task SwaggerDocumentsTheExampleOperationsWithoutAToken()
        {
            await using (var server = await WebServerHost.StartAsync())
            {
                // This client sends no Authtoken header, which shows that swagger.json is served
                // without a token.
                using (var anonymous = new HttpClient { BaseAddress = new Uri(server.Url) })
                {
                    var document = JObject.Parse(await anonymous.GetStringAsync("/swagger/V3/swagger.json"));
                    Assert.Equal("Pelvevel REST API", (string)document["info"]["title"]);
                    Assert.Equal("/webconsole/api", (string)document["servers"][0]["url"]);
                    var token = document["components"]["securitySchemes"]["token"];
                    // The token security scheme is declared as an apiKey sent in the Authtoken
                    // header.
                    Assert.Equal(new[] { "apiKey", "Authtoken", "header" }, new[] { (string)token["type"], (string)token["name"], (string)token["in"] });

                    var echo = document["paths"]["/V3/Example/Echo"]["post"];
                    Assert.Equal("Answers the message it is sent.", (string)echo["summary"]);
                    // Only application/json is listed for Echo's request and response content,
                    // although the action also reads and writes XML.
                    Assert.Equal(new[] { "application/json" }, ((JObject)echo["requestBody"]["content"]).Properties().Select(p => p.Name));
                    Assert.Equal(new[] { "application/json" }, ((JObject)echo["responses"]["200"]["content"]).Properties().Select(p => p.Name));
                    Assert.Equal("Requested Details not found", (string)echo["responses"]["404"]["description"]);
                    Assert.NotNull(document["paths"]["/V3/Example/Clients/{clientId}"]["get"]["responses"]["404"]["content"]["application/json"]);

                    var parameters = document["paths"]["/V3/Example/Clients"]["get"]["parameters"];
                    Assert.Single(parameters, p => (string)p["name"] == "limit" && (string)p["description"] == "How many clients at most.");
                    // A CVCometContext header parameter appears beside the action's own limit
                    // parameter.
                    Assert.Single(parameters, p => (string)p["name"] == "CVCometContext" && (string)p["in"] == "header");

                    var message = document["components"]["schemas"]["ExampleMessage"];
                    // name is the only required property, isNameSet is left out of the schema, and
                    // ExampleKind is documented as the strings Plain and Special.
                    Assert.Equal(new[] { "name" }, message["required"].Values<string>());
                    Assert.Null(message["properties"]["isNameSet"]);
                    var kind = document["components"]["schemas"]["ExampleKind"];
                    Assert.Equal("string", (string)kind["type"]);
                    Assert.Equal(new[] { "Plain", "Special" }, kind["enum"].Values<string>());
                }
            }
        }

        [Fact]
        public async Task ChunkingIsTurnedOffOnlyByTheHeader()
        {
            await using (var server = await WebServerHost.StartAsync())
            {
                HttpRequestMessage Echo()
                {
                    return new HttpRequestMessage(HttpMethod.Post, "/V3/Example/Echo") { Content = WebServerHost.Xml("<ExampleMessage name=\"a\" />") };
                }
                var chunked = await server.Client.SendAsync(Echo());
                // By default the Echo reply is sent chunked.
                Assert.True(chunked.Headers.TransferEncodingChunked);
                var request = Echo();
                request.Headers.Add("CVChunkResponse", "false");
                var whole = await server.Client.SendAsync(request);
                // NotEqual(true) accepts both false and null. With chunking off, Content-Length
                // matches the UTF-8 byte count of the body.
                Assert.NotEqual(true, whole.Headers.TransferEncodingChunked);
                Assert.Equal(Encoding.UTF8.GetByteCount(await whole.Content.ReadAsStringAsync()), whole.Content.Headers.ContentLength);
            }
        }

        [Fact]
        public async Task EachRequestIsSummarizedInTheLog()
        {
            await using (var server = await WebServerHost.StartAsync())
            {
                await server.Client.GetAsync("/help");
                // Under default settings the request gets one summary line that names the
                // session's user in brackets, with no path or detail block.
                string log = server.Log("GET /help : HTTP code");
                Assert.Contains("[alice]  GET /help : HTTP code 'OK'", log);
                Assert.DoesNotContain("path     :", log);
            }
        }

        [Fact]
        public async Task RawBodiesAndTheSeparateLogFollowTheSettings()
        {
            // One setting is given as "true" and the other as "1", and each turns its feature on.
            await using (var server = await WebServerHost.StartAsync(null, null, "--CVLogging:LogRawRequestBody=true", "--CVLogging:LogRequestResponseSeparately=1"))
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "/V3/Example/Echo?a=1&b=2") { Content = new StringContent("<ExampleMessage name=\"raw\" />") };
                // With the content type removed the body is still parsed as XML, and the echo adds
                // the default kind.
                request.Content.Headers.ContentType = null;
                request.Headers.Add("password", "secret");
                request.Headers.Add("Cookie", "c=1");
                var response = await server.Client.SendAsync(request);
                Assert.Equal("<ExampleMessage name=\"raw\" kind=\"0\" />", await response.Content.ReadAsStringAsync());

                string log = server.Log("POST /V3/Example/Echo : HTTP code 'OK'");
                Assert.Contains("path     : /V3/Example/Echo", log);
                Assert.Contains("params   : [a=1][b=2]", log);
                // The password header's value is masked with eight asterisks, while the Authtoken
                // header and cookies do not appear in the log at all.
                Assert.Contains("[password=********]", log);
                Assert.DoesNotContain("Authtoken=", log, StringComparison.OrdinalIgnoreCase);
                Assert.DoesNotContain("c=1", log);
                Assert.Contains("request  : <ExampleMessage name=\"raw\" />", log);
                Assert.Contains("response : <ExampleMessage name=\"raw\" kind=\"0\" />", log);
                // With the separate-log setting on, the same summary line is also written to
                // WebServerRequestResponse.log.
                Assert.Contains("POST /V3/Example/Echo : HTTP code 'OK'", server.Log("POST /V3/Example/Echo", "WebServerRequestResponse.log"));
            }
        }
    }
}
