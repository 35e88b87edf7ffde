/*
 * Serves an HTML table listing each API route's HTTP method and relative path at GET /help, built
 * from the ASP.NET Core API explorer. The page is built on the first call and stored in the
 * application cache under the help-page key, and later calls return the stored string.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// This is a simple controller to render basic help for
    /// all the Apis
    /// </summary>
    public class DocumentationController
    {
        private IApplicationCacheService AppCache { get; }
        private IApiDescriptionGroupCollectionProvider ApiExplorer { get; }
        public DocumentationController(IApplicationCacheService appCache, IApiDescriptionGroupCollectionProvider apiExplorer)
        {
            AppCache = appCache;
            ApiExplorer = apiExplorer;
        }
        
        [HttpGet("/help")]
        public IActionResult Help()
        {
            // Try fetching from cache first
            if (AppCache.TryGet(AppCache.CacheKey.APP_CACHEKEY_HELPPAGE, out string pageCache))
            {
                // On a cache hit the stored HTML goes back with status 200, and the API explorer
                // is not read at all.
                return new ContentResult
                {
                    ContentType = "text/html",
                    Content = pageCache,
                    StatusCode = 200
                };
            }

            // Cache not found , this is the first time help is being printed
            StringBuilder builder = new StringBuilder("");
            builder.Append("<html><body><h2>REST APIS</h2><table border=\"1\">");

            // Rows are added group by group, one row per API description, in the order the
            // explorer gives them.
            var groups = ApiExplorer.ApiDescriptionGroups.Items;

            foreach (var group in groups)
            {
                foreach (var item in group.Items)
                {
                    builder.Append("<tr><td>" + item.HttpMethod + "</td><td>" + item.RelativePath + "</td></tr>");
                }
            }

            // The page is stored with the ValidUntilApplicationExit rule, so later calls take the
            // cached branch above instead of rebuilding it.
            string content = builder.ToString();
            // store in the cache
            AppCache.Set(AppCache.CacheKey.APP_CACHEKEY_HELPPAGE, content, ApplicationCacheEvictionRule.ValidUntilApplicationExit);

            return new ContentResult
            {
                ContentType = "text/html",
                Content = content,
                StatusCode = 200
            };
        }
    }
}
