/*
 * Reads and writes values in an object graph by reflection, following a dotted path such as
 * 'Fields.Items[2].Name'. Each segment is looked up first as a public field and then as a public
 * property. An optional '[n]' suffix indexes into that member's value, through an integer indexer
 * when the type has one and as an Array otherwise. GetValue returns null as soon as any step is
 * null, while SetValue throws when an intermediate step is null and writes only the last segment.
 * Both throw when a member name cannot be found.
 */
using System;
using System.Collections;
using System.Reflection;

namespace Codice.Client.IssueTracker.Jira
{
    /// <summary>
    /// Solves dinamically parameters in any object structure converting 'Assignee.Key' to
    /// the necessary reflection code to access that 'child' field or property
    /// </summary>
    internal class ObjectSolver
    {
        /// <summary>
        /// Null or empty inputs give null instead of throwing. Example: 'Assignee.Key' reads
        /// Assignee from target and then Key from that value.
        /// </summary>
        internal static object GetValue(object target, string property)
        {
            if (target == null || property == null || property == string.Empty)
                return null;

            string[] properties = property.Split('.');

            object current = target;
            foreach (string currentProp in properties)
            {
                current = GetFieldValue(current, currentProp);

                if (current == null)
                    return null;
            }

            return current;
        }

        /// <summary>
        /// The index is parsed from the raw segment and the name is cleaned separately, so
        /// 'Items[2]' looks up member 'Items' and then its element 2.
        /// </summary>
        static object GetFieldValue(object target, string property)
        {
            int arrayIndex = GetIntArrayIndex(property);

            FieldInfo field = GetField(target.GetType(), property);
            if (field != null)
                return GetObjectFieldValue(field, arrayIndex, target);

            PropertyInfo prop = GetProperty(target.GetType(), property);
            CheckNull(prop, "Property '{0}' not found on object [{1}]", property, target);

            return GetObjectPropertyValue(prop, arrayIndex, target);
        }

        static object GetObjectFieldValue(FieldInfo field, int arrayIndex, object target)
        {
            object result = null;

            if (arrayIndex == INVALID_ARRAY_INDEX)
            {
                result = field.GetValue(target);
            }
            else
            {
                result = GetIndexedValue(field.GetValue(target), arrayIndex);
            }

            return result;
        }

        static object GetObjectPropertyValue(PropertyInfo prop, int arrayIndex, object target)
        {
            object result = null;

            if (arrayIndex == INVALID_ARRAY_INDEX)
            {
                result = prop.GetValue(target, null);
            }
            else if (prop.PropertyType.IsArray)
            {
                result = GetIndexedValue(prop.GetValue(target, null), arrayIndex);
            }
            else
            {
                result = GetIndexedValue(prop.GetValue(target, null), arrayIndex);
            }

            return result;
        }

        /// <summary>
        /// Types that declare a default member, such as List&lt;T&gt; with its Item indexer, are
        /// read through that indexer. Anything else must be an Array, or an exception is thrown.
        /// </summary>
        static object GetIndexedValue(object array, int index)
        {
            CheckNull(array, "Tried to get an indexed value from a null array.");

            Type type = array.GetType();
            MemberInfo[] props = type.GetDefaultMembers();

            if (props != null && props.Length > 0)
            {
                return GetIndexedPropertyValue(array, index, props);
            }

            CheckTrue(type.IsArray, "{0} is not an array type", type);

            return (array as Array).GetValue(index);
        }

        /// <summary>
        /// Throws when none of the default members takes an int index, as with a
        /// Dictionary&lt;string, T&gt; indexer.
        /// </summary>
        static object GetIndexedPropertyValue(object array, int index, MemberInfo[] props)
        {
            PropertyInfo indexedProperty = GetIntIndexMember(props);
            CheckNull(indexedProperty, "No property has an integer indexer in the target");

            return indexedProperty.GetValue(array, new object[] { index });
        }

