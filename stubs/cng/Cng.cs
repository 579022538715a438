// STAND-IN for Windows CNG (System.Core's CngKey / ECDsaCng), which Mono does not implement.
// Compiled into the library only when not building on Windows (see R2Launcher.csproj), so on
// Windows Sign.cs keeps the real CNG. It holds exactly the members Sign.cs calls and does real
// ECDSA P-256 with SHA-256 through BouncyCastle.Cryptography, with the Windows key blob layouts
// (BCRYPT_ECCKEY_BLOB: magic "ECS1" public / "ECS2" private, key length 32, then X, Y and for the
// private blob D) and the same r||s signature, so keys and signatures move between the two.
using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    [Flags]
    internal enum CngExportPolicies { None = 0, AllowPlaintextExport = 2 }

    [Flags]
    internal enum CngKeyUsages { None = 0, Signing = 2 }

    internal sealed class CngKeyCreationParameters
    {
        public CngExportPolicies ExportPolicy;
        public CngKeyUsages KeyUsage;
    }

    internal sealed class CngAlgorithm
    {
        public static readonly CngAlgorithm ECDsaP256 = new CngAlgorithm("ECDSA_P256");
        public static readonly CngAlgorithm Sha256 = new CngAlgorithm("SHA256");
        public readonly string Algorithm;
        CngAlgorithm(string name) { Algorithm = name; }
    }

    internal sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat(0x31534345);   // "ECS1"
        public static readonly CngKeyBlobFormat EccPrivateBlob = new CngKeyBlobFormat(0x32534345);  // "ECS2"
        public readonly int Magic;
        CngKeyBlobFormat(int magic) { Magic = magic; }
    }

    internal sealed class CngKey : IDisposable
    {
        const int Len = 32;
        internal static readonly ECDomainParameters P256 = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));
        internal ECPrivateKeyParameters Private;
        internal ECPublicKeyParameters Public;
        CngExportPolicies policy;

        /// <summary>
        /// Create here ignores keyName and KeyUsage and supports only ECDsaP256. Real CNG persists
        /// a named key and applies the usage restriction.
        /// </summary>
        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            if (algorithm != CngAlgorithm.ECDsaP256) throw new NotSupportedException(algorithm.Algorithm);
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
            var pair = gen.GenerateKeyPair();
            return new CngKey
            {
                Private = (ECPrivateKeyParameters)pair.Private,
                Public = (ECPublicKeyParameters)pair.Public,
                policy = creationParameters == null ? CngExportPolicies.None : creationParameters.ExportPolicy,
            };
        }

        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            bool priv = format == CngKeyBlobFormat.EccPrivateBlob;
            if (keyBlob.Length != 8 + (priv ? 3 : 2) * Len || BitConverter.ToInt32(keyBlob, 0) != format.Magic || BitConverter.ToInt32(keyBlob, 4) != Len)
                throw new CryptographicException("bad key blob");
            var x = new BigInteger(1, keyBlob, 8, Len);
            var y = new BigInteger(1, keyBlob, 8 + Len, Len);
            // ValidatePoint throws for a point that is not on the curve.
            var k = new CngKey { Public = new ECPublicKeyParameters(P256.Curve.ValidatePoint(x, y), P256), policy = CngExportPolicies.AllowPlaintextExport };
            if (priv)
            {
                k.Private = new ECPrivateKeyParameters(new BigInteger(1, keyBlob, 8 + 2 * Len, Len), P256);
                if (!P256.G.Multiply(k.Private.D).Normalize().Equals(k.Public.Q.Normalize())) throw new CryptographicException("key blob: D does not match X, Y");
            }
            return k;
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            bool priv = format == CngKeyBlobFormat.EccPrivateBlob;
            if (priv && (Private == null || (policy & CngExportPolicies.AllowPlaintextExport) == 0))
                throw new CryptographicException("The requested operation is not supported.");
            var b = new byte[8 + (priv ? 3 : 2) * Len];
            BitConverter.GetBytes(format.Magic).CopyTo(b, 0);
            BitConverter.GetBytes(Len).CopyTo(b, 4);
            var q = Public.Q.Normalize();
            BigIntegers.AsUnsignedByteArray(Len, q.AffineXCoord.ToBigInteger()).CopyTo(b, 8);
            BigIntegers.AsUnsignedByteArray(Len, q.AffineYCoord.ToBigInteger()).CopyTo(b, 8 + Len);
            if (priv) BigIntegers.AsUnsignedByteArray(Len, Private.D).CopyTo(b, 8 + 2 * Len);
            return b;
        }

        /// <summary>
        /// Empty here, unlike real CngKey, which releases its native handle.
        /// </summary>
        public void Dispose() { }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;
        /// <summary>
        /// Defaults to null in this stub, so Digest throws until it is set. Real ECDsaCng defaults
        /// HashAlgorithm to Sha256.
        /// </summary>
        public CngAlgorithm HashAlgorithm;

        public ECDsaCng(CngKey key) { this.key = key; }

        /// <summary>The signature is r||s, 32 bytes each.</summary>
        public byte[] SignData(byte[] data)
        {
            if (key.Private == null) throw new CryptographicException("the key has no private part");
            var signer = new ECDsaSigner();
            signer.Init(true, new ParametersWithRandom(key.Private, new SecureRandom()));
            var rs = signer.GenerateSignature(Digest(data));
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
        }

        public bool VerifyData(byte[] data, byte[] signature)
        {
            // A null signature returns false here. Real ECDsaCng.VerifyData throws
            // ArgumentNullException.
            if (signature == null || signature.Length != 64) return false;
            var signer = new ECDsaSigner();
            signer.Init(false, key.Public);
            return signer.VerifySignature(Digest(data), new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        byte[] Digest(byte[] data)
        {
            if (HashAlgorithm != CngAlgorithm.Sha256) throw new NotSupportedException("hash");
            using (var h = SHA256.Create()) return h.ComputeHash(data);
        }

        public void Dispose() { }
    }
}
