using System;
using System.Collections.Generic;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Maps the one-byte method ids of protocol version 0 to the current ids and back. A method
    /// keeps its name across versions, so both tables are built by name; a method that exists in
    /// only one of the enums has no mapping.
    /// </summary>
    public static class ConvertPlasticMethods
    {
        public static bool TryFromVersion0(
            PlasticMethodsVersion0 methodV0, out PlasticMethods method)
        {
            return mFromVersion0.TryGetValue(methodV0, out method);
        }

        public static bool TryToVersion0(
            PlasticMethods method, out PlasticMethodsVersion0 methodV0)
        {
            return mToVersion0.TryGetValue(method, out methodV0);
        }

        static ConvertPlasticMethods()
        {
            foreach (PlasticMethodsVersion0 methodV0 in
                Enum.GetValues(typeof(PlasticMethodsVersion0)))
            {
                PlasticMethods method;
                if (!Enum.TryParse(methodV0.ToString(), out method))
                    continue;

                mFromVersion0[methodV0] = method;
                mToVersion0[method] = methodV0;
            }
        }

        static readonly Dictionary<PlasticMethodsVersion0, PlasticMethods> mFromVersion0 =
            new Dictionary<PlasticMethodsVersion0, PlasticMethods>();
        static readonly Dictionary<PlasticMethods, PlasticMethodsVersion0> mToVersion0 =
            new Dictionary<PlasticMethods, PlasticMethodsVersion0>();
    }
}
