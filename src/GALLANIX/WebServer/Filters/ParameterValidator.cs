/*
 * Before a controller action runs, checks each parameter whose type derives from
 * ProcessingInfoBase. If the bound argument is null and the parameter lacks AllowNullAttribute,
 * the request is answered with 400 and a fixed message instead of running the action. Other
 * parameters, and actions not described by ControllerActionDescriptor, pass straight through.
 */
using System.Net;
using System.Reflection;
using GALLANIX.WebServer.Controllers;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace GALLANIX.WebServer.Filters
{
    public class ParameterValidator : ActionFilterAttribute
    {
        /// <summary>
        /// This caption is passed as the last argument of every log write here, so validator
        /// entries can be told apart.
        /// </summary>
        private const string __LogEntryCaption__ = "<validator>";

        private ICVManagedLoggerService Logger { get; }

        public ParameterValidator(ICVManagedLoggerService logger)
        {
            Logger = logger;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // Only a ControllerActionDescriptor exposes ControllerName and ActionName, which are
            // used to label the log messages.
            var isControllerActionDescriptor = context.ActionDescriptor is ControllerActionDescriptor;
            if (isControllerActionDescriptor)
            {
                var controllerActionDescriptor = context.ActionDescriptor as ControllerActionDescriptor;
                var requestInfoText = $"{controllerActionDescriptor.ControllerName}.{controllerActionDescriptor.ActionName}";
                Logger.Write(Services.Severity.debug, $"Verifying {requestInfoText} arguments.", __LogEntryCaption__);

                foreach (var param in context.ActionDescriptor.Parameters)
                {
                    var isControllerParamDescriptor = param is ControllerParameterDescriptor;
                    if (isControllerParamDescriptor)
                    {
                        var controllerParam = param as ControllerParameterDescriptor;
                        // IsSubclassOf is false for ProcessingInfoBase itself, so a parameter
                        // declared as exactly that type is not checked.
                        if (controllerParam.ParameterType.IsSubclassOf(typeof(ProcessingInfoBase)))
                        {
                            // A missing argument key and an argument that is not a
                            // ProcessingInfoBase both end up as null here.
                            var arg = context.ActionArguments.ContainsKey(controllerParam.Name) ? context.ActionArguments[controllerParam.Name] as ProcessingInfoBase : null;
                            if (arg == null)
                            {
                                // Check if the param has specified allownull attribute, do not return error
                                bool allowNull = false;
                                foreach(CustomAttributeData data in controllerParam.ParameterInfo.CustomAttributes)
                                {
                                    // allowNull takes the result of each comparison, and the loop
                                    // stops on the first match. It therefore ends true only when
                                    // the attribute is present, and false when the parameter has
                                    // no attributes at all.
                                    if (allowNull = data.AttributeType == typeof(AllowNullAttribute))
                                    {
                                        break;
                                    }
                                }

                                if (!allowNull)
                                {
                                    // Setting context.Result in OnActionExecuting stops the action
                                    // from running and sends this content instead.
                                    context.HttpContext.Response.StatusCode = 400;
                                    context.Result = new ContentResult
                                    {
                                        StatusCode = 400,
                                        Content = "Request body is empty or format is invalid."
                                    };
                                    Logger.Write(Services.Severity.failure, $"{requestInfoText} expects parameter '{controllerParam.ParameterType.Name} {controllerParam.Name}' value not to be null. Response status code set to {HttpStatusCode.BadRequest}({(int)HttpStatusCode.BadRequest})", __LogEntryCaption__);
                                    // Returning here skips the remaining parameters and the base
                                    // call.
                                    return ;
                                }
                                
                                // With AllowNull present the null is accepted, and the action runs
                                // with that parameter set to null.
                                Logger.Write(Severity.debug, $"{requestInfoText} parameter '{controllerParam.ParameterType.Name} {controllerParam.Name}' has AllowNull attribute set to it. Method will be called with null value for the parameter.", __LogEntryCaption__);
                            }
                            else
                            {
                                Logger.Write(Services.Severity.debug, $"{requestInfoText} parameter '{controllerParam.ParameterType.Name} {controllerParam.Name}' is set and valid", __LogEntryCaption__);
                            }
                        }
                    }
                }
                Logger.Write(Services.Severity.debug, $"All arguments are OK. Continue {requestInfoText} execution.", __LogEntryCaption__);
            }

            // The base call is reached when all checked parameters are valid, and also for
            // non-controller actions.
            base.OnActionExecuting(context);
        }
    }
}
