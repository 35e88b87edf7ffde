/*
 * Reads XML into request models that derive from CSMessageBase, including XML sent as text/plain
 * or application/text. The body is read to a string and decoded by XMLDecoder into a new instance
 * of the action's model type. The raw text and an xml marker are then stored in HttpContext.Items
 * for later stages of the same request.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;
using System;
using System.IO;
using System.Threading.Tasks;
using XmlManagedMsg;
using CVWebServiceCore;
using GALLANIX.WebServer.Services;
using System.Text;

namespace GALLANIX.WebServer.Formatters
{
    public class CVXmlMessageInputFormatter : TextInputFormatter
    {
        public CVXmlMessageInputFormatter()
        {
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("text/plain"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/text"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/xml"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("text/xml"));

            // UTF-8 is always expected to be present because that is the default
            // specified by HTTP
            SupportedEncodings.Add(Encoding.UTF8);

            // Add an additional encoding with BOM disabled. Check the remarks in
            // https://docs.microsoft.com/en-us/dotnet/api/system.text.encodingprovider.getencoding
            // We enable detecting this encoding among the others by using a true value in for the "detectEncodingFromByteOrderMarks" parameter.
            SupportedEncodings.Add(Encoding.Unicode);
        }

        protected override bool CanReadType(Type type) {
            // IsSubclassOf is false for CSMessageBase itself, so only derived message types bind
            // here.
            if (!type.IsSubclassOf(typeof(CSMessageBase)))
                return false;
            else
                return base.CanReadType(type);
        }

        public async override Task<InputFormatterResult> ReadRequestBodyAsync(
            InputFormatterContext context, Encoding encoding) {
            if (context == null) {
                throw new ArgumentNullException("context");
            }
            if (encoding == null) {
                throw new ArgumentNullException("encoding");
            }
            using (var reader = new StreamReader(context.HttpContext.Request.Body, encoding)) {
                try {
                    var content = await reader.ReadToEndAsync();
                    // Activator.CreateInstance needs a public parameterless constructor on the
                    // model type. If it throws, the catch below handles it the same way as a
                    // decoding error.
                    var model = XMLDecoder.ReadXml(content, Activator.CreateInstance(context.ModelType));
                    // The Items entries are written only after decoding succeeds, so a failed read
                    // leaves them unset.
                    context.HttpContext.Items[CVWebUtil.RequestBodyStr_Key] = content;
                    context.HttpContext.Items[CVWebUtil.RequestBodyType_Key] = CVWebUtil.RequestBodyType.xml;
                    return await InputFormatterResult.SuccessAsync(model);
                }
                catch
                {
                    // Any read, construction or XML error yields no value instead of a formatter
                    // failure.
                    return await InputFormatterResult.NoValueAsync();
                }
            }
        }
    }
}
