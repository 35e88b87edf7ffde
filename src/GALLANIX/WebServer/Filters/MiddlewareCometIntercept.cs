using System;
using System.Linq;
using System.Collections.Specialized;
using System.Diagnostics;
using GALLANIX.WebServer.ExtensionMethods;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Handlers.Comet;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using CvEntitiesMsg;


namespace GALLANIX.WebServer.Filters
{
    /// <summary>
    /// Comet interception class 
    /// </summary>
    public class MiddlewareCometIntercept
    {
        private IServiceProvider ServiceProvider { get; }
        private ICVManagedLoggerService Logger { get; }

        /// <summary>
        /// A new GUID per instance tags the log lines and the parallel calls that belong to one
        /// request.
        /// </summary>
        string requestId;
        IWebSessionInfoService Websession;
        AppMsg.CometApiInfo cometApiInfo;
        RestApiType apiInfo;
        CometHandlerIDP idpHandler;
        bool isApplicableForMerge;
        bool isFanout;
        AppMsg.CometServiceCCWebOperationList webOpertionObject;
        object ServiceCommcellResult;

        /// <summary>
        /// Merge Intercept constructor
        /// </summary>
        /// <param name="websession"> Websession object.</param>
        /// <param name="logger"> Logger object.</param>
        /// <param name="serviceProvider"></param>
        public MiddlewareCometIntercept(IWebSessionInfoService websession, ICVManagedLoggerService logger, IServiceProvider serviceProvider)
        {
            requestId = Guid.NewGuid().ToString();

            Websession = websession;

            Logger = logger;

            isApplicableForMerge = false;

            isFanout = false;

            ServiceProvider = serviceProvider;

            cometApiInfo = new AppMsg.CometApiInfo
            {
                method = Websession.HttpMethod,
                queryParam = Websession.QueryString,
            };

            // This is null when the URI and method are not in the merge list. That alone decides
            // between merging the answers and passing one answer through.
            apiInfo = CometInterceptApiList.getRestAPIDetails(Websession.RequestUri, Websession.HttpMethod);
            webOpertionObject = null;
        }

