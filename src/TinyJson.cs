/*
 * A small JSON writer for envelopes and journals. Objects are written as their public fields and
 * properties, dictionaries as objects, other sequences as arrays. Members marked JsonIgnore, and
 * members whose JsonFieldType is among Device.DisabledCollectionTypes, are left out. Reflection
 * objects (types, members, assemblies, modules) are written as their names, which also keeps the
 * object graph of an exception finite.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore
{
    internal static class TinyJson
    {
        public enum JsonOptions
        {
            None
        }

        /// <summary>
        /// maxDepth limits how deep objects and sequences nest; anything deeper is written as
        /// null. 0 means no limit.
        /// </summary>
        public static string Serialize(object value, int maxDepth = 0, JsonOptions options = JsonOptions.None)
        {
            var builder = new StringBuilder();
            // A limit of 0 or less becomes int.MaxValue. For example, with maxDepth 1 the top
            // object's members are written. A member holding another object or a list becomes
            // null, while strings and numbers inside the top object are still written.
            Write(builder, value, maxDepth <= 0 ? int.MaxValue : maxDepth);
            return builder.ToString();
        }

        static void Write(StringBuilder builder, object value, int depthLeft)
        {
            // The order of the branches matters. A string is IEnumerable, so it is caught before
            // the sequence branches. Enums, DateTime and char are IConvertible, so they are caught
            // before the IConvertible branch. Enums are written by name, as strings.
            if (value == null)
                builder.Append("null");
            else if (value is bool)
                builder.Append((bool)value ? "true" : "false");
            else if (value is string || value is char || value is Enum || value is Guid)
                WriteString(builder, value.ToString());
            else if (value is DateTime)
                WriteString(builder, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture));
            else if (value is IConvertible)
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (value is MemberInfo || value is Assembly || value is Module)
                WriteString(builder, value is Type ? ((Type)value).FullName : value.ToString());
            else if (depthLeft <= 0)
                builder.Append("null");
            else if (value is IDictionary)
                WriteDictionary(builder, (IDictionary)value, depthLeft - 1);
            else if (IsGenericDictionary(value.GetType()))
                WriteDictionary(builder, ToDictionary((IEnumerable)value), depthLeft - 1);
            else if (value is IEnumerable)
                WriteArray(builder, (IEnumerable)value, depthLeft - 1);
            else
                WriteObject(builder, value, depthLeft - 1);
        }

        static bool IsGenericDictionary(Type type)
        {
            return type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IDictionary<,>));
        }

        /// <summary>
        /// A generic dictionary that is not an IDictionary enumerates KeyValuePairs; they are read
        /// through their Key and Value properties.
        /// </summary>
        static IDictionary ToDictionary(IEnumerable pairs)
        {
            // OrderedDictionary keeps the pairs in the order they are enumerated. A key that
            // appears twice keeps its last value.
            var result = new System.Collections.Specialized.OrderedDictionary();
            foreach (var pair in pairs) {
                var type = pair.GetType();
                result[type.GetProperty("Key").GetValue(pair, null)] = type.GetProperty("Value").GetValue(pair, null);
            }
            return result;
        }

        static void WriteDictionary(StringBuilder builder, IDictionary dictionary, int depthLeft)
        {
            builder.Append('{');
            var first = true;
            foreach (DictionaryEntry entry in dictionary) {
                if (!first)
                    builder.Append(',');
                first = false;
                // Keys become strings using invariant culture; for example, an int key 2 becomes
                // "2".
                WriteMember(builder, Convert.ToString(entry.Key, CultureInfo.InvariantCulture), entry.Value, depthLeft);
            }
            builder.Append('}');
        }

        static void WriteArray(StringBuilder builder, IEnumerable items, int depthLeft)
        {
            builder.Append('[');
            var first = true;
            foreach (var item in items) {
                if (!first)
                    builder.Append(',');
                first = false;
                Write(builder, item, depthLeft);
            }
            builder.Append(']');
        }

        static void WriteObject(StringBuilder builder, object value, int depthLeft)
        {
            builder.Append('{');
            var first = true;
            // A mocked object gets a leading "Type" member holding its real type. The first flag
            // is then false, so the object's own members that follow are each preceded by a comma.
            var mocked = value as ITinyJsonMockedObject;
            if (mocked != null) {
                WriteMember(builder, "Type", mocked.GetRealType(), depthLeft);
                first = false;
            }

            var type = value.GetType();
            // Public instance fields are written first, then readable properties. Indexers are
            // skipped because they need arguments, and write-only properties are skipped because
            // they cannot be read.
            var members = type.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
                .Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0));
            foreach (var member in members) {
                if (!IsWritten(member))
                    continue;

                object memberValue;
                try {
                    var field = member as FieldInfo;
                    // A property getter that throws surfaces as a TargetInvocationException from
                    // GetValue. The catch covers that and any other exception, and the comma state
                    // is left unchanged.
                    memberValue = field != null ? field.GetValue(value) : ((PropertyInfo)member).GetValue(value, null);
                } catch (Exception) {
                    // A getter that throws leaves its member out rather than the whole report.
                    continue;
                }

                if (!first)
                    builder.Append(',');
                first = false;
                WriteMember(builder, member.Name, memberValue, depthLeft);
            }
            builder.Append('}');
        }

        static void WriteMember(StringBuilder builder, string name, object value, int depthLeft)
        {
            WriteString(builder, name);
            builder.Append(':');
            Write(builder, value, depthLeft);
        }

        static bool IsWritten(MemberInfo member)
        {
            // Because inherit is true, a marker on an overridden property in a base class also
            // counts.
            if (member.IsDefined(typeof(JsonIgnoreAttribute), true))
                return false;

            var fieldType = (JsonFieldTypeAttribute)member.GetCustomAttributes(typeof(JsonFieldTypeAttribute), true).FirstOrDefault();
            // For example, a member marked Locale (16) with HardwareInfo | Locale (17) disabled
            // gives 17 & 16 = 16, which is not zero, so the member is left out.
            return fieldType == null || (Device.DisabledCollectionTypes & fieldType.FieldType) == 0;
        }

        static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (var c in text) {
                switch (c) {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    default:
                        if (c < ' ')
                            builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
        }
    }
}
