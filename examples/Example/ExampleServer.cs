// The one short example: it starts the real server and adds a controller of its own whose actions
// take and return messages, carrying the attributes the server reads.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using AppMsg;
using CVWebServiceCore;
using CvEntitiesMsg;
using GALLANIX.WebServer.Controllers;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Handlers.Comet;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using XmlManagedMsg;

namespace Example
{
    public static class ExampleServer
    {
        /// <summary>
        /// Blocks until the host shuts down.
        /// </summary>
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // Starts from the server's own host builder. It then adds ClientStore as a singleton,
            // so every controller instance shares one client list, and makes MVC find the
            // controllers of this assembly.
            return Program.CreateHostBuilder(args).ConfigureServices(services =>
                services.AddSingleton<ClientStore>().AddControllers().AddApplicationPart(typeof(ExampleController).Assembly));
        }
    }

    public enum ExampleKind
    {
        Plain,
        Special
    }

    [Text("A message the example answers as it is sent.")]
    public class ExampleMessage : CSMessageBase
    {
        [Required] public string name { get; set; }
        public string password { get; set; }
        public ExampleKind kind { get; set; }
        public List<ExampleMessage> children { get; set; }
        /// <summary>
        /// Derived from name alone: any non-null name counts as set, even an empty one.
        /// </summary>
        public bool isNameSet
        {
            get
            {
                return name != null;
            }
        }
    }

    /// <summary>
    /// The clients this server holds.
    /// </summary>
    public class ClientStore
    {
        public List<ClientEntity> Clients { get; } = new List<ClientEntity>();
    }

    /// <summary>
    /// Each request gets a new controller, but store is the shared singleton, so clients added by
    /// one request are seen by later ones.
    /// </summary>
    public class ExampleController : ControllerBase
    {
        private readonly ClientStore store;

        public ExampleController(ClientStore store)
        {
            this.store = store;
        }

        [HttpPost("/V3/Example/Echo")]
        [Text("Answers the message it is sent.")]
        public ExampleMessage Echo([FromBody] ExampleMessage message)
        {
            return message;
        }

        [HttpPost("/V3/Example/Optional")]
        [CVRequestResponseLog(LogRequestBody = false, LogResponseBody = false)]
        public ApiMsg.GenericResp Optional([FromBody, AllowNull] ExampleMessage message)
        {
            // The AllowNull attribute lets the body be missing. A null message then answers "no
            // message", and otherwise the name is returned in errorMessage.
            return new ApiMsg.GenericResp { errorMessage = message == null ? "no message" : message.name };
        }

        [HttpPost("/V3/Example/Text")]
        public string Text([FromBody] string text)
        {
            return text;
        }

        [HttpPost("/V3/Example/Form")]
        public string Form([FromBody] NameValueCollection form)
        {
            // Joins the pairs with "&" without encoding them. For example, keys a and b with
            // values 1 and 2 give "a=1&b=2"; a key with several values gets them comma-joined by
            // the indexer.
            return string.Join("&", form.AllKeys.Select(key => $"{key}={form[key]}"));
        }

        [HttpGet("/V3/Example/Clients")]
        [Text("Lists a page of the clients.")]
        [Parameter(Name = "limit", type = typeof(int), Description = "How many clients at most.")]
        [Parameter(Name = CometUtil.CometContextHeader, isHeader = true, type = typeof(bool), Description = "true merges the service commcells' clients.")]
        public GetClientPropertiesResponse GetClients(int start = 0, int limit = 0)
        {
            // Skips start clients and takes limit of them, or all the rest when limit is 0 or
            // less. For example, with 10 clients, start=3 and limit=4 give clients 3 to 6, while
            // limit=0 gives the 7 from 3 on. The comet header is only documented here; this method
            // does not read it.
            return new GetClientPropertiesResponse { clients = store.Clients.Skip(start).Take(limit > 0 ? limit : int.MaxValue).ToList() };
        }

        [HttpGet("/V3/Example/Clients/{clientId}")]
        [ProducesResponseType(typeof(ApiMsg.GenericResp), 404)]
        public GetClientPropertiesResponse GetClient([CVEntity(EntityType.CLIENT_ENTITY)] int clientId)
        {
            // Every client with this id is returned, so duplicate ids all appear. No match ends
            // the request with 404 and a GenericResp body.
            var clients = store.Clients.Where(c => c.clientId == clientId).ToList();
            if (clients.Count == 0)
            {
                throw new HandlerException(404, new ApiMsg.GenericResp { errorCode = 404, errorMessage = $"No client {clientId}" });
            }
            return new GetClientPropertiesResponse { clients = clients };
        }

        [HttpPost("/V3/Example/Clients")]
        public ApiMsg.GenericResp AddClient([FromBody] ClientEntity client)
        {
            // Appended without checking the id, so adding a client twice makes GetClient return
            // both copies.
            store.Clients.Add(client);
            return new ApiMsg.GenericResp();
        }
    }
}
