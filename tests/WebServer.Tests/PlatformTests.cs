/*
 * Covers host-level features, with a small Recorder server that captures whatever is sent to it.
 * One test checks that traces reach a collector only when an endpoint environment variable is set.
 * Another sends a request through the master web server proxy middleware, and a third checks that
 * MQMatcherService is hosted only when an installer environment variable is set. The tests that
 * set environment variables clear them in finally blocks, so later tests in the serial run start
 * without them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using GALLANIX.MQ.Processor;
using GALLANIX.WebServer;
using GALLANIX.WebServer.Middleware;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebServer.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// A server on 127.0.0.1 that records what it is sent and answers 201 with it.
        /// </summary>
        private sealed class Recorder : IAsyncDisposable
        {
            /// <summary>
            /// Each entry is "METHOD path+query Authtoken body". The tracing test splits an entry
            /// on its first three spaces to get the body back.
            /// </summary>
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
            private WebApplication app;
            public string Url { get; private set; }

            public static async Task<Recorder> StartAsync()
            {
                var recorder = new Recorder();
                recorder.app = WebApplication.CreateBuilder().Build();
                // Port 0 lets the operating system pick a free port. The real address is only
                // known after StartAsync, so it is read from Urls afterwards.
                recorder.app.Urls.Add("http://127.0.0.1:0");
                recorder.app.Run(async context =>
                {
                    string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    string seen = $"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {context.Request.Headers["Authtoken"]} {body}";
                    recorder.Requests.Enqueue(seen);
                    // Answering 201 instead of 200 lets the proxy test confirm that the status it
                    // sees came from this server.
                    context.Response.StatusCode = 201;
                    await context.Response.WriteAsync(seen);
                });
                await recorder.app.StartAsync();
                recorder.Url = recorder.app.Urls.First();
                return recorder;
            }

            public async ValueTask DisposeAsync()
            {
                await this.app.DisposeAsync();
            }
        }

        [Fact]
        public async Task RequestsAreTracedToTheCollectorOnlyWhenAnEndpointIsSet()
        {
            await using (var collector = await Recorder.StartAsync())
            {
                await using (var untraced = await WebServerHost.StartAsync())
                {
                    Assert.True((await untraced.Client.GetAsync("/help")).IsSuccessStatusCode);
                    // Without a collector endpoint no global tracer is registered, and
                    // GetOrCreateOpenTracer returns something other than a Jaeger tracer.
                    Assert.False(OpenTracing.Util.GlobalTracer.IsRegistered());
                    Assert.False(Startup.GetOrCreateOpenTracer("web-server") is Jaeger.Tracer);
                }
                // The pause gives any late span flush time to arrive, so the empty queue shows
                // that nothing was sent.
                await Task.Delay(1500);
                Assert.Empty(collector.Requests);

                // The environment variable points at the recorder while CollectorURL points at
                // port 1. Spans arriving here show that the environment variable is the one used.
                Environment.SetEnvironmentVariable("openTracingCollectorEndpoint", collector.Url + "/api/traces");
                try
                {
                    await using (var traced = await WebServerHost.StartAsync(null, null, "--OpenTracing:CollectorURL=http://127.0.0.1:1/not-this-one"))
                    {
                        await traced.Client.GetAsync("/help");
                        // Polls up to 50 times, 100 ms apart (about 5 seconds), for the first
                        // batch to arrive.
                        for (int i = 0; i < 50 && collector.Requests.IsEmpty; i++)
                        {
                            await Task.Delay(100);
                        }
                        // Splitting into at most 4 parts keeps the JSON body whole as the fourth
                        // part, even though it contains spaces.
                        var batch = JArray.Parse(collector.Requests.First().Split(' ', 4)[3]);
                        Assert.StartsWith("POST /api/traces", collector.Requests.First());
                        Assert.Contains(batch, span => (string)span["OperationName"] == "GET /help" && (int)span["Tags"]["http.status_code"] == 200);
                        // Once a tracer is registered globally, asking for a different service
                        // name returns that same global instance.
                        Assert.Same(OpenTracing.Util.GlobalTracer.Instance, Startup.GetOrCreateOpenTracer("other"));
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("openTracingCollectorEndpoint", null);
                }
            }
        }

        [Fact]
        public async Task TheProxyForwardsToTheMasterWebServer()
        {
            await using (var master = await Recorder.StartAsync())
            {
                // The host contains only the proxy middleware and the master URL under
                // MasterWebServerKey, so any answer must come from the recorder.
                var host = await new HostBuilder().ConfigureWebHost(web => web.UseTestServer()
                    .ConfigureAppConfiguration(config => config.AddInMemoryCollection(new[] { KeyValuePair.Create(MasterWebServerProxy.MasterWebServerKey, master.Url) }))
                    .Configure(app => app.UseMasterWebServerProxyMiddleware())).StartAsync();
                var request = new HttpRequestMessage(HttpMethod.Post, "/CVWebService.svc/V3/Example/Echo?a=1") { Content = new StringContent("<x/>", Encoding.UTF8, "application/xml") };
                request.Headers.Add("Authtoken", "t");
                var response = await host.GetTestClient().SendAsync(request);
                Assert.Equal(201, (int)response.StatusCode);
                // The method, full path with query string, Authtoken header and body all reach the
                // master unchanged, and its 201 is passed back.
                Assert.Equal("POST /CVWebService.svc/V3/Example/Echo?a=1 t <x/>", await response.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task TheMQMatcherServiceIsHostedOnlyWhenInstalled()
        {
            await using (var server = await WebServerHost.StartAsync())
            {
                // Without the installer variable no MQMatcherService is registered as a hosted
                // service.
                Assert.Empty(server.Host.Services.GetServices<IHostedService>().OfType<MQMatcherService>());
            }

            // With the variable set to "1", exactly one MQMatcherService is hosted; the finally
            // block clears it again.
            Environment.SetEnvironmentVariable("Installer_Subsystems_1602_nINSTALL", "1");
            try
            {
                await using (var server = await WebServerHost.StartAsync())
                {
                    Assert.Single(server.Host.Services.GetServices<IHostedService>().OfType<MQMatcherService>());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("Installer_Subsystems_1602_nINSTALL", null);
            }
        }
    }
}
