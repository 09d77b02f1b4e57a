/*
 * Reflection helpers that render extractor results as debug text and as Hyena JSON values.
 * ToString prints primitives plainly, strings quoted and null as "@null". Any other object becomes
 * "<TypeName ...>", listing only the public fields and properties that carry an XPathAttribute and
 * recursing into their values. ToJson keeps primitives and strings, maps arrays to a JsonArray,
 * and maps other objects to a JsonObject of every public instance field, tagged or not; properties
 * are left out of the JSON.
 */
using System;
using System.Reflection;
using System.Text;
using Hyena.Json;
using ObvaTo.WebContentExtractor;

namespace ObvaTo.WebContentExtractor
{
    public class DebugExtractInfo
    {
        /// <summary>
        /// Only fields and properties may be passed: a PropertyInfo is read with no index
        /// arguments, and any other member kind must cast to FieldInfo.
        /// </summary>
        static object GetMemberValue (MemberInfo member, object instance)
        {
            if (member is PropertyInfo)
                return member.MemberType == MemberTypes.Property ? ((PropertyInfo)member).GetValue (instance, null) : ((FieldInfo)member).GetValue (instance);
            else
                return ((FieldInfo)member).GetValue (instance);
        }

        public static string MemberToString (MemberInfo member, object instance)
        {
            var instanceInfo = new StringBuilder ();
            var xpathInfo = member.GetCustomAttributes (typeof (XPathAttribute), true) as XPathAttribute [];
            // Untagged members give an empty string, which MemberListToString skips.
            if (xpathInfo.Length == 0)
                return string.Empty;

            instanceInfo.AppendFormat ("{0}: ", member.Name);
            System.Type memberType;
            if (member is PropertyInfo)
                memberType =(member.MemberType == MemberTypes.Property ? ((PropertyInfo)member).PropertyType : ((FieldInfo)member).FieldType);
            else
                memberType = ((FieldInfo)member).FieldType;

            if (memberType.IsArray) {
                // The array is cast to object[], so its elements must be of a reference type. Each
                // element goes through ToString, giving text such as "Genres: [<T ...>, <T ...>]",
                // and a null array prints as "[]".
                object[] memberArray = (object[]) GetMemberValue(member,instance);
                if (memberArray != null) {
                    StringBuilder elements = new StringBuilder();
                    foreach (object item in memberArray)
                        elements.AppendFormat("{0}{1}", elements.Length == 0 ? "" : ", ", ToString(item));
                    instanceInfo.AppendFormat("[{0}]", elements);
                } else {
                    instanceInfo.Append("[]");
                }
            } else {
                instanceInfo.Append (ToString (GetMemberValue(member,instance)));
            }

            return instanceInfo.ToString ();
        }

        public static string MemberListToString (MemberInfo[] members, object instance)
        {
            var result = new StringBuilder ();
            bool has_elements = false;
            foreach (MemberInfo member in members) {
                string member_text = MemberToString (member, instance);
                // A comma goes only between non-empty entries, so untagged members leave no stray
                // separators.
                if (member_text.Length>0) {
                    if (has_elements)
                        result.Append (", ");
                    result.Append (member_text);
                    has_elements = true;
                }
            }
            return result.ToString ();
        }

        public static string ToString (object info)
        {
            if (info == null)
                return "@null";

            StringBuilder buffer = new StringBuilder ();
            Type type = info.GetType ();

            if (type.IsPrimitive)
                return info.ToString ();

            // Strings are recognized by type name after the primitive check, so numbers and
            // booleans print unquoted while strings get quotes.
            if (type.Name == "String")
                return string.Format("\"{0}\"", info);

            buffer.AppendFormat ("<{0} ", type.Name);

            string fieldsString = MemberListToString (type.GetFields (BindingFlags.Public | BindingFlags.Instance), info);
            string propertiesString = MemberListToString (type.GetProperties (BindingFlags.Public | BindingFlags.Instance), info);
            buffer.Append (fieldsString);
            if (propertiesString.Length > 0)
                buffer.Append(", ");
            buffer.Append (propertiesString);

            buffer.Append (">");
            return buffer.ToString ();

        }

        /// <summary>
        /// instance must not be null; ToJson checks for null before calling this.
        /// </summary>
        public static object GetArray (object instance)
        {
            Type type = instance.GetType();
            if (type.IsArray) {
                JsonArray array = new JsonArray();
                // Each element is converted through ToJson, so nested arrays and objects recurse.
                object[] array_instance = (object[]) instance;
                if (array_instance != null)
                    for (int i = 0; i < array_instance.Length; i++)
                        array.Add (ToJson(array_instance[i]));
                return array;
            } else {
                JsonObject info = new JsonObject ();
                // Only public instance fields are exported, without the XPath filter that ToString
                // applies.
                MemberInfo[] members = type.GetFields (BindingFlags.Public | BindingFlags.Instance);

                foreach (MemberInfo member in members) {
                    info.Add (member.Name, ToJson(GetMemberValue(member,instance)));
                }

                return info;
            }
        
        }

        public static object ToJson (object instance)
        {
            if (instance == null)
                return null;

            Type type = instance.GetType();

            if (type.IsPrimitive)
                return instance;

            if (type.Name == "String")
                return instance;

            return GetArray(instance);
        }
    }
}
