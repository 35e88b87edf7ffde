/*
 * Each test starts its own WebServerHost, optionally seeded with SQL rows and given extra
 * command-line arguments, and checks behaviour that the server adds around its actions. The tests
 * cover how thrown exceptions become status codes, bodies and log lines; how an empty body is
 * refused unless the action allows null; and the EntitySecurityData permissions header. They also
 * cover the company info and tags added to entity responses, and request logging, which masks
 * credentials and writes usage rows to the ApiLog table.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace WebServer.Tests
{
    public class FilterTests
    {
        private static async Task AddClients(WebServerHost server, params int[] ids)
        {
            foreach (int id in ids)
            {
                // _type_ 1 matches the EntityType row in EntityRows, which names clientId as the
                // id field, so the company and tag rows keyed by type 1 and the client id apply to
                // these clients.
                await server.Client.PostAsync("/V3/Example/Clients", WebServerHost.Xml($"<ClientEntity _type_=\"1\" clientId=\"{id}\" clientName=\"c{id}\" />"));
            }
        }

        [Fact]
        public async Task ExceptionsAreAnsweredWithTheirStatusAndLogged()
        {
            await using (var server = await WebServerHost.StartAsync(null, null, "--CVLogging:LogLevel=6"))
            {
                // Calls /test/throw/{kind} and returns the status together with the raw body, so a
                // test can check that the body is empty.
                async Task<(HttpStatusCode, string)> Throw(string kind)
                {
                    var response = await server.Client.GetAsync("/test/throw/" + kind);
                    return (response.StatusCode, await response.Content.ReadAsStringAsync());
                }
                var notFound = await server.Client.GetAsync("/V3/Example/Clients/8");
                Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
                // A not-found result keeps its 404 and is also reported in the GenericResp body,
                // with errorCode 404 and the message.
                Assert.Equal("<GenericResp errorCode=\"404\" errorMessage=\"No client 8\" />", await notFound.Content.ReadAsStringAsync());
                // The expected mapping: handler gives 409 and parameter gives 422, both with empty
                // bodies. backend gives 500 with its own error code 7 and message in a
                // GenericResp. svc gives 503. xml and other give 500 with empty bodies. canceled
                // gives 499, which has no HttpStatusCode member and so is cast.
                Assert.Equal((HttpStatusCode.Conflict, ""), await Throw("handler"));
                Assert.Equal((HttpStatusCode.UnprocessableEntity, ""), await Throw("parameter"));
                Assert.Equal((HttpStatusCode.InternalServerError, "<GenericResp errorCode=\"7\" errorMessage=\"backend failed\" />"), await Throw("backend"));
                Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Throw("svc")).Item1);
                Assert.Equal((HttpStatusCode.InternalServerError, ""), await Throw("xml"));
                Assert.Equal((HttpStatusCode)499, (await Throw("canceled")).Item1);
                Assert.Equal((HttpStatusCode.InternalServerError, ""), await Throw("other"));

                // The text passed to Log is the final request's completion line. The assertions
                // then look for the earlier requests' lines in the returned text.
                string log = server.Log("GET /test/throw/other : HTTP code");
                Assert.Contains("Response status code set to [409]", log);
                // For the XML case, the deserialization message, cut at the bad input "<x", is
                // logged together with the status change to InternalServerError.
                Assert.Contains("unable to deserialize string '<x. Response status code set to InternalServerError", log);
                Assert.Contains("GET /test/throw/backend : HTTP code 'InternalServerError' Out : (empty) Out : <GenericResp errorCode=\"7\" errorMessage=\"backend failed\" />", log);
                Assert.Contains("GET /test/throw/handler : HTTP code 'Conflict' Out : (empty) Out : (empty)", log);
            }
        }

        [Fact]
        public async Task AMissingMessageIsRefusedUnlessAllowedNull()
        {
            await using (var server = await WebServerHost.StartAsync())
            {
                // An empty body to an action that needs a message gives 400 with a plain-text
                // reason. The Optional action accepts a null message and answers "no message".
                var refused = await server.Client.PostAsync("/V3/Example/Echo", WebServerHost.Xml(""));
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Equal("Request body is empty or format is invalid.", await refused.Content.ReadAsStringAsync());
                Assert.Equal("<GenericResp errorCode=\"0\" errorMessage=\"no message\" />", await (await server.Client.PostAsync("/V3/Example/Optional", WebServerHost.Xml(""))).Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task EntityPermissionsAreAnsweredInAHeaderOnRequest()
        {
            // User 5 has View and Edit on client 7 and Delete on client 8, and user 6 has Delete
            // on client 7. The header below lists only View and Edit, so only the requesting
            // user's rows for the requested client are used.
            await using (var server = await WebServerHost.StartAsync("INSERT INTO Permission (UserId, ClientId, PermissionName) VALUES (5, 7, 'View'), (5, 7, 'Edit'), (5, 8, 'Delete'), (6, 7, 'Delete');"))
            {
                await AddClients(server, 7);
                async Task<HttpResponseMessage> Get(HttpMethod method, string header)
                {
                    var request = new HttpRequestMessage(method, "/V3/Example/Clients/7");
                    if (header != null)
                    {
                        request.Headers.Add("EntitySecurityData", header);
                    }
                    return await server.Client.SendAsync(request);
                }
                var answer = await Get(HttpMethod.Get, "true");
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Equal("{\"permissions\":[\"View\",\"Edit\"]}", answer.Headers.GetValues("EntitySecurityData").Single());
                // The header is answered only when the request header is exactly true and the
                // method is not HEAD. A missing header, "false" or a HEAD request get none.
                Assert.False((await Get(HttpMethod.Get, null)).Headers.Contains("EntitySecurityData"));
                Assert.False((await Get(HttpMethod.Get, "false")).Headers.Contains("EntitySecurityData"));
                Assert.False((await Get(HttpMethod.Head, "true")).Headers.Contains("EntitySecurityData"));

                // With the Permission table gone, the permissions lookup fails the whole request
                // with 500, and the SQLite error text appears in the body.
                server.Sql("DROP TABLE Permission;");
                var failed = await Get(HttpMethod.Get, "true");
                Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
                Assert.Contains("no such table: Permission", await failed.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Seed rows: entity type 1 has id field clientId; client 7 belongs to company 3, "Acme",
        /// with multiCommcellId 2; client 7 has tags env=prod and tier=gold. The env=test tag is on
        /// client 9, which no test adds, so it never appears.
        /// </summary>
        private const string EntityRows = "INSERT INTO EntityType VALUES (1, 'clientId'); INSERT INTO EntityCompany VALUES (1, 7, 3, 'Acme', 2);" +
            "INSERT INTO EntityTag VALUES (1, 7, 'env', 'prod'), (1, 7, 'tier', 'gold'), (1, 9, 'env', 'test');";

        [Fact]
        public async Task ResponsesGetTheCompanyAndTagsOfTheirEntities()
        {
            // IsMSPCommcell set to 1 turns on company info. Client 8 has no company row, so it
            // still gets an entityInfo with zero ids and an empty name, and it gets no tags.
            await using (var server = await WebServerHost.StartAsync("INSERT INTO Settings VALUES ('IsMSPCommcell', '1');" + EntityRows))
            {
                await AddClients(server, 7, 8);
                var response = await server.Client.GetAsync("/V3/Example/Clients");
                Assert.Equal("true", response.Headers.GetValues("HasEntityInfo").Single());
                Assert.Equal("<GetClientPropertiesResponse>" +
                    "<clients _type_=\"1\" clientId=\"7\" clientName=\"c7\"><entityInfo companyId=\"3\" companyName=\"Acme\" multiCommcellId=\"2\" /><tags name=\"env\" value=\"prod\" /><tags name=\"tier\" value=\"gold\" /></clients>" +
                    "<clients _type_=\"1\" clientId=\"8\" clientName=\"c8\"><entityInfo companyId=\"0\" companyName=\"\" multiCommcellId=\"0\" /></clients>" +
                    "</GetClientPropertiesResponse>", await response.Content.ReadAsStringAsync());

                // Echo answers with an ExampleMessage rather than an entity list, so no
                // HasEntityInfo header is added.
                var unsupported = await server.Client.PostAsync("/V3/Example/Echo", WebServerHost.Xml("<ExampleMessage name=\"a\" />"));
                Assert.False(unsupported.Headers.Contains("HasEntityInfo"));
            }
        }

        [Fact]
        public async Task CompanyInfoNeedsAnMspCommcellAndTheFilterCanBeTurnedOff()
        {
            // Without IsMSPCommcell, there is no HasEntityInfo header and no entityInfo, but the
            // tags are still added.
            await using (var server = await WebServerHost.StartAsync(EntityRows))
            {
                await AddClients(server, 7);
                var response = await server.Client.GetAsync("/V3/Example/Clients");
                Assert.False(response.Headers.Contains("HasEntityInfo"));
                Assert.Equal("<GetClientPropertiesResponse><clients _type_=\"1\" clientId=\"7\" clientName=\"c7\"><tags name=\"env\" value=\"prod\" /><tags name=\"tier\" value=\"gold\" /></clients></GetClientPropertiesResponse>",
                    await response.Content.ReadAsStringAsync());
            }

            // The variable is set before the server starts and cleared in finally, so later tests
            // in the process start without it. With it set, even an MSP commcell gets neither
            // company info nor tags.
            Environment.SetEnvironmentVariable("DisableCompanyInfoFilter", "1");
            try
            {
                await using (var server = await WebServerHost.StartAsync("INSERT INTO Settings VALUES ('IsMSPCommcell', '1');" + EntityRows))
                {
                    await AddClients(server, 7);
                    Assert.Equal("<GetClientPropertiesResponse><clients _type_=\"1\" clientId=\"7\" clientName=\"c7\" /></GetClientPropertiesResponse>",
                        await server.Client.GetStringAsync("/V3/Example/Clients"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("DisableCompanyInfoFilter", null);
            }
        }

        [Fact]
        public async Task RequestsAreLoggedWithoutCredentialsAndUsageIsWrittenToTheApiLog()
        {
            // ApiLogEnabled turns on the usage rows and log level 6 turns on the request lines.
            // Combined mode lets the anonymous client through without a token.
            await using (var server = await WebServerHost.StartAsync("INSERT INTO Settings VALUES ('ApiLogEnabled', '1');", null, "--CVLogging:LogLevel=6", "--AuthenticationMode=Combined"))
            using (var anonymous = new HttpClient { BaseAddress = new Uri(server.Url) })
            {
                // The password attribute in the body and the password and Cookie headers are
                // checked below for how they appear in the logged request line.
                var request = new HttpRequestMessage(HttpMethod.Post, "/V3/Example/Echo?x=1") { Content = WebServerHost.Xml("<ExampleMessage name=\"a\" password=\"p\" />") };
                request.Headers.Add("password", "secret");
                request.Headers.Add("Cookie", "c=1");
                await server.Client.SendAsync(request);
                await server.Client.PostAsync("/V3/Example/Optional", WebServerHost.Xml("<ExampleMessage name=\"b\" />"));
                await anonymous.PostAsync("/V3/Example/Optional", WebServerHost.Xml("<ExampleMessage name=\"c\" />"));

                string log = server.Log("POST /V3/Example/Optional : HTTP code");
                string line = log.Split('\n').Single(l => l.Contains("Processing [POST] request : /V3/Example/Echo"));
                // The password header value is masked, the cookie and the auth token are left out,
                // and the logged body has no password attribute but gains the default kind="0".
                Assert.Contains("[password=********]", line);
                Assert.DoesNotContain("c=1", line);
                Assert.DoesNotContain(WebServerHost.Token, line);
                Assert.Contains("Parameters : [x=1] : AdditionalInfo[ClientIP[127.0.0.1] ConsoleType[ClientTypeWebConsole] Operation[Example.ExampleController.Echo (Example)] isTokenSupplied?[True] Username[alice]]", line);
                Assert.Contains("Request : <ExampleMessage name=\"a\" kind=\"0\" />", line);
                Assert.Contains("POST /V3/Example/Echo : HTTP code 'OK' Out : <ExampleMessage name=\"a\" kind=\"0\" />", log);
                // Optional's request and response bodies are replaced by placeholders in the log
                // instead of being written out.
                Assert.Contains("Request : <REQUEST_BODY_WONT_BE_LOGGED>", log);
                Assert.Contains("POST /V3/Example/Optional : HTTP code 'OK' Out : <RESPONSE_BODY_WONT_BE_LOGGED>", log);

                // The host is stopped before ApiLog is queried, so the counts are taken after the
                // server has finished with all three requests.
                await server.Host.StopAsync();
                // Two rows come from alice's two POSTs with a token. The anonymous POST gives the
                // single row with UserId 0 and no user name. SQLite returns COUNT(*) as a long.
                Assert.Equal(2L, server.Sql("SELECT COUNT(*) FROM ApiLog WHERE UserName = 'alice' AND Method = 'POST' AND ClientIp = '127.0.0.1'"));
                Assert.Equal(1L, server.Sql("SELECT COUNT(*) FROM ApiLog WHERE UserId = 0 AND UserName IS NULL"));
            }
        }
    }
}
