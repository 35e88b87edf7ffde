using System;
using CvEntitiesMsg;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// A query or header parameter that an action reads without binding it; documented by Swagger.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ParameterAttribute : Attribute
    {
        public string Name { get; set; }
        public bool isHeader { get; set; }
        public string Description { get; set; }
        public Type type { get; set; } = typeof(string);
        public string Example { get; set; }
    }

    /// <summary>
    /// The parameter holds the id of an entity of this type, for the permission lookup.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class CVEntityAttribute : Attribute
    {
        public CVEntityAttribute(EntityType entityType)
        {
            EntityType = entityType;
        }

        public EntityType EntityType { get; }
    }

    /// <summary>
    /// The message parameter may be left without a value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class AllowNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Whether the request and response bodies of the action are logged.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CVRequestResponseLogAttribute : Attribute
    {
        public bool LogRequestBody { get; set; } = true;
        public bool LogResponseBody { get; set; } = true;
    }
}
