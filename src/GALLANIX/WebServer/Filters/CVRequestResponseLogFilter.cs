/*
 * Action filter that writes one log line for each request before the action runs and appends a
 * response summary to the CVAsyncConsts.ResponseBodyToLog buffer after it runs. On entry it builds
 * a request line from the HTTP method, URI, most headers, the query string and caller details. At
 * Verbose1 or above it also adds the action arguments. It writes the line to the main logger,
 * optionally to a second request/response logger, and records an entry in the API log cache. It
 * then passes the context to the comet intercept and calls the base behaviour only when that
 * intercept does not serve the action. LogResponse is shared with ExecutionException, so results
 * set for handled errors are recorded the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GALLANIX.WebServer.Controllers;
using GALLANIX.WebServer.Services;
using GALLANIX.WebServer.Services.ApiLogCache;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Filters
{
    /// <summary>
    /// The constructor takes injected services and configuration, so this attribute cannot be
    /// applied bare; it has to be created with its dependencies supplied.
    /// </summary>
    public class CVRequestResponseLogFilter : ActionFilterAttribute
    {
        private ICVManagedLoggerService Logger { get; }

        private ICVRequestResponseLogger RequestResponseLogger { get; }

        private IWebSessionInfoService WebSessionInfo { get; }

        private IServiceProvider ServiceProvider { get; }

        /// <summary>
        /// Built once per filter instance from the same session, logger and provider that the
        /// filter holds; OnActionExecuting asks it whether it serves the request itself.
        /// </summary>
        private MiddlewareCometIntercept cometIntercept;
        /// <summary>
        /// True only when the LogRequestResponseSeparately setting parses to exactly 1; a missing,
        /// non-numeric or other numeric value leaves it false.
        /// </summary>
        private bool _LogReqRespSeparately_;

        public CVRequestResponseLogFilter(ICVManagedLoggerService logger, ICVRequestResponseLogger requestResponseLogger, IWebSessionInfoService webSession, IServiceProvider serviceProvider, IConfiguration config)
        {
            this.Logger = logger;
            this.RequestResponseLogger = requestResponseLogger;
            this.WebSessionInfo = webSession;
            this.ServiceProvider = serviceProvider;
            this.cometIntercept = new MiddlewareCometIntercept(webSession, logger, serviceProvider);
            if (Int32.TryParse(config[ConfigurationKey.Logging.LogRequestResponseSeparately], out int logReqRespSprtly))
            {
                _LogReqRespSeparately_ = logReqRespSprtly == 1;
            }
        }

        /// <summary>
        /// Request logging runs first, so the entry is written even when the intercept takes the
        /// request over. The context is passed by reference, so ProcessRequest can assign a
        /// different one, and base.OnActionExecuting sees whatever it leaves there.
        /// </summary>
        public override async void OnActionExecuting(ActionExecutingContext context)
        {
            this.LogRequest(context);
            var serveAction = this.cometIntercept.ProcessRequest(ref context);

            if (!serveAction)
                base.OnActionExecuting(context);
        }

        /// <summary>
        /// Builds a line shaped like "Processing [GET] request : uri : Headers :[name=value]... :
        /// Parameters : [a=1][b=2] : AdditionalInfo[...]", and at Verbose1 or above adds " :
        /// Request : " and the body text. Any exception while building or writing it is caught and
        /// logged under LogRequest, so it does not reach the action.
        /// </summary>
        private void LogRequest(ActionExecutingContext context)
        {
            try
            {
                // Reads the action's CVRequestResponseLogAttribute; request body logging stays on
                // when the action has no such attribute.
                var logRequestBody = GetLoggingPreferencesOfAction(context, context.HttpContext.RequestServices).LogReqBody;
                var request = context.HttpContext;
                StringBuilder reqMessage = new StringBuilder("");
                reqMessage.Append($"Processing [{this.WebSessionInfo.HttpMethod.ToUpper()}] request");
                reqMessage.Append(" : ");
                reqMessage.Append(WebSessionInfo.RequestUri);
                reqMessage.Append(" : ");
                reqMessage.Append("Headers :");
                // Connection, User-Agent, AuthToken, Cookie, Cookie1 and Cookie2 are left out,
                // matched without regard to case. A header named password is written masked, and
                // only the first value of a header with several values is written.
                foreach (var header in request.Request.Headers.Keys)
                {
                    if (string.Compare(header, "Connection", true) != 0 &&
                        string.Compare(header, "User-Agent", true) != 0 &&
                        string.Compare(header, "AuthToken", true) != 0 &&
                        string.Compare(header, "Cookie", true) != 0 &&
                        string.Compare(header, "Cookie1", true) != 0 &&
                        string.Compare(header, "Cookie2", true) != 0)
                    {
                        var headerValue = request.Request.Headers[header].FirstOrDefault();
                        reqMessage.AppendFormat("[{0}={1}]", header, (string.Compare("password", header, true) == 0) ? "********" : headerValue);
                    }
                }
                reqMessage.Append(" : ");

                reqMessage.Append("Parameters : ");
                // Turns the raw query into bracketed pairs: "?a=1&b=2" becomes "[a=1][b=2", and
                // the check below adds the closing bracket to give "[a=1][b=2]".
                var paramString = request.Request.QueryString.HasValue ?
                    request.Request.QueryString.ToString().Replace("&", "][").Replace('?', '[') :
                    string.Empty;
                if (paramString.Length > 0 && !paramString.EndsWith(']'))
                {
                    paramString = paramString + "]";
                }
                // An absent query string is logged as (empty) instead of leaving the Parameters
                // section blank.
                if (string.IsNullOrWhiteSpace(paramString))
                    paramString = "(empty)";
                reqMessage.Append(paramString);

                reqMessage.Append(" : ");

                string requestName = context.ActionDescriptor.DisplayName;
                int? userId; string userName;
                System.Net.IPAddress userIp;
                // userId can come back null for a request without a logged-in user; it is turned
                // into 0 when the API log entry is made.
                this.WebSessionInfo.GetLoggedInUserInfo(out userIp, out userId, out userName);

                //  log login request type. only in case of login
                DM2ContentIndexingMsg.CheckCredentialReq loginReqObj = null;

                // this will be DM2ClientType.ClientTypeInvalid in case request is sent without credentials e.g Web Login
                ApiMsg.DM2ClientType consoleType = this.WebSessionInfo.ClientType;
                var clientConsoleType = consoleType.ToString();
                // Only whether a token was sent is logged, never the token itself.
                var tokenProvided = !string.IsNullOrWhiteSpace(this.WebSessionInfo.Token);

                reqMessage.Append(
                    string.Format("AdditionalInfo[ClientIP[{0}] ConsoleType[{1}] Operation[{2}] isTokenSupplied?[{3}] Username[{4}]]",
                        this.WebSessionInfo.ClientIP, clientConsoleType, requestName, tokenProvided, userName)
                    );

                // Body details are added only at Verbose1 or a more verbose level; below that the
                // line ends after AdditionalInfo.
                if (this.Logger.CurrentLogLevel >= (int)Severity.Verbose1)
                {
                    reqMessage.Append(" : ");
                    reqMessage.Append("Request : ");
                    this.Logger.Write(Severity.Verbose1, $"Request Body logging is {logRequestBody}", context.ActionDescriptor.DisplayName);
                    if (logRequestBody)
                    {
                        var controllerActionDescriptor = context.ActionDescriptor as ControllerActionDescriptor;
                        string reqObj = "";
                        if (controllerActionDescriptor != null)
                        {
                            // Walks the action parameters in order. The first
                            // CSMessageBase-derived argument that is present is converted by the
                            // XML helper, replaces anything gathered so far and ends the loop.
                            // Other non-null arguments are appended through ToString, each
                            // followed by a space.
                            foreach (var param in controllerActionDescriptor.Parameters)
                            {
                                var controllerParamDescriptor = param as ControllerParameterDescriptor;
                                if (controllerParamDescriptor != null)
                                {                                    
                                    //  content group login request is CSMessageBase derived
                                    //  dont allow cred to get logged in general. only log cred in case of login and GetGenericInfoLoginCache
                                    if (controllerParamDescriptor.ParameterType.IsSubclassOf(typeof(CSMessageBase)))
                                    {
                                        var reqBody =
                                            context.ActionArguments.ContainsKey(controllerParamDescriptor.Name) ?
                                                context.ActionArguments[controllerParamDescriptor.Name] as CSMessageBase : null;

                                        // On the two login paths, the message argument is cast to
                                        // CheckCredentialReq and later passed to the API log
                                        // entry. A null argument still yields a null credential
                                        // request.
                                        if (request.Request.Path.Equals("/Login") || request.Request.Path.Value.Contains("SearchSvc/CVWebService.svc/Login"))
                                        {
                                            loginReqObj = (DM2ContentIndexingMsg.CheckCredentialReq)reqBody;
                                        }                                        

                                        // A missing message argument is skipped without falling
                                        // through to the plain-argument handling below.
                                        if(reqBody == null)
                                        {
                                            continue;
                                        }
                                        var xmlMessageHelperService = this.ServiceProvider.GetService<IXMLMessageHelperService>();

                                        reqObj = xmlMessageHelperService.ConvertToLoggableString(reqBody);
                                        break;
                                    }

                                    var nonMessageParam = context.ActionArguments.ContainsKey(controllerParamDescriptor.Name) ? context.ActionArguments[controllerParamDescriptor.Name] : null;
                                    if(nonMessageParam!=null)
                                    { 
                                    reqObj += $"{nonMessageParam.ToString()} "; 
                                    }
                                }
                            }
                        }
                        // Nothing collected, or an action with no parameters, is shown as (empty).
                        if (string.IsNullOrEmpty(reqObj))
                            reqObj = "(empty)";
                        reqMessage.Append(reqObj);
                    }
                    else
                    {
                        reqMessage.Append("<REQUEST_BODY_WONT_BE_LOGGED>");
                    }
                }
                // These replacements run after everything has been appended, so header values,
                // query text and body text all lose their newlines and have curly braces swapped
                // for the marker words.
                reqMessage.Replace("\n", "");
                reqMessage.Replace("{", "<open_paren>");
                reqMessage.Replace("}", "<close_paren>");
                var reqMsg = reqMessage.ToString();
                Logger.Write(Severity.Verbose1, reqMsg, "");
                if (_LogReqRespSeparately_)
                {
                    RequestResponseLogger.Write(Severity.Verbose1, reqMsg, "");
                }
                // A request without a logged-in user, such as the login request, is recorded as
                // user 0.
                LogApiInMongo(request, userName, userId ?? 0, loginReqObj, consoleType);
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Verbose1, $"Error logging request data: {ex.Message} : {ex.StackTrace}", nameof(LogRequest));
            }
        }

        /// <summary>
        /// Builds an ApiLogModel and hands it to IApiLogCache only when API logging is enabled. The
        /// model holds the request path, method, remote IP, the User-Agent and Cookie2 headers, the
        /// caller's id and name, any login credential request and the console type. A failure is
        /// logged under LogApiInMongo and swallowed.
        /// </summary>
        private void LogApiInMongo(HttpContext httpContext, string userName, int userId, DM2ContentIndexingMsg.CheckCredentialReq loginReqObj, ApiMsg.DM2ClientType consoleType)
        {
            try
            {
                var apiLogCache = this.ServiceProvider.GetService<IApiLogCache>();
                if (apiLogCache.IsApiLogEnabled())
                {
                    // A missing header becomes an empty string rather than null.
                    string userAgent = string.IsNullOrEmpty(httpContext.Request.Headers["User-Agent"]) ? string.Empty : httpContext.Request.Headers["User-Agent"].ToString();
                    string cookie2 = string.IsNullOrEmpty(httpContext.Request.Headers["Cookie2"]) ? string.Empty : httpContext.Request.Headers["Cookie2"].ToString();
                    CvEntitiesMsg.UserEntity userEntity = new CvEntitiesMsg.UserEntity();
                    userEntity.userId = userId;
                    userEntity.userName = userName;
                    // The timestamp is local server time from DateTime.Now.
                    ApiLogModel apiLog = new ApiLogModel(DateTime.Now,
                        httpContext.Request.Path,
                        string.Empty,
                        httpContext.Request.Method,
                        httpContext.Connection.RemoteIpAddress.ToString(),
                        userAgent,
                        string.Empty,
                        cookie2,
                        false,
                        0,
                        userEntity,
                        loginReqObj,
                        consoleType);
                    apiLogCache.LogRestAPI(apiLog);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Verbose1, "Exception occured while logging in api request to api log table", nameof(LogApiInMongo));
                Logger.Write(Severity.Verbose1, ex, nameof(LogApiInMongo));
            }
        }

        /// <summary>
        /// Response logging runs before the base implementation and only appends to
        /// CVAsyncConsts.ResponseBodyToLog; it does not write a log entry itself.
        /// </summary>
        public override async void OnActionExecuted(ActionExecutedContext context)
        {
            LogResponse(context, ServiceProvider);
            base.OnActionExecuted(context);
        }

        /// <summary>
        /// Static and internal so that ExecutionException can call it with an ExceptionContext.
        /// Below Verbose1 it appends nothing. Otherwise it appends " Out : ", then stops for
        /// context types other than exception or action-executed. It then adds either
        /// &lt;RESPONSE_BODY_WONT_BE_LOGGED&gt;, the XML helper's text for a ProcessingInfoBase
        /// value, ToString of any other ObjectResult value, or (empty) when there is no
        /// ObjectResult value.
        /// </summary>
        internal static void LogResponse(FilterContext context, IServiceProvider serviceProvider)
        {
            var Logger = serviceProvider.GetService<ICVManagedLoggerService>();
            try
            {
                if (Logger.CurrentLogLevel >= (int)Severity.Verbose1)
                {
                    CVAsyncConsts.ResponseBodyToLog.Value.Append(" Out : ");
                    IActionResult responseObject = null;
                    if (context is Microsoft.AspNetCore.Mvc.Filters.ExceptionContext)
                    {
                        responseObject = (context as Microsoft.AspNetCore.Mvc.Filters.ExceptionContext).Result;
                    }
                    else if (context is Microsoft.AspNetCore.Mvc.Filters.ActionExecutedContext)
                    {
                        responseObject = (context as Microsoft.AspNetCore.Mvc.Filters.ActionExecutedContext).Result;
                    }
                    else
                    {
                        return; //  no response to log
                    }

                    var logRespBody = GetLoggingPreferencesOfAction(context, serviceProvider).LogRespBody;
                    if (!logRespBody)
                    {
                        CVAsyncConsts.ResponseBodyToLog.Value.Append("<RESPONSE_BODY_WONT_BE_LOGGED>");
                        return;
                    }
                    object objectToLog = null;

                    var objectResult = responseObject as ObjectResult;
                    if (objectResult != null)
                    {
                        if (objectResult.Value != null)
                        {
                            objectToLog = objectResult.Value;
                        }
                    }

                    if (objectToLog != null)
                    {
                        var processingInfo = objectToLog as ProcessingInfoBase;
                        if (processingInfo != null)
                        {
                            var xmlMessageHelperService = serviceProvider.GetService<IXMLMessageHelperService>();
                            CVAsyncConsts.ResponseBodyToLog.Value.Append(xmlMessageHelperService.ConvertToLoggableString((CSMessageBase)processingInfo));
                        }
                        else
                        {
                            CVAsyncConsts.ResponseBodyToLog.Value.Append(objectToLog.ToString());
                            // Replace runs over the whole buffer, so newlines appended to it
                            // earlier are removed as well.
                            CVAsyncConsts.ResponseBodyToLog.Value.Replace("\n", "");
                        }
                    }
                    else
                    {
                        CVAsyncConsts.ResponseBodyToLog.Value.Append("(empty)");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Verbose1, $"Error logging response object: {ex} {ex.StackTrace}", nameof(LogResponse));
            }
        }

        /// <summary>
        /// Looks on the action method, including inherited attributes, for an attribute whose type
        /// is exactly CVRequestResponseLogAttribute; derived attribute types do not match. Both
        /// flags stay true when the action is not a controller action, has no such attribute, or
        /// the lookup throws.
        /// </summary>
        static (bool LogReqBody, bool LogRespBody) GetLoggingPreferencesOfAction(FilterContext context, IServiceProvider serviceProvider)
        {
            var Logger = serviceProvider.GetService<ICVManagedLoggerService>();
            bool logReqBody = true, logRespBody = true;

            try
            {
                ControllerActionDescriptor controllerActionDescriptor = context.ActionDescriptor as ControllerActionDescriptor;
                if (controllerActionDescriptor != null)
                {
                    var attribute = controllerActionDescriptor.MethodInfo.GetCustomAttributes(true).Where(a => a.GetType() == typeof(CVRequestResponseLogAttribute)).
                        FirstOrDefault() as CVRequestResponseLogAttribute;
                    if (attribute != null)
                    {
                        logReqBody = attribute.LogRequestBody;
                        logRespBody = attribute.LogResponseBody;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Verbose1, $"Error getting logging preferences of Action method {context.ActionDescriptor.DisplayName}. Ex: ${ex} : ${ex.Message}", nameof(GetLoggingPreferencesOfAction));
            }

            return (logReqBody, logRespBody);
        }


    }
}
