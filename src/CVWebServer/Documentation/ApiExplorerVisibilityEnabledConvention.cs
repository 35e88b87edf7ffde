/*
 * Makes controller actions visible to the API explorer and assigns each one a documentation group
 * based on its route template. Only actions that carry an HTTP method attribute and have no
 * visibility set yet are changed. A template starting with V3/ or AG/, in any case, goes to group
 * V3; every other template, including a missing one, goes to CV.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Routing;

namespace CVWebServer.Documentation
{
    public class ApiExplorerVisibilityEnabledConvention : IApplicationModelConvention
    {
        public void Apply(ApplicationModel application)
        {
            // make all actions visble to the Apiexplorer
            foreach (var controller in application.Controllers)
            {
                foreach (var action in controller.Actions)
                {
                    var attr = action.Attributes.OfType<HttpMethodAttribute>().FirstOrDefault();
                    if (attr != null)
                    {
                        // A true or false already set elsewhere is kept as it is, and the group
                        // name is then left alone too.
                        if (action.ApiExplorer.IsVisible == null)
                        {
                            action.ApiExplorer.IsVisible = true;
                            var message = attr.Template ?? string.Empty;
                            if (!message.StartsWith("/"))
                            {
                                message = "/" + message;
                            }

                            if (message.StartsWith("/V3/", StringComparison.InvariantCultureIgnoreCase) ||
                                message.StartsWith("/AG/", StringComparison.InvariantCultureIgnoreCase))
                            {
                                action.ApiExplorer.GroupName = "V3";
                            }
                            else
                            {
                                action.ApiExplorer.GroupName = "CV";
                            }
                        }




                    }
                }
            }
        }

    }

}
