/*
 * Helpers for the response formatters. One decides whether enum values should be written by name,
 * and the other strips secrets from a message before it is serialized. SerializeEnumToNames reads
 * an EnumNames flag from the request headers and falls back to HttpContext.Items.
 * ClearPasswordField walks a CSMessageBase field by field through its Fdef metadata, resetting
 * password-like fields and recursing into nested messages, lists and maps. It returns how many
 * fields it reset across the whole tree.
 */
using System;
using Microsoft.AspNetCore.Mvc.Formatters;
using System.Collections;
using XmlManagedMsg;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GALLANIX.WebServer.Formatters
{
    public class Util
    {
        protected static readonly string[] passwordFieldNames = { "password", "tokenKey", "pseudoPassword", "publicKey" };
        protected static readonly PrimitiveType[] passwordFieldTypes = { PrimitiveType.string_type, PrimitiveType.bytes_type };
        /// <summary>
        /// Messages of exactly these runtime types are returned untouched; Contains compares types
        /// by equality, so derived types are not exempt.
        /// </summary>
        protected static readonly Type[] exemptedTypes = { typeof(AppMsg.GetClientPropertiesResponse), typeof(AppMsg.RestoreGLParametersResp) };

        /// <summary>
        /// A header that is present decides the result even when it does not parse: the answer is
        /// then false and Items is not consulted. Items accepts either a bool or a parsable string.
        /// </summary>
        public static bool SerializeEnumToNames(OutputFormatterWriteContext context)
        {
            bool namedValue = false;
            if (context.HttpContext.Request.Headers.TryGetValue("EnumNames", out var raw))
            {
                if (bool.TryParse(raw.ToString(), out var b))
                {
                    namedValue = b;
                }

            }
            else if (context.HttpContext.Items.TryGetValue("EnumNames", out var item))
            {
                if (item is bool boolean)
                {
                    namedValue = boolean;
                }
                else if (item is string str && bool.TryParse(str, out var b))
                {
                    namedValue = b;
                }
            }

            return namedValue;
        }

        /// <summary>
        /// Returns 0 for a null message or an exempted type, and otherwise the count of reset
        /// fields. For example, a message with a set string field named Password and a nested
        /// message holding a set tokenKey gives 2, since names compare case-insensitively.
        /// </summary>
        public static int ClearPasswordField(CSMessageBase obj)
        {
            // Writes the empty value for the field's shape. Lists, maps and the wider or reference
            // types get null, small integers get 0 and floats get 0.0f. Enum fields keep their
            // value and return false. Every field, enums included, also has the private field
            // named after it plus FieldSpecified set to false by reflection, and any failure there
            // is ignored.
            bool ResetFieldValue(Fdef f)
            {
                bool ret = false;
                if (f.isList || f.isMap)
                {
                    obj.setFieldValue(f.HashId, null);
                    ret = true;
                }
                else if(!f.isEnum())
                {
                    if ((f.PrimitiveType == PrimitiveType.int8_type)
                        || (f.PrimitiveType == PrimitiveType.int16_type)
                        || (f.PrimitiveType == PrimitiveType.int32_type)
                        || (f.PrimitiveType == PrimitiveType.uint8_type)
                        || (f.PrimitiveType == PrimitiveType.uint16_type))
                    {
                        obj.setFieldValue(f.HashId, 0);
                        ret = true;

                    }
                    else if ((f.PrimitiveType == PrimitiveType.float32_type)
                        || (f.PrimitiveType == PrimitiveType.float64_type))
                    {
                        obj.setFieldValue(f.HashId, 0.0f);
                        ret = true;
                    }
                    else if ((f.PrimitiveType == PrimitiveType.int64_type)
                        || (f.PrimitiveType == PrimitiveType.uint32_type)
                        || (f.PrimitiveType == PrimitiveType.uint64_type)
                        || (f.PrimitiveType == PrimitiveType.string_type)
                        || (f.PrimitiveType == PrimitiveType.msg_object)
                        || (f.PrimitiveType == PrimitiveType.bytes_type))
                    {
                        obj.setFieldValue(f.HashId, null);
                        ret = true;
                    }
                }

                // reset field specified to false
                try
                {
                    var fInfo = obj.GetType().GetField(f.Name + "FieldSpecified", BindingFlags.Instance | BindingFlags.NonPublic);
                    fInfo?.SetValue(obj, false);
                }
                catch { }
                return ret;
            }

            int resetFields = 0;
            if (obj != null)
            {
                // exempted types, do not clear the fields
                if (exemptedTypes.Contains(obj.GetType()))
                {
                    return resetFields;
                }

                object fieldValue = null;
                foreach (Fdef field in obj.getAllFields())
                {
                    // fields is a message, could exist but not set and not be deserialized
                    AttributeCopy? attr = obj.getFieldAttribute(field.HashId, AttributeEnum.xml_manage_attribute_template);
                    // A field carrying the template attribute is reset as a whole, whatever its
                    // name or type, but only when getFieldValue reports a value for it.
                    if (attr != null)
                    {
                        if (obj.getFieldValue(field.HashId, ref fieldValue))
                        {
                            resetFields += ResetFieldValue(field) ? 1 : 0;
                        }
                    }
                    // reset primitive fields with names specified and list/dictionary with password datatype
                    else if (!field.isList && !field.isMap && !field.isEnum())
                    {
                        // A plain field is cleared only if it is a string or bytes and its name
                        // matches one in passwordFieldNames; a password-named int field, for
                        // instance, is left alone.
                        if (passwordFieldTypes.Any(t => t == field.PrimitiveType) && passwordFieldNames.Any(delegate (string n) { return string.Compare(n, field.Name, true) == 0; }))
                        {
                            if (obj.getFieldValue(field.HashId, ref fieldValue))
                            {
                                resetFields += ResetFieldValue(field) ? 1 : 0;
                            }
                        }
                        else if (field.PrimitiveType == PrimitiveType.msg_object && obj.getFieldValue(field.HashId, ref fieldValue))
                        {
                            // A nested message field that does not match is searched recursively
                            // instead, and its count is added.
                            resetFields += ClearPasswordField(fieldValue as CSMessageBase);
                        }
                    }
                    else if (field.isList && field.PrimitiveType == PrimitiveType.msg_object)
                    {
                        if (obj.getFieldValue(field.HashId, ref fieldValue))
                        {
                            // Empty lists are skipped. Each element is cleared and its count
                            // summed; elements that are not CSMessageBase are passed as null and
                            // add 0.
                            if (fieldValue is IList list && list != null && list.Count > 0)
                            {
                                foreach (var val in list)
                                {
                                    resetFields += ClearPasswordField(val as CSMessageBase);
                                }
                            }
                        }
                    }
                    else if (field.isMap)
                    {
                        // Map keys and values are searched separately: keys when the field's
                        // primitive type is a message, values when MapValueType is.
                        if (field.MapValueType == PrimitiveType.msg_object || field.PrimitiveType == PrimitiveType.msg_object)
                        {
                            if (obj.getFieldValue(field.HashId, ref fieldValue))
                            {
                                if (fieldValue is IDictionary dictionary && dictionary != null && dictionary.Count > 0)
                                {
                                    foreach (DictionaryEntry entry in dictionary)
                                    {
                                        if (field.PrimitiveType == PrimitiveType.msg_object)
                                        {
                                            resetFields += ClearPasswordField(entry.Key as CSMessageBase);
                                        }

                                        if (field.MapValueType == PrimitiveType.msg_object)
                                        {
                                            resetFields += ClearPasswordField(entry.Value as CSMessageBase);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return resetFields;
        }
    }
}
