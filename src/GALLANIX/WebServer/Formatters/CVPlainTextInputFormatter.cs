/*
 * Binds request bodies either to a string or to a NameValueCollection, for a wide range of text,
 * JSON, XML, raw and form content types. For collection models, it copies the form fields into a
 * new instance of the requested type. For string models, it returns the whole body as text,
 * decoded with the encoding MVC chose from the supported list. A read error on the raw path yields
 * no value instead of an exception.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;

namespace GALLANIX.WebServer.Formatters
{
    public class CVPlainTextInputFormatter : TextInputFormatter
    {
        public CVPlainTextInputFormatter()
        {
            // The form types are listed so that urlencoded and multipart posts reach this
            // formatter for collection models. The JSON and XML types let a string parameter
            // receive those bodies unparsed.
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("text/plain"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("text/json"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("text/xml"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/raw"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/json"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/xml"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/x-www-form-urlencoded"));
            this.SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("multipart/form-data"));

            SupportedEncodings.Add(Encoding.UTF8);
            SupportedEncodings.Add(Encoding.Unicode);
        }

        protected override bool CanReadType(Type type)
        {
            bool regularString = type.Equals(typeof(string));
            // Subclasses are accepted as well, because the read path creates the model with
            // Activator.CreateInstance on the exact requested type.
            bool kindOfKeyValuePair = type.Equals(typeof(System.Collections.Specialized.NameValueCollection)) || type.IsSubclassOf(typeof(System.Collections.Specialized.NameValueCollection));
            return regularString || kindOfKeyValuePair;
        }

        public async override Task<InputFormatterResult> ReadRequestBodyAsync(
            InputFormatterContext context, Encoding encoding)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }

            // handle cases for NameValueCollection and its subclasses
            if (context.ModelType.Equals(typeof(System.Collections.Specialized.NameValueCollection))
                || context.ModelType.IsSubclassOf(typeof(System.Collections.Specialized.NameValueCollection)))
            {
                System.Collections.Specialized.NameValueCollection parameters = 
                    Activator.CreateInstance(context.ModelType) as System.Collections.Specialized.NameValueCollection;

                // handle form content types; any other body has no form fields
                foreach (string keyStr in context.HttpContext.Request.HasFormContentType ? context.HttpContext.Request.Form.Keys : new string[0])
                {
                    // Form[keyStr] is a StringValues converted to string. A field sent twice, for
                    // example a=1 and a=2, is therefore added once as "1,2". A non-form body
                    // leaves the collection empty, and the read still succeeds.
                    parameters.Add(keyStr, context.HttpContext.Request.Form[keyStr]);
                }

                return await InputFormatterResult.SuccessAsync(parameters);
            }

            // handle RAW bodies
            using (var reader = new StreamReader(context.HttpContext.Request.Body, encoding))
            {
                try
                {
                    var content = await reader.ReadToEndAsync();
                    return await InputFormatterResult.SuccessAsync(content);
                }
                catch
                {
                    // Returning no value leaves the parameter unbound instead of reporting a
                    // formatter error.
                    return await InputFormatterResult.NoValueAsync();
                }
            }
        }
    }

}
