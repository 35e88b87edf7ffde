/*
 * Options object that carries a single authentication mode setting into the QSDK authentication
 * middleware.
 */
using System.Security.Principal;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.IISIntegration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Win32;
using AppMgrCppSharp;
using static Program;
namespace GALLANIX.WebServer.Middleware
{
    public class AuthenticationOptions
    {
        /// <summary>
        /// Startup.Configure fills this from Program.AuthenticationMode, the same value the Startup
        /// constructor logs when the server starts.
        /// </summary>
        public AuthenticationMode Mode { get; set; }
    }
}
