/*
 * Input formatter that reads an application/xml request body, in UTF-8 or UTF-16, into a model
 * whose type derives from ProcessingInfoBase. It reads the whole body as text, creates an empty
 * instance of the requested model type and lets XMLDecoder.ReadXml fill it. Any exception while
 * reading or decoding becomes a formatter failure instead of propagating.
 */
#region Using declarations

using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;
using XmlManagedMsg;

#endregion

namespace GALLANIX.WebServer.Filters
{
    public class CVXmlMessageInputFormatter : TextInputFormatter
    {
        public CVXmlMessageInputFormatter()
        {
            SupportedMediaTypes.Add(
                Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(
                    new StringSegment("application/xml")));

            SupportedEncodings.Add(Encoding.UTF8);
            SupportedEncodings.Add(Encoding.Unicode);
        }

        protected override bool CanReadType(Type type)
        {
            // IsSubclassOf is false for ProcessingInfoBase itself, so only types derived from it
            // are accepted.
            if (!type.IsSubclassOf(typeof(ProcessingInfoBase)))
            {
                return false;
            }
            return base.CanReadType(type);
        }

        public async override Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context, Encoding encoding)
        {
            if (context == null) { throw new ArgumentNullException(nameof(context)); }
            if (encoding == null) { throw new ArgumentNullException(nameof(encoding)); }

            using (var reader = new StreamReader(context.HttpContext.Request.Body, encoding))
            {
                try
                {
                    string requestString = await reader.ReadToEndAsync();
                    // Activator.CreateInstance needs a parameterless constructor on the model
                    // type; if it throws, the catch below turns that into a failure as well.
                    return await InputFormatterResult.SuccessAsync(XMLDecoder.ReadXml(requestString,
                        Activator.CreateInstance(context.ModelType)));
                }
                catch
                {
                    return await InputFormatterResult.FailureAsync();
                }
            }
        }
    }
}
