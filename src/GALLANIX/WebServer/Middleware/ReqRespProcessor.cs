/*
 * Middleware that wraps each request to log its path, query, selected headers, body and response,
 * then writes a one-line summary with the status code. A configuration flag, read once, decides
 * whether bodies are captured. When it is on, the request body is copied into a seekable
 * MemoryStream and the response is redirected into another, so both can be read and rewound around
 * the pipeline. Async-local values for the user name, request id, context and response log text
 * are set per request, and some are reset at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using static GALLANIX.WebServer.Services.ConfigurationKey;

namespace GALLANIX.WebServer.Middleware
{
    /// <summary>
    /// Request and response logger middleware
    /// </summary>
    public class ReqRespProcessor
    {
        internal const string __LogEntryCaption__ = "<reqreslog>";
        const string _LogRequestBodyKey_ = "";
        RequestDelegate Next { get; }
        IConfiguration Configuration { get; }
        IActionDescriptorCollectionProvider Actions { get; }
        GALLANIX.WebServer.Services.ICVManagedLoggerService Logger { get; }
        GALLANIX.WebServer.Services.ICVRequestResponseLogger RequestResponseLogger { get; }
        IServiceProvider ServiceProvider { get; }
        bool _LogRawBody_;
        bool _LogReqRespSeparately_;

        /// <summary>
        /// Constructor
        /// </summary>
        public ReqRespProcessor(
            RequestDelegate next,
            IActionDescriptorCollectionProvider prov,
            IConfiguration config,
            GALLANIX.WebServer.Services.ICVManagedLoggerService logger,
            GALLANIX.WebServer.Services.ICVRequestResponseLogger requestResponseLogger,
            IServiceProvider serviceProvider) {
            this.Next = next;
            this.Actions = prov;
            this.Configuration = config;
            this.Logger = logger;
            this.RequestResponseLogger = requestResponseLogger;
            this.ServiceProvider = serviceProvider;
            // A missing or unparsable setting leaves body logging off, since TryParse outputs
            // false on failure.
            bool.TryParse(this.Configuration[Logging.LogRawRequestBody], out _LogRawBody_);

            int logReqRespSeparately;
            // Only the value 1 turns on the separate request/response log. Any other number, any
            // text, or no setting leaves it false.
            if (int.TryParse(this.Configuration[Logging.LogRequestResponseSeparately], out logReqRespSeparately)) {
                _LogReqRespSeparately_ = logReqRespSeparately == 1;
            }
        }

        public async Task Invoke(HttpContext context) {
            var service = this.ServiceProvider.GetService<GALLANIX.WebServer.Services.IWebSessionInfoService>();

            // Requests without a Content-Type are treated as XML, so MVC picks an XML input
            // formatter for them.
            if (string.IsNullOrEmpty(context.Request.ContentType)) {
                context.Request.ContentType = "application/xml";
            }

            Guid reqIdGuid;
            int userClientId;
            string userName;
            // The user name is kept in an async-local so that code running for this request can
            // read it. It is cleared to an empty string at the end of Invoke.
            service.GetLoggedInUserInfo(out reqIdGuid, out userClientId, out userName);
            CVWebLibStandard.ThreadSpecific.UserNameAsync.Value = userName;

            // A fresh StringBuilder per request collects response text, which the summary line
            // appends after the pipeline finishes.
            GALLANIX.WebServer.Services.CVAsyncConsts.ResponseBodyToLog.Value = new StringBuilder("");
            GALLANIX.WebServer.Services.CVAsyncConsts.LoggerRequestId.Value = (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId;
            GALLANIX.WebServer.Services.CVAsyncConsts.HttpContextAsyncLocal.Value = context;

            #region Request/Response Log
            if (this._LogRawBody_) {
                using (var requestBodyMemoryStream = new MemoryStream()) {
                    using (var responseBodyMemoryStream = new MemoryStream()) {
                        var requestBodyStream = context.Request.Body;
                        var responseBodyStream = context.Response.Body;
                        try {
                            // The original request stream is copied first and rewound to 0, so the
                            // memory copy can be read by LogRequest and then again by the input
                            // formatters.
                            await requestBodyStream.CopyToAsync(requestBodyMemoryStream);
                            requestBodyMemoryStream.Position = 0;

                            context.Request.Body = requestBodyMemoryStream;
                            context.Response.Body = responseBodyMemoryStream;

                            // The order matters. The request is logged before Next consumes the
                            // body. The response is logged after Next has written into the memory
                            // stream, but before that stream is copied out.
                            await LogRequest(context);
                            await Next(context);
                            await LogResponse(context);

                            // Copying back to the saved response stream is what actually sends the
                            // body to the client. The original streams are restored afterwards.
                            await responseBodyMemoryStream.CopyToAsync(responseBodyStream);
                            context.Request.Body = requestBodyStream;
                            context.Response.Body = responseBodyStream;
                        } catch (Exception ex) {
                            this.Logger.Write(Services.Severity.INFO, "unexpected error. request processing failed with error : " + ex.Message, __LogEntryCaption__);
                            context.Request.Body = requestBodyStream;
                            context.Response.Body = responseBodyStream;
                            // On any exception, the real streams are restored first. Then an XML
                            // GenericResp with errorCode -1 and the exception message is written
                            // straight to the client.
                            string errorXml = XmlManagedMsg.XMLEncoder.encode(new ApiMsg.GenericResp() { errorCode = -1, errorMessage = ex.Message });
                            await context.Response.WriteAsync(errorXml);
                        }
                    }
                }
            } else {
                await Next(context);
            }
            #endregion

            #region Request/Response Log
            // The summary runs in both branches after the pipeline, so the status code reflects
            // what the action set. For example, a 404 is logged as HTTP code 'NotFound'.
            int statusCodeInt = context.Response.StatusCode;
            System.Net.HttpStatusCode statusCode;
            try { statusCode = (System.Net.HttpStatusCode)statusCodeInt; } catch (Exception ex) {
                statusCode = System.Net.HttpStatusCode.OK;
                this.Logger.Write(Services.Severity.INFO, ex);
            }

            var log = new StringBuilder();
            log.Append($"{context.Request.Method} {context.Request.Path} : HTTP code '{statusCode}'");

            Services.CVAsyncConsts.ResponseBodyToLog.Value.Replace("{", "<open_paren>");
            Services.CVAsyncConsts.ResponseBodyToLog.Value.Replace("}", "<close_paren>");

            log.Append(Services.CVAsyncConsts.ResponseBodyToLog.Value);

            string logStr = log.ToString();
            this.Logger.Write(Services.Severity.INFO, logStr);

            if (this._LogReqRespSeparately_)
            {
                this.RequestResponseLogger.Write(Services.Severity.INFO, logStr);
            }

            Services.CVAsyncConsts.LoggerRequestId.Value = 0;
            CVWebLibStandard.ThreadSpecific.UserNameAsync.Value = "";
            #endregion
        }

        async Task LogRequest(HttpContext context) {
            PathString path = context.Request.Path;

            // The query string becomes bracketed pairs. For example, ?a=1&b=2 turns into [a=1][b=2
            // after the two replacements, and the check below adds the closing bracket. An absent
            // query is logged as (empty).
            string kv = context.Request.QueryString.HasValue ? context.Request.QueryString.ToString().Replace("&", "][").Replace('?', '[') : string.Empty;
            if (kv.Length > 0 && !kv.EndsWith(']')) kv += "]";
            if (string.IsNullOrWhiteSpace(kv)) kv = "(empty)";

            this.Logger.Write(Services.Severity.DEBUG, string.Format("path     : {0}", path), __LogEntryCaption__);
            this.Logger.Write(Services.Severity.DEBUG, "params   : " + kv, __LogEntryCaption__);

            var sb = new System.Text.StringBuilder("headers  : ", 1024);
            foreach (var key in context.Request.Headers.Keys) {
                // Connection, User-Agent, authentication and cookie headers are skipped entirely.
                // A header named password is logged with its value masked. Only the first value of
                // each header is shown.
                if (
                string.Compare(key, "Connection", true) != 0 &&
                string.Compare(key, "User-Agent", true) != 0 &&
                string.Compare(key, "AuthToken", true) != 0 &&
                string.Compare(key, "Authorization", true) != 0 &&
                string.Compare(key, "Cookie", true) != 0 &&
                string.Compare(key, "Cookie1", true) != 0 &&
                string.Compare(key, "Cookie2", true) != 0) {
                    var value = context.Request.Headers[key].FirstOrDefault();
                    sb.AppendFormat("[{0}={1}]", key, string.Compare("password", key, true) == 0 ? "********" : value);
                }
            }

            this.Logger.Write(Services.Severity.DEBUG, sb.ToString(), __LogEntryCaption__);
            sb.Clear();


            if (context.Request.ContentLength > 0) {
                // Seeking relies on the MemoryStream that Invoke swapped in. The body is read into
                // a buffer of ContentLength bytes and decoded as UTF-8 with line breaks removed.
                // The stream is then rewound to 0 so model binding reads it from the start.
                context.Request.Body.Seek(0, SeekOrigin.Begin);
                var bytes = new byte[(int)context.Request.ContentLength.Value];
                await context.Request.Body.ReadAsync(bytes, 0, bytes.Length);
                context.Request.Body.Seek(0, SeekOrigin.Begin);
                string body = Encoding.UTF8.GetString(bytes).Replace("\r", "").Replace("\n", "");
                this.Logger.Write(Services.Severity.DEBUG, "request  : " + body, __LogEntryCaption__);
            }
        }

        async Task LogResponse(HttpContext context) {
            // Rewinding before reading lets the log see the full response. Rewinding again
            // afterwards leaves the stream at 0 for the copy in Invoke. An empty or whitespace
            // body is logged as (empty).
            context.Response.Body.Seek(0, SeekOrigin.Begin);
            if (this._LogRawBody_) {
                var bodyStream = new StreamReader(context.Response.Body);
                string textRead = await bodyStream.ReadToEndAsync();

                string body = textRead.Replace("\r", "").Replace("\n", "");
                context.Response.Body.Seek(0, SeekOrigin.Begin);
                if (string.IsNullOrWhiteSpace(body)) body = "(empty)";
                this.Logger.Write(Services.Severity.DEBUG, "response : " + body, __LogEntryCaption__);
            }
        }
    }
}
