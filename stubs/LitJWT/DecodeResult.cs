// Stand-in for LitJWT.DecodeResult (LitJWT is not served on NuGet): why JwtDecoder.TryDecode
// accepted or refused a token.
namespace LitJWT
{
    public enum DecodeResult
    {
        Success,
        InvalidBase64UrlHeader,
        AlgorithmNotExists,
        FailedVerifySignature,
        InvalidBase64UrlPayload,
        FailedDeserializePayload,
        ExpiredSignature,
        ExpiredSignatureImmediately
    }
}
