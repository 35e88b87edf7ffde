using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace WebServer.Tests
{
    public class AuthenticationTests
    {
        static async Task<HttpStatusCode> Get(WebServerHost server, string token)
        {
            using var client = new HttpClient { BaseAddress = new Uri(server.Url) };
            if (token != null) client.DefaultRequestHeaders.Add("Authtoken", token);
            return (await client.GetAsync("/test/session")).StatusCode;
        }

        [Fact]
        public async Task QSDKTokenModeNeedsTheTokenOfASession()
        {
            await using var server = await WebServerHost.StartAsync();
            Assert.Equal(HttpStatusCode.Unauthorized, await Get(server, null));
            Assert.Equal(HttpStatusCode.Unauthorized, await Get(server, "unknown"));
            Assert.Equal(HttpStatusCode.OK, await Get(server, WebServerHost.Token));
            Assert.Contains("[alice] <validator> Verifying Test.Session arguments.", server.Log("Verifying Test.Session"));
            Assert.Contains("[alice]  GET /test/session : HTTP code 'OK'", server.Log("GET /test/session : HTTP code 'OK'"));
        }

        [Fact]
        public async Task TrustedModeLetsRequestsThroughWithoutAToken()
        {
            await using var server = await WebServerHost.StartAsync(null, null, "--AuthenticationMode", "Trusted");
            Assert.Equal(HttpStatusCode.OK, await Get(server, null));
            Assert.Equal(HttpStatusCode.OK, await Get(server, "unknown"));
        }

        [Fact]
        public async Task CombinedModeChecksASentTokenAndTrustsTheRest()
        {
            await using var server = await WebServerHost.StartAsync(null, null, "--AuthenticationMode=Combined");
            Assert.Equal(HttpStatusCode.Unauthorized, await Get(server, "unknown"));
            Assert.Equal(HttpStatusCode.OK, await Get(server, null));
            Assert.Equal(HttpStatusCode.OK, await Get(server, WebServerHost.Token));
        }

        [Fact]
        public async Task TheSessionGivesTheLoggedInUser()
        {
            await using var server = await WebServerHost.StartAsync(null, null, "--AuthenticationMode=Trusted");
            Assert.Equal($"{WebServerHost.UserGuid}|5|alice|ClientTypeWebConsole|5|127.0.0.1", await server.Client.GetStringAsync("/test/session"));
            using var anonymous = new HttpClient { BaseAddress = new Uri(server.Url) };
            Assert.Equal($"{Guid.Empty}|0||ClientTypeInvalid||127.0.0.1", await anonymous.GetStringAsync("/test/session"));
        }
    }
}
