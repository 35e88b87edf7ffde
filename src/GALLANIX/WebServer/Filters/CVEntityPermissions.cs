/*
 * Adds a permission summary to GET responses when the caller asks for it by setting the
 * EntitySecurityData request header to true. Before the controller action runs, the filter
 * collects each action argument whose parameter carries CVEntityAttribute. It pairs the argument's
 * integer value with the entity type given to that attribute. GetPermissionsOnEntity then folds
 * these pairs and the session's user id into one query on the auth database context. The result is
 * written as JSON into a response header of the same name, and any failure in that lookup ends the
 * request with status 500 before the action runs.
 */
using System;
using System.Security.Cryptography;
using GALLANIX.WebServer.Controllers;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using Microsoft.Extensions.Primitives;
using XmlManagedMsg;
using CvEntitiesMsg;

namespace GALLANIX.WebServer.Filters
{
    public class CVEntityPermissions : ActionFilterAttribute
    {
        private ICVManagedLoggerService Logger { get; }
        private IServiceProvider ServiceProvider { get; }

        public CVEntityPermissions(ICVManagedLoggerService logger, IServiceProvider serviceProvider)
        {
            Logger = logger;
            ServiceProvider = serviceProvider;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var sessionInfo = ServiceProvider.GetService<IWebSessionInfoService>() as IWebSessionInfoService;

            bool returnEntitySecurityData = false;
            string requestMethod = sessionInfo.HttpMethod;

            // Get header value
            var headerValue = sessionInfo.GetWebRequestHeaderValue("EntitySecurityData");
            if (!string.IsNullOrEmpty(headerValue))
            {
                // TryParse leaves the flag false for anything other than a case-insensitive true
                // or false, so a malformed header simply turns the lookup off.
                bool.TryParse(headerValue, out returnEntitySecurityData);
            }

            // Only GET requests gather permissions; other methods and requests without the header
            // fall straight through to the base filter.
            if (requestMethod.Equals("GET", StringComparison.OrdinalIgnoreCase) && returnEntitySecurityData)
            {
                if (context.ActionDescriptor is ControllerActionDescriptor action)
                {
                    var securityEntityPair = new List<SecurityEntityPair>();
                    // find the Parameters marked with CVEntityAttribute
                    foreach (ParameterDescriptor param in context.ActionDescriptor.Parameters)
                    {
                        if (param is ControllerParameterDescriptor)
                        {
                            ControllerParameterDescriptor ctrlParam = param as ControllerParameterDescriptor;
                            bool isCVEntityAttribute = false;
                            foreach (System.Reflection.CustomAttributeData attr in ctrlParam.ParameterInfo.CustomAttributes)
                            {
                                // Each attribute overwrites the flag, and the loop stops at the
                                // first CVEntityAttribute, so a single parameter yields at most
                                // one entity pair.
                                isCVEntityAttribute = attr.AttributeType == typeof(CVEntityAttribute);
                                if (isCVEntityAttribute && context.ActionArguments.TryGetValue(ctrlParam.Name, out object value) && value != null)
                                {
                                    // The argument is read through its string form, so an int 42
                                    // or a string "42" both give entity 42, while "abc" or a null
                                    // argument adds no pair.
                                    if (int.TryParse(value.ToString(), out int entityId))
                                    {
                                        // The attribute's first constructor argument is taken as
                                        // the entity type, so CVEntityAttribute must be
                                        // constructed with the EntityType first.
                                        securityEntityPair.Add(new SecurityEntityPair(entityId, (EntityType)attr.ConstructorArguments[0].Value));
                                    }
                                }

                                if (isCVEntityAttribute)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // With no tagged argument holding a usable value, no header is added and the
                    // action runs normally.
                    if (securityEntityPair.Count > 0)
                    {
                        // Get userid from session
                        Guid loggedInUserGuid = default;
                        int userId = 0;
                        string userName = null;
                        sessionInfo.GetLoggedInUserInfo(out loggedInUserGuid, out userId, out userName);

                        try
                        {
                            // Get list of permissions
                            var permissions = GetPermissionsOnEntity(securityEntityPair, userId);

                            var data = JsonEncoder.encode(permissions, false, true).Replace("\r", "");
                            // The header is set before the action executes, so it is present on
                            // the response whatever the action later returns.
                            context.HttpContext.Response.Headers.Add("EntitySecurityData", data);
                        }
                        catch (Exception e)
                        {
                            Logger.Write(Severity.DebugError, e, "OnActionExecuting");
                            context.HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                            // Setting Result short-circuits the action and the exception message
                            // becomes the response body; returning here also skips the base call.
                            context.Result = new ContentResult { StatusCode = StatusCodes.Status500InternalServerError, Content = e.Message };
                            return;
                        }
                    }
                }
            }

            base.OnActionExecuting(context);
        }

        /// <summary>
        /// Returns null without querying when there are no pairs or the user id is not positive.
        /// Throws when the database reports an error code above zero, which OnActionExecuting turns
        /// into a 500 response.
        /// </summary>
        private ApiMsg.Permissions GetPermissionsOnEntity(List<SecurityEntityPair> securityEntityPair, int userId)
        {
            ApiMsg.Permissions permissions = null;
            if (securityEntityPair == null || securityEntityPair.Count == 0 || userId <= 0)
            {
                Logger.Write(Severity.DebugWarning, "Security attribute not specifed for this API. So not looking for security.", "GetPermissionsOnEntity");
                return null;
            }

            int clientId = 0, applicationId = 0, backupsetId = 0, instanceId = 0, entityId = 0;
            int extraEntityId1 = 0, extraEntityId2 = 0, extraEntityId3 = 0, extraEntityId4 = 0, extraEntityId5 = 0;

            // All pairs write into the same ref variables, so the query receives whatever
            // GetSecurityEntity leaves in them after the last pair; null entries are skipped.
            for (int i = 0; i < securityEntityPair.Count; i++)
            {
                if (securityEntityPair[i] != null)
                {
                    CVSecurity.GetSecurityEntity(securityEntityPair[i].EntityType, securityEntityPair[i].EntityId, ref clientId, ref applicationId, ref backupsetId, ref instanceId, ref entityId,
                                                 ref extraEntityId1, ref extraEntityId2, ref extraEntityId3, ref extraEntityId4, ref extraEntityId5);
                }
            }

            var cvAuthDBCtx = ServiceProvider.GetService<ICVAuthDbContext>();
            var (errorCode, errorMessage, permissionsInfo) = cvAuthDBCtx.GetPermissionsOnEntity(userId,
                                                                                                clientId,
                                                                                                applicationId,
                                                                                                backupsetId,
                                                                                                instanceId,
                                                                                                entityId,
                                                                                                extraEntityId1,
                                                                                                extraEntityId2,
                                                                                                extraEntityId3,
                                                                                                extraEntityId4,
                                                                                                extraEntityId5,
                                                                                                0,
                                                                                                0,
                                                                                                0);

            if (errorCode > 0)
            {
                Logger.Write(Severity.DebugError, $"Error getting security data. ErrorCode: [{errorCode}]. ErrorMessage: [{errorMessage}]");
                throw new System.Exception(errorMessage);
            }

            // If the returned object is not an ApiMsg.Permissions, the cast yields null instead of
            // throwing.
            permissions = permissionsInfo as ApiMsg.Permissions;
            return permissions;
        }
            

        /// <summary>
        /// Immutable holder for one entity id and its type, built from a tagged action argument.
        /// </summary>
        internal class SecurityEntityPair
        {
            internal int EntityId { get; }
            internal EntityType EntityType { get; }

            internal SecurityEntityPair(int entityId, EntityType entityType)
            {
                EntityId = entityId;
                EntityType = entityType;
            }
        }

    }
}
