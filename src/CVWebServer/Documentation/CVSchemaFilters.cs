/*
 * Reshapes each generated schema. Properties whose names fit the is...Set pattern, and
 * processinginstructioninfo, are hidden. CLR properties marked with
 * XmlManagedMsg.RequiredAttribute are listed as required, and a TextAttribute on the member
 * becomes the description. Enums are documented as strings holding their member names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Text.RegularExpressions;
using System;

namespace CVWebServer.Documentation
{
    public class CVSchemaFilters : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // hide all *Set properties
            var matchRegex = schema.Properties.Keys.Where(x => Regex.Match(x, "is(.*)Set").Success);
            // The regex has no anchors, so isNameSet matches and so does thisSet, because "is" may
            // occur inside a word and the middle part may be empty.
            foreach (var key in matchRegex.ToList())
            {
                schema.Properties.Remove(key);
            }

            // hide processinginstructioninfo
            schema.Properties.Remove("processinginstructioninfo");

            foreach (var item in context.Type.GetProperties())
            {
                var requiredValue = item.GetCustomAttribute(typeof(XmlManagedMsg.RequiredAttribute));
                if (requiredValue != null)
                {
                    if (schema.Required == null)
                    {
                        // Required entries are the CLR property names exactly as declared, and the
                        // set ignores a name that is added twice.
                        schema.Required = new SortedSet<string>
                        {
                            item.Name
                        };
                    }
                    else
                    {
                        schema.Required.Add(item.Name);
                    }
                }
            }

            var query = context.MemberInfo?.GetInlineOrMetadataTypeAttributes();
            var text = query?.OfType<XmlManagedMsg.TextAttribute>().FirstOrDefault();
            if (text != null)
            {
                schema.Description = text.text;
            }

            // add enum string text mapping
            if (context.Type.IsEnum)
            {
                schema.Type = "string";
                schema.Format = string.Empty;
                schema.Enum.Clear();
                // An enum with members Low = 0 and High = 1 is listed as the strings Low and High
                // in place of the numbers.
                foreach (var name in Enum.GetNames(context.Type).ToList())
                {
                    schema.Enum.Add(new OpenApiString(name));
                }
            }
        }
    }
}
