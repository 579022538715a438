/*
 * Describes a downloadable Microsoft runtime installer. For picks a fixed URL, file name, argument
 * string and size for one of four runtime kinds, then swaps in an override URL from the dictionary
 * only when UrlAllowed accepts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace R2Launcher.Core;

/// <summary>Runtime installer we are allowed to fetch &amp; run. An override URL is only
/// used when it is https on an exact Microsoft (or CDN) host allowlist; otherwise
/// the pinned Microsoft defaults here are kept.</summary>
public sealed class RuntimePackage
{
    public RuntimeKind Kind;
    public string Url;
    public string FileName;
    public string Args;
    public int SizeMB;

    public static readonly string[] AllowedHosts = { "download.microsoft.com", "aka.ms", "download.visualstudio.microsoft.com" };

    public static RuntimePackage For(RuntimeKind k, IDictionary<string, string> overrides)
    {
        RuntimePackage p;
        switch (k)
        {
            case RuntimeKind.DirectX9:
                p = new RuntimePackage { Url = "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe", FileName = "dxwebsetup.exe", Args = "/Q", SizeMB = 1 };
                break;
            case RuntimeKind.Vc2008:
                p = new RuntimePackage { Url = "https://download.microsoft.com/download/5/D/8/5D8C65CB-C849-4025-8E95-C3966CAFD8AE/vcredist_x86.exe", FileName = "vcredist2008_x86.exe", Args = "/q", SizeMB = 5 };
                break;
            case RuntimeKind.Vc2010:
                p = new RuntimePackage { Url = "https://download.microsoft.com/download/1/6/5/165255E7-1014-4D0A-B094-B6A430A6BFFC/vcredist_x86.exe", FileName = "vcredist2010_x86.exe", Args = "/q /norestart", SizeMB = 5 };
                break;
            case RuntimeKind.Vc2015:
                p = new RuntimePackage { Url = "https://aka.ms/vs/17/release/vc_redist.x86.exe", FileName = "vc_redist2015_x86.exe", Args = "/install /passive /norestart", SizeMB = 14 };
                break;
            // Any other kind yields null, so callers get no package.
            default: return null;
        }
        p.Kind = k;
        // Override keys are "dx9", "vc2008", "vc2010" and "vc2015"; only the four kinds above can
        // reach this line.
        string key = k == RuntimeKind.DirectX9 ? "dx9" : k == RuntimeKind.Vc2008 ? "vc2008" : k == RuntimeKind.Vc2010 ? "vc2010" : "vc2015";
        string ov;
        // A missing or rejected override keeps the default URL without any signal to the caller.
        if (overrides != null && overrides.TryGetValue(key, out ov) && UrlAllowed(ov)) p.Url = ov;
        return p;
    }

    public static bool UrlAllowed(string url)
    {
        Uri u;
        return Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme == "https"
            && AllowedHosts.Any(h => string.Equals(u.Host, h, StringComparison.OrdinalIgnoreCase));
    }
}
