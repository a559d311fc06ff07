using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PlasticPipe.Certificates
{
    public static class MacOsTahoeSelfSignedCertificateFallback
    {
        public static void Create(string path, string subject, DateTime notBeforeUtc, DateTime notAfterUtc, string plainTextPassword)
        {
            // The key is disposed when Create returns. After that it exists only inside the
            // written PFX.
            using var rsa = RSA.Create(2048);

            byte[] certDer = BuildSelfSignedCertDer_RsaSha256(rsa, subject, notBeforeUtc, notAfterUtc);

            // The subject string also becomes the friendly name stored on both bags.
            byte[] pfx = BuildPkcs12(certDer, rsa, plainTextPassword, subject);
            // Any existing file at path is overwritten.
            File.WriteAllBytes(path, pfx);
        }

        private static byte[] BuildPkcs12(byte[] certDer, RSA rsa, string password, string friendlyName)
        {
            // SKI is needed to emit localKeyId (keeps identity bound correctly)
            var ski = ComputeSkiFromCert(certDer);

            var localKeyIdOid = new Oid("1.2.840.113549.1.9.21");
            var friendlyNameOid = new Oid("1.2.840.113549.1.9.20");

            // Attribute values must be complete DER encodings, so the SKI is wrapped as an OCTET
            // STRING rather than passed raw.
            var localKeyIdAttr = new CryptographicAttributeObject(
                localKeyIdOid,
                new AsnEncodedDataCollection(new AsnEncodedData(localKeyIdOid, DerOctetString(ski).ToArray())));

            // A null or empty friendly name means no friendlyName attribute is added to either
            // bag.
            CryptographicAttributeObject friendlyNameAttr = string.IsNullOrEmpty(friendlyName) ? null :
                new CryptographicAttributeObject(
                    friendlyNameOid,
                    new AsnEncodedDataCollection(new AsnEncodedData(friendlyNameOid, DerBmpString(friendlyName).ToArray())));

            var contents = new Pkcs12SafeContents();

            // Encrypt the shrouded key bag
            var pbe = new PbeParameters(
                PbeEncryptionAlgorithm.Aes256Cbc,
                HashAlgorithmName.SHA256,
                iterationCount: 200_000);

            Pkcs12ShroudedKeyBag keyBag = contents.AddShroudedKey(rsa, password, pbe);
            // The key bag and the cert bag carry the same localKeyId attribute instance. Readers
            // use it to pair the private key with its certificate.
            keyBag.Attributes.Add(localKeyIdAttr);
            if (friendlyNameAttr != null)
                keyBag.Attributes.Add(friendlyNameAttr);

            // Cert bag (plain)
            using var certOnly = new X509Certificate2(certDer);
            Pkcs12CertBag certBag = contents.AddCertificate(certOnly);
            certBag.Attributes.Add(localKeyIdAttr);
            if (friendlyNameAttr != null)
                certBag.Attributes.Add(friendlyNameAttr);

            // **Protect the whole SafeContents** so the private key bag ends up inside an encrypted container
            var builder = new Pkcs12Builder();
            // The shrouded key is already encrypted on its own. This step encrypts the whole
            // SafeContents again with the same password and parameters, so the cert bag is
            // encrypted as well.
            builder.AddSafeContentsEncrypted(contents, password, pbe);

            // Integrity protection for the PFX
            builder.SealWithMac(password, HashAlgorithmName.SHA256, iterationCount: 100_000);

            return builder.Encode();
        }

        private static ReadOnlyMemory<byte> DerOctetString(ReadOnlySpan<byte> bytes)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            w.WriteOctetString(bytes);
            return w.Encode();
        }

        private static ReadOnlyMemory<byte> DerBmpString(string s)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            w.WriteCharacterString(UniversalTagNumber.BMPString, s);
            return w.Encode();
        }

        private static byte[] BuildSelfSignedCertDer_RsaSha256(RSA rsa, string subject, DateTime notBefore, DateTime notAfter)
        {
            // Subject/Issuer is just CN=...
            // Public key SPKI from RSA
            byte[] spki = rsa.ExportSubjectPublicKeyInfo(); // DER SubjectPublicKeyInfo

            var tbs = new AsnWriter(AsnEncodingRules.DER);
            using (tbs.PushSequence())
            {
                // [0] EXPLICIT Version v3 (2)
                using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                    tbs.WriteInteger(2); // v3

                // serialNumber INTEGER (random, positive)
                tbs.WriteInteger(BuildSerialNumber());

                // signature AlgorithmIdentifier (sha256WithRSAEncryption, NULL)
                using (tbs.PushSequence())
                {
                    tbs.WriteObjectIdentifier("1.2.840.113549.1.1.11"); // sha256WithRSAEncryption
                    tbs.WriteNull(); // parameters NULL
                }

                // issuer: Name ::= SEQUENCE { RDNSequence } (single RDN: CN=subject)
                WriteX500Name_CN(tbs, subject);

                // validity
                using (tbs.PushSequence())
                {
                    // UTCTime has a two-digit year, so AsnWriter throws for years outside
                    // 1950–2049. Validity dates must stay in that range.
                    tbs.WriteUtcTime(notBefore);
                    tbs.WriteUtcTime(notAfter);
                }

                // subject: same as issuer for self-signed
                WriteX500Name_CN(tbs, subject);

                // subjectPublicKeyInfo -> embed the provided SPKI DER
                tbs.WriteEncodedValue(spki);

                // extensions [3] EXPLICIT Extensions
                using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 3, true)))
                using (tbs.PushSequence()) // Extensions ::= SEQUENCE OF Extension
                {
                    // basicConstraints (2.5.29.19) cA=false, critical
                    WriteExtension(tbs, "2.5.29.19", critical: true, writeValueDer: ew =>
                    {
                        using (ew.PushSequence())
                        {
                            ew.WriteBoolean(false);
                        }
                    });

                    // keyUsage (2.5.29.15) digitalSignature|keyEncipherment, critical
                    // Bits: bit0 digitalSignature, bit2 keyEncipherment
                    WriteExtension(tbs, "2.5.29.15", critical: true, writeValueDer: ew =>
                    {
                        Span<byte> bits = stackalloc byte[1];
                        // Only bits 0 and 2 are used, which is 3 bits, so the other 5 count as
                        // unused. DER requires trailing zero bits to be dropped, so the unused
                        // count must stay 5 while bit 2 is the last set bit.
                        bits[0] = unchecked((byte)(0xA0)); // 10100000b => bit0=1, bit2=1, then pad 5
                        ew.WriteBitString(bits, unusedBitCount: 5);
                    });

                    // extendedKeyUsage (2.5.29.37) serverAuth
                    WriteExtension(tbs, "2.5.29.37", critical: false, writeValueDer: ew =>
                    {
                        using (ew.PushSequence())
                        {
                            ew.WriteObjectIdentifier("1.3.6.1.5.5.7.3.1"); // serverAuth
                        }
                    });

                    // subjectKeyIdentifier (2.5.29.14) = SHA-256(SPK BIT STRING value)
                    WriteExtension(tbs, "2.5.29.14", critical: false, writeValueDer: ew =>
                    {
                        // This uses the same SPKI bytes that are embedded above, so the extension
                        // matches what ComputeSkiFromCert later derives.
                        byte[] ski = ComputeSkiFromSpki(spki);
                        ew.WriteOctetString(ski);
                    });
                }
            }

            byte[] tbsCertificate = tbs.Encode();

            // signature over tbsCertificate with SHA-256 RSA
            byte[] signature = rsa.SignData(tbsCertificate, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // Certificate ::= SEQUENCE {
            //   tbsCertificate TBSCertificate,
            //   signatureAlgorithm AlgorithmIdentifier,
            //   signatureValue BIT STRING
            // }
            var cert = new AsnWriter(AsnEncodingRules.DER);
            using (cert.PushSequence())
            {
                // TBSCertificate (embed raw bytes we built above)
                cert.WriteEncodedValue(tbsCertificate);

                // AlgorithmIdentifier
                using (cert.PushSequence())
                {
                    // This must repeat the algorithm written inside the TBSCertificate. X.509
                    // requires the two fields to be equal.
                    cert.WriteObjectIdentifier("1.2.840.113549.1.1.11"); // sha256WithRSAEncryption
                    cert.WriteNull();
                }

                // signatureValue
                cert.WriteBitString(signature);
            }

            return cert.Encode();
        }

        private static void WriteX500Name_CN(AsnWriter w, string cn)
        {
            using (w.PushSequence()) // Name ::= SEQUENCE OF RDN
            {
                using (w.PushSetOf()) // RDN ::= SET OF AttributeValueAssertion
                {
                    using (w.PushSequence())
                    {
                        // AVA: attr=2.5.4.3 (commonName) value=UTF8
                        w.WriteObjectIdentifier("2.5.4.3");
                        // A null subject produces an empty CN rather than throwing.
                        w.WriteCharacterString(UniversalTagNumber.UTF8String, cn ?? string.Empty);
                    }
                }
            }
        }

        private static void WriteExtension(AsnWriter w, string oid, bool critical, Action<AsnWriter> writeValueDer)
        {
            using (w.PushSequence()) // Extension
            {
                w.WriteObjectIdentifier(oid);
                // DER omits fields that hold their DEFAULT value, so critical is written only when
                // it is true.
                if (critical)
                    w.WriteBoolean(true);

                // the extension value is an OCTET STRING that wraps a DER-encoded structure
                var inner = new AsnWriter(AsnEncodingRules.DER);
                writeValueDer(inner);
                w.WriteOctetString(inner.Encode());
            }
        }

        private static byte[] ComputeSkiFromCert(byte[] certDer)
        {
            // Parse Certificate → TBSCertificate → subjectPublicKeyInfo → subjectPublicKey (BIT STRING) → value
            var certReader = new AsnReader(certDer, AsnEncodingRules.DER);
            var cert = certReader.ReadSequence();
            var tbs = cert.ReadEncodedValue(); // raw TBSCertificate
            // Any bytes after the outer Certificate SEQUENCE cause a throw.
            certReader.ThrowIfNotEmpty();

            var tbsReader = new AsnReader(tbs, AsnEncodingRules.DER);
            var tbsSeq = tbsReader.ReadSequence();

            // [0] EXPLICIT version (skip if present)
            if (tbsSeq.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                tbsSeq.ReadEncodedValue();

            // serial
            tbsSeq.ReadInteger();

            // signature alg
            tbsSeq.ReadSequence();

            // issuer
            tbsSeq.ReadEncodedValue();
            // validity
            tbsSeq.ReadSequence();
            // subject
            tbsSeq.ReadEncodedValue();

            // subjectPublicKeyInfo (SEQUENCE)
            var spkiRaw = tbsSeq.ReadEncodedValue(); // raw SPKI DER

            return ComputeSkiFromSpki(spkiRaw);
        }

        internal static byte[] BuildSerialNumber()
        {
            // Positive serial (MSB cleared)
            byte[] serial = RandomNumberGenerator.GetBytes(16);
            // Clearing the top bit keeps the DER INTEGER positive. Setting 0x40 makes the first
            // byte non-zero, so the 16 bytes are already a minimal encoding. A leading 0x00
            // followed by a byte below 0x80 would be rejected by WriteInteger as non-minimal.
            serial[0] = (byte)((serial[0] & 0x7F) | 0x40);
            return serial;
        }

        private static byte[] ComputeSkiFromSpki(ReadOnlyMemory<byte> spkiDer)
        {
            // SPKI ::= SEQUENCE { algorithm AlgorithmIdentifier, subjectPublicKey BIT STRING }
            var spkiReader = new AsnReader(spkiDer, AsnEncodingRules.DER);
            var spki = spkiReader.ReadSequence();
            spki.ReadSequence();                   // AlgorithmIdentifier
            // The unused-bit count is read but not used. The hash covers the key bytes only, not
            // the tag, length or unused-bits byte.
            var bitStr = spki.ReadBitString(out var unusedHdrBits); // subjectPublicKey BIT STRING

            // SKI is SHA-256 over the BIT STRING VALUE (the key bytes)
            return SHA256.HashData(bitStr);
        }
    }
}
