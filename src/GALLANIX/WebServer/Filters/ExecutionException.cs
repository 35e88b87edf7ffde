/*
 * Exception filter that turns exceptions from MVC actions into HTTP results and log entries, then
 * appends the response summary through CVRequestResponseLogFilter.LogResponse. HandlerException
 * and ParameterException carry their own status codes. Cancellation gives 499. Backend process
 * errors give 500 or 503 with a GenericResp body, and XML message errors and all other exceptions
 * give 500. Every case marks the exception as handled, so MVC does not pass it on.
 */
using System;
using System.Linq;
using System.Text;
using GALLANIX.WebServer.Controllers;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Filters
{
    /// <summary>
    /// The constructor needs a logger and a service provider, so the filter has to be created with
    /// those dependencies rather than applied as a bare attribute.
    /// </summary>
    public class ExecutionException : ExceptionFilterAttribute
    {
        private ICVManagedLoggerService Logger { get; }

        private IServiceProvider ServiceProvider { get; }

        public ExecutionException(ICVManagedLoggerService logger, IServiceProvider serviceProvider)
        {
            this.Logger = logger;
            this.ServiceProvider = serviceProvider;
        }

        public override void OnException(ExceptionContext context)
        {
            switch (context.Exception)
            {
                // Logs the exception and any inner exception at the site and line the exception
                // carries. When it carries an XML message, that message becomes the body of an
                // ObjectResult with the exception's status; otherwise the response has only the
                // status code.
                case HandlerException handlerException:
                    {
                        var msgString = new StringBuilder();
                        msgString.Append($"request handling interrupted : ['{(((Exception)handlerException).ToString().Trim())}'].");
                        if (((Exception)handlerException).InnerException != null)
                        {
                            msgString.Append($"\nInner Exception: ['{((Exception)handlerException).InnerException.ToString().Trim()}]'.");
                        }
                        msgString.Append($"Response status code set to [{handlerException.HttpStatusCode}]");
                        Logger.Write(Severity.Verbose1, msgString.ToString(), handlerException.Site, handlerException.Line);
                        context.ExceptionHandled = true;

                        if(handlerException.xmlMessage != null)
                        {
                            ObjectResult objectResult = new ObjectResult(handlerException.xmlMessage);
                            objectResult.StatusCode = (context.Exception as HandlerException).HttpStatusCode;
                            context.Result = objectResult;
                        }
                        else
                        {
                            context.Result = new StatusCodeResult((context.Exception as HandlerException).HttpStatusCode);
                        }
                        break;
                    }
                // TaskCanceledException derives from OperationCanceledException, so it also lands
                // here. The log source is the "action" route value when present, else the
                // descriptor's display name, and the result is the non-standard 499
                // client-closed-request status.
                case System.OperationCanceledException Ex:
                    {
                        var actionName = context.ActionDescriptor?.RouteValues.ContainsKey("action") == true ? context.ActionDescriptor?.RouteValues?["action"] : context.ActionDescriptor.DisplayName;
                        Logger.Write(Severity.Info, "request canceled. Processing interrupted...", actionName);
                        context.ExceptionHandled = true;
                        context.Result = new StatusCodeResult(StatusCodes.Status499ClientClosedRequest);
                        break;
                    }
                case ParameterException paramException:
                    {
                        Logger.Write(Severity.Verbose1, $"request handling interrupted : {paramException.Message}. Response status code set to {paramException.HttpStatusCode}", paramException.Site, paramException.Line);
                        context.ExceptionHandled = true;
                        context.Result = new StatusCodeResult((context.Exception as ParameterException).HttpStatusCode);
                        break;
                    }
                // The status becomes 503 when the message contains "Error connecting to svc" and
                // is 500 otherwise. The body is a GenericResp carrying the exception's message and
                // error code.
                case GALLANIX.WebServer.Services.BackendProcessException bpEx:
                    {
                        var msg = (bpEx.ErrType == BackendProcessException.ErrorType.CvMessageSerializeError ?
                            "unable to send request for processing" : "unexpected response");

                        Logger.Write(Severity.Verbose1, $"{msg} : {bpEx.Message}. Response status code set to {System.Net.HttpStatusCode.InternalServerError}"
                            , bpEx.Site, bpEx.Line);

                        var errorCode = bpEx.ErrorCode;
                        var httpStatusCode = StatusCodes.Status500InternalServerError;
                        if(bpEx.Message.Contains("Error connecting to svc"))
                        {
                            //  in case of svc connection timeout
                            httpStatusCode = StatusCodes.Status503ServiceUnavailable;
                        }

                        context.ExceptionHandled = true;
                        context.Result = new ObjectResult(new ApiMsg.GenericResp() { errorMessage = bpEx.Message, errorCode = errorCode })
                        {
                            StatusCode = httpStatusCode
                        };

                        break;
                    }
                case GALLANIX.WebServer.Services.XMLMessageException xmEx:
                    {
                        // Picks the log text by error type. Serialization and string
                        // deserialization errors name the argument, a type mismatch also names the
                        // requested type, and a missing file adds the inner exception's message.
                        // Any other type is logged as unknown error, and the response is a bare
                        // 500 with no body.
                        string messageString = ((xmEx.ErrType == XMLMessageException.ErrorType.SerializationError) ?
                            "unable to serialize object   '" + (xmEx.Argument.ToString()) : (xmEx.ErrType == XMLMessageException.ErrorType.DeserializationStringError) ?
                            ("unable to deserialize string '") + (xmEx.Argument).ToString() : (xmEx.ErrType == XMLMessageException.ErrorType.TyeMissmatchError) ?
                            ("deserialization type mismatch for " + (xmEx.Argument.ToString()) + " : requested type " + (xmEx.RequestedType.ToString())) :
                            (xmEx.ErrType == XMLMessageException.ErrorType.FileNotFoundError) ?
                            ("unable to read file " + (xmEx.Argument.ToString()) + " : error : " + (xmEx.InnerException.Message)) : "unknown error");
                        Logger.Write(Severity.Verbose1, $"{messageString}. Response status code set to {System.Net.HttpStatusCode.InternalServerError}", xmEx.Site, xmEx.Line);
                        context.ExceptionHandled = true;
                        context.Result = new StatusCodeResult((int)(System.Net.HttpStatusCode.InternalServerError));
                        break;
                    }
                // Logs the full exception and any inner exception, using the throwing method's
                // name as the site and -1 as the line, then returns a bare 500.
                default:
                    {                        
                        var msgString = new StringBuilder();
                        msgString.Append($"Exception : '{(context.Exception.ToString().Trim())}']");
                        if (context.Exception.InnerException != null)
                        {
                            msgString.Append($"\nInner Exception : ['{context.Exception.InnerException.ToString().Trim()}'.]");
                        }
                        Logger.Write(Severity.Verbose1, $"unexpected exception : {msgString.ToString()} Response status code set to HttpStatusCode.InternalServerError (500)",
                            context.Exception.TargetSite.Name, -1);
                        context.ExceptionHandled = true;
                        context.Result = new StatusCodeResult(500);
                        break;
                    }
            }

                // Runs after the switch, so LogResponse reads the ExceptionContext.Result that the
                // matching case has just set.
                CVRequestResponseLogFilter.LogResponse(context, ServiceProvider);
        }
    }
}
