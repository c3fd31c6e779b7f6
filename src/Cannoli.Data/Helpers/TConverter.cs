/*
 * Converts values between types via the TypeDescriptor converter registry, which
 * RegisterTypeConverter extends at runtime for ChangeType to use, and round-trips objects through
 * XElement with XmlSerializer.
 */
namespace Cannoli.UniversalSettings.Helpers
{
    // Examples
    // TConverter.ChangeType<int>(value); TConverter.ChangeType(type, value);
    // TConverter.RegisterTypeConverter<Point, PointConverter>();
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using System.Xml.Linq;
    using System.IO;
    using System.Text;

    public static class TConverter
    {
        public static string SafeString(this object i_Value)
        {
            string result = string.Empty;

            if (i_Value != null)
            {
                result = i_Value.ToString();
            }

            return result;
        }
        public static T ChangeType<T>(object i_Value)
        {
            return (T)ChangeType(typeof(T), i_Value);
        }
        /// <summary>
        /// Converts with the converter registered for i_T; for example, typeof(int) with "42" gives
        /// 42. A source type the converter cannot handle makes ConvertFrom throw.
        /// </summary>
        public static object ChangeType(Type i_T, object i_Value)
        {
            return System.ComponentModel.TypeDescriptor.GetConverter(i_T).ConvertFrom(i_Value);
        }
        /// <summary>
        /// Adds the converter attribute to T at runtime, so it must run before ChangeType targets
        /// T.
        /// </summary>
        public static void RegisterTypeConverter<T, TC>() where TC : System.ComponentModel.TypeConverter
        {
            System.ComponentModel.TypeDescriptor.AddAttributes(typeof(T), new Attribute[] { new System.ComponentModel.TypeConverterAttribute(typeof(TC)) });
        }

        public static XElement ToXElement<T>(this object i_Obj)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (TextWriter streamWriter = new StreamWriter(memoryStream))
                {
                    // Serializes as T, not as the object's runtime type. The StreamWriter writes
                    // UTF-8 by default, which matches the UTF-8 decode before parsing.
                    XmlSerializer xmlserializer = new XmlSerializer(typeof(T));
                    xmlserializer.Serialize(streamWriter, i_Obj);
                    return XElement.Parse(Encoding.UTF8.GetString(memoryStream.ToArray()));
                }
            }
        }

        public static T FromXElement<T>(this XElement i_XElement)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
            return (T)xmlSerializer.Deserialize(i_XElement.CreateReader());
        }
    }
}
