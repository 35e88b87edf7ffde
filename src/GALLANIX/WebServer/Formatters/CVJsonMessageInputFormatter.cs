using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;
using System;
using System.IO;
using System.Threading.Tasks;
using CVWebServiceCore;
using GALLANIX.WebServer.Services;
using System.Text;

namespace GALLANIX.WebServer.Formatters
{
    /// <summary>
    /// JSON input message serialization format
    /// </summary>
    public class CVJsonMessageInputFormatter : TextInputFormatter
    {
        /// <summary>
        /// constructor
        /// </summary>
        public CVJsonMessageInputFormatter() {
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/json"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("text/json"));

            // UTF-8 is always expected to be present because that is the default
            // specified by HTTP
            SupportedEncodings.Add(Encoding.UTF8);

            // Add an additional encoding with BOM disabled. Check the remarks in
            // https://docs.microsoft.com/en-us/dotnet/api/system.text.encodingprovider.getencoding
            // We enable detecting this encoding among the others by using a true value in for the "detectEncodingFromByteOrderMarks" parameter.
            SupportedEncodings.Add(Encoding.Unicode);
        }

        /// <summary>
        /// canreadtype
        /// </summary>
        protected override bool CanReadType(Type type) {
            // IsSubclassOf is false for CSMessageBase itself, so only derived message types are
            // read here.
            if (!type.IsSubclassOf(typeof(CSMessageBase)))
                return false;
            else
                return base.CanReadType(type);
        }

        /// <summary>
        /// readrequestbody
        /// </summary>
        public async override Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context, Encoding encoding) {
            if (context == null) {
                throw new ArgumentNullException("context");
            }
            if (encoding == null) {
                throw new ArgumentNullException("encoding");
            }

            // Disposing the reader closes the request body, so nothing later in the request can
            // read it again.
            using (var reader = new StreamReader(context.HttpContext.Request.Body, encoding)) {
                try {
                    var content = await reader.ReadToEndAsync();
                    // ModelType needs a public parameterless constructor. The decoder fills that
                    // new instance from the JSON text.
                    object model = XmlManagedMsg.JsonDecoder.ReadJson(content, Activator.CreateInstance(context.ModelType));
                    // The raw text and its format are stored only after decoding succeeds, for
                    // later use during the same request.
                    context.HttpContext.Items[CVWebUtil.RequestBodyStr_Key] = content;
                    context.HttpContext.Items[CVWebUtil.RequestBodyType_Key] = CVWebUtil.RequestBodyType.json;
                    return await InputFormatterResult.SuccessAsync(model);
                }
                catch
                {
                    // Any error, including a bad body or a type that cannot be created, becomes
                    // Failure, which MVC records as an input error.
                    return await InputFormatterResult.FailureAsync();
                }
            }
        }
    }
}
