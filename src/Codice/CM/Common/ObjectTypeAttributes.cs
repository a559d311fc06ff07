using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// The fields a query can use on one object type, and the type of each; names
    /// match ignoring case.
    /// </summary>
    public class ObjectTypeAttributes
    {
        public void AddAttribute(string name, EnumQueryAttributeType type)
        {
            mTypes.Add(name, type);
            mNames.Add(name);
        }

        public EnumQueryAttributeType GetAttributeType(string name)
        {
            EnumQueryAttributeType result;
            if (name != null && mTypes.TryGetValue(name, out result))
                return result;

            throw new CmException("FIND_FIELD_NOT_VALID", name);
        }

        public IList<string> GetAttributeList()
        {
            return mNames;
        }

        readonly Dictionary<string, EnumQueryAttributeType> mTypes =
            new Dictionary<string, EnumQueryAttributeType>(
                StringComparer.InvariantCultureIgnoreCase);
        readonly List<string> mNames = new List<string>();
    }
}
