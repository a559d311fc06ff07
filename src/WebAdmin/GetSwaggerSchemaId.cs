/*
 * Derives a readable schema identifier from a CLR type for Swagger. Array types get an 'Array'
 * suffix. Generic types are prefixed by the identifiers of their type arguments and lose the
 * backtick arity. Nested types are joined with dots from the outermost declaring type inward.
 * FromType dispatches to these cases and recurses into element and argument types, so List<int[]>
 * becomes 'Int32ArrayList'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WebAdmin
{
    public static class GetSwaggerSchemaId
    {
        public static string FromType(Type type)
        {
            if (type.IsArray)
            {
                return FromType(type.GetElementType()) + ARRAY;
            }
            else if (type.IsNested)
            {
                return FromNestedType(type);
            }
            else if (type.IsGenericType)
            {
                return FromGenericType(type);
            }
            else
            {
                return GetCleanName(type);
            }
        }

        /// <summary>
        /// Walks DeclaringType up to the outermost type, pushing each one, so popping yields the
        /// outermost first. A closed nested type exposes the arguments of all enclosing generics in
        /// one list, and each level consumes as many as its own arity. For Outer&lt;int&gt;.Inner,
        /// Outer`1 takes Int32 and gives 'Int32Outer.', and Inner takes none, giving
        /// 'Int32Outer.Inner'.
        /// </summary>
        static string FromNestedType(Type type)
        {
            var stackOfTypes = new Stack<Type>();

            for (Type current = type; current != null; current = current.DeclaringType)
            {
                stackOfTypes.Push(current);
            }

            if (!type.IsGenericType)
            {
                // Stack enumeration runs from top to bottom, so a non-generic Outer.Inner yields
                // 'Outer.Inner'.
                return stackOfTypes.Select(t => GetCleanName(t))
                    .Aggregate((previous, current) => previous + "." + current);
            }

            IEnumerable<Type> genericArgumentsStack = type.GetGenericArguments();
            var typeNameBuilder = new StringBuilder();
            while (stackOfTypes.Count > 0)
            {
                var nestedType = stackOfTypes.Pop();
                int cGenericArgs = GetNumGenericArguments(nestedType);
                if (cGenericArgs == 0)
                {
                    typeNameBuilder.Append(GetCleanName(nestedType));
                    typeNameBuilder.Append('.');
                    continue;
                }

                foreach (var genericArgument in genericArgumentsStack.Take(cGenericArgs))
                {
                    typeNameBuilder.Append(FromType(genericArgument));
                }

                // Drops the consumed arguments so the next level starts on its own.
                genericArgumentsStack = genericArgumentsStack.Skip(cGenericArgs);

                typeNameBuilder.Append(GetCleanName(nestedType));
                typeNameBuilder.Append('.');
            }
            // remove the trailing '.'
            typeNameBuilder.Length--;
            return typeNameBuilder.ToString();
        }

        /// <summary>
        /// Reads the arity from the digits after the backtick, so 'Dictionary`2' gives 2. Names
        /// without a backtick, or with unparsable digits, count as 0, so that level contributes no
        /// arguments.
        /// </summary>
        static int GetNumGenericArguments(Type type)
        {
            if (type.IsArray)
            {
                return GetNumGenericArguments(type.GetElementType());
            }
            else if (!type.IsGenericType)
            {
                return 0;
            }

            int idx = type.Name.IndexOf('`');
            if (idx < 0)
            {
                return 0;
            }

            ReadOnlySpan<char> digitsSpan = type.Name.AsSpan();
            digitsSpan = digitsSpan.Slice(idx + 1);
            if (!int.TryParse(digitsSpan, out int nGenericArgs))
            {
                return 0;
            }

            return nGenericArgs;
        }

        /// <summary>
        /// Argument identifiers are concatenated with no separator before the base name:
        /// Dictionary&lt;string,int&gt; gives 'StringInt32Dictionary'.
        /// </summary>
        static string FromGenericType(Type type)
        {
            return type.GetGenericArguments().Select(FromType)
                .Aggregate((previous, current) => previous + current) + GetCleanName(type);
        }

        /// <summary>
        /// Cuts the name at the backtick, turning 'List`1' into 'List'; array types recurse on the
        /// element type.
        /// </summary>
        static string GetCleanName(Type type)
        {
            if (type.IsArray)
            {
                return GetCleanName(type.GetElementType()) + ARRAY;
            }

            if (!type.IsGenericType)
            {
                return type.Name;
            }
            ReadOnlySpan<char> name = type.Name.AsSpan();
            int idx = name.IndexOf('`');
            if (idx > 0)
                name = name.Slice(0, name.IndexOf('`'));

            return name.ToString();
        }

        const string ARRAY = "Array";
    }
}
