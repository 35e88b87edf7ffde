/*
 * Output formatter that writes objects whose types derive from ProcessingInfoBase as
 * application/xml in UTF-8 or UTF-16. The object is encoded to a string with XMLEncoder.encode,
 * converted to bytes in the negotiated encoding and written to the response body in a single call.
 */
#region Using declarations

using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using XmlManagedMsg;

#endregion

namespace GALLANIX.WebServer.Filters
{
    //  Project : WebServer

    public class CVXmlMessageOutputFormatter : TextOutputFormatter
    {
        public CVXmlMessageOutputFormatter()
        {
            SupportedMediaTypes.Add(
                Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(
                    new StringSegment("application/xml")));

            SupportedEncodings.Add(Encoding.UTF8);
            SupportedEncodings.Add(Encoding.Unicode);
        }

        protected override bool CanWriteType(Type type)
        {
            // ProcessingInfoBase itself is excluded, because IsSubclassOf is false for the same
            // type.
            if (!type.IsSubclassOf(typeof(ProcessingInfoBase)))
            {
                return false;
            }
            return base.CanWriteType(type);
        }

        public async override Task WriteResponseBodyAsync(OutputFormatterWriteContext context, Encoding encoding)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (encoding == null)
            {
                throw new ArgumentNullException(nameof(encoding));
            }

            var response = context.HttpContext.Response;
            var responseContent = XMLEncoder.encode(context.Object);
            // The whole encoded document is held in memory as one byte array before it is written.
            var buffer = encoding.GetBytes(responseContent);
            await response.Body.WriteAsync(buffer, 0, buffer.Length);
        }
    }
}
