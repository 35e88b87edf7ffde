/*
 * Trims and extends each generated OpenAPI operation. Request and response content types other
 * than application/json are dropped. The summary comes from a TextAttribute on the action method,
 * and extra query or header parameters are added from ParameterAttribute entries not already
 * present. A 404 response is added when the action declares none.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CVWebServer.Documentation
{
    public class CVOperationFilters : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {

            // remove all required content schema, allow only json request body
            var reqContentSchemaToremove = operation.RequestBody?.Content?.Keys.Where(x => !x.Equals("application/json"));
            if (reqContentSchemaToremove != null)
            {
                // Keys are copied to a list first, because removing from the content map while
                // enumerating its live key view would throw. The match is exact and
                // case-sensitive, so application/xml and text/json are both removed.
                foreach (var key in reqContentSchemaToremove.ToList())
                {
                    operation.RequestBody.Content.Remove(key);
                }
            }

            // remove all response content , allow only json response schema

            var resContentSchemaToremove = operation.Responses?.Keys;
            if (resContentSchemaToremove != null)
            {
                // Each response code keeps its entry and only its non-JSON media types go, so a
                // 200 offering text/plain and application/json keeps just the JSON one.
                foreach (var key in resContentSchemaToremove.ToList())
                {
                    var resContentSchemaToremove2 = operation.Responses[key].Content?.Keys.Where(x => !x.Equals("application/json"));
                    if (resContentSchemaToremove2 != null)
                    {
                        foreach (var key2 in resContentSchemaToremove2.ToList())
                        {
                            operation.Responses[key].Content.Remove(key2);
                        }
                    }

                }
            }

            // add web services description
            var query = context.MethodInfo.GetInlineOrMetadataTypeAttributes();
            var text = query.OfType<XmlManagedMsg.TextAttribute>().FirstOrDefault();
            if (text != null)
            {
                operation.Summary = text.text;
            }

            // Names are compared ignoring case, so an attribute named Id is skipped when the
            // operation already has a parameter called id.
            var addParams = query.OfType<GALLANIX.WebServer.Controllers.ParameterAttribute>().Where(x => !operation.Parameters.Any(p => p.Name.Equals(x.Name, System.StringComparison.InvariantCultureIgnoreCase)));

            foreach (var item in addParams)
            {
                // Header attributes become header parameters and all others become query
                // parameters; a null example becomes an empty string example.
                operation.Parameters.Add(new OpenApiParameter
                {
                    Name = item.Name,
                    In = item.isHeader ? ParameterLocation.Header : ParameterLocation.Query,
                    Description = item.Description,
                    Schema = context.SchemaGenerator.GenerateSchema(item.type, context.SchemaRepository),
                    Example = item.Example != null ? new OpenApiString(item.Example) : new OpenApiString(string.Empty)
                });
            }


            // custom error handling messages (add 404 not found, unless the action declares its own)
            operation.Responses.TryAdd("404", new OpenApiResponse { Description = "Requested Details not found" });

        }
    }
}
