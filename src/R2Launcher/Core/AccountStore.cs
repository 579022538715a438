using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace R2Launcher.Core;

/// <summary>
/// Saved account names and, where asked, their passwords, in one file in the data folder.
/// Passwords are kept only protected with DPAPI for the current user, never as plain text.
/// </summary>
public sealed class AccountStore
{
    public Dictionary<string, string> Items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);  // name -> protected password (base64) or null
    public string Last;
    readonly string file;

    public AccountStore(string dataDir)
    {
        file = Path.Combine(dataDir, "accounts.json");
        try
        {
            if (!File.Exists(file)) return;
            var root = (Dictionary<string, object>)Manifest.Json().DeserializeObject(File.ReadAllText(file));
            foreach (var kv in (Dictionary<string, object>)root["accounts"]) Items[kv.Key] = kv.Value as string;
            Last = root["last"] as string;
        }
        catch (Exception) { Items.Clear(); Last = null; }  // unreadable: start empty
    }

    public bool HasPassword(string name) { string v; return name != null && Items.TryGetValue(name, out v) && v != null; }

    public string Password(string name)
    {
        if (!HasPassword(name)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Items[name]), null, DataProtectionScope.CurrentUser)); }
        catch (Exception) { return null; }  // protected by another user or machine
    }

    public void Remember(string name, string passwordOrNull)
    {
        Items[name] = passwordOrNull == null ? null
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(passwordOrNull), null, DataProtectionScope.CurrentUser));
    }

    public void Forget(string name)
    {
        Items.Remove(name);
        if (string.Equals(Last, name, StringComparison.OrdinalIgnoreCase)) Last = null;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, Manifest.Json().Serialize(new Dictionary<string, object> { { "last", Last }, { "accounts", Items } }));
    }
}
