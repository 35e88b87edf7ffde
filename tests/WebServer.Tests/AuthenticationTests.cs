/*
 * Each test starts a server through WebServerHost and checks the status of GET /V3/Example/Clients
 * with no token, an unknown token and WebServerHost.Token, under the authentication mode passed as
 * a command-line argument. With no mode argument, a missing or unknown token is refused, Trusted
 * lets every request through, and Combined refuses only a token it cannot match.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace WebServer.Tests
{
    public class AuthenticationTests
    {
        /// <summary>
        /// A fresh HttpClient on server.Url sends no credential except the Authtoken header added
        /// here, and none when token is null. Only the status code is returned.
        /// </summary>
        private static async Task<HttpStatusCode> Get(WebServerHost server, string token)
        {
            using (var client = new HttpClient { BaseAddress = new Uri(server.Url) })
            {
                if (token != null)
                {
                    client.DefaultRequestHeaders.Add("Authtoken", token);
                }
                return (await client.GetAsync("/V3/Example/Clients")).StatusCode;
            }
        }

        [Fact]
        public async Task QSDKTokenModeNeedsTheTokenOfASessionWhoseUserReachesTheRequest()
        {
            await using (var server = await WebServerHost.StartAsync())
            {
                Assert.Equal(HttpStatusCode.Unauthorized, await Get(server, null));
                Assert.Equal(HttpStatusCode.Unauthorized, await Get(server, "unknown"));
                Assert.Equal(HttpStatusCode.OK, await Get(server, WebServerHost.Token));
                // The validator's line is prefixed with alice, so the request ran as the user of
                // WebServerHost.Token.
                Assert.Contains("[alice] <validator> Verifying Example.GetClients arguments.", server.Log("Verifying Example.GetClients"));
            }
        }

        [Fact]
        public async Task TrustedModeLetsRequestsThroughWithoutAToken()
        {
            await using (var server = await WebServerHost.StartAsync(null, null, "--AuthenticationMode", "Trusted"))
            {
                Assert.Equal(HttpStatusCode.OK, await Get(server, null));
                Assert.Equal(HttpStatusCode.OK, await Get(server, "unknown"));
            }
        }

        [Fact]
        public async Task CombinedModeChecksASentTokenAndTrustsTheRest()
        {
            // The mode is given as one --key=value argument, while the Trusted test uses a
            // separate value argument. The command-line configuration source reads both forms.
            await using (var server = await WebServerHost.StartAsync(null, null, "--AuthenticationMode=Combined"))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, await Get(server, "unknown"));
                Assert.Equal(HttpStatusCode.OK, await Get(server, null));
                Assert.Equal(HttpStatusCode.OK, await Get(server, WebServerHost.Token));
            }
        }
    }
}
