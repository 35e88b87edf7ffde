/*
 * Sets an OpenAPI parameter's description from a ParameterAttribute on the member that declares
 * the parameter, matching the attribute name to the parameter name regardless of case. Parameters
 * with no member, no attributes or no match keep their description.
 */
using System.Linq;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CVWebServer.Documentation
{
    public class CVParameterFilters : IParameterFilter
    {
        public void Apply(OpenApiParameter parameter, ParameterFilterContext context)
        {

            // add web services attribute mapping and description

            var memAttrs = context.ParameterInfo?.Member?.GetInlineOrMetadataTypeAttributes();
            if (memAttrs != null)
            {
                var paramattr = memAttrs.OfType<GALLANIX.WebServer.Controllers.ParameterAttribute>().FirstOrDefault(x => x.Name.Equals(context.ParameterInfo.Name, System.StringComparison.InvariantCultureIgnoreCase));
                if (paramattr != null)
                {
                    parameter.Description = paramattr.Description;
                }
            }

        }
    }
}