        /// <summary>
        /// Returns the first property with at least one int index parameter. Members that are not
        /// properties, and properties without index parameters, are skipped.
        /// </summary>
        static PropertyInfo GetIntIndexMember(IList members)
        {
            foreach (object member in members)
            {
                PropertyInfo prop = member as PropertyInfo;

                if (prop == null)
                    continue;

                ParameterInfo[] parameters = prop.GetIndexParameters();

                if (parameters == null || parameters.Length == 0)
                    continue;

                foreach (ParameterInfo info in parameters)
                {
                    if (info.ParameterType == typeof(int))
                    {
                        // this property has an indexed value, so it can be used
                        // to retrieve the elements
                        return prop;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A missing or non-numeric index gives -1, meaning no index, so 'Items[x]' reads the whole
        /// Items value. '[-1]' is indistinguishable from no index.
        /// </summary>
        static int GetIntArrayIndex(string property)
        {
            string arrayIndexAsString = GetArrayIndex(property);

            if (arrayIndexAsString == null)
                return INVALID_ARRAY_INDEX;

            try
            {
                return int.Parse(arrayIndexAsString);
            }
            catch
            {
                return INVALID_ARRAY_INDEX;
            }
        }

        /// <summary>
        /// Returns the text between the first '[' and the first ']'. For 'Items[12]', start becomes
        /// 6 after the increment and end is 8, giving '12'.
        /// </summary>
        static string GetArrayIndex(string property)
        {
            int start = property.IndexOf('[');
            int end = property.IndexOf(']');

            if (start == INVALID_ARRAY_INDEX || end == INVALID_ARRAY_INDEX)
                return null;

            start++;
            return property.Substring(start, end - start);
        }

        /// <summary>
        /// Strips the index suffix so reflection sees only the member name: 'Items[3]' becomes
        /// 'Items'.
        /// </summary>
        static string GetCleanName(string property)
        {
            int start = property.IndexOf('[');
            if (start != INVALID_ARRAY_INDEX)
                return property.Substring(0, start);

            return property;
        }

        /// <summary>
        /// Type.GetField(string) and Type.GetProperty(string) find public members only.
        /// </summary>
        static FieldInfo GetField(Type objType, string property)
        {
            return objType.GetField(GetCleanName(property));
        }

        static PropertyInfo GetProperty(Type objType, string property)
        {
            return objType.GetProperty(GetCleanName(property));
        }

        /// <summary>
        /// Both checks throw a plain Exception with the formatted message.
        /// </summary>
        static void CheckNull(object target, string exceptionMsg, params object[] args)
        {
            if (target == null)
                throw new Exception(string.Format(exceptionMsg, args));
        }

        static void CheckTrue(bool condition, string exceptionMsg, params object[] args)
        {
            if (!condition)
                throw new Exception(string.Format(exceptionMsg, args));
        }

        /// <summary>
        /// Walks every segment except the last with GetFieldValue, throwing on a null step, then
        /// assigns the last segment. Example: 'Status.Name' reads Status from target and sets Name
        /// on that object.
        /// </summary>
        internal static void SetValue(object target, string property, object val)
        {
            CheckTrue(target != null && property != null && property != string.Empty,
                "Invalid property '{0}'", property);

            string[] properties = property.Split('.');
            CheckTrue(properties.Length > 0,
                "Invalid property specified '{0}'", property);

            object current = target;
            for (int i = 0; i < properties.Length - 1; i++)
            {
                string currentProp = properties[i];
                current = GetFieldValue(current, currentProp);

                CheckNull(current,
                    "Null value for property '{0}' on object [{1}]",
                    currentProp, target);
            }

            SetFieldValue(current, properties[properties.Length - 1], val);
        }

        /// <summary>
        /// Mirrors GetFieldValue: fields first, then properties, with the same '[n]' parsing.
        /// </summary>
        static void SetFieldValue(object target, string property, object val)
        {
            int arrayIndex = GetIntArrayIndex(property);

            FieldInfo field = GetField(target.GetType(), property);
            if (field != null)
            {
                SetObjectFieldValue(field, arrayIndex, target, val);
                return;
            }

            PropertyInfo prop = GetProperty(target.GetType(), property);
            CheckNull(prop, "Property '{0}' not found on object [{1}]", property, target);

            SetObjectPropertyValue(prop, arrayIndex, target, val);
        }

        static void SetObjectFieldValue(FieldInfo field, int arrayIndex, object target, object val)
        {
            if (arrayIndex == INVALID_ARRAY_INDEX)
            {
                // Some Jira objects have getter but no setter for string values. We allow to
                // set any value as string for Jira fields, so we need to bypass the missing setter.
                if (field.FieldType == typeof(string))
                {
                    // Any value is stored through ToString, so an int 5 is stored as "5".
                    field.SetValue(target, val.ToString());
                    return;
                }

                field.SetValue(target, val);
                return;
            }

            // With an index, the member's current value is fetched and the element is replaced in
            // place; the member itself is not reassigned.
            object array = field.GetValue(target);
            CheckNull(array, "Tried to set value on null array");

            SetArrayValue(array, val, arrayIndex);
        }

        static void SetObjectPropertyValue(PropertyInfo prop, int arrayIndex, object target, object val)
        {
            if (arrayIndex == INVALID_ARRAY_INDEX)
            {
                // Some Jira objects have getter but no setter for string values. We allow to
                // set any value as string for Jira fields, so we need to bypass the missing setter.
                if (prop.PropertyType == typeof(string))
                {
                    prop.SetValue(target, val.ToString(), null);
                    return;
                }

                prop.SetValue(target, val, null);
                return;
            }

            object array = prop.GetValue(target, null);
            CheckNull(array, "Tried to set value on null array");

            SetArrayValue(array, val, arrayIndex);
        }

        /// <summary>
        /// Only real arrays can be written. A List or other indexer-backed collection that
        /// GetIndexedValue can read is rejected here by the null check.
        /// </summary>
        static void SetArrayValue(object target, object val, int index)
        {
            Array arr = target as Array;
            CheckNull(arr,
                "Try to access {0} item of an array, but the target is not an array, " +
                "it's ({1})",
                index, target);

            arr.SetValue(val, index);
        }

        /// <summary>
        /// Serves both as the not-found result of IndexOf and as the marker for no index.
        /// </summary>
        const int INVALID_ARRAY_INDEX = -1;
    }
}
