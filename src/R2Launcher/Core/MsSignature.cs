using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace R2Launcher.Core;

/// <summary>
/// Authenticode verification for Microsoft installers: confirms a .exe carries a valid
/// Authenticode signature from Microsoft Corporation (WinVerifyTrust check, then the
/// signing certificate's chain must build to a Microsoft root).
/// </summary>
public static class MsSignature
{
    /// <summary>
    /// The well-known WINTRUST_ACTION_GENERIC_VERIFY_V2 action ID.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Field order and Unicode marshalling must match WINTRUST_FILE_INFO, because wintrust reads it
    /// through a raw pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoT
    {
        public uint cbStruct;
        public string path;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Sequential field order must match WINTRUST_DATA, and cbStruct tells wintrust which layout it
    /// was given.
    /// </summary>
    private struct TrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);

    public static bool IsMicrosoftSigned(string path)
    {
        if (!File.Exists(path)) return false;
        // 1) OS Authenticode chain/trust check.
        var fi = new FileInfoT { cbStruct = (uint)Marshal.SizeOf(typeof(FileInfoT)), path = path };
        // Both unmanaged buffers, and the path string copied into the first, are released in the
        // finally block, including on the early return.
        var fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf(fi));
        IntPtr dataPtr = IntPtr.Zero;
        try
        {
            Marshal.StructureToPtr(fi, fiPtr, false);
            var td = new TrustData
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(TrustData)),
                dwUIChoice = 2 /*WTD_UI_NONE*/,
                fdwRevocationChecks = 0 /*NONE*/,
                dwUnionChoice = 1 /*FILE*/,
                pFile = fiPtr,
                dwStateAction = 0 /*WTD_STATEACTION_IGNORE*/,
                dwProvFlags = 0x80 /*WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT*/
            };
            dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(td));
            Marshal.StructureToPtr(td, dataPtr, false);
            // Any nonzero result, whether untrusted, unsigned or an error, is treated as not
            // signed.
            int r = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, dataPtr);
            if (r != 0) return false;
        }
        finally
        {
            Marshal.DestroyStructure(fiPtr, typeof(FileInfoT));
            Marshal.FreeHGlobal(fiPtr);
            if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
        }
        // 2) Pin to the real Microsoft chain (not just any Microsoft-issued file, not self-signed).
        try
        {
            // This throws for an unsigned file, and the catch below turns that into false.
            var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // The subject's simple name and its O= attribute must both name Microsoft Corporation.
            if (cert.GetNameInfo(X509NameType.SimpleName, false) != "Microsoft Corporation") return false;
            if (!cert.Subject.Contains("O=Microsoft Corporation")) return false;
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // no revocation check; chain must still build to root
            // Expired or not-yet-valid certificates in the chain do not make Build fail.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            if (!chain.Build(cert)) return false;
            // The last chain element is the root, and its subject must name the Microsoft root CA.
            var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            return root.Subject.Contains("O=Microsoft Corporation") && root.Subject.Contains("Microsoft Root Certificate Authority");
        }
        catch { return false; }
    }
}
