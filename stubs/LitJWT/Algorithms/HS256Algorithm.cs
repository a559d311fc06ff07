// Stand-in for LitJWT.Algorithms.HS256Algorithm (LitJWT is not served on NuGet): HMAC-SHA256 with
// a shared key, computed by jose-jwt.
using System;

namespace LitJWT.Algorithms
{
    public class HS256Algorithm : IJwtAlgorithm
    {
        public HS256Algorithm(byte[] key)
        {
            mKey = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Name { get { return "HS256"; } }

        public Jose.JwsAlgorithm JoseAlgorithm { get { return Jose.JwsAlgorithm.HS256; } }

        public object Key { get { return mKey; } }

        readonly byte[] mKey;
    }
}
