/*
 * Writes response objects as XML for the application/xml media type. CanWriteType accepts
 * CSMessageBase subclasses and any type marked with XmlTypeAttribute. The write path clears
 * password fields, then asks Util.SerializeEnumToNames which encoding to use: an attribute-style
 * document with enum names, or a compact element encoding. The resulting text is written as bytes
 * in the negotiated encoding.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;
using System;
using System.Text;
using System.Threading.Tasks;
using XmlManagedMsg;
using System.Reflection;

namespace GALLANIX.WebServer.Formatters
{
    public class CVXmlMessageOutputFormatter : TextOutputFormatter
    {
        public CVXmlMessageOutputFormatter()
        {
           this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/xml"));

            // UTF-8 is always expected to be present because that is the default
            // specified by HTTP.
            SupportedEncodings.Add(Encoding.UTF8);

            // Add an additional encoding with BOM disabled. Check the remarks in
            // https://docs.microsoft.com/en-us/dotnet/api/system.text.encodingprovider.getencoding
            // We enable detecting this encoding among the others by using a true value in for the "detectEncodingFromByteOrderMarks" parameter.
            SupportedEncodings.Add(Encoding.Unicode);
        }

        protected override bool CanWriteType(Type type) {
            bool ret = false;
            if (type == null)
                return ret;
            if (type.IsSubclassOf(typeof(CVWebServiceCore.CSMessageBase)))
                ret = base.CanWriteType(type);

            // Types outside the CSMessageBase hierarchy, or ones the base check rejects, are still
            // accepted when they carry XmlTypeAttribute. A null type has already returned false
            // above.
            if (!ret) {
                Attribute att = Attribute.GetCustomAttribute(type, typeof(System.Xml.Serialization.XmlTypeAttribute));
                if (att != null)
                    ret = true;
            }

            return ret;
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
            // The password clearing runs before encoding, so the cleared value is what gets
            // serialized.
            Util.ClearPasswordField(context.Object as CVWebServiceCore.CSMessageBase);
            string xml;

            XMLEncoder encoder = new XMLEncoder();
            bool isOptSerializeEnum = false;
            isOptSerializeEnum = Util.SerializeEnumToNames(context);

            // With the enum option, the element-based format is switched off and write is called
            // with attribute printing and enum names. Otherwise, indentation is disabled and
            // encodeObject produces the default form.
            if (isOptSerializeEnum)
            {
                encoder.SetElementBasedFormatProperty(false);

                xml = encoder.write(context.Object
                                        , printerAttribute: true
                                        , isOptSerializeEnum: true);
            }
            else
            {
                encoder.SetNoIndent();
                xml = encoder.encodeObject(context.Object);
            }            

            var buffer = encoding.GetBytes(xml);
            await response.Body.WriteAsync(buffer, 0, buffer.Length);
        }
    }

}
