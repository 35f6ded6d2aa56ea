/*
 * Marks for TinyJson: JsonIgnore leaves a member out of the JSON, and JsonFieldType names the
 * collection type a member belongs to, so it is left out while that type is disabled.
 */
using System;

namespace Xamarin.InsightsCore.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    internal class JsonIgnoreAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    internal class JsonFieldTypeAttribute : Attribute
    {
        public readonly Insights.CollectionTypes FieldType;

        public JsonFieldTypeAttribute(Insights.CollectionTypes fieldType)
        {
            FieldType = fieldType;
        }
    }
}
