using System;
using System.Xml.Serialization;

namespace ValreNia
{
    public static class CloneObject
    {
        /// <summary>
        /// Copies the serialised values over current: the public read-write value-type properties
        /// without [XmlIgnore]
        /// </summary>
        public static void CloneValueTypes<T>(T source, T target)
        {
            foreach (var property in typeof(T).GetProperties())
            {
                if (property.PropertyType.IsValueType && property.GetGetMethod() != null && property.GetSetMethod() != null
                    && !Attribute.IsDefined(property, typeof(XmlIgnoreAttribute)))
                {
                    property.SetValue(target, property.GetValue(source));
                }
            }
        }
    }
}
