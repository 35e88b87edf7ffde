using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;

namespace GALLANIX.WebServer.Formatters
{
    /// <summary>
    /// Accepts only string results and writes them unchanged under any of the listed media types.
    /// </summary>
    public class CVPlainTextOutputFormatter : TextOutputFormatter
    {
        public CVPlainTextOutputFormatter()
        {
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/xml"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/json"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("text/html"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("text/plain"));

            // UTF-8 is always expected to be present because that is the default
            // specified by HTTP
            SupportedEncodings.Add(Encoding.UTF8);

            // Add an additional encoding with BOM disabled. Check the remarks in
            // https://docs.microsoft.com/en-us/dotnet/api/system.text.encodingprovider.getencoding
            // We enable detecting this encoding among the others by using a true value in for the "detectEncodingFromByteOrderMarks" parameter.
            SupportedEncodings.Add(Encoding.Unicode);
        }

        protected override bool CanWriteType(Type type)
        {
            // This is an exact match, so types derived from string or other objects go to other
            // formatters.
            return type == typeof(string);
        }


        public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context, Encoding encoding)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }

            var response = context.HttpContext.Response;

            string json = (string)context.Object;
            // No byte order mark is added, so the client gets exactly the string's text in the
            // negotiated encoding.
            var buffer = encoding.GetBytes(json);

            await response.Body.WriteAsync(buffer, 0, buffer.Length);
        }
    }

}
