/*
 * ECDSA P-256 helpers over SHA-256 that pass keys around as base64 CNG blobs: GenerateKey produces
 * the pair, SignData takes the private blob and Verify takes the public one.
 */
using System;
using System.Security.Cryptography;

namespace R2Launcher.Core;

/// <summary>
/// Signing with Windows CNG keys (no external OpenSSL dependency).
/// ECDSA P-256 (nistp256) with SHA-256.
/// </summary>
public static class Sign
{
    public static void GenerateKey(out string publicB64, out string privateB64)
    {
        // Plaintext export must be allowed, or exporting the private blob below would fail.
        var p = new CngKeyCreationParameters
        {
            ExportPolicy = CngExportPolicies.AllowPlaintextExport,
            KeyUsage = CngKeyUsages.Signing
        };
        // A null name makes the key ephemeral, so it exists only through the exported strings.
        using (var k = CngKey.Create(CngAlgorithm.ECDsaP256, null, p))
        {
            privateB64 = Convert.ToBase64String(k.Export(CngKeyBlobFormat.EccPrivateBlob));
            publicB64 = Convert.ToBase64String(k.Export(CngKeyBlobFormat.EccPublicBlob));
        }
    }

    public static byte[] SignData(byte[] data, string privateB64)
    {
        using (var key = CngKey.Import(Convert.FromBase64String(privateB64), CngKeyBlobFormat.EccPrivateBlob))
        using (var e = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
            return e.SignData(data);
    }

    public static bool Verify(byte[] data, byte[] signature, string publicB64)
    {
        try
        {
            using (var key = CngKey.Import(Convert.FromBase64String(publicB64), CngKeyBlobFormat.EccPublicBlob))
            using (var e = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
                return e.VerifyData(data, signature);
        }
        catch (Exception) { return false; }
    }
}
