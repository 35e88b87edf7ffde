/*
 * Holds the shared pieces that request handlers use. Two exception types carry an HTTP status and
 * the member and line that raised them. CVSecurity writes an entity id into the matching slot of a
 * set of security ids. CVWebHandlerBase keeps the server's IServiceProvider in a static property
 * that handlers such as the comet classes read after Initialize has set it. A ToXML extension
 * encodes a message as XML.
 */
using System;
using System.Runtime.CompilerServices;
using CvEntitiesMsg;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Ends a request with a status code, and with xmlMessage as the body when it is set.
    /// </summary>
    public class HandlerException : Exception
    {
        public int HttpStatusCode { get; }
        public CSMessageBase xmlMessage { get; }
        public string Site { get; }
        public int Line { get; }

        /// <summary>
        /// Unless passed explicitly, the caller info attributes fill site and line with the member
        /// and source line of the code that builds the exception. Without a message the text is
        /// built from the status, for example "request ended with status 404".
        /// </summary>
        public HandlerException(int httpStatusCode, CSMessageBase xmlMessage = null, string message = null,
            [CallerMemberName] string site = "", [CallerLineNumber] int line = 0) : base(message ?? $"request ended with status {httpStatusCode}")
        {
            HttpStatusCode = httpStatusCode;
            this.xmlMessage = xmlMessage;
            Site = site;
            Line = line;
        }
    }

    /// <summary>
    /// A request parameter is missing or wrong.
    /// </summary>
    public class ParameterException : Exception
    {
        public int HttpStatusCode { get; }
        public string Site { get; }
        public int Line { get; }

        /// <summary>
        /// Unlike HandlerException, this carries only a status and text, with no message body.
        /// </summary>
        public ParameterException(int httpStatusCode, string message, [CallerMemberName] string site = "", [CallerLineNumber] int line = 0) : base(message)
        {
            HttpStatusCode = httpStatusCode;
            Site = site;
            Line = line;
        }
    }

    public static class CVSecurity
    {
        /// <summary>
        /// Puts the id into the security id of its entity type; any other type is the plain entity id.
        /// </summary>
        public static void GetSecurityEntity(EntityType entityType, int id, ref int clientId, ref int applicationId, ref int backupsetId,
            ref int instanceId, ref int entityId, ref int extraEntityId1, ref int extraEntityId2, ref int extraEntityId3, ref int extraEntityId4,
            ref int extraEntityId5)
        {
            // Only the slot that matches the entity type is written; every other ref keeps the
            // caller's value, and the extraEntityId slots are never set here. For example,
            // SUBCLIENT_ENTITY with id 7 sets applicationId to 7, and USER_ENTITY with id 7 sets
            // entityId to 7.
            switch (entityType)
            {
                case EntityType.CLIENT_ENTITY:
                    clientId = id;
                    break;
                case EntityType.SUBCLIENT_ENTITY:
                    applicationId = id;
                    break;
                case EntityType.BACKUPSET_ENTITY:
                    backupsetId = id;
                    break;
                case EntityType.INSTANCE_ENTITY:
                    instanceId = id;
                    break;
                default:
                    entityId = id;
                    break;
            }
        }
    }

    /// <summary>
    /// Gives handlers the server's services.
    /// </summary>
    public class CVWebHandlerBase
    {
        /// <summary>
        /// Null until Initialize runs, and a later call replaces the provider for every handler,
        /// since the property is static.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; }

        public static void Initialize(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }
    }
}

namespace GALLANIX.WebServer.ExtensionMethods
{
    public static class MessageExtensions
    {
        public static string ToXML(this CSMessageBase message)
        {
            return XMLEncoder.encode(message);
        }
    }
}
