/*
 * Fans a request out to the service commcells listed in the ServiceCommcell table and merges their
 * list answers into one. CometUtil decides whether a request should fan out: the CVCometContext
 * header must parse as true, neither the constructor flag nor the SkipCometFanOut setting may skip
 * it, and IsIDPCommcell needs at least one registered commcell. CometHandlerIDP turns the current
 * request into a CometServiceCCWebOperationList, sends it to every commcell in that object's list
 * at once, and records each one's status, decoded answer or error on the commcell objects
 * themselves. CometInterceptApiList names the APIs whose answers are merged and the list and sort
 * fields to use. CvWebHandlerCometMerge must then be called in the order PreMergeProcessing,
 * MergeAndSort, PostMergeProcessing, because each step reads the field the one before it set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AppMsg;
using GALLANIX.WebServer.ExtensionMethods;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace GALLANIX.WebServer.Handlers.Comet
{
    /// <summary>
    /// The service commcells (other instances of this server) and the fan-out switch.
    /// </summary>
    public class CometDbContext : CommServDbContext
    {
        public CometDbContext(IConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Only the exact string "1" counts; any other value of the setting leaves fan-out on. The
        /// setting is read again on every call.
        /// </summary>
        public bool IsFanOutSkipped()
        {
            return GetSetting("SkipCometFanOut") == "1";
        }

        public List<CometServiceCommcell> GetServiceCommcells(bool sortByName)
        {
            // Without sortByName no ORDER BY is added, so the order is whatever the query returns.
            // Columns 0 and 1 are cast to string, so both must be text.
            return Query("SELECT Name, Url FROM ServiceCommcell" + (sortByName ? " ORDER BY Name" : ""))
                .Select(r => new CometServiceCommcell { commcellName = (string)r[0], url = (string)r[1] }).ToList();
        }
    }

    public class CometUtil
    {
        /// <summary>
        /// The request header that asks for the comet view: "true" fans the request out.
        /// </summary>
        public const string CometContextHeader = "CVCometContext";

        private readonly bool skipFanOut;
        private readonly CometDbContext db;
        private readonly IWebSessionInfoService websession;

        /// <summary>
        /// Both services come from the static CVWebHandlerBase.ServiceProvider, so
        /// CVWebHandlerBase.Initialize must run before any CometUtil is built; otherwise
        /// GetRequiredService throws.
        /// </summary>
        public CometUtil(bool skipFanOut)
        {
            this.skipFanOut = skipFanOut;
            this.db = new CometDbContext(CVWebHandlerBase.ServiceProvider.GetRequiredService<IConfiguration>());
            this.websession = CVWebHandlerBase.ServiceProvider.GetRequiredService<IWebSessionInfoService>();
        }

        public bool SkipFanOut
        {
            get
            {
                // Either source is enough to skip: the flag given to the constructor or the
                // database setting, which is queried on each read.
                return skipFanOut || db.IsFanOutSkipped();
            }
        }

        public bool IsCometContext
        {
            get
            {
                // bool.TryParse ignores case, so "True" and "true" both count. A missing,
                // unparseable or "false" header gives false.
                return bool.TryParse(websession.GetWebRequestHeaderValue(CometContextHeader), out bool comet) && comet;
            }
        }

        /// <summary>
        /// This server has service commcells registered.
        /// </summary>
        public bool IsIDPCommcell
        {
            get
            {
                // The table is queried on each read. The rows are not sorted because only their
                // count is used.
                return db.GetServiceCommcells(false).Count > 0;
            }
        }
    }

    /// <summary>
    /// An API of the merge list: the list field of its answers is merged and sorted by sortField.
    /// </summary>
    public class RestApiType
    {
        public string uri { get; set; }
        public string method { get; set; }
        public string listField { get; set; }
        public string sortField { get; set; }
    }

    /// <summary>
    /// The merge list, read from the data file shipped beside the server.
    /// </summary>
    public static class CometInterceptApiList
    {
        public const string FileName = "CometInterceptApiList.json";

        /// <summary>
        /// Lazy reads and parses the JSON file on the first lookup and then keeps the list for the
        /// life of the process. A Lazy built from a factory also keeps an exception from that first
        /// read, so a missing or bad file makes every later lookup throw the same error.
        /// </summary>
        private static readonly Lazy<List<RestApiType>> apis = new Lazy<List<RestApiType>>(() =>
            JsonConvert.DeserializeObject<List<RestApiType>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, FileName))));

        /// <summary>
        /// The entry of this URI and method, or null.
        /// </summary>
        public static RestApiType getRestAPIDetails(string uri, string method)
        {
            // Both URI and method are compared ignoring case. When several entries match, the
            // first in the file wins; null means the API is not merged.
            return apis.Value.FirstOrDefault(a =>
                string.Equals(a.uri, uri, StringComparison.OrdinalIgnoreCase) && string.Equals(a.method, method, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Sends the request of an IDP commcell to its service commcells.
    /// </summary>
    public class CometHandlerIDP : CVWebHandlerBase
    {
        /// <summary>
        /// One static HttpClient is shared by every handler and request, so the fan-out sends of
        /// all requests go through it.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        private readonly IWebSessionInfoService websession;
        private readonly ICVManagedLoggerService logger;
        private readonly CometDbContext db;

        /// <summary>
        /// The services are resolved from the static provider, as in CometUtil, so Initialize must
        /// already have run.
        /// </summary>
        public CometHandlerIDP(ApiMsg.SubscriptionType subscriptionType)
        {
            this.websession = ServiceProvider.GetRequiredService<IWebSessionInfoService>();
            this.logger = ServiceProvider.GetRequiredService<ICVManagedLoggerService>();
            this.db = new CometDbContext(ServiceProvider.GetRequiredService<IConfiguration>());
        }

        /// <summary>
        /// The current request's method, path and query, with the request message as its payload.
        /// </summary>
        public CometServiceCCWebOperationList CreateWebOperationObject(CSMessageBase request)
        {
            // A null request gives a null payload, and Send then sends no body. serviceCommcells
            // starts empty: the caller must fill it, for example from GetServiceCommcells, before
            // InterceptProcessRequestParallel sends anything.
            return new CometServiceCCWebOperationList
            {
                apiInfo = new CometApiInfo { uri = websession.RequestUri, method = websession.HttpMethod, queryParam = websession.QueryString, requestPayload = request?.ToXML() },
                serviceCommcells = new List<CometServiceCommcell>(),
            };
        }

        public List<CometServiceCommcell> GetServiceCommcells(CometApiInfo apiInfo, bool sortByName)
        {
            return db.GetServiceCommcells(sortByName);
        }

        /// <summary>
        /// Sends the request to every service commcell at once, with the caller's Authtoken, and keeps
        /// each one's status and answer (decoded from XML); an unreachable one gets 503 and the error.
        /// </summary>
        public List<CometServiceCommcell> InterceptProcessRequestParallel<T>(CometServiceCCWebOperationList operation, string requestId) where T : CSMessageBase
        {
            // The token is read once and passed to every send, so each commcell gets the same
            // Authtoken.
            string token = websession.Token;
            // Send catches the exceptions of its request, so one unreachable commcell does not
            // stop the others. The returned list holds the same objects, now filled in place.
            Task.WaitAll(operation.serviceCommcells.Select(commcell => Send<T>(commcell, operation.apiInfo, token, requestId)).ToArray());
            return operation.serviceCommcells;
        }

        private async Task Send<T>(CometServiceCommcell commcell, CometApiInfo api, string token, string requestId) where T : CSMessageBase
        {
            try
            {
                // A trailing slash of the commcell URL is trimmed before the URI is appended, so a
                // URL ending in "/" and a URI starting with "/" do not give "//". queryParam is
                // appended verbatim, so it must carry its own leading "?".
                var request = new HttpRequestMessage(new HttpMethod(api.method), commcell.url.TrimEnd('/') + api.uri + api.queryParam);
                if (!string.IsNullOrEmpty(api.requestPayload))
                {
                    request.Content = new StringContent(api.requestPayload, Encoding.UTF8, "application/xml");
                }
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Add("Authtoken", token);
                }
                request.Headers.Accept.ParseAdd("application/xml");
                using (var response = await client.SendAsync(request))
                {
                    // The status is stored before the body is read. If reading the body then
                    // throws, the catch keeps this real status instead of putting 503.
                    commcell.httpStatusCode = (int)response.StatusCode;
                    string body = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode && body.Length > 0)
                    {
                        // With `as T`, an answer decoded to another message type becomes null.
                        // HandleFailedServiceCommcells and PreMergeProcessing then count that
                        // commcell as failed. A success status with an empty body also leaves
                        // response null and stores the empty body as the error.
                        commcell.response = XMLDecoder.ReadXml(body, null) as T;
                    }
                    else
                    {
                        commcell.errorMessage = body;
                    }
                }
            }
            catch (Exception e)
            {
                commcell.errorMessage = e.Message;
                // 503 is used only when no status was recorded, that is, when the request failed
                // before any response arrived.
                commcell.httpStatusCode = commcell.httpStatusCode == 0 ? 503 : commcell.httpStatusCode;
            }
            // Runs after success and after a caught error alike, tagged with requestId so the
            // sends of one request can be grouped in the log.
            logger.Write(Severity.DebugInfo, $"[{requestId}] {api.method} {commcell.url}{api.uri} : {commcell.httpStatusCode}", nameof(InterceptProcessRequestParallel));
        }

        /// <summary>
        /// Logs every service commcell that did not answer with a message.
        /// </summary>
        public void HandleFailedServiceCommcells(CometServiceCCWebOperationList operation)
        {
            // Failure here means a status other than exactly 200, or no decoded message. So a 201
            // whose body decoded is still logged as failed, matching the filter PreMergeProcessing
            // uses.
            foreach (var commcell in operation.serviceCommcells.Where(c => c.httpStatusCode != 200 || c.response == null))
            {
                logger.Write(Severity.failure, $"Service commcell [{commcell.commcellName}] at [{commcell.url}] failed with status [{commcell.httpStatusCode}] : [{commcell.errorMessage}]", nameof(HandleFailedServiceCommcells));
            }
        }
    }

    public static class CometInterceptMergeFactory
    {
        public static CvWebHandlerCometMerge GetCommetMergeObject(string requestId, IWebSessionInfoService websession, RestApiType apiInfo)
        {
            return new CvWebHandlerCometMerge(requestId, websession, apiInfo);
        }
    }

    /// <summary>
    /// Merges the list field of the service commcells' answers, sorts it and cuts the asked page.
    /// </summary>
    public class CvWebHandlerCometMerge
    {
        private readonly IWebSessionInfoService websession;
        private readonly RestApiType api;
        /// <summary>
        /// answers is set by PreMergeProcessing and items by MergeAndSort. Calling the steps out of
        /// order reads a null list and throws.
        /// </summary>
        private List<CSMessageBase> answers;
        private List<object> items;

        public CvWebHandlerCometMerge(string requestId, IWebSessionInfoService websession, RestApiType api)
        {
            this.websession = websession;
            this.api = api;
        }

        public ObjectResult mergedResultSet { get; private set; }

        /// <summary>
        /// Keeps the answers of the service commcells that answered 200 with a message.
        /// </summary>
        public void PreMergeProcessing(CometServiceCCWebOperationList operation)
        {
            // Keeps the commcells that HandleFailedServiceCommcells does not log, in list order.
            // The first kept answer later becomes the envelope of the merged result.
            answers = operation.serviceCommcells.Where(c => c.httpStatusCode == 200 && c.response != null).Select(c => c.response).ToList();
        }

        public void MergeAndSort(CometServiceCCWebOperationList operation)
        {
            // The list field is read by name from each answer. A value that is not an IList, such
            // as null, adds nothing. For example, answers holding 3 and 2 clients give 5 items,
            // the first answer's items first.
            items = answers.SelectMany(answer => (FieldValue(answer, api.listField) as IList ?? new object[0]).Cast<object>()).ToList();
            if (!string.IsNullOrEmpty(api.sortField))
            {
                // OrderBy is stable, so items with equal keys keep their merge order, and with the
                // default comparer null keys sort first. Each item is cast to CSMessageBase to
                // read the key, so the list must hold messages.
                items = items.OrderBy(item => FieldValue((CSMessageBase)item, api.sortField)).ToList();
            }
        }

        /// <summary>
        /// The first answer, holding the asked page (start, limit) of the merged list.
        /// </summary>
        public void PostMergeProcessing(CometServiceCCWebOperationList operation)
        {
            if (answers.Count == 0)
            {
                // When no commcell answered with a message, the caller gets a 502 with a
                // GenericResp body instead of an empty list.
                mergedResultSet = new ObjectResult(new ApiMsg.GenericResp { errorCode = -1, errorMessage = "No service commcell answered" }) { StatusCode = 502 };
                return;
            }
            var query = System.Web.HttpUtility.ParseQueryString(websession.QueryString ?? string.Empty);
            // TryParse leaves 0 for a missing or non-numeric value. So start defaults to the first
            // item and limit 0 means no limit. For example, 5 items with start=1 and limit=2 give
            // items 1 and 2; with limit=0 they give items 1 to 4.
            int.TryParse(query.Get("start"), out int start);
            int.TryParse(query.Get("limit"), out int limit);
            var merged = answers[0];
            // The page is a new instance of the list property's declared type. That type needs a
            // public parameterless constructor, since Activator.CreateInstance throws for an
            // interface or abstract type.
            var page = (IList)Activator.CreateInstance(merged.GetType().GetProperty(api.listField).PropertyType);
            foreach (var item in items.Skip(start).Take(limit > 0 ? limit : int.MaxValue))
            {
                page.Add(item);
            }
            // The first answer is changed in place. Its list field is replaced by the page, while
            // every other field still holds that one commcell's values.
            merged.setFieldValue(merged.getNameToFieldId(api.listField), page);
            mergedResultSet = new ObjectResult(merged) { StatusCode = 200 };
        }

        /// <summary>
        /// Reads a field by name through its field id. The result is whatever getFieldValue writes
        /// through the ref, and stays null if it writes nothing.
        /// </summary>
        private static object FieldValue(CSMessageBase message, string field)
        {
            object value = null;
            message.getFieldValue(message.getNameToFieldId(field), ref value);
            return value;
        }
    }
}