        /// <summary>
        /// This function checks if the Comet API is applicable for Merge.
        /// Based on the API details, this function sets the variables isApplicableForMerge, isFanout and returns isFanout.
        /// This function sets the variable isFanout to true when the context is Comet on the IDP commcell and either
        ///             a. the API has merge details, or
        ///             b. exactly one service commcell is found.
        /// </summary>
        /// <returns>Whether this Rest API is Applicable for Fan Out</returns>
        protected bool isAPIApplicableForFanOut()
        {
            try
            {
                CVWebHandlerBase.Initialize(ServiceProvider);

                CometUtil CometUtilObj = new CometUtil(false);

                string uri = Websession.RequestUri;
                string method = Websession.HttpMethod;

                // Both flags are reset first, so a skipped or non-IDP context reports no fan-out.
                isFanout = false;
                isApplicableForMerge = false;

                if (CometUtilObj.SkipFanOut)
                {
                    isFanout = false;
                    return isFanout;
                }

                if (CometUtilObj.IsCometContext)
                {
                    // 'is IDP commcell' check is needed to identify execution on service commcells during Fan Out.
                    if (CometUtilObj.IsIDPCommcell)
                    {
                        if (apiInfo != null) // with the rest api details being there, api is marked for merge else it is fan out.
                        {
                            isApplicableForMerge = true; 
                        }
                        idpHandler = new CometHandlerIDP(ApiMsg.SubscriptionType.Product);

                        webOpertionObject = idpHandler.CreateWebOperationObject(null);
                        // The service commcell list is kept on the operation object, which later
                        // also carries the query, the payload and each server's answer.
                        webOpertionObject.serviceCommcells = idpHandler.GetServiceCommcells(webOpertionObject.apiInfo, true);


                        // Without merge details, forwarding happens only for exactly one target.
                        // With zero or several service commcells the request is not fanned out.
                        if ((apiInfo != null) || (webOpertionObject.serviceCommcells.Count == 1))
                        {
                            isFanout = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Services.Severity.failure, $"Exception [{Websession.RequestUri}]:  [{ex.Message}] at [{ex.StackTrace}] ", "isAPIApplicableForFanOut");
            }
            return isFanout;
        }

        /// <summary>
        /// This function, before firing the Request on the Service commcells, processes the Request if needed. 
        /// This function maintains the consistency in the workflow, defines the output and merge it based on the requirement
        /// </summary>
        private void PreProcessWebsessionRequest()
        {
            try
            {
                // Each server must return every row from the first up to the end of the requested
                // page, because the page can only be cut after merging. For example,
                // start=20&limit=10 is sent on as start=0&limit=30.
                int offset = 0;
                int limit = 0;

                NameValueCollection queryCollection = System.Web.HttpUtility.ParseQueryString(Websession.QueryString);

                string point = queryCollection.Get("start");
                if (point != null)
                {
                    // A start or limit value that is not numeric throws here. The error is logged
                    // and the query is sent on unchanged.
                    offset = Int32.Parse(point);
                }
                point = queryCollection.Get("limit");
                if (point != null)
                {
                    limit = Int32.Parse(point);
                }

                // With no limit, or limit=0, the query is left as is, including any start value.
                if (limit != 0)
                {
                    limit = offset + limit;
                    offset = 0;

                    queryCollection.Set("start", offset.ToString());
                    queryCollection.Set("limit", limit.ToString());

                    webOpertionObject.apiInfo.queryParam = queryCollection.ToString();
                    // The parsed collection prints without a leading '?', so it is added back
                    // here.
                    webOpertionObject.apiInfo.queryParam = "?" + webOpertionObject.apiInfo.queryParam;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Services.Severity.failure, $"Intercept Exception in processing weburl [" + ex.Message + "] ", "PreProcessWebsessionRequest");
            }
        }

        /// <summary>
        /// If a non-null CSMessageBase argument is found, the body is its XML alone, and text
        /// gathered from earlier arguments is dropped. Otherwise the body is every other non-null
        /// argument's ToString joined with no separator, or empty.
        /// </summary>
        string GetRequestBody(ActionExecutingContext context)
        {
            string body = string.Empty;
            foreach (var param in context.ActionDescriptor.Parameters)
            {
                var isControllerParamDescriptor = param is ControllerParameterDescriptor;
                if (isControllerParamDescriptor)
                {
                    var controllerParam = param as ControllerParameterDescriptor;
                    if (controllerParam.ParameterType.IsSubclassOf(typeof(CSMessageBase)))
                    {
                        var arg = context.ActionArguments.ContainsKey(controllerParam.Name) ? context.ActionArguments[controllerParam.Name] as CSMessageBase : null;
                        if (arg == null)
                        {
                            continue;
                        }
                        body = arg.ToXML();
                        break;
                    }
                    else
                    {
                        var arg = context.ActionArguments.ContainsKey(controllerParam.Name) ? context.ActionArguments[controllerParam.Name] : null;
                        if (arg != null)
                        {
                            body += arg.ToString();
                        }
                    }
                }
            }
            return body;
        }
        /// <summary>
        /// This will be called from the Middleware plugin. This function does all the preprocessing as required for the Intercept logic hooked up, based on the Request and returns true or false. 
        /// </summary>
        /// <returns>Whether this Rest API is Applicable for Fan Out</returns>
        public bool ProcessRequest(ref ActionExecutingContext context)
        {
            // The steps run in this order: capture the body, rewrite paging, call the service
            // commcells in parallel, handle failures, then build the response. Setting
            // context.Result keeps the local action from running, and the returned flag tells the
            // caller that this happened.
            var fanout = false;
            try
            {
                fanout = isAPIApplicableForFanOut();

                if (fanout)
                {
                    Stopwatch timetaken = new Stopwatch();
                    timetaken.Start();

                    Logger.Write(Services.Severity.failure, "Faning out reuest [" + requestId + "], uri [" + Websession.RequestUri + "]");

                    webOpertionObject.apiInfo.requestPayload = GetRequestBody(context);
                    PreProcessWebsessionRequest();

                    // Method should return one success default object at least with failed count as 0. This check is required since it is used to return the value to front end.
                    webOpertionObject.serviceCommcells = idpHandler.InterceptProcessRequestParallel<CSMessageBase>(webOpertionObject, requestId);

                    idpHandler.HandleFailedServiceCommcells(webOpertionObject);


                    var retResult = new ObjectResult(null);

                    PostProcessingResponse(ref retResult);

                    context.Result = retResult;
                    context.HttpContext.Response.StatusCode = 200;

                    timetaken.Stop();

                    Logger.Write(Services.Severity.failure, $" Intercept Total time taken [{requestId}] :Time [{timetaken.ElapsedMilliseconds}]");
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Services.Severity.failure, $"Exception [" + ex.Message + "] at [" + ex.StackTrace + "] ");
                // No response was produced, so the caller serves the action.
                fanout = false;
            }
            return fanout;
        }

        /// <summary>
        ///  This function does the post processings.
        /// </summary>
        /// <param name="result"> This is a reference parameter. Object of ObjectResult class which would be passed back to the user as a response. Contains information and response related to the Rest API request.</param>
        public void PostProcessingResponse(ref ObjectResult result)
        {
            try
            {
                if (isApplicableForMerge)
                {
                    CvWebHandlerCometMerge commMerge = CometInterceptMergeFactory.GetCommetMergeObject(requestId, Websession, apiInfo);

                    // Method should return one success default object at least with failed count as 0. This check is required since it is used to return the value to front end.
                    commMerge.PreMergeProcessing(webOpertionObject);
                    commMerge.MergeAndSort(webOpertionObject);
                    commMerge.PostMergeProcessing(webOpertionObject);

                    // The merged set replaces the result object, so both its value and its status
                    // come from the merge step.
                    result = commMerge.mergedResultSet;
                }
                else if (isFanout)
                {
                    if (result == null)
                    {
                        result = new ObjectResult(null);
                    }

                    // Only the first service commcell's answer is used here. A non-200 status or a
                    // null answer keeps the existing value, but the status is still passed on.
                    if ((webOpertionObject.serviceCommcells[0].httpStatusCode == StatusCodes.Status200OK) && (webOpertionObject.serviceCommcells[0].response != null))
                    {
                        result.Value = webOpertionObject.serviceCommcells[0].response;
                    }
                    result.StatusCode = webOpertionObject.serviceCommcells[0].httpStatusCode;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Services.Severity.failure, $"Exception with  requestId [" + requestId + "] ,[" + ex.Message + "] at [" + ex.StackTrace + "] ");
                result.StatusCode = StatusCodes.Status500InternalServerError;
            }
        }

        /// <summary>
        ///  This function does the post processings.
        /// </summary>
        /// <param name="currentCommcellContext"> Context of the executed action. Its ObjectResult would be passed back to the user as a response. Contains information and response related to the Rest API request.</param>
        public void PostProcessingResponse(ActionExecutedContext currentCommcellContext)
        {
            try
            {
                // Used after the action has run locally. A merged result is always returned with
                // status 200, whatever the individual servers answered.
                if (isApplicableForMerge || isFanout)
                {
                    if (currentCommcellContext.Result == null)
                    {
                        currentCommcellContext.Result = new ObjectResult(null);
                    }

                    // Only an ObjectResult can be reshaped. Any other result type throws here,
                    // which is logged, and the response stays unchanged.
                    var objectResult = (ObjectResult)currentCommcellContext.Result;

                    if (isApplicableForMerge)
                    {
                        CvWebHandlerCometMerge commMerge = CometInterceptMergeFactory.GetCommetMergeObject(requestId, Websession, apiInfo);

                        // Method should return one success default object at least with failed count as 0. This check is required since it is used to return the value to front end.
                        commMerge.PreMergeProcessing(webOpertionObject);
                        commMerge.MergeAndSort(webOpertionObject);
                        commMerge.PostMergeProcessing(webOpertionObject);

                        objectResult = commMerge.mergedResultSet;
                        objectResult.StatusCode = StatusCodes.Status200OK;
                        currentCommcellContext.Result = objectResult;
                    }
                    else if (isFanout)
                    {
                        if ((webOpertionObject.serviceCommcells[0].httpStatusCode == StatusCodes.Status200OK) && (webOpertionObject.serviceCommcells[0].response != null))
                        {
                            objectResult.Value = webOpertionObject.serviceCommcells[0].response;
                        }
                        objectResult.StatusCode = webOpertionObject.serviceCommcells[0].httpStatusCode;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Services.Severity.failure, $"Exception with  requestId [" + requestId + "] ,[" + ex.Message + "] at [" + ex.StackTrace + "] ");
            }
        }
    }
}
