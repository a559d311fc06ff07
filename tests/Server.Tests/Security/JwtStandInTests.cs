using System;
using System.Text.Json;
using System.Text.Json.Serialization;

using LitJWT;
using LitJWT.Algorithms;
using Xunit;

namespace Server.Tests.Security
{
    public class JwtStandInTests
    {
        public class Claims
        {
            [JsonPropertyName("sub")]
            public string Subject { get; set; }

            [JsonPropertyName("rnw")]
            public string Renewal { get; set; }
        }

        [Fact]
        public void IssuedTokenIsValidatedWithTheSameKey()
        {
            string token = BuildEncoder(mKey).Encode(
                new Claims { Subject = "alice" }, DateTimeOffset.UtcNow.AddMinutes(5));

            Claims claims;
            Assert.Equal(DecodeResult.Success, BuildDecoder(mKey).TryDecode(token, out claims));
            Assert.Equal("alice", claims.Subject);
            Assert.Null(claims.Renewal);
            // The header is the one JwtAuth.IsToken recognizes without decoding.
            Assert.StartsWith("eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9.", token);
        }

        [Fact]
        public void ExpiredTokenIsRefusedButItsPayloadStaysReadable()
        {
            string token = BuildEncoder(mKey).Encode(
                new Claims { Subject = "alice" }, DateTimeOffset.UtcNow.AddMinutes(-1));

            JwtDecoder decoder = BuildDecoder(mKey);

            Claims claims;
            Assert.Equal(DecodeResult.ExpiredSignature, decoder.TryDecode(token, out claims));

            using (JsonDocument payload = JsonDocument.Parse(decoder.GetPayloadJson(token)))
                Assert.Equal("alice", payload.RootElement.GetProperty("sub").GetString());
        }

        [Fact]
        public void TokenSignedWithAnotherKeyIsRefused()
        {
            byte[] otherKey = (byte[])mKey.Clone();
            otherKey[0] ^= 0xFF;

            string token = BuildEncoder(otherKey).Encode(
                new Claims { Subject = "mallory" }, DateTimeOffset.UtcNow.AddMinutes(5));

            Claims claims;
            Assert.Equal(DecodeResult.FailedVerifySignature,
                BuildDecoder(mKey).TryDecode(token, out claims));
            Assert.Null(claims);
        }

        [Fact]
        public void TamperedPayloadIsRefused()
        {
            string token = BuildEncoder(mKey).Encode(
                new Claims { Subject = "alice" }, DateTimeOffset.UtcNow.AddMinutes(5));
            string[] parts = token.Split('.');
            string forged = Jose.Base64Url.Encode(
                System.Text.Encoding.UTF8.GetBytes("{\"sub\":\"admin\",\"exp\":4102444800}"));

            Claims claims;
            Assert.NotEqual(DecodeResult.Success, BuildDecoder(mKey).TryDecode(
                parts[0] + "." + forged + "." + parts[2], out claims));
        }

        [Fact]
        public void TokenHeaderDecodesFromBase64Url()
        {
            string header = BuildEncoder(mKey).Encode(
                new Claims { Subject = "alice" }, DateTimeOffset.UtcNow.AddMinutes(5)).Split('.')[0];

            byte[] bytes = new byte[Base64.GetMaxBase64DecodeLength(header.Length)];
            int written;
            Assert.True(Base64.TryFromBase64Chars(header, bytes, out written));
            Assert.Equal("{\"alg\":\"HS256\",\"typ\":\"JWT\"}",
                System.Text.Encoding.UTF8.GetString(bytes, 0, written));

            Assert.True(Base64.TryFromBase64Chars("-_8", bytes, out written));
            Assert.Equal(new byte[] { 0xFB, 0xFF }, bytes[..written]);
            Assert.False(Base64.TryFromBase64Chars("abcde", bytes, out written));
        }

        [Fact]
        public void TextThatIsNoTokenIsRefused()
        {
            Claims claims;
            Assert.NotEqual(DecodeResult.Success, BuildDecoder(mKey).TryDecode("not-a-token", out claims));
        }

        static JwtEncoder BuildEncoder(byte[] key)
        {
            return new JwtEncoder(new HS256Algorithm(key), new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            });
        }

        static JwtDecoder BuildDecoder(byte[] key)
        {
            return new JwtDecoder(new IJwtAlgorithm[] { new HS256Algorithm(key) });
        }

        readonly byte[] mKey = Convert.FromBase64String("c2VjcmV0LWtleS1mb3ItdGhlLWp3dC10ZXN0cy0zMmI=");
    }
}
