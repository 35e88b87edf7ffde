/*
 * Runs the server's body formatters end to end, each test on its own WebServerHost. XML and JSON
 * bodies are parsed into messages, and the body type and raw text are recorded in
 * HttpContext.Items. Plain text and forms are read as strings. Replies are written as XML or JSON
 * with password fields dropped, and enum names are used when the EnumNames header asks for them.
 * Two tests call Util directly: ClearPasswordField on nested Secret messages, and
 * SerializeEnumToNames on a bare DefaultHttpContext. One test inserts the filter formatters at
 * position 0 of MvcOptions so they are chosen before the defaults for Note.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CVWebServiceCore;
using GALLANIX.WebServer.Formatters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;
using XmlManagedMsg;
using Xunit;

namespace WebServer.Tests
{
    public class MessageFormatTests
    {
        /// <summary>
        /// Builds UTF-8 string content and then replaces its Content-Type. A null type removes the
        /// header, so the server sees a body with no content type at all.
        /// </summary>
        private static StringContent Body(string text, string contentType)
        {
            var content = new StringContent(text, Encoding.UTF8);
            // A new MediaTypeHeaderValue carries no charset parameter, so the server gets the bare
            // media type given here.
            content.Headers.ContentType = contentType == null ? null : new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            return content;
        }

        [Fact]
        public async Task MessageBodiesAreReadFromXmlAndJsonAndKeptInItems()
        {
            await using (var server = await WebServerHost.StartAsync())
            {
                // text/plain and a missing content type are parsed as XML just like the two XML
                // types. The reply joins the Items body type, the raw body and the parsed name
                // with "|".
                foreach (var type in new[] { "application/xml", "text/xml", "text/plain", null })
                {
                    var response = await server.Client.PostAsync("/test/body", Body("<ExampleMessage name=\"x\" />", type));
                    Assert.Equal("xml|<ExampleMessage name=\"x\" />|x", await response.Content.ReadAsStringAsync());
                }
                foreach (var type in new[] { "application/json", "text/json" })
                {
                    var response = await server.Client.PostAsync("/test/body", Body("{\"name\":\"j\"}", type));
                    Assert.Equal("json|{\"name\":\"j\"}|j", await response.Content.ReadAsStringAsync());
                }
                // Malformed bodies on the test route give empty Items entries and a null message,
                // not an error, because that action allows a null body. The Echo action below
                // rejects the same bad JSON with 400.
                Assert.Equal("||", await (await server.Client.PostAsync("/test/body", Body("{bad", "application/json"))).Content.ReadAsStringAsync());
                Assert.Equal("||", await (await server.Client.PostAsync("/test/body", Body("<bad", "application/xml"))).Content.ReadAsStringAsync());
                Assert.Equal(HttpStatusCode.BadRequest, (await server.Client.PostAsync("/V3/Example/Echo", Body("{bad", "application/json"))).StatusCode);
            }
        }

        [Fact]
        public async Task StringsAndFormsAreReadAsPlainText()
        {
            await using (var server = await WebServerHost.StartAsync())
            {
                Assert.Equal("hello <x/>", await (await server.Client.PostAsync("/V3/Example/Text", Body("hello <x/>", "text/plain"))).Content.ReadAsStringAsync());
                // The key "a" is sent twice, and its values are joined with a comma in the order
                // sent, which gives the expected "a=1,3&b=2".
                var form = new FormUrlEncodedContent(new[] { KeyValuePair.Create("a", "1"), KeyValuePair.Create("b", "2"), KeyValuePair.Create("a", "3") });
                Assert.Equal("a=1,3&b=2", await (await server.Client.PostAsync("/V3/Example/Form", form)).Content.ReadAsStringAsync());
                // A JSON body sent to the form action is not an error: it answers 200 with empty
                // text.
                var notForm = await server.Client.PostAsync("/V3/Example/Form", Body("{\"a\":\"1\"}", "application/json"));
                Assert.Equal((HttpStatusCode.OK, ""), (notForm.StatusCode, await notForm.Content.ReadAsStringAsync()));
            }
        }

        [Fact]
        public async Task MessagesAreWrittenWithoutPasswordsInXmlOrJsonWithEnumNamesOnRequest()
        {
            await using (var server = await WebServerHost.StartAsync())
            {
                // Both the root and the child carry a password. Only the root sets kind, so the
                // child is echoed with the default kind 0.
                const string sent = "<ExampleMessage name=\"a\" password=\"p\" kind=\"1\"><children name=\"c\" password=\"q\" /></ExampleMessage>";
                async Task<string> Echo(string accept, bool enumNames)
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, "/V3/Example/Echo") { Content = Body(sent, "application/xml") };
                    if (accept != null)
                    {
                        request.Headers.Add("Accept", accept);
                    }
                    if (enumNames)
                    {
                        request.Headers.Add("EnumNames", "true");
                    }
                    return await (await server.Client.SendAsync(request)).Content.ReadAsStringAsync();
                }
                // With no Accept header the echo is XML without either password, and kind is
                // written as a number unless the EnumNames header is sent.
                Assert.Equal("<ExampleMessage name=\"a\" kind=\"1\"><children name=\"c\" kind=\"0\" /></ExampleMessage>", await Echo(null, false));
                Assert.Contains("kind=\"Special\"", await Echo(null, true));
                Assert.DoesNotContain("password", await Echo(null, true));
                // The JSON form also includes the isNameSet properties, and writes kind as a
                // number unless enum names are requested.
                Assert.Equal("{\"name\":\"a\",\"kind\":1,\"children\":[{\"name\":\"c\",\"kind\":0,\"isNameSet\":true}],\"isNameSet\":true}", await Echo("application/json", false));
                Assert.Contains("\"kind\":\"Special\"", await Echo("application/json", true));
            }
        }

        [Fact]
        public async Task ProcessingInfoTypesUseTheFilterFormattersWhenRegistered()
        {
            // Inserting at index 0 puts the filter formatters ahead of the defaults, so Note, a
            // ProcessingInfoBase that is not a CSMessageBase, is read and written by them.
            await using (var server = await WebServerHost.StartAsync(null, services => services.Configure<MvcOptions>(options =>
            {
                options.InputFormatters.Insert(0, new GALLANIX.WebServer.Filters.CVXmlMessageInputFormatter());
                options.OutputFormatters.Insert(0, new GALLANIX.WebServer.Filters.CVXmlMessageOutputFormatter());
            })))
            {
                var response = await server.Client.PostAsync("/test/note", Body("<Note text=\"hi\" />", "application/xml"));
                Assert.Equal("<Note text=\"hi\" />", await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// The assertions below show that Password, publicKey and the XmlManage-marked count are
        /// cleared while tokenKey and name are kept. inner, list and map are searched recursively,
        /// and the RestoreGLParametersResp held in exempt keeps its password.
        /// </summary>
        public class Secret : CSMessageBase
        {
            public string Password { get; set; }
            public byte[] publicKey { get; set; }
            public int tokenKey { get; set; }
            public string name { get; set; }
            [XmlManage(AttributeEnum.xml_manage_attribute_template)] public int count { get; set; }
            public Secret inner { get; set; }
            public List<Secret> list { get; set; }
            public Dictionary<string, Secret> map { get; set; }
            public AppMsg.RestoreGLParametersResp exempt { get; set; }
        }

        [Fact]
        public void PasswordsAreClearedWhenNameAndTypeMatchInNestedMessagesListsAndMaps()
        {
            Secret Leaf()
            {
                return new Secret { Password = "p", publicKey = new byte[] { 1 }, tokenKey = 3, name = "n", count = 4 };
            }
            var message = Leaf();
            message.inner = Leaf();
            message.list = new List<Secret> { Leaf() };
            message.map = new Dictionary<string, Secret> { ["k"] = Leaf() };
            message.exempt = new AppMsg.RestoreGLParametersResp { password = "kept" };

            // 12 is three cleared fields times four Secret objects (root, inner, the list item and
            // the map value); nothing in exempt is counted.
            Assert.Equal(12, Util.ClearPasswordField(message));
            foreach (var secret in new[] { message, message.inner, message.list[0], message.map["k"] })
            {
                Assert.Null(secret.Password);
                Assert.Null(secret.publicKey);
                Assert.Equal(0, secret.count);
                Assert.Equal(3, secret.tokenKey);
                Assert.Equal("n", secret.name);
            }
            Assert.Equal("kept", message.exempt.password);
            var exempt = new AppMsg.RestoreGLParametersResp { password = "kept" };
            // An exempt message on its own and a null message both clear nothing and return 0.
            Assert.Equal(0, Util.ClearPasswordField(exempt));
            Assert.Equal(0, Util.ClearPasswordField(null));
        }

        [Fact]
        public void EnumNamesComeFromTheHeaderBeforeTheItems()
        {
            // Builds a context holding only the optional header and Items entry, and passes it
            // with a writer factory that returns a StringWriter.
            bool Names(string header, object item)
            {
                var http = new DefaultHttpContext();
                if (header != null)
                {
                    http.Request.Headers["EnumNames"] = header;
                }
                if (item != null)
                {
                    http.Items["EnumNames"] = item;
                }
                return Util.SerializeEnumToNames(new OutputFormatterWriteContext(http, (s, e) => new StringWriter(), typeof(object), null));
            }
            // Whenever the header is present it decides the result, so "false" and "yes" both give
            // false even with Items set to true.
            Assert.True(Names("true", null));
            Assert.False(Names("false", true));
            Assert.False(Names("yes", true));
            // With no header the Items value decides, and both bool true and the string "True"
            // count as true; with neither present the result is false.
            Assert.True(Names(null, true));
            Assert.True(Names(null, "True"));
            Assert.False(Names(null, null));
        }
    }
}
