// Stand-in for LitJWT.IJwtAlgorithm (LitJWT is not served on NuGet): a signing algorithm that
// JwtEncoder and JwtDecoder hand on to jose-jwt.
namespace LitJWT
{
    public interface IJwtAlgorithm
    {
        /// <summary>
        /// The "alg" header value, e.g. HS256.
        /// </summary>
        string Name { get; }

        Jose.JwsAlgorithm JoseAlgorithm { get; }

        object Key { get; }
    }
}
