/*
 * Issues and checks signed login tokens carried in a SEID's password. DoCreate writes a marker, a
 * version byte and an expiration time. Sign then appends the user name and optional SSO provider
 * and computes an HMAC-SHA512 over them. The HMAC is copied over the name, so the encoded token
 * holds only the header, the HMAC and a terminator, with the renew password and provider appended
 * as plain text. Validate splits that string with TrySplit, rebuilds the same bytes from the
 * SEID's user and the parsed provider, and re-signs them with the primary and then the secondary
 * key before it checks expiration. Pooled buffers are returned in finally blocks.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace SecurityManager.Tokens
{
    public class AuthTokenV4
    {
        /// <summary>
        /// Separators inside the SEID password: text after RENEW_MARK is the renew password, and
        /// text after PROVIDER_MARK within that is the SSO provider; TrySplit cuts on both.
        /// </summary>
        const string RENEW_MARK = "renew:";
        const string PROVIDER_MARK = "ssoprov:";
        const string TOKEN_STRING = "TOKEN";

        /// <summary>
        /// Version byte at offset 4: version 2 has no terminator or renew text, version 3 adds the
        /// terminator and renew password, and version 4 also signs and carries a provider.
        /// </summary>
        const byte VERSION_2 = 2;
        const byte VERSION_3 = 3;
        const byte VERSION_4 = 4;
        const byte TERMINATOR = 9;

        /// <summary>
        /// Byte layout: marker at 0-3, version at 4, 8-byte expiration at 5-12, HMAC from 13. Sign
        /// starts writing the user name at TokenUpToEmailLength, the same offset where the HMAC
        /// later lands.
        /// </summary>
        const int OFFSET_EXPIRATION = 5;
        const int OFFSET_HMAC = 13;
        const int TokenUpToEmailLength = 13;

        /// <summary>
        /// Lifetime added to the creation time by Create and by the version 2 test helper.
        /// </summary>
        readonly TimeSpan mExpiration;
        readonly byte[] mSecretKeyBytes;
        /// <summary>
        /// Null when no secondary key is given; Validate tries it only after the primary key fails,
        /// so tokens signed with either key pass.
        /// </summary>
        readonly byte[] mSecondarySecretKeyBytes;

        public AuthTokenV4(string secretKey, string secondarySecretKey, TimeSpan expiration)
        {
            // Both keys are base64 text, so a malformed value throws here, at construction.
            mSecretKeyBytes = Convert.FromBase64String(secretKey);
            mSecondarySecretKeyBytes = string.IsNullOrEmpty(secondarySecretKey) ?
                null : Convert.FromBase64String(secondarySecretKey);

            mExpiration = expiration;
        }

        public SEID Create(string user, string password, string provider, DateTimeOffset utcNow)
        {
            return DoCreate(user, password, provider, utcNow, mExpiration, mSecretKeyBytes);
        }

        /// <summary>
        /// Same as Create but with a per-call lifetime in place of mExpiration; the primary key
        /// signs both.
        /// </summary>
        public SEID CreateWithExpiration(
            string user,
            string password,
            string provider,
            DateTimeOffset utcNow,
            TimeSpan expiration)
        {
            return DoCreate(user, password, provider, utcNow, expiration, mSecretKeyBytes);
        }

        static SEID DoCreate(
            string user,
            string password,
            string provider,
            DateTimeOffset utcNow,
            TimeSpan expirationTimeSpan,
            byte[] secretKeyBytes)
        {
            // marker(4 bytes), version(1), expiration(8), hmacvalue(64), terminator(1)
            int tokenSizeUpToHmac = 4 + 1 + 8 + 64;
            // Bytes that Sign writes before hashing: the header plus the name as UTF-16, two bytes
            // per char. For user "bob" this is 13 + 6 = 19.
            int tokenSizeUpToEmail = 4 + 1 + 8 + user.Length * 2;
            // A non-empty provider switches to version 4 and adds its UTF-16 bytes to the signed
            // region.
            byte version = VERSION_3;

            if (!string.IsNullOrEmpty(provider))
            {
                version = VERSION_4;
                tokenSizeUpToEmail += provider.Length * 2;
            }

            // The buffer must hold both the signed input and the final token, plus one byte for
            // the terminator. "bob" without a provider gives max(77, 19) + 1 = 78; a 40-char name
            // gives max(77, 93) + 1 = 94.
            byte[] packetPayload =
                FlexibleBufferPool.Shared.TakeBuffer(
                    Math.Max(tokenSizeUpToHmac, tokenSizeUpToEmail) + 1, 100);

            try
            {
                // Expiration is kept as whole Unix seconds, so sub-second parts of the time are
                // dropped.
                long expirationUnixTimeSeconds = utcNow.Add(expirationTimeSpan).ToUnixTimeSeconds();

                byte[] hmacvalue = Sign(secretKeyBytes, packetPayload, version, expirationUnixTimeSeconds, user, provider);
                // Places the 64-byte HMAC at offset 77 - 64 = 13, over the user and provider
                // bytes, so the token keeps no name and Validate takes it from the SEID.
                Array.Copy(hmacvalue, 0, packetPayload, tokenSizeUpToHmac - hmacvalue.Length, hmacvalue.Length);

                // The terminator sits at offset 77, right after the HMAC, and index ends at 78,
                // the number of bytes encoded below.
                int index = tokenSizeUpToHmac;
                packetPayload[index++] = TERMINATOR;

                // Include renew credentials. We will need the password
                // to renew the token when it expires.
                StringBuilder seidPassword = new StringBuilder();
                // Only the first 78 bytes are encoded; any extra room in the pooled buffer is
                // ignored.
                seidPassword.Append(Convert.ToBase64String(packetPayload, 0, index));
                seidPassword.Append(RENEW_MARK);
                seidPassword.Append(password);

                // The provider follows the password so that Validate can recover it and feed it
                // back into the signature.
                if (version == VERSION_4)
                {
                    seidPassword.Append(PROVIDER_MARK);
                    seidPassword.Append(provider);
                }

                // The user goes into the SEID data unchanged. Validate re-signs that value, so a
                // different user makes the token fail.
                return new SEID(user, false, seidPassword.ToString());
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(packetPayload);
            }
        }

        /// <summary>
        /// Builds a version 2 token with the same header and HMAC but no terminator and no renew or
        /// provider text, so the SEID password is just 77 bytes of base64.
        /// </summary>
        public SEID CreateTokenV2ForTesting(string user, DateTimeOffset utcNow)
        {
            // marker(4 bytes), version(1), expiration(8), hmacvalue(64)
            int tokenSizeUpToHmac = 4 + 1 + 8 + 64;
            int tokenSizeUpToEmail = 4 + 1 + 8 + user.Length * 2;

            byte[] packetPayload =
                FlexibleBufferPool.Shared.TakeBuffer(
                    Math.Max(tokenSizeUpToEmail, tokenSizeUpToHmac), 100);

            try
            {
                long expirationUnixTimeSeconds = utcNow.Add(mExpiration).ToUnixTimeSeconds();

                byte[] hmacvalue = Sign(
                    mSecretKeyBytes, packetPayload, VERSION_2, expirationUnixTimeSeconds, user, null);

                // version 2 doesn't have the TERMINATOR, so we have to be sure about this
                Array.Copy(hmacvalue, 0, packetPayload, OFFSET_HMAC, hmacvalue.Length);

                // Encodes exactly 13 + 64 = 77 bytes.
                return new SEID(
                    user, false, Convert.ToBase64String(packetPayload, 0, OFFSET_HMAC + hmacvalue.Length));
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(packetPayload);
            }
        }

        /// <summary>
        /// Returns Invalid for bad base64, a short header or a mismatched HMAC, WrongVersion for an
        /// unknown version byte, UnknownFormat if checking throws, and Expired only after the
        /// signature matched.
        /// </summary>
        public unsafe TokenValidationResult Validate(SEID seid, DateTimeOffset utcNow)
        {
            string token;
            string renewToken;
            string ssoProvider;

            // Without a renew mark, the whole password is treated as the token; version 2 tokens
            // parse this way.
            TrySplit(seid.Password, out token, out renewToken, out ssoProvider);

            byte[] tokenBytes;
            try
            {
                tokenBytes = Convert.FromBase64String(token);
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not extract a valid token from SEID.  Error: {0}", ex.Message);
                return TokenValidationResult.Invalid;
            }

            // The 13-byte header is needed to read the version and expiration. A token too short
            // for the HMAC makes the byte comparison throw, and the catch below turns that into
            // UnknownFormat.
            if (tokenBytes.Length < TokenUpToEmailLength)
                return TokenValidationResult.Invalid;

            byte tokenVersion = tokenBytes[4];
            if (tokenVersion != VERSION_2 &&
                tokenVersion != VERSION_3 &&
                tokenVersion != VERSION_4)
                return TokenValidationResult.WrongVersion;

            // This local receives the token's expiration from bytes 5-12, copied in the machine's
            // byte order just as Sign wrote them.
            long utcNowUnixTimeSeconds;
            byte* b = (byte*)&utcNowUnixTimeSeconds;
            for (int i = 0; i < 8; i++)
                b[i] = tokenBytes[OFFSET_EXPIRATION + i];

            // Room for what Sign writes: the header, the SEID's user and, when present, the
            // provider, all as UTF-16.
            int bufferLength = TokenUpToEmailLength + (seid.Data.Length * 2);

            // In version 4, we need to add the provider to the hmac
            if (!string.IsNullOrEmpty(ssoProvider))
                bufferLength += ssoProvider.Length * 2;

            byte[] packetPayload = FlexibleBufferPool.Shared.TakeBuffer(bufferLength, 100);
            try
            {
                TokenValidationResult result = TryToValidateSignature(
                    mSecretKeyBytes, packetPayload, tokenVersion,
                    utcNowUnixTimeSeconds, seid, ssoProvider,
                    tokenBytes);

                // The secondary key is tried only when one was configured and the primary result
                // is not Ok.
                if (result != TokenValidationResult.Ok && mSecondarySecretKeyBytes != null)
                    result = TryToValidateSignature(
                        mSecondarySecretKeyBytes, packetPayload, tokenVersion,
                        utcNowUnixTimeSeconds, seid, ssoProvider,
                        tokenBytes);

                if (result != TokenValidationResult.Ok)
                    return result;
            }
            catch (Exception)
            {
                return TokenValidationResult.UnknownFormat;
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(packetPayload);
            }

            // Expiration is checked only after the signature, so altered bytes yield Invalid
            // rather than Expired. A token still passes during its exact expiration second.
            if (utcNow > DateTimeOffset.FromUnixTimeSeconds(utcNowUnixTimeSeconds))
                return TokenValidationResult.Expired;

            return TokenValidationResult.Ok;
        }

        /// <summary>
        /// Reports whether the password holds a version 3 token. renewToken is set by the split
        /// either way, and is empty when there is no renew mark.
        /// </summary>
        public bool TryGetVersion3RenewToken(string password, out string renewToken)
        {
            string token;
            string ssoProvider;

            TrySplit(password, out token, out renewToken, out ssoProvider);

            byte[] tokenBytes = Convert.FromBase64String(token);

            if (tokenBytes[4] != VERSION_3)
                return false;

            return true;
        }

        /// <summary>
        /// Same check for version 4; it also returns the provider parsed from the password, or null
        /// when none is present.
        /// </summary>
        public bool TryGetVersion4RenewTokenAndProvider(string password, out string renewToken, out string ssoProvider)
        {
            string token;

            TrySplit(password, out token, out renewToken, out ssoProvider);

            byte[] tokenBytes = Convert.FromBase64String(token);

            if (tokenBytes[4] != VERSION_4)
                return false;

            return true;
        }

        public bool IsToken(string password)
        {
            return password.StartsWith(TOKEN_STRING);
        }

        /// <summary>
        /// Password "T" + "renew:" + "pw" + "ssoprov:" + "P" gives token "T", renewToken "pw" and
        /// provider "P". Only the first two pieces of each split are kept. With no renew mark,
        /// renewToken is empty and the provider is null.
        /// </summary>
        static void TrySplit(string password, out string token, out string renewToken, out string ssoProvider)
        {
            ssoProvider = null;

            if (password.IndexOf(RENEW_MARK) < 0)
            {
                token = password;
                renewToken = string.Empty;
                return;
            }

            string [] tokenAndCredentials = password.Split(new [] { RENEW_MARK }, StringSplitOptions.None);
            token = tokenAndCredentials[0];
            renewToken = tokenAndCredentials[1];

            if (renewToken.IndexOf(PROVIDER_MARK) < 0)
                return;

            string[] renewTokenAndProvider = renewToken.Split(new[] { PROVIDER_MARK }, StringSplitOptions.None);
            renewToken = renewTokenAndProvider[0];
            ssoProvider = renewTokenAndProvider[1];
        }

        /// <summary>
        /// Writes the marker, version and expiration at the start of buffer, then the user and
        /// optional provider as UTF-16. It returns the 64-byte HMAC over exactly those 13 + 2 ×
        /// (user + provider length) bytes. Creation and validation both call it, so their layouts
        /// match byte for byte.
        /// </summary>
        static unsafe byte[] Sign(
            byte[] secretKey,
            byte[] buffer,
            byte version,
            long expirationUnixTimeSeconds,
            string user,
            string provider)
        {
            // Fixed four-byte marker written for every version as part of the signed input.
            buffer[0] = 0x4C; // L
            buffer[1] = 0xE2;
            buffer[2] = 0x84;
            buffer[3] = 0x34;
            buffer[4] = version;
            // Copies the long's 8 bytes in native order; Validate reads them back the same way.
            byte* b = (byte*)&expirationUnixTimeSeconds;
            for (int i = 0; i < 8; i++)
                buffer[OFFSET_EXPIRATION + i] = b[i];

            int byteLength = TokenUpToEmailLength; // 4 bytes marker + 1 byte version + 8 bytes exp utc unix seconds

            FastGetBytes2(user, buffer, TokenUpToEmailLength);
            byteLength += user.Length * 2;

            if (!string.IsNullOrEmpty(provider))
            {
                // Provider bytes follow the user's directly, at 13 + 2 × user length.
                FastGetBytes2(provider, buffer, TokenUpToEmailLength + (user.Length * 2));
                byteLength += provider.Length * 2;
            }

            using (HMACSHA512 algorithm = new HMACSHA512(secretKey))
            {
                return algorithm.ComputeHash(buffer, 0, byteLength);
            }
        }

        /// <summary>
        /// Re-signs the header, the SEID user and the provider, then compares the result with token
        /// bytes 13-76. Version and expiration come from the token, so changing either breaks the
        /// match.
        /// </summary>
        static TokenValidationResult TryToValidateSignature(
            byte[] secretKeyBytes,
            byte[] buffer,
            byte version,
            long expirationUnixTimeSeconds,
            SEID seid,
            string ssoProvider,
            byte[] tokenBuffer)
        {
            byte[] signature = Sign(
                secretKeyBytes,
                buffer,
                version,
                expirationUnixTimeSeconds,
                seid.Data,
                ssoProvider);

            // ORs the XOR of every byte pair instead of stopping at the first difference, so the
            // loop always runs over all 64 bytes.
            int diff = 0;
            for (int i = 0; i < signature.Length; i++)
                diff |= signature[i] ^ tokenBuffer[OFFSET_HMAC + i];

            if (diff != 0)
                return TokenValidationResult.Invalid;

            return TokenValidationResult.Ok;
        }

        /// <summary>
        /// Copies the string's UTF-16 code units from its pinned memory into result, two bytes per
        /// char in native order; result needs room for them from resultStart on.
        /// </summary>
        static unsafe void FastGetBytes2(string str, byte[] result, int resultStart)
        {
            fixed (void* b = str)
            {
                Marshal.Copy(new IntPtr(b), result, resultStart, str.Length * 2);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}
