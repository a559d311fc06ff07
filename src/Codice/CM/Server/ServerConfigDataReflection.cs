/*
 * Deep-compares and deep-copies ServerConfigData by reflecting over its public properties and
 * fields. The comparer walks both object graphs side by side using an explicit stack of (path, a,
 * b) triples. It logs the dotted path of the first difference it finds and returns false. The
 * cloner recurses instead: value types are returned as they are, strings and arrays are rebuilt,
 * and other objects are created through their parameterless constructor and filled member by
 * member.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    internal static class ServerConfigDataReflection
    {
        internal static class EqualityComparer
        {
            internal static bool Equals(ServerConfigData x, ServerConfigData y)
            {
                // Each popped pair is compared at its own level, and its children are pushed for
                // later. The walk is depth-first and stops at the first mismatch, so only one
                // changed path is logged.
                var stack = new Stack<(string Path, object A, object B)>();
                stack.Push(("ServerConfigData", x, y));

                while (stack.Count > 0)
                {
                    var (path, a, b) = stack.Pop();

                    // The same reference, or two nulls, counts as equal, and that pair's members
                    // are not visited.
                    if (!ReferenceEquals(a, b))
                    {
                        if (a == null || b == null)
                        {
                            mLog.DebugFormat("'{0}' changed", path);
                            return false;
                        }

                        Type typeA = a.GetType();
                        Type typeB = b.GetType();

                        if (typeA != typeB)
                        {
                            mLog.DebugFormat("'{0}' changed type", path);
                            return false;
                        }

                        // Value types and strings are compared whole with Equals. A struct's
                        // fields are never walked one by one, so struct equality depends on that
                        // type's Equals.
                        if (typeA.IsPrimitive
                            || typeA.IsEnum
                            || typeA.IsValueType
                            || typeA == typeof(string)
                            || (typeA.IsGenericType && typeA.GetGenericTypeDefinition() == typeof(Nullable<>)))
                        {
                            if (!a.Equals(b))
                            {
                                mLog.DebugFormat("'{0}' changed", path);
                                return false;
                            }
                        }
                        else if (typeof(System.Collections.IEnumerable).IsAssignableFrom(typeA))
                        {
                            // Both sequences are materialized so their lengths can be compared.
                            // Order matters: [1,2] against [2,1] reports "path[1]" changed,
                            // because the last index pushed is popped first.
                            var listA = ((System.Collections.IEnumerable)a).Cast<object>().ToList();
                            var listB = ((System.Collections.IEnumerable)b).Cast<object>().ToList();

                            if (listA.Count != listB.Count)
                            {
                                mLog.DebugFormat("'{0}' changed length", path);
                                return false;
                            }

                            for (int i = 0; i < listA.Count; ++i)
                            {
                                stack.Push(($"{path}[{i}]", listA[i], listB[i]));
                            }
                        }
                        else
                        {
                            // Compare properties.
                            foreach (var prop in typeA.GetProperties())
                            {
                                // Only public members are visited, so differences in private state
                                // go unnoticed.
                                string nestedPath = path + "." + prop.Name;
                                stack.Push((nestedPath, prop.GetValue(a), prop.GetValue(b)));
                            }

                            // Compare fields.
                            foreach (var field in typeB.GetFields())
                            {
                                // Fields are read from typeB, which is the same type as typeA at
                                // this point.
                                string nestedPath = path + "." + field.Name;
                                stack.Push((nestedPath, field.GetValue(a), field.GetValue(b)));
                            }
                        }
                    }
                }
                // The stack drained without finding any difference, so the two graphs match.
                return true;
            }

            static readonly ILog mLog = LogManager.GetLogger(
                "ServerConfigDataEqualityComparer");
        }

        internal static class Cloner
        {
            internal static ServerConfigData Clone(ServerConfigData source)
            {
                if (source == null)
                    return null;

                // Unsafe.As skips the type check. This is valid because CloneInternal builds an
                // instance of the source's own runtime type.
                return Unsafe.As<ServerConfigData>(CloneInternal(source));
            }

            private static object CloneInternal(object source)
            {
                if (source == null)
                    return null;

                Type t = source.GetType();

                // A boxed struct is returned as it is and copied on assignment. Any
                // reference-typed fields inside it still point at the original objects.
                if (t.IsValueType
                    || (t.IsGenericType
                        && t.GetGenericTypeDefinition() == typeof(Nullable<>)))
                {
                    return source;
                }

                if (t == typeof(string))
                {
                    // Building a new string from the span yields a distinct instance with the same
                    // characters.
                    return new string(Unsafe.As<string>(source).AsSpan());
                }

                if (t.IsArray)
                {
                    var array = (Array)source;
                    Type elementType = t.GetElementType();
                    // A fresh array of the same element type and length is created, and each
                    // element is cloned recursively. For example, a string[] of three items gets
                    // three new strings.
                    var copy = Array.CreateInstance(
                        elementType, array.Length);
                    for (int i = 0; i < array.Length; ++i)
                        copy.SetValue(CloneInternal(array.GetValue(i)), i);
                    return copy;
                }

                // Activator.CreateInstance needs a public parameterless constructor and throws
                // MissingMethodException when the type has none.
                object clone = Activator.CreateInstance(t);

                foreach (PropertyInfo prop in t.GetProperties())
                {
                    object propValue = prop.GetValue(source);
                    // Properties are copied through their setters before fields are copied, so a
                    // field backing a property ends with the field's cloned value.
                    prop.SetValue(clone, CloneInternal(propValue));
                }

                foreach (FieldInfo field in t.GetFields())
                {
                    // Const fields are literals baked into the type and cannot be set through
                    // reflection.
                    if (field.IsLiteral)
                        continue; // skip const

                    object fieldValue = field.GetValue(source);
                    field.SetValue(clone, CloneInternal(fieldValue));
                }

                return clone;
            }
        }
    }
}
