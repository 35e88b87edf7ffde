using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;
using System;
using System.Text;
using System.Threading.Tasks;
using CVWebServiceCore;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Http;

namespace GALLANIX.WebServer.Formatters
{
    /// <summary>
    /// Writes CSMessageBase-derived responses as JSON.
    /// </summary>
    public class CVJsonMessageOutputFormatter : TextOutputFormatter
    {
        public CVJsonMessageOutputFormatter()
        {
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/json"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("text/json"));

            // UTF-8 is always expected to be present because that is the default
            // specified by HTTP.
            SupportedEncodings.Add(Encoding.UTF8);

            // Add an additional encoding with BOM disabled. Check the remarks in
            // https://docs.microsoft.com/en-us/dotnet/api/system.text.encodingprovider.getencoding
            // We enable detecting this encoding among the others by using a true value in for the "detectEncodingFromByteOrderMarks" parameter.
            SupportedEncodings.Add(Encoding.Unicode);
        }

        protected override bool CanWriteType(Type type) {
            if (type == null || !type.IsSubclassOf(typeof(CSMessageBase)))
                return false;
            else
                return base.CanWriteType(type);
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

            // This changes the response object itself before it is encoded. CanWriteType ensures
            // the cast gives a non-null message.
            Util.ClearPasswordField(context.Object as CSMessageBase);

            string json;

            bool isOptSerializeEnum = false;
            // This is decided per request. The two encode calls differ only in the extra fourth
            // argument.
            isOptSerializeEnum = Util.SerializeEnumToNames(context);

            if (isOptSerializeEnum)
            {
                json = XmlManagedMsg.JsonEncoder.encode(context.Object, false, true, true);
            }
            else
            {
                json = XmlManagedMsg.JsonEncoder.encode(context.Object, false, true);
            }

            // Encoding.GetBytes adds no byte order mark, so the body starts directly with the JSON
            // text.
            var buffer = encoding.GetBytes(json);

            await context.HttpContext.Response.Body.WriteAsync(buffer, 0, buffer.Length);
        }
    }

}
