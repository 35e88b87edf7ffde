using System;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// The current request and the session of its Authtoken header.
    /// </summary>
    public interface IWebSessionInfoService
    {
        string HttpMethod { get; }
        /// <summary>
        /// The request path.
        /// </summary>
        string RequestUri { get; }
        /// <summary>
        /// The query string with its leading '?', or empty.
        /// </summary>
        string QueryString { get; }
        string ClientIP { get; }
        string Token { get; }
        /// <summary>
        /// The session's client type; ClientTypeInvalid when the request has no session.
        /// </summary>
        ApiMsg.DM2ClientType ClientType { get; }
        string GetWebRequestHeaderValue(string name);
        /// <summary>
        /// Empty guid, 0 and null when the request has no session.
        /// </summary>
        void GetLoggedInUserInfo(out Guid userGuid, out int userId, out string userName);
        /// <summary>
        /// The client's address; user id and name are null when the request has no session.
        /// </summary>
        void GetLoggedInUserInfo(out IPAddress clientIp, out int? userId, out string userName);
    }

    public class WebSessionInfoService : IWebSessionInfoService
    {
        private readonly IHttpContextAccessor accessor;
        private readonly IQSDKAuthCacheService authCache;

        public WebSessionInfoService(IHttpContextAccessor accessor, IQSDKAuthCacheService authCache)
        {
            this.accessor = accessor;
            this.authCache = authCache;
        }

        private HttpRequest Request
        {
            get
            {
                return accessor.HttpContext?.Request;
            }
        }

        private WebSession Session
        {
            get
            {
                return authCache.GetSession(Token);
            }
        }

        public string HttpMethod
        {
            get
            {
                return Request?.Method;
            }
        }

        public string RequestUri
        {
            get
            {
                return Request?.Path.Value;
            }
        }

        public string QueryString
        {
            get
            {
                return Request?.QueryString.ToString();
            }
        }

        public string ClientIP
        {
            get
            {
                return accessor.HttpContext?.Connection.RemoteIpAddress?.ToString();
            }
        }

        public string Token
        {
            get
            {
                return GetWebRequestHeaderValue("Authtoken");
            }
        }

        public ApiMsg.DM2ClientType ClientType
        {
            get
            {
                return Session?.ClientType ?? ApiMsg.DM2ClientType.ClientTypeInvalid;
            }
        }

        public string GetWebRequestHeaderValue(string name)
        {
            return Request != null && Request.Headers.TryGetValue(name, out var value) ? value.ToString() : null;
        }

        public void GetLoggedInUserInfo(out Guid userGuid, out int userId, out string userName)
        {
            var session = Session;
            userGuid = session?.UserGuid ?? Guid.Empty;
            userId = session?.UserId ?? 0;
            userName = session?.UserName;
        }

        public void GetLoggedInUserInfo(out IPAddress clientIp, out int? userId, out string userName)
        {
            var session = Session;
            clientIp = accessor.HttpContext?.Connection.RemoteIpAddress;
            userId = session?.UserId;
            userName = session?.UserName;
        }
    }

    /// <summary>
    /// Messages in the form they are logged in.
    /// </summary>
    public interface IXMLMessageHelperService
    {
        /// <summary>
        /// The message's XML on one line without its password fields; the message itself is left unchanged.
        /// </summary>
        string ConvertToLoggableString(CSMessageBase message);
    }

    public class XMLMessageHelperService : IXMLMessageHelperService
    {
        public string ConvertToLoggableString(CSMessageBase message)
        {
            var copy = (CSMessageBase)XMLDecoder.ReadXml(XMLEncoder.encode(message), Activator.CreateInstance(message.GetType()));
            Formatters.Util.ClearPasswordField(copy);
            var encoder = new XMLEncoder();
            encoder.SetNoIndent();
            return encoder.encodeObject(copy);
        }
    }

    public static partial class ServiceCollectionExtensions
    {
        public static IServiceCollection AddWebSessionInfoService(this IServiceCollection services)
        {
            return services.AddHttpContextAccessor().AddSingleton<IWebSessionInfoService, WebSessionInfoService>();
        }

        public static IServiceCollection AddXMLMessageHelper(this IServiceCollection services)
        {
            return services.AddSingleton<IXMLMessageHelperService, XMLMessageHelperService>();
        }
    }
}
