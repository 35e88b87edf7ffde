/*
 * Starts several WebServerHost servers and makes one of them, called idp, forward requests to the
 * others by inserting rows into its ServiceCommcell table. Requests to idp carry the
 * CVCometContext header. A single-client read or write goes to one service commcell and returns
 * its answer. A list request is gathered from every service commcell, merged, sorted and paged.
 * Requests without the header, or any request once the SkipCometFanOut setting is 1, are answered
 * from idp's own data.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace WebServer.Tests
{
    public class CometTests
    {
        /// <summary>
        /// The CVCometContext header set to true is what sends a request to idp down the
        /// service-commcell path; without it idp answers locally, as the last test shows.
        /// </summary>
        private static HttpRequestMessage Comet(HttpMethod method, string uri, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, uri) { Content = content };
            request.Headers.Add("CVCometContext", "true");
            return request;
        }

        private static async Task AddClients(WebServerHost server, params string[] names)
        {
            foreach (var name in names)
            {
                // The client id is the name's length, so "dddd" gets id 4. Names of distinct
                // lengths give distinct ids.
                await server.Client.PostAsync("/V3/Example/Clients", WebServerHost.Xml($"<ClientEntity clientId=\"{name.Length}\" clientName=\"{name}\" />"));
            }
        }

        private static void AddServiceCommcell(WebServerHost idp, string name, string url)
        {
            // Adds a service commcell row (name, base URL) through a parameterised SQL statement.
            idp.Sql("INSERT INTO ServiceCommcell VALUES ($name, $url);", ("$name", name), ("$url", url));
        }

        [Fact]
        public async Task OneServiceCommcellAnswersRequestsOutsideTheMergeList()
        {
            // Only the service runs at log level 6, and its log is the one checked below for the
            // forwarded request's parameters.
            await using (var service = await WebServerHost.StartAsync(null, null, "--CVLogging:LogLevel=6"))
            await using (var idp = await WebServerHost.StartAsync())
            {
                AddServiceCommcell(idp, "one", service.Url);
                // The add is posted to idp but is answered by the service, with errorCode 0. The
                // two list reads below show that client 7 was stored only on the service, not on
                // idp.
                var added = await idp.Client.SendAsync(Comet(HttpMethod.Post, "/V3/Example/Clients?x=1", WebServerHost.Xml("<ClientEntity clientId=\"7\" clientName=\"seven\" />")));
                Assert.Equal("<GenericResp errorCode=\"0\" />", await added.Content.ReadAsStringAsync());
                Assert.Equal("<GetClientPropertiesResponse><clients _type_=\"0\" clientId=\"7\" clientName=\"seven\" /></GetClientPropertiesResponse>",
                    await service.Client.GetStringAsync("/V3/Example/Clients"));
                Assert.Equal("<GetClientPropertiesResponse />", await idp.Client.GetStringAsync("/V3/Example/Clients"));
                // On the service, the forwarded request keeps its query string x=1 and runs as
                // user alice.
                Assert.Contains("Parameters : [x=1] : AdditionalInfo[ClientIP[127.0.0.1] ConsoleType[ClientTypeWebConsole] Operation[Example.ExampleController.AddClient (Example)] isTokenSupplied?[True] Username[alice]]", service.Log("Parameters : [x=1]"));

                var found = await idp.Client.SendAsync(Comet(HttpMethod.Get, "/V3/Example/Clients/7"));
                Assert.Equal(HttpStatusCode.OK, found.StatusCode);
                Assert.Contains("clientName=\"seven\"", await found.Content.ReadAsStringAsync());
                // Client 8 exists on neither server, so the service's 404 reaches the caller
                // through idp.
                Assert.Equal(HttpStatusCode.NotFound, (await idp.Client.SendAsync(Comet(HttpMethod.Get, "/V3/Example/Clients/8"))).StatusCode);
            }
        }

        [Fact]
        public async Task ListsOfAllServiceCommcellsAreMergedSortedAndPaged()
        {
            await using (var first = await WebServerHost.StartAsync())
            await using (var second = await WebServerHost.StartAsync())
            await using (var idp = await WebServerHost.StartAsync())
            {
                await AddClients(first, "a", "dddd", "eeeee", "ffffffff");
                await AddClients(second, "bb", "ccc", "gggggg");
                AddServiceCommcell(idp, "first", first.Url);
                AddServiceCommcell(idp, "second", second.Url);
                // Nothing listens on port 1, so this commcell fails. The test expects the failure
                // to be logged with status 503 while the merged list is still answered with 200.
                AddServiceCommcell(idp, "gone", "http://127.0.0.1:1");

                // Merged, the seven clients are a(1), bb(2), ccc(3), dddd(4), eeeee(5),
                // ffffffff(8) and gggggg(6). start=1 skips "a" and limit=3 takes bb, ccc and dddd.
                // These three are the same whether the list is sorted by name or by id.
                var merged = await idp.Client.SendAsync(Comet(HttpMethod.Get, "/V3/Example/Clients?start=1&limit=3"));
                Assert.Equal(HttpStatusCode.OK, merged.StatusCode);
                string body = await merged.Content.ReadAsStringAsync();
                Assert.Equal(new[] { "bb", "ccc", "dddd" }, System.Xml.Linq.XElement.Parse(body).Elements("clients").Select(c => (string)c.Attribute("clientName")));
                Assert.Contains("Service commcell [gone] at [http://127.0.0.1:1] failed with status [503]", idp.Log("Service commcell [gone]"));

                // A commcell whose URL points under /test/generic on the first server makes the
                // whole list request fail with 500. The unreachable commcell above did not.
                AddServiceCommcell(idp, "alien", first.Url + "/test/generic");
                Assert.Equal(HttpStatusCode.InternalServerError, (await idp.Client.SendAsync(Comet(HttpMethod.Get, "/V3/Example/Clients"))).StatusCode);
            }
        }

        [Fact]
        public async Task TheLocalActionAnswersWithoutCometContextFanOutOrServiceCommcells()
        {
            await using (var service = await WebServerHost.StartAsync())
            await using (var idp = await WebServerHost.StartAsync())
            {
                await AddClients(service, "remote");
                AddServiceCommcell(idp, "one", service.Url);
                await AddClients(idp, "local");
                // Without the header, idp lists only its own client "local".
                Assert.Contains("local", await idp.Client.GetStringAsync("/V3/Example/Clients"));

                // With SkipCometFanOut set to 1, idp answers from its own data even though the
                // header is present. The service has no ServiceCommcell rows, so it also answers
                // with its own client.
                idp.Sql("INSERT INTO Settings VALUES ('SkipCometFanOut', '1');");
                Assert.Contains("local", await (await idp.Client.SendAsync(Comet(HttpMethod.Get, "/V3/Example/Clients"))).Content.ReadAsStringAsync());
                Assert.Contains("remote", await (await service.Client.SendAsync(Comet(HttpMethod.Get, "/V3/Example/Clients"))).Content.ReadAsStringAsync());
            }
        }
    }
}
